/*
 * Shows the offline-reward popup. SetData stores the reward data and drives a single update: fixed
 * texts, elapsed time, a fill slider against the server's maximum offline time, and the gold
 * amount. Older sections are hidden, and the remaining parts are rearranged around the centre of
 * one container two levels above the title. At runtime it adds a last-login line and a row of hero
 * cards showing level and experience progress into that container, then centres and scales it.
 * Each frame it closes itself if a main battle popup opens, and hiding always destroys the object.
 */
using GameStruct;
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.UI.Extensions;
using Object = UnityEngine.Object;

namespace TordeTec
{
    public class OfflinewReward : PopupBase
    {
        //확인 버튼
        public Button btnOk;

        //확인 텍스트;
        public TextMeshProUGUI confirmText;

        //아이템 리스트
        public GameObject itemList;

        public TextMeshProUGUI title;

        //재화 게이지 바의 원형 그림
        public Slider sliderTime;

        //재화 게이지 바 매릭스
        public TextMeshProUGUI offlineRewardTime;
        public TextMeshProUGUI offlineRewardMaxTime;
        public TextMeshProUGUI offlienReawrdFull;

        public TextMeshProUGUI goldText;
        public TextMeshProUGUI expText;
        public TextMeshProUGUI soulStoneText;
        public TextMeshProUGUI manaStoneText;
        public TextMeshProUGUI grindingStoneText;
        public TextMeshProUGUI equipmentListDesc;

        /// <summary>
        /// 이번 주 리그 방어 성과 한 줄. 데이터가 있을 때만 표시
        /// </summary>
        public TextMeshProUGUI leagueDefense;

        /// <summary>
        /// Set by SetData; updateItems and the build methods read it, so SetData must run before
        /// any of them.
        /// </summary>
        OfflineRewardData _data;

        // 팝업 제목/재화/확인 영역을 감싼 컨테이너
        RectTransform _popup;
        // 마지막 접속 시간, 영웅 경험치 패널 - 앱 구동 시 자식으로 추가
        GameObject _lastLoginGo;
        GameObject _heroPanelGo;
        BattlePopupLayoutController _layout;

        /// <summary>
        /// Container size, scale and vertical offset, applied last in applyCompactDesktopLayout.
        /// </summary>
        const float POPUP_W = 896f;
        const float POPUP_H = 730f;
        const float POPUP_SCALE = 0.72f;
        const float POPUP_TOP_Y = 484f;

        /// <summary>
        /// Vertical positions of each row, measured from the container centre in unscaled units,
        /// because place anchors to the centre.
        /// </summary>
        const float Y_TITLE = 322f;
        const float Y_SLIDER = 200f;
        const float Y_MONEY = 145f;
        const float Y_LASTLOGIN = 96f;
        const float HERO_PANEL_CY = -40f;
        const float HERO_PANEL_W = 824f;
        const float HERO_PANEL_H = 200f;
        const float Y_BUTTON = -274f;

        static readonly Color LEVEL_GREEN = new Color(0.42f, 0.83f, 0.42f, 1f);
        static readonly Color BAR_FILL = new Color(0.30f, 0.78f, 0.30f, 1f);

        void Awake()
        {
            btnOk.onClick.AddListener(()=>
            {
                Hide();
                SingletonObject<SoundManager>.Instance.PlaySFX("SOUND_EFFECT_POPUP");
            });
        }

        void Update()
        {
            // The search runs only while no controller is cached, so once one is found the scene
            // is no longer searched every frame.
            if (null == _layout) _layout = Object.FindFirstObjectByType<BattlePopupLayoutController>(FindObjectsInactive.Include);
            // Closes the popup the moment any main popup opens; through Hide this also destroys
            // it.
            if (null != _layout && _layout.IsAnyMainPopupOpen()) Hide();
        }

        public override void Hide(bool force = false)
        {
            // A forced hide skips the popup manager's DelPopup but still destroys the object.
            if (null != SingletonObject<PopupManager>.Instance && false == force) SingletonObject<PopupManager>.Instance.DelPopup();
            // Destroying instead of deactivating means each instance shows only once; a new reward
            // needs a new instance.
            Object.Destroy(gameObject);
        }

