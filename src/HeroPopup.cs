/*
 * Drives a hero popup along two axes, a class (one of five creature types from KNIGHT to MAGE) and
 * a menu tab (skill or collection). Every change on either axis ends in RefreshContent, which
 * updates notify dots, the header hook and the frame controller that matches the menu. Awake
 * resolves references by child name and hooks button listeners once. OnEnable subscribes to static
 * Player events, takes the class from the layout controller, then re-applies class and menu. Class
 * buttons are styled from a five-bit unlock mask, cached so that rune changes restyle buttons only
 * when the mask actually changes.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;
using Spine.Unity;
using GameStruct;

namespace TordeTec
{
    /// <summary>
    /// 영웅 팝업.
    ///  - 좌상단 직업 버튼: 영웅 다섯 종 중 하나 선택 → 해당 영웅의 스킬 / 보유 스킨을 즉시 갱신
    ///  - 메뉴 탭(HeroMenuFrame): 스킬 / 컬렉션 → 내부 프레임을 전환(SetActive)
    /// 두 축(직업, 메뉴)을 항상 함께 평가해 표시할 데이터를 한 곳에서 만든다.
    /// </summary>
    public class HeroPopup : PopupBase
    {
        public enum HeroMenu { SKILL, COLLECTION }

        [Header("기본값")]
        [SerializeField] GameStruct.CreatureType defaultClass = GameStruct.CreatureType.KNIGHT;
        [SerializeField] HeroMenu defaultMenu = HeroMenu.SKILL;

        [Header("오버라이드 (비우면 이름으로 자동 탐색)")]
        // 우측 프레임
        [SerializeField] GameObject skillFrame;
        [SerializeField] GameObject collectionFrame;

        // 탭 버튼
        [SerializeField] Button btnSkill;
        [SerializeField] Button btnCollection;
        [SerializeField] Button btnFormation;
        [SerializeField] HeroFormationPopup formationPopup;
        // 모든 전투 화면 하단에서 동일하게 보이는 연관 버튼. 상태창은 레이아웃의 공용 상태창 전체화면을 재사용한다.
        [SerializeField] Button btnStatus;
        [SerializeField] StatusPopup statusPopup;
        [SerializeField] Button btnExit;

        // 직업 버튼
        [SerializeField] Button[] classButtons;
        /// <summary>
        /// Starts at -1, a value GetClassUnlockMask never returns (it yields at most 31), so the
        /// first OnRuneChanged always restyles the buttons.
        /// </summary>
        int classUnlockMask = -1;
        /// <summary>
        /// Index i is paired with the creature type whose numeric value is i + 1 in button lookup,
        /// listeners, the unlock mask and notify dots, so this order has to follow the enum order.
        /// </summary>
        static readonly string[] ClassButtonNames = { "Button_Knight", "Button_Warrior", "Button_Assassin", "Button_Archer", "Button_Mage" };
        // 선택된 직업 버튼은 회색 오버레이 대신 흰색으로 강조한다(검은 배경 보색은 밝은 회색이라 구분이 약해 흰색 선택).
        static readonly Color SelectedClassColor = Color.white;

        // ===== 공통 상태 =====
        public GameStruct.CreatureType CurrentClass { get; private set; }
        public HeroMenu CurrentMenu { get; private set; }

        // ===== 내부 참조 =====
        HeroCostumeFrame costumeFrame;
        HeroSkillFrame skillFrameController;
        BattlePopupLayoutController layout;
        /// <summary>
        /// Set once Resolve has run, so OnEnable does not resolve again.
        /// </summary>
        bool resolved;
        /// <summary>
        /// Prevents adding duplicate onClick listeners.
        /// </summary>
        bool listenersHooked;
        /// <summary>
        /// Guards against subscribing to, or removing, the static Player handlers twice.
        /// </summary>
        bool subscribed;

        /// <summary>
        /// Resolve must run before HookListeners: a button that is still null here never gets a
        /// listener, because listenersHooked is then set and later calls return early.
        /// </summary>
        void Awake()
        {
            Resolve();
            HookListeners();

            // 기본 정보를 모델에 반영
            CurrentClass = defaultClass;
            CurrentMenu = defaultMenu;
        }

        public override void OnEnable()
        {
            base.OnEnable();
            // Awake normally has already resolved, so this only catches the case where it has not.
            if (!resolved) Resolve();
            Subscribe();

            // 처음에는 레이아웃도 비활성화 상태(Awake 순서)라서 Resolve() 시점엔 아직 정확한 슬롯을 모른다.
            // 항상 가시화되는 이 시점에 다시 한 번 직업을 맞춰, 직업 버튼이 실제로 눌린 슬롯에 연동되게 한다.
            if (layout != null) CurrentClass = layout.SelectedClass;

            // SelectClass may still replace the layout's class with KNIGHT if that class is
            // locked.
            SelectClass(CurrentClass);
            SelectMenu(CurrentMenu);
        }

        /// <summary>
        /// Unsubscribe is guarded by the subscribed flag, so reaching it from both OnDisable and
        /// OnDestroy is harmless.
        /// </summary>
        void OnDisable() { Unsubscribe(); }
        void OnDestroy() { Unsubscribe(); }

        // ===== PUBLIC =====
        public void Show()
        {
            Show(defaultClass, defaultMenu);
        }

        /// <summary>
        /// If the object was inactive, SetActive triggers OnEnable, which applies the layout class
        /// and the current menu first; the requested type and menu then overwrite them, so content
        /// refreshes twice.
        /// </summary>
        public void Show(GameStruct.CreatureType type, HeroMenu menu)
        {
            if (!gameObject.activeSelf) gameObject.SetActive(true);
            SelectClass(type);
            SelectMenu(menu);
        }

        public void SelectClass(GameStruct.CreatureType type)
        {
            // Out-of-range values are ignored completely and leave the previous class and buttons
            // unchanged.
            if ((int)type < (int)GameStruct.CreatureType.KNIGHT || (int)type > (int)GameStruct.CreatureType.MAGE)
                return;

            // A locked class falls back to KNIGHT, whose own lock is not checked; with no Player
            // instance any in-range type is accepted.
            if (SingletonObject<Player>.Instance != null && !SingletonObject<Player>.Instance.IsClassUnlocked(type))
                type = GameStruct.CreatureType.KNIGHT;

            CurrentClass = type;
            if (layout != null) layout.SetSelectedClass(type);

            // 직업 버튼 강조 (선택된 직업 = fill on / 나머지 = 차함)
            int idx = (int)type - 1;
            RefreshClassButtonStates(idx, GetClassUnlockMask());

            RefreshContent();
            // Looked up lazily here as well, including inactive objects, because the Resolve
            // lookup may have found nothing.
            if (statusPopup == null) statusPopup = FindFirstObjectByType<StatusPopup>(FindObjectsInactive.Include);
            // An open status popup is re-shown with the new class so it follows the selection.
            if (statusPopup != null && statusPopup.gameObject.activeSelf) statusPopup.Show(CurrentClass);
        }

        public void SelectMenu(HeroMenu menu)
        {
            CurrentMenu = menu;

            // Both frames are toggled so exactly one is visible for SKILL or COLLECTION.
            if (skillFrame != null) skillFrame.SetActive(menu == HeroMenu.SKILL);
            if (collectionFrame != null) collectionFrame.SetActive(menu == HeroMenu.COLLECTION);

            // 탭 버튼 강조 (선택 탭은 음각, 나머지는 기본)
            SetTabSelected(btnSkill, menu == HeroMenu.SKILL);
            SetTabSelected(btnCollection, menu == HeroMenu.COLLECTION);

            RefreshContent();
        }

        // ===== REFRESH =====
        void RefreshContent()
        {
            RefreshHeroStatPointNotify();
            UpdateHeroHeader();
            // Any menu other than SKILL is shown as the collection view.
            if (CurrentMenu == HeroMenu.SKILL)
                UpdateSkillView();
            else
                UpdateCollectionView();
        }

        /// <summary>상단 슬롯/영웅 정보 갱신. Stage 영웅창은 시트를 사용하지 않는다.</summary>
        protected virtual void UpdateHeroHeader() { }

        // ===== VIEW: 스킬 =====
        protected virtual void UpdateSkillView()
        {
            // If the frame controller was not found, the skill view silently does nothing.
            if (skillFrameController != null)
                skillFrameController.SetClass(CurrentClass);
        }

        // ===== VIEW: 컬렉션(스킨) =====
        protected virtual void UpdateCollectionView()
        {
            if (costumeFrame != null)
                costumeFrame.SetClass(CurrentClass);
        }

        void SetTabSelected(Button btn, bool selected)
        {
            // The last argument is always false here.
            DeskTabStyle.Apply(btn, selected, false);
        }

        /// <summary>
        /// Builds the style of one class button from its selected and locked flags.
        /// </summary>
        void SetClassButtonState(Button btn, bool selected, bool locked)
        {
            if (btn == null) return;
            // 선택됐거나 잠긴 직업은 비활성화한다. 잠금은 검은 마스크와 Lock32 아이콘으로 표시한다.
            btn.interactable = !(selected || locked);
            // Unlocked buttons, selected or not, are tinted white and locked buttons a dark grey;
            // the selected one stands out only by being non-interactable.
            var g = btn.targetGraphic;
            if (g != null)
                g.color = locked ? new Color(0.35f, 0.35f, 0.38f, 1f) : SelectedClassColor;

            ApplyClassLock(btn, locked);
        }

        /// <summary>팝업과 장비 선택창이 함께 사용하는 직업 잠금 연출.</summary>
        public static void ApplyClassLock(Button btn, bool locked)
        {
            // Shared with other callers, so it depends on nothing in the popup instance.
            if (null == btn) return;

            // The overlay is found by name, so it is created only on the first call for a button
            // and reused afterwards, never duplicated.
            Transform overlay = btn.transform.Find("ClassLockMask");
            if (null == overlay)
            {
                GameObject go = new GameObject("ClassLockMask", typeof(RectTransform), typeof(Image));
                RectTransform mask = go.GetComponent<RectTransform>();
                mask.SetParent(btn.transform, false);
                // Zero offsets with full anchors stretch the mask over the whole button.
                mask.anchorMin = Vector2.zero;
                mask.anchorMax = Vector2.one;
                mask.offsetMin = Vector2.zero;
                mask.offsetMax = Vector2.zero;
                Image maskImage = go.GetComponent<Image>();
                // Semi-transparent black at 55% alpha darkens the button beneath it.
                maskImage.color = new Color(0f, 0f, 0f, 0.55f);
                // The mask does not catch pointer events.
                maskImage.raycastTarget = false;

                GameObject icon = new GameObject("Lock", typeof(RectTransform), typeof(Image));
                RectTransform iconRect = icon.GetComponent<RectTransform>();
                iconRect.SetParent(mask, false);
                // Centred 28×28 icon with preserveAspect, so the sprite keeps its proportions.
                iconRect.anchorMin = iconRect.anchorMax = new Vector2(0.5f, 0.5f);
                iconRect.pivot = new Vector2(0.5f, 0.5f);
                iconRect.anchoredPosition = Vector2.zero;
                iconRect.sizeDelta = new Vector2(28f, 28f);
                Image image = icon.GetComponent<Image>();
                // Without a ResourceManager the icon is created with no sprite.
                if (null != SingletonObject<ResourceManager>.Instance)
                    image.sprite = SingletonObject<ResourceManager>.Instance.GetSpriteFromAtlas("UI_CommonIcon", "Lock32x32");
                image.raycastTarget = false;
                image.preserveAspect = true;
                overlay = go.transform;
            }
            // Unlocking hides the overlay but keeps it for reuse.
            overlay.gameObject.SetActive(locked);
            // Moving it last puts it in front of any children added to the button after it was
            // created.
            if (locked) overlay.SetAsLastSibling();
        }

        // 노티파이 도트를 캐시해 두지 않고 매번 자식 이름으로 찾는다.

        // ===== RESOLVE =====
        void Resolve()
        {
            // 프레임은 InnerFrame(서버 창 비율/위치와 연동되는 컨테이너) 아래에 있다 (기획 5063).
            Transform innerFrame = transform.Find("InnerFrame");

            // Every lookup only fills a null field, so references set in the inspector always take
            // priority over lookups by name.
            if (skillFrame == null && innerFrame != null)
            {
                Transform t = innerFrame.Find("SkillFrame");
                if (t != null) skillFrame = t.gameObject;
            }
            if (collectionFrame == null && innerFrame != null)
            {
                // The collection frame is the child named HeroFrame, and its HeroCostumeFrame
                // component drives the collection view.
                Transform t = innerFrame.Find("HeroFrame");
                if (t != null) collectionFrame = t.gameObject;
            }
            if (costumeFrame == null && collectionFrame != null)
                costumeFrame = collectionFrame.GetComponent<HeroCostumeFrame>();
            if (skillFrameController == null && skillFrame != null)
                skillFrameController = skillFrame.GetComponent<HeroSkillFrame>();

            // 메뉴 탭: 스킬 / 컬렉션 / 편성.
            // HeroMenuFrame은 InnerFrame 내부 좌측에 세로로 배치된다.
            Transform menuFrame = innerFrame != null ? innerFrame.Find("HeroMenuFrame") : null;
            if (btnSkill == null && menuFrame != null)
            {
                Transform t = menuFrame.Find("Button_Skill");
                if (t != null) btnSkill = t.GetComponent<Button>();
            }
            if (btnCollection == null && menuFrame != null)
            {
                Transform t = menuFrame.Find("Button_Collection");
                if (t != null) btnCollection = t.GetComponent<Button>();
            }
            if (btnFormation == null && menuFrame != null)
            {
                Transform t = menuFrame.Find("Button_Formation");
                if (t != null) btnFormation = t.GetComponent<Button>();
            }
            // Fallback when the formation button sits directly under InnerFrame rather than inside
            // HeroMenuFrame.
            if (btnFormation == null && innerFrame != null)
            {
                Transform t = innerFrame.Find("Button_Formation");
                if (t != null) btnFormation = t.GetComponent<Button>();
            }
            // Status and exit buttons are searched under the popup root, not under InnerFrame.
            if (btnStatus == null)
            {
                Transform t = transform.Find("Button_Status");
                if (t != null) btnStatus = t.GetComponent<Button>();
            }
            if (btnExit == null)
            {
                Transform t = transform.Find("Button_Exit");
                if (t != null) btnExit = t.GetComponent<Button>();
            }
            if (layout == null)
            {
                // Searches the parents first, then any instance in the scene, including inactive
                // ones.
                layout = GetComponentInParent<BattlePopupLayoutController>();
                if (layout == null) layout = UnityEngine.Object.FindObjectOfType<BattlePopupLayoutController>(true);
            }
            if (statusPopup == null) statusPopup = FindFirstObjectByType<StatusPopup>(FindObjectsInactive.Include);
            if (formationPopup == null) formationPopup = FindFirstObjectByType<HeroFormationPopup>(FindObjectsInactive.Include);

            // 직업 버튼
            if (classButtons == null || classButtons.Length < ClassButtonNames.Length)
            {
                // A null array or one shorter than five is replaced whole, dropping any partial
                // inspector entries; if ClassFrame is missing, every entry stays null.
                classButtons = new Button[ClassButtonNames.Length];
                Transform classFrame = transform.Find("ClassFrame");
                if (classFrame != null)
                {
                    for (int i = 0; i < ClassButtonNames.Length; i++)
                    {
                        Transform t = classFrame.Find(ClassButtonNames[i]);
                        classButtons[i] = t != null ? t.GetComponent<Button>() : null;
                    }
                }
            }

            // All dots start hidden; RefreshHeroStatPointNotify turns on the ones that apply on
            // the next refresh.
            HideNotifyDots();

            resolved = true;
        }

        void HookListeners()
        {
            if (listenersHooked) return;

            if (btnSkill != null)
                btnSkill.onClick.AddListener(() => OnClickMenu(HeroMenu.SKILL));
            if (btnCollection != null)
                btnCollection.onClick.AddListener(() => OnClickMenu(HeroMenu.COLLECTION));
            if (btnFormation != null)
                btnFormation.onClick.AddListener(() =>
                {
                    // Uses the found formation popup instance, otherwise the static
                    // HeroFormationPopup.Open.
                    PlayButtonSfx();
                    if (formationPopup != null) formationPopup.Show();
                    else HeroFormationPopup.Open();
                });
            if (btnStatus != null)
                btnStatus.onClick.AddListener(() => OnClickStatus());
            if (btnExit != null)
                btnExit.onClick.AddListener(() => OnClickClose());

            if (classButtons != null)
            {
                for (int i = 0; i < classButtons.Length; i++)
                {
                    // Copies the loop index so each lambda captures its own value instead of the
                    // final one.
                    int idx = i;
                    var b = classButtons[i];
                    if (b != null)
                        b.onClick.AddListener(() => OnClickClass((GameStruct.CreatureType)(1 + idx)));
                }
            }

            listenersHooked = true;
        }

        void Subscribe()
        {
            if (subscribed) return;
            // These are static events, so the handlers keep this instance referenced until
            // Unsubscribe removes them.
            Player.RuneChangedEvent += OnRuneChanged;
            Player.HeroLevelChangedEvent += OnHeroStatPointChanged;
            Player.HeroSkillLevelUpEvent += OnHeroStatPointChanged;
            Player.SkillSlotChangedEvent += OnHeroStatPointChanged;
            // This event carries a skill group id, which the adapter below discards.
            Player.SkillLevelUpEvent += OnActiveSkillLevelChanged;
            subscribed = true;
        }

        void Unsubscribe()
        {
            if (!subscribed) return;
            Player.RuneChangedEvent -= OnRuneChanged;
            Player.HeroLevelChangedEvent -= OnHeroStatPointChanged;
            Player.HeroSkillLevelUpEvent -= OnHeroStatPointChanged;
            Player.SkillSlotChangedEvent -= OnHeroStatPointChanged;
            Player.SkillLevelUpEvent -= OnActiveSkillLevelChanged;
            subscribed = false;
        }

        void OnHeroStatPointChanged()
        {
            // Events arriving while the popup is hidden are skipped; the refresh in OnEnable
            // covers them.
            if (!gameObject.activeInHierarchy) return;
            RefreshHeroStatPointNotify();
        }

        void OnActiveSkillLevelChanged(int skillGroupId) => OnHeroStatPointChanged();

        /// <summary>룬 장착/해제 시 알림과 캐릭터 잠금을 즉시 새로고침한다.</summary>
        void OnRuneChanged()
        {
            if (!gameObject.activeInHierarchy) return;
            RefreshHeroStatPointNotify();
            int mask = GetClassUnlockMask();
            // The cached mask lets rune events that change no lock leave the buttons alone.
            if (mask == classUnlockMask) return;
            RefreshClassButtonStates((int)CurrentClass - 1, mask);
        }

        /// <summary>
        /// With no Player every bit is set (31); for example, if only the classes at indices 0 and
        /// 3 are unlocked, the mask is 1 + 8 = 9.
        /// </summary>
        int GetClassUnlockMask()
        {
            int mask = 0;
            for (int i = 0; i < ClassButtonNames.Length; i++)
            {
                GameStruct.CreatureType type = (GameStruct.CreatureType)(1 + i);
                if (SingletonObject<Player>.Instance == null || SingletonObject<Player>.Instance.IsClassUnlocked(type))
                    mask |= 1 << i;
            }
            return mask;
        }

        void RefreshClassButtonStates(int selected, int unlockMask)
        {
            // Cached before the null check, so the cache stays current even when there are no
            // buttons.
            classUnlockMask = unlockMask;
            if (classButtons == null) return;
            for (int i = 0; i < classButtons.Length; i++)
                SetClassButtonState(classButtons[i], i == selected, (unlockMask & (1 << i)) == 0);
        }

        // ===== CALLBACKS =====
        void OnClickMenu(HeroMenu menu)
        {
            PlayButtonSfx();
            SelectMenu(menu);
        }

        void OnClickClass(GameStruct.CreatureType type)
        {
            PlayButtonSfx();
            SelectClass(type);
        }

        void OnClickStatus()
        {
            PlayButtonSfx();
            // 상태창은 전체 화면 팝업이다. 열려 있으면 닫고, 닫혀 있으면 현재 직업으로 연다.
            if (statusPopup == null) return;
            // Acts as a toggle; without a status popup the click only plays the sound.
            if (statusPopup.gameObject.activeSelf) statusPopup.Hide(false);
            else statusPopup.Show(CurrentClass);
        }

        void OnClickClose()
        {
            PlayButtonSfx();
            // When a layout controller exists, it closes the hero popup; otherwise the popup just
            // deactivates itself.
            if (layout != null) layout.CloseHero();
            else gameObject.SetActive(false);
        }

        void PlayButtonSfx()
        {
            if (SingletonObject<SoundManager>.Instance != null)
                SingletonObject<SoundManager>.Instance.PlaySFX("SOUND_SFX_BUTTON");
        }

        void HideNotifyDots()
        {
            HideNotify(btnSkill);
            HideNotify(btnCollection);
            if (classButtons != null)
                for (int i = 0; i < classButtons.Length; i++)
                    HideNotify(classButtons[i]);
        }

        // 버튼 알림은 Nofify 이어도 Notify 로 찾고, Red Dot 스프라이트는 만들지 않는다.
        void HideNotify(Button btn) => SetNotify(btn, false);

        void RefreshHeroStatPointNotify()
        {
            // The skill tab dot follows Player.HasRemainingHeroStatPoint, and is off when there is
            // no Player.
            bool hero = SingletonObject<Player>.Instance != null
                        && SingletonObject<Player>.Instance.HasRemainingHeroStatPoint();
            SetNotify(btnSkill, hero);

            if (classButtons == null) return;
            Player player = SingletonObject<Player>.Instance;
            for (int i = 0; i < classButtons.Length; i++)
            {
                GameStruct.CreatureType type = (GameStruct.CreatureType)(1 + i);
                // For example, a type with value 3 gives heroId 201.
                int heroId = ((int)type - 1) * 100 + 1;
                HeroStatusProperty data = player?.Storage?.GetHeroStatus(type, heroId);
                // A class dot shows only for an unlocked class whose hero status exists and has
                // StatPoint above zero.
                SetNotify(classButtons[i],
                    player != null && player.IsClassUnlocked(type)
                    && data != null && data.StatPoint > 0);
            }
        }

        static void SetNotify(Button btn, bool visible)
        {
            if (btn == null) return;
            // 실제 프리팹의 오타 이름과 표준 이름을 지원한다. 없는 알림은 그대로 두고 런타임에 도트를 만들지 않는다.
            Transform notify = btn.transform.Find("Nofify");
            if (null == notify) notify = btn.transform.Find("Notify");
            // Toggles only on a change; a button with neither child is left as it is.
            if (null != notify && notify.gameObject.activeSelf != visible)
                notify.gameObject.SetActive(visible);
        }
    }
}
