/*
 * Shows a small HUD of downed heroes, one slot for each hero waiting to revive, each with a
 * portrait and a revive progress bar. It also writes a death line to the game log. Ensure places a
 * single instance under "Canvas Main" and aligns it with the battle band. The static hero death,
 * revive and battle change events feed an ordered entry list, and entry i is drawn in pre-placed
 * slot i. Update refreshes the bar fills every frame and drops heroes whose objects were
 * destroyed. Slots are found once in Awake, so the list can never hold more entries than slots
 * that were found.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using GameStruct;

namespace TordeTec
{
    public class BattleReviveHud : MonoBehaviour
    {
        /// <summary>
        /// Shared by Ensure, set in Awake and cleared in OnDestroy only when it still points at
        /// this object, so a stale HUD being destroyed cannot null out a newer one.
        /// </summary>
        private static BattleReviveHud _instance;

        /// <summary>
        /// A downed hero in display order; the list index is also the slot index.
        /// </summary>
        private class Entry
        {
            public Character hero;
        }

        private class BakedSlot
        {
            public GameObject go;
            public RectTransform rect;
            /// <summary>
            /// anchoredPosition as it was when the slot was bound; the stage offset is always added
            /// to this value, so repeated refreshes never pile up.
            /// </summary>
            public Vector2 authoredPosition;
            public UnityEngine.UI.Image portrait;
            public UnityEngine.UI.Image fill;
        }

        private readonly List<Entry> _entries = new List<Entry>();
        private readonly List<BakedSlot> _slots = new List<BakedSlot>();
        /// <summary>
        /// Caps both the slot search in bindBakedSlots and the entry count in addEntry.
        /// </summary>
        private const int MAX_ENTRIES = 4;
        /// <summary>
        /// Horizontal shift applied to every slot on league act boss stages, for example an
        /// authored x of 10 becomes 106.
        /// </summary>
        private const float ACT_BOSS_SLOT_X_OFFSET = 96f;
        private RectTransform _root;
        private RectTransform _band;

        /// <summary>
        /// Canvas Main 밑에 HUD 패널을 보장한다(없으면 생성).
        /// 반복 호출해도 안전하다.
        /// </summary>
        public static void Ensure()
        {
            GameObject canvas = FindCanvasMain();
            if (null == canvas) return; // Canvas Main이 없는 구간

            // 인스턴스 레퍼런스를 잃은 기존 HUD는 비활성 상태일 수 있으므로
            // inactive 포함 검색으로 회수해 재활성화한다 — 이중 생성을 막는다.
            if (null == _instance)
            {
                // The lookup includes inactive objects, so a HUD that was disabled but not
                // destroyed is reused instead of being created a second time.
                BattleReviveHud orphan = UnityEngine.Object.FindFirstObjectByType<BattleReviveHud>(FindObjectsInactive.Include);
                if (null != orphan)
                {
                    if (!orphan.gameObject.activeSelf)
                        orphan.gameObject.SetActive(true);
                    _instance = orphan;
                }
            }

            if (null != _instance)
            {
                // SetParent with false keeps local layout values, so applyAnchor alone decides the
                // final placement under the canvas.
                if (_instance.transform.parent != canvas.transform)
                    _instance.transform.SetParent(canvas.transform, false);
                // band가 캔버스 재생성으로 파괴됐으면 새 인스턴스에서 다시 찾는다.
                _instance._band = FindBand(canvas);
                _instance.applyAnchor();
                return;
            }

            // AddComponent runs Awake at once, and Awake's applyAnchor falls back to centring
            // because _band is still null. The two lines after it then set the band and apply the
            // layout again.
            GameObject go = new GameObject("BattleReviveHud", typeof(RectTransform));
            go.transform.SetParent(canvas.transform, false);
            _instance = go.AddComponent<BattleReviveHud>();
            _instance._band = FindBand(canvas);
            _instance.applyAnchor();
        }

        /// <summary>
        /// "Canvas Main"을 찾는다. 1차는 GameObject.Find, 2차는
        /// Resources.FindObjectsOfTypeAll로 탐색하며 씬에 속하지 않은 오브젝트는 거른다.
        /// </summary>
        private static GameObject FindCanvasMain()
        {
            GameObject canvas = GameObject.Find("Canvas Main");
            if (null != canvas)
                return canvas;

            // GameObject.Find only returns active objects, so this second pass also reaches an
            // inactive canvas. It also returns assets and prefabs, which the scene check below
            // removes.
            Canvas[] all = Resources.FindObjectsOfTypeAll<Canvas>();
            for (int i = 0; i < all.Length; i++)
            {
                GameObject go = all[i].gameObject;
                if ("Canvas Main" != go.name)
                    continue;
                if (!go.scene.IsValid())
                    continue; // 씬에 속하지 않은 오브젝트
                return go;
            }
            return null;
        }

        /// <summary>
        /// 캔버스에서 전투 영역 밴드 RT를 찾는다.
        /// </summary>
        private static RectTransform FindBand(GameObject canvas)
        {
            if (null == canvas) return null;
            // Only a direct child named "RawImage" is searched; the as cast gives null if it has
            // no RectTransform, and applyAnchor then centres the HUD.
            return canvas.transform.Find("RawImage") as RectTransform;
        }

        /// <summary>
        /// 전투 영역 밴드와 같은 앵커/피벗/상대 위치로 동기화한다 — 캔버스가
        /// Free-aspect/울트라와이드로 폭이 바뀌어도 항상 밴드 내 HUD 좌표가 유지된다.
        /// </summary>
        private void applyAnchor()
        {
            // Ensure can call this before Awake has cached the RectTransform, so it is fetched
            // lazily here.
            if (null == _root)
                _root = GetComponent<RectTransform>();

            if (null != _band)
            {
                _root.anchorMin = _band.anchorMin;
                _root.anchorMax = _band.anchorMax;
                _root.pivot = _band.pivot;
                _root.anchoredPosition = _band.anchoredPosition;
                _root.sizeDelta = _band.sizeDelta;
            }
            else // 밴드가 없는 씬 폴백: 캔버스 중앙
            {
                // sizeDelta is left as it was, so after the band disappears the HUD keeps the last
                // size it copied.
                _root.anchorMin = _root.anchorMax = new Vector2(0.5f, 0.5f);
                _root.pivot = new Vector2(0.5f, 0.5f);
                _root.anchoredPosition = Vector2.zero;
            }
        }

        private void Awake()
        {
            // Awake claims the singleton slot even if Ensure has not run yet, which lets a HUD
            // placed in the scene work without it.
            _instance = this;
            _root = GetComponent<RectTransform>();
            bindBakedSlots();
            applyAnchor();
            // These are static events; OnDestroy unsubscribes each one so a destroyed HUD is never
            // called again.
            Character.HeroDiedEvent += onHeroDied;
            Character.HeroRevivedEvent += onHeroRevived;
            Battle.BattleChangedEvent += onBattleChanged;
        }

        private void OnDestroy()
        {
            Character.HeroDiedEvent -= onHeroDied;
            Character.HeroRevivedEvent -= onHeroRevived;
            Battle.BattleChangedEvent -= onBattleChanged;
            if (_instance == this)
                _instance = null;
        }

        private void onBattleChanged(BattleContentsType type)
        {
            // 전투 (재)시작 시 HUD를 비운다.
            clearAll();
        }

        private void onHeroDied(Character hero, string killerName)
        {
            if (null == hero) return;
            addEntry(hero);
            // The log line is written even when the entry was not added because all slots were
            // full.
            GameLog.Add(GameLogCategory.HeroDeath, buildDeathMessage(hero, killerName));
        }

        private void onHeroRevived(Character hero)
        {
            removeEntry(hero);
        }

        private void addEntry(Character hero)
        {
            // Removing first means a hero who dies again moves to the end of the list instead of
            // taking two slots.
            removeEntry(hero); // 중복 방지
            // If no slots were found, the cap is zero and no entry is ever kept; with all four
            // slots present, a fifth death is ignored.
            if (_entries.Count >= Mathf.Min(MAX_ENTRIES, _slots.Count))
                return; // 슬롯 수를 넘지 않도록 상한
            _entries.Add(new Entry { hero = hero });
            refreshViews();
        }

        private void removeEntry(Character hero)
        {
            // Walking backwards keeps RemoveAt from shifting an unvisited element into the current
            // index.
            for (int i = _entries.Count - 1; i >= 0; i--)
            {
                if (_entries[i].hero == hero)
                    _entries.RemoveAt(i);
            }
            refreshViews();
        }

        private void clearAll()
        {
            _entries.Clear();
            refreshViews();
        }

        private void bindBakedSlots()
        {
            _slots.Clear();
            for (int i = 0; i < MAX_ENTRIES; i++)
            {
                // Only direct children named ReviveSlot_0 to ReviveSlot_3 are used, and a missing
                // index is skipped, so later slots move down to fill the gap in _slots.
                Transform go = transform.Find("ReviveSlot_" + i);
                if (null == go) continue;

                RectTransform rect = go as RectTransform;
                UnityEngine.UI.Image portrait = go.Find("Portrait")?.GetComponent<UnityEngine.UI.Image>();
                UnityEngine.UI.Image fill = go.Find("BarBg/Fill")?.GetComponent<UnityEngine.UI.Image>();
                // A slot without a portrait or a BarBg/Fill image is left out entirely, so later
                // code can use both without checks.
                if (null == rect || null == portrait || null == fill) continue;

                go.gameObject.SetActive(false);
                _slots.Add(new BakedSlot
                {
                    go = go.gameObject,
                    rect = rect,
                    authoredPosition = rect.anchoredPosition,
                    portrait = portrait,
                    fill = fill,
                });
            }
            if (_slots.Count != MAX_ENTRIES)
                Debug.LogError($"[BattleReviveHud] Main.unity baked slots missing: {_slots.Count}/{MAX_ENTRIES}");
        }

        private void refreshViews()
        {
            applyStageOffset();
            for (int i = 0; i < _slots.Count; i++)
            {
                // Slots beyond the entry count are hidden; a slot is shown only while its entry
                // has a live hero.
                bool active = i < _entries.Count && null != _entries[i].hero;
                var slot = _slots[i];
                slot.go.SetActive(active);
                if (!active) continue;
                slot.portrait.sprite = getHeroSprite(_entries[i].hero);
                slot.fill.fillAmount = _entries[i].hero.ReviveProgress01;
            }
        }

        private void applyStageOffset()
        {
            Vector2 offset = Vector2.zero;
            // The stored stage number is the first reserved client value, and the offset applies
            // only during league battles on an act boss stage; otherwise the offset is zero and
            // slots return to their authored positions.
            if (null != SingletonObject<Battle>.Instance
                && BattleContentsType.LEAGUE == SingletonObject<Battle>.Instance.BattleContentsType
                && null != SingletonObject<DataGame>.Instance
                && LeagueStage.IsActBossStage(SingletonObject<DataGame>.Instance.clientStoredData.ReservedIntValues[0]))
                offset = new Vector2(ACT_BOSS_SLOT_X_OFFSET, 0f);

            for (int i = 0; i < _slots.Count; i++)
            {
                var slot = _slots[i];
                slot.rect.anchoredPosition = slot.authoredPosition + offset;
            }
        }

        private void Update()
        {
            // 부활 진행도를 매 프레임 갱신한다.
            bool pruned = false;
            // Backwards for safe RemoveAt. A removed entry shifts the later ones down by one slot,
            // so refreshViews repaints portraits only when something was pruned.
            for (int i = _entries.Count - 1; i >= 0; i--)
            {
                Entry e = _entries[i];
                if (null == e.hero)
                {
                    // 파괴된 영웅 정리(파괴된 오브젝트의 == null은 true)
                    _entries.RemoveAt(i);
                    pruned = true;
                    continue;
                }
                // Defensive: entries past the slot count have no bar to update.
                if (i >= _slots.Count)
                    continue;
                _slots[i].fill.fillAmount = e.hero.ReviveProgress01;
            }
            if (pruned)
                refreshViews();
        }

        private string buildDeathMessage(Character hero, string killerName)
        {
            // Stays empty when no creature data matches, and then subjectJosa adds no particle
            // either.
            string heroName = "";
            if (SingletonObject<DataGame>.Instance.CommonData
                .GetCreature(hero.CreatureId) is GameStruct.CreatureData cd)
                heroName = SingletonObject<DataText>.Instance.GetText(cd.NameAlias);

            // The name and its particle form the subject argument that fills the localized
            // incapacitated message.
            string subject = heroName + subjectJosa(heroName);
            string text = SingletonObject<DataText>.Instance
                .GetTextValue("TEXT_HERO_INCAPACITATED", subject);

            // A non-empty killer name is appended in parentheses, for example "... (Goblin)"; null
            // or empty adds nothing.
            if (!string.IsNullOrEmpty(killerName))
                text += " (" + killerName + ")";
            return text;
        }

        /// <summary>종성 유무 기반 주격조사(가/이).</summary>
        private static string subjectJosa(string name)
        {
            if (string.IsNullOrEmpty(name))
                return "";
            char last = name[name.Length - 1];
            // Hangul syllables are laid out in groups of 28 finals, so an offset divisible by 28
            // has no final consonant. For example, 0xAC00 gives offset 0 and so "가", while 0xAC01
            // gives offset 1 and so "이".
            if (last >= 0xAC00 && last <= 0xD7A3) // 한글 음절 구간
                return ((last - 0xAC00) % 28 == 0) ? "가" : "이";
            return ""; // 비한글 이름: 조사 생략
        }

        private Sprite getHeroSprite(Character hero)
        {
            // Returning null leaves the portrait Image with no sprite rather than throwing.
            if (null == SingletonObject<ResourceManager>.Instance) return null;
            if (!(SingletonObject<DataGame>.Instance.CommonData
                .GetCreature(hero.CreatureId) is GameStruct.CreatureData cd))
                return null;
            return SingletonObject<ResourceManager>.Instance
                .GetSpriteFromAtlas("UI_HeroStanding", cd.IconImg);
        }
    }
}