        public void SetData( OfflineRewardData data)
        {
            _data = data;
            if (null != leagueDefense)
            {
                // The line is shown only when defense data exists and reports results; otherwise
                // the text object is deactivated.
                bool has = data.LeagueDefense != null && data.LeagueDefense.HasResults;
                leagueDefense.gameObject.SetActive(has);
                if (has)
                {
                    leagueDefense.font = GameLogUI.ResolveFont();
                    // The localized template stores line breaks as the two characters backslash
                    // and n, which are turned into real newlines here.
                    leagueDefense.text = SingletonObject<DataText>.Instance.GetTextValue("TEXT_LEAGUE_DEFENSE_LOGIN", data.LeagueDefense.Wins, data.LeagueDefense.Losses, data.LeagueDefense.Draws).Replace("\\n", "\n");
                }
            }
            updateItems();
        }

        void updateItems()
        {
            confirmText.text = SingletonObject<DataText>.Instance.GetText("TEXT_OK");
            title.text = SingletonObject<DataText>.Instance.GetText("TEXT_OFFLINE_REWARD_TITLE");

            double maxValue = SingletonObject<DataGame>.Instance.CommonData.GetRuleServer("MAX_OFFLINE_REWARD_TIME");
            // Uses the server value in hours before it is converted to seconds further down, so
            // this line must stay above that conversion.
            offlineRewardMaxTime.text = string.Format("Max {0}{1}", (int)maxValue, SingletonObject<DataText>.Instance.GetText("TEXT_HOUR"));

            // Splits the offline seconds into hours, minutes and seconds; for example 93784 s
            // gives 26 h, 3 min and 4 s.
            int seconds = (int)_data.OfflineTime;
            int hour = seconds/ 3600;
            int minute = (seconds % 3600) / 60;
            int second = ((seconds % 3600) % 60);

            double value;
            // At 24 hours or more a day count is added; 26 h becomes 1 day and 2 h, shown as "1d
            // 02:03:04".
            if (24 <= hour)
            {
                int day = hour / 24;
                offlineRewardTime.text =string.Format("({0}) {1}d {2:D2}:{3:D2}:{4:D2}", SingletonObject<DataText>.Instance.GetText("TEXT_OFFLINE_REWARD_TIME"), day, hour-(day*24), minute, second);
            }
            else
            {
                offlineRewardTime.text = string.Format("({0}) {1:D2}:{2:D2}:{3:D2}", SingletonObject<DataText>.Instance.GetText("TEXT_OFFLINE_REWARD_TIME"), hour, minute, second);
            }

            // Converts the maximum to seconds so it can be compared with OfflineTime; with a
            // 12-hour rule this is 43200.
            maxValue *= 3600d;
            // Fill ratio, for example 21600 s offline against 43200 s gives 0.5.
            value = _data.OfflineTime / maxValue;
            sliderTime.value = (float)value;
            // The full marker appears once offline time reaches or passes the maximum.
            offlienReawrdFull.gameObject.SetActive(1.0d <= value);
            
            goldText.text =_data.Gold.ToDamageString();
            expText.text = _data.Exp.ToDamageString();

            // 본품 방식: 경험치 컬럼은 표시하지 않고 영웅 레벨/경험치로 대체한다.
            // 별도 기획이 정해질 때까지 소울 스톤, 마나 스톤, 분쇄 주문서 및 장비 목록 영역 숨김
            hideLegacy();
            // Runs after the data texts are set, so the layout works on rows that already hold
            // their final values.
            applyCompactDesktopLayout();
        }

        /// <summary>
        /// 경험치 컬럼과 옛날 아이템 목록 영역을 숨긴다.
        /// </summary>
        void hideLegacy()
        {
            // Hides each item's parent row instead of only the text, so the label and icon around
            // it disappear too; each field may be unassigned.
            if (null != expText) expText.transform.parent.gameObject.SetActive(false);
            if (null != soulStoneText) soulStoneText.transform.parent.gameObject.SetActive(false);
            if (null != manaStoneText) manaStoneText.transform.parent.gameObject.SetActive(false);
            if (null != grindingStoneText) grindingStoneText.transform.parent.gameObject.SetActive(false);
            if (null != equipmentListDesc) equipmentListDesc.gameObject.SetActive(false);
            if (null != itemList) itemList.transform.parent.gameObject.SetActive(false);

            // 장비 목록 필터 스크롤/버튼 제거
            Transform body = popupBody();
            if (null != body)
            {
                // Looks for the filter frame under the shared container, so it is found only when
                // popupBody resolves.
                Transform filter = body.Find("ItemListFrame");
                if (null != filter) filter.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// 팝업 본체 컨테이너를 찾는다. 씬 배치에 따라 한 단계 위(전체 프레임)를 사용한다.
        /// </summary>
        Transform popupBody()
        {
            // The first container found is cached; a null result is not cached, so the lookup runs
            // again on later calls.
            if (null != _popup) return _popup;
            if (null == title) return null;
            Transform p = title.transform.parent;
            // Uses the title's grandparent; if that object is not a RectTransform, the cast gives
            // null and the layout steps return early.
            _popup = (null != p ? p.parent : null) as RectTransform;
            return _popup;
        }

        /// <summary>
        /// 오프라인 보상 팝업을 896x730(0.72) 규격의 중앙 배치로 위치시키고,
        /// 앱 구동 시 계층 구조를 구성한다.
        /// </summary>
        void applyCompactDesktopLayout()
        {
            // Turns off the old dimmer under its fixed child path, if that path exists.
            Transform legacyDimmed = transform.Find("Popup_Offline/ScreenDimmed");
            if (null != legacyDimmed) legacyDimmed.gameObject.SetActive(false);

            RectTransform popup = popupBody() as RectTransform;
            if (null == popup) return;
            // Built texts reuse the title's font so they match the existing prefab text.
            TMP_FontAsset font = title.font;

            // 기존 배치 정보 없이 자식들의 설계상 좌표로 배치한다.
            place(title.transform.parent as RectTransform, new Vector2(0f, Y_TITLE));
            // Each element gets centre anchors and a fixed design Y, so any position set in the
            // prefab is replaced.
            if (null != sliderTime) place(sliderTime.transform as RectTransform, new Vector2(0f, Y_SLIDER));
            if (null != goldText)
            {
                RectTransform moneyRow = goldText.transform.parent as RectTransform;
                place(moneyRow, new Vector2(0f, Y_MONEY));
                // Lays out the gold row's children after the row itself has been placed.
                layoutCoinReward(moneyRow);
            }
            place(btnOk.transform as RectTransform, new Vector2(0f, Y_BUTTON));

            // 구동 시 추가: 마지막 접속 시간 + 영웅 경험치 패널
            buildLastLogin(popup, font, new Vector2(0f, Y_LASTLOGIN));
            // Both built sections go inside the container, so the container's final scale also
            // applies to them.
            buildHeroPanel(popup, font, new Vector2(0f, HERO_PANEL_CY), new Vector2(HERO_PANEL_W, 200f));

            // 컨테이너 자체를 캔버스 중앙 기준으로 배치
            popup.anchorMin = popup.anchorMax = new Vector2(0.5f, 0.5f);
            popup.pivot = new Vector2(0.5f, 0.5f);
            popup.sizeDelta = new Vector2(POPUP_W, POPUP_H);
            popup.anchoredPosition = new Vector2(0f, POPUP_TOP_Y);
            // Scaling happens after sizing, so the 896×730 design shows at about 645×526 canvas
            // units.
            popup.localScale = Vector3.one * POPUP_SCALE;
        }

        /// <summary>
        /// Centre anchors and pivot make pos an offset from the parent's centre; a null transform
        /// is ignored.
        /// </summary>
        static void place(RectTransform rt, Vector2 pos)
        {
            if (null == rt) return;
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = pos;
        }

        /// <summary>
        /// 코인 보상 행: 코인 아이콘은 좌측, 금액 숫자는 그 오른쪽에 배치한다.
        /// Icon 이미지를 코인 아이콘으로 교체한다.
        /// </summary>
        void layoutCoinReward(RectTransform widget)
        {
            // Does nothing unless both the row and the gold text exist.
            if (null == widget || null == goldText) return;

            RectTransform iconRt = widget.Find("Icon") as RectTransform;
            if (null != iconRt)
            {
                iconRt.anchorMin = iconRt.anchorMax = new Vector2(0.5f, 0.5f);
                iconRt.pivot = new Vector2(0.5f, 0.5f);
                // The 64-wide icon centred at −88 spans −120 to −56, which is exactly where the
                // 176-wide amount centred at +32 begins, so the icon and amount sit edge to edge.
                iconRt.anchoredPosition = new Vector2(-88f, 0f);
                iconRt.sizeDelta = new Vector2(64f, 64f);
                Image icon = iconRt.GetComponent<Image>();
                if (null != icon)
                {
                    // The prefab sprite is replaced only when the game data is available and
                    // returns a gold icon; otherwise the existing image stays.
                    Sprite coin = null != SingletonObject<DataGame>.Instance ? SingletonObject<DataGame>.Instance.GetItemIconSprite(ItemType.Gold, 0) : null;
                    if (null != coin) icon.sprite = coin;
                    icon.preserveAspect = true;
                    icon.raycastTarget = false;
                }
            }

            RectTransform amountRt = goldText.rectTransform;
            amountRt.anchorMin = amountRt.anchorMax = new Vector2(0.5f, 0.5f);
            amountRt.pivot = new Vector2(0.5f, 0.5f);
            amountRt.anchoredPosition = new Vector2(32f, 0f);
            amountRt.sizeDelta = new Vector2(176f, 44f);
            goldText.alignment = TextAlignmentOptions.Center;
        }

        /// <summary>
        /// 마지막으로 게임을 접속한 시간을 영웅 경험치 패널 위에 표시한다.
        /// 값이 없으면 패널을 만들지 않는다.
        /// </summary>
        void buildLastLogin(RectTransform popup, TMP_FontAsset font, Vector2 pos)
        {
            // Removes any line built earlier so a repeated SetData does not stack duplicates.
            if (null != _lastLoginGo) Object.Destroy(_lastLoginGo);

            // A LastLogin whose year is below this cutoff counts as having no value, so nothing is
            // built and the old line stays removed.
            if (_data.LastLogin.Year < 2000) return; // 값이 없으면 표시하지 않음

            // Created with a RectTransform so it can be positioned inside the canvas container.
            _lastLoginGo = new GameObject("Text_LastLogin", typeof(RectTransform));
            RectTransform rt = _lastLoginGo.GetComponent<RectTransform>();
            rt.SetParent(popup, false);
            place(rt, pos);
            rt.sizeDelta = new Vector2(816f, 34f);

            TextMeshProUGUI text = _lastLoginGo.AddComponent<TextMeshProUGUI>();
            if (null != font) text.font = font;
            text.fontSize = 22;
            text.color = new Color(0.78f, 0.81f, 0.88f, 1f);
            text.alignment = TextAlignmentOptions.Center;
            text.raycastTarget = false;
            // The date and time come after the localized label, for example "label: 2024-05-01
            // 13:45" style output from the yyyy-MM-dd HH:mm format.
            text.text = SingletonObject<DataText>.Instance.GetText("TEXT_OFFLINE_LAST_LOGIN") + ": "
                        + _data.LastLogin.ToString("yyyy-MM-dd HH:mm");
        }

        /// <summary>
        /// 영웅 경험치 패널: 영웅마다 카드(이름/초상화/레벨/경험치 바/획득 경험치)를 나란히 배치한다.
        /// </summary>
        void buildHeroPanel(RectTransform popup, TMP_FontAsset font, Vector2 center, Vector2 size)
        {
            // Clears the previous panel first, so an empty or null hero list leaves no panel at
            // all.
            if (null != _heroPanelGo) Object.Destroy(_heroPanelGo);

            List<OfflineHeroExpInfo> heroes = _data.HeroExp;
            if (null == heroes || heroes.Count == 0) return;

            _heroPanelGo = new GameObject("HeroExpPanel", typeof(RectTransform));
            RectTransform panel = _heroPanelGo.GetComponent<RectTransform>();
            panel.SetParent(popup, false);
            place(panel, center);
            panel.sizeDelta = size;

            int n = heroes.Count;
            float gap = 8f;
            // Cards share the width after gaps but never exceed 150; with 4 heroes, (824 − 24) / 4
            // = 200, so 150 is used.
            float cardW = Mathf.Min(150f, (size.x - gap * (n - 1)) / n);
            float cardH = size.y - 6f;
            // Centres the row of cards: with 4 cards of 150 and 8 gaps, the first centre is −312 +
            // 75 = −237, and the rest follow at −79, 79 and 237.
            float startX = -(cardW * n + gap * (n - 1)) * 0.5f + cardW * 0.5f;

            for (int i = 0; i < n; ++i)
            {
                // Each card centre moves right by one card width plus one gap.
                buildHeroCard(panel, heroes[i], new Vector2(startX + i * (cardW + gap), 0f), cardW, cardH, font);
            }
        }

        void buildHeroCard(RectTransform parent, OfflineHeroExpInfo info, Vector2 pos, float w, float h, TMP_FontAsset font)
        {
            // Each card gets a dark translucent background Image and is named after the hero type.
            GameObject cardGo = new GameObject("HeroCard_" + info.Type.ToString(), typeof(RectTransform), typeof(Image));
            RectTransform card = cardGo.GetComponent<RectTransform>();
            card.SetParent(parent, false);
            card.anchorMin = card.anchorMax = new Vector2(0.5f, 0.5f);
            card.pivot = new Vector2(0.5f, 0.5f);
            card.anchoredPosition = pos;
            card.sizeDelta = new Vector2(w, h);
            cardGo.GetComponent<Image>().color = new Color(0.10f, 0.09f, 0.13f, 0.85f);

            GameStruct.CreatureData cd = SingletonObject<DataGame>.Instance.CommonData.GetCreature(info.HeroDataId);
            // The shown name comes from the hero class text, not from the creature data looked up
            // just above.
            string name = SingletonObject<DataGame>.Instance.GetHeroClassText(info.Type);

            // 이름
            TextMeshProUGUI nameText = makeText(card, "Name", font, 15f, new Color(0.91f, 0.83f, 0.54f, 1f));
            // Anchored to the card's top, so −4 means 4 units below the top edge.
            setTop(nameText.rectTransform, -4f, w - 8f, 20f);
            nameText.text = name;

            // 초상화
            GameObject portraitGo = new GameObject("Portrait", typeof(RectTransform), typeof(Image));
            RectTransform portrait = portraitGo.GetComponent<RectTransform>();
            portrait.SetParent(card, false);
            portrait.anchorMin = portrait.anchorMax = new Vector2(0.5f, 1f);
            portrait.pivot = new Vector2(0.5f, 1f);
            portrait.anchoredPosition = new Vector2(0f, -22f);
            // The portrait is 62 square unless the card is narrow; a card width of 80 gives 50.
            float portraitSize = Mathf.Min(w - 30f, 62f);
            portrait.sizeDelta = new Vector2(portraitSize, portraitSize);
            Image img = portraitGo.GetComponent<Image>();
            img.preserveAspect = true;
            img.raycastTarget = false;
            Sprite sprite = null;
            // The sprite is looked up only when the creature data and resource manager both exist.
            if (null != cd && null != SingletonObject<ResourceManager>.Instance)
                sprite = SingletonObject<ResourceManager>.Instance.GetSpriteFromAtlas("UI_HeroStanding", cd.IconImg);
            // Without a sprite the Image is disabled, so no plain filled square is drawn in its
            // place.
            if (null != sprite) img.sprite = sprite;
            else img.enabled = false;

            // 레벨
            TextMeshProUGUI lvText = makeText(card, "Lv", font, 19f, LEVEL_GREEN);
            lvText.fontStyle = FontStyles.Bold;
            setTop(lvText.rectTransform, -90f, w - 8f, 24f);
            lvText.text = "LV." + info.LevelAfter;

            // 경험치 바
            float barW = w - 24f;
            GameObject barGo = new GameObject("BarBg", typeof(RectTransform), typeof(Image));
            RectTransform barBg = barGo.GetComponent<RectTransform>();
            barBg.SetParent(card, false);
            barBg.anchorMin = barBg.anchorMax = new Vector2(0.5f, 1f);
            barBg.pivot = new Vector2(0.5f, 1f);
            barBg.anchoredPosition = new Vector2(0f, -116f);
            barBg.sizeDelta = new Vector2(barW, 9f);
            barGo.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0.6f);

            // Progress is clamped to 0–1 so the fill never overflows or turns negative.
            float pct = Mathf.Clamp01((float)info.ProgressAfter);
            GameObject fillGo = new GameObject("Fill", typeof(RectTransform), typeof(Image));
            RectTransform fill = fillGo.GetComponent<RectTransform>();
            fill.SetParent(barBg, false);
            // Left-anchored and stretched vertically, so only the width sets the fill; a 126-wide
            // bar at 0.5 progress fills 63.
            fill.anchorMin = new Vector2(0f, 0f);
            fill.anchorMax = new Vector2(0f, 1f);
            fill.pivot = new Vector2(0f, 0.5f);
            fill.anchoredPosition = Vector2.zero;
            fill.sizeDelta = new Vector2(barW * pct, 0f);
            fillGo.GetComponent<Image>().color = BAR_FILL;

            // 획득 경험치: (레벨 + 진행률)의 증가분을 퍼센트로 표시한다. 음수는 0으로 처리한다.
            double expGain = (info.LevelAfter + info.ProgressAfter) - (info.LevelBefore + info.ProgressBefore);
            // A drop in combined level and progress shows as zero instead of a negative gain.
            if (expGain < 0.0) expGain = 0.0;

            TextMeshProUGUI gainText = makeText(card, "Gain", font, 13f, new Color(0.92f, 0.92f, 0.92f, 1f));
            setTop(gainText.rectTransform, -128f, w - 8f, 18f);
            gainText.text = "EXP+" + (expGain * 100.0).ToString("F1") + "%";

            // When mastery experience arrives, a second line is added and the row grows to fit two
            // lines.
            if (info.MasteryExpGained > 0)
            {
                // 숙련도 경험치 상승 정보가 온 경우 (경험치 획득이 있으면 그 아래에 출력)
                gainText.text = (info.ExpGained > 0 ? gainText.text + "\n" : "") + SingletonObject<DataText>.Instance.GetTextValue("TEXT_MASTERY_EXP_GAIN", info.MasteryExpGained.ToString("N0"));
                gainText.enableAutoSizing = true;
                gainText.fontSizeMin = 9f;
                gainText.fontSizeMax = 13f;

                // 행 크기 재조정
                setTop(gainText.rectTransform, -128f, w - 8f, 32f);
            }
        }

        /// <summary>
        /// Builds a centred, single-line text that ends in an ellipsis when too long; the font is
        /// set only if one is given.
        /// </summary>
        TextMeshProUGUI makeText(Transform parent, string name, TMP_FontAsset font, float size, Color col)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            go.GetComponent<RectTransform>().SetParent(parent, false);
            TextMeshProUGUI t = go.AddComponent<TextMeshProUGUI>();
            if (null != font) t.font = font;
            t.fontSize = size;
            t.color = col;
            t.alignment = TextAlignmentOptions.Center;
            t.enableWordWrapping = false;
            t.overflowMode = TextOverflowModes.Ellipsis;
            t.raycastTarget = false;
            return t;
        }

        /// <summary>
        /// Anchors and pivots at top-centre, so y is a downward offset from the parent's top edge
        /// and w, h set the size.
        /// </summary>
        static void setTop(RectTransform rt, float y, float w, float h)
        {
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 1f);
            rt.pivot = new Vector2(0.5f, 1f);
            rt.anchoredPosition = new Vector2(0f, y);
            rt.sizeDelta = new Vector2(w, h);
        }
    }
}
