/*
 * Shows the selected hero class's illustration with its level and EXP progress, in a frame that is
 * visible only while the layout controller reports a small popup open and no growth or world menu,
 * cube popup or trade vessel popup is open. Awake fills in any empty inspector references by
 * looking up child paths, hooks the mastery toggle and hides the frame. Each LateUpdate recomputes
 * visibility, turns on the one illustration matching the selected class, and updates the title.
 * RefreshProgress then compares a snapshot of the last drawn values and calls RenderProgress only
 * when something changed. ToggleMastery switches between the hero-level view and the class-mastery
 * view and forces a redraw.
 */
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using GameStruct;

namespace TordeTec
{
    /// <summary>캐릭터 원화 팝업.
    /// 선택 직업의 원화만 켜고, 성장·월드 메뉴나 큐브·무역선 팝업이 열리면 숨긴다.
    /// </summary>
    public class HeroIllustPopup : MonoBehaviour
    {
        [Header("오버라이드 (비우면 이름으로 자동 탐색)")]
        [SerializeField] private GameObject frame;
        /// <summary>
        /// Indexed by class enum value minus one, in the same order as IllustNames when filled by
        /// Resolve.
        /// </summary>
        [SerializeField] private GameObject[] classIllusts;
        [SerializeField] private TextMeshProUGUI title;
        [SerializeField] private TextMeshProUGUI levelText;
        [SerializeField] private TextMeshProUGUI expText;
        /// <summary>
        /// Not serialized; Resolve obtains it from PendingStageRewardUi.EnsurePendingLabel next to
        /// expText.
        /// </summary>
        private TextMeshProUGUI pendingExpText;
        [SerializeField] private Image expFill;
        [SerializeField] private Button masteryToggle;
        [SerializeField] private TextMeshProUGUI masteryToggleLabel;
        [SerializeField] private GameObject masteryToggleLock;
        [SerializeField] private DeskTooltipTrigger masteryToggleTooltip;
        [SerializeField] private GameObject masteryActions;
        [SerializeField] private TextMeshProUGUI masteryPoints;
        [SerializeField] private Button masteryEnhance;
        [SerializeField] private TextMeshProUGUI masteryEnhanceLabel;
        [SerializeField] private DeskTooltipTrigger masteryEnhanceTooltip;
        /// <summary>
        /// Snapshot of the last rendered state. The sentinel start values (-1, MinValue) cannot
        /// match real data, so the first refresh always draws.
        /// </summary>
        private long shownMasteryExp = -1;
        private int shownMasteryLevel = -1;
        private int shownMasteryPoints = -1;
        private int shownLanguage = -1;
        /// <summary>
        /// Only takes effect while the hero's mastery is unlocked; otherwise the hero-level view is
        /// drawn regardless.
        /// </summary>
        private bool masteryPreferred;
        /// <summary>
        /// Built lazily on the first mastery render and then reused.
        /// </summary>
        private GameStruct.ClassMasteryRules masteryRules;
        private int shownLevel = int.MinValue;
        private long shownCommittedExp = long.MinValue;
        private long shownPendingExp = long.MinValue;
        private bool shownUnlocked;

        private BattlePopupLayoutController layout;
        private GameStruct.CreatureType shownType;

        /// <summary>프레임이 지금 화면에 보이는지.</summary>
        public bool IsFrameVisible
        {
            get { return frame != null && frame.activeSelf; }
        }
        /// <summary>
        /// Position i corresponds to class value i + 1, so class value 1 maps to "Illust_Knight".
        /// </summary>
        private static readonly string[] IllustNames =
        {
            "Illust_Knight", "Illust_Warrior", "Illust_Assassin", "Illust_Archer", "Illust_Mage"
        };

        /// <summary>
        /// Resolve runs first so the toggle, enhance button and frame fields are populated before
        /// they are used here.
        /// </summary>
        private void Awake()
        {
            Resolve();
            if (this.masteryToggle != null) this.masteryToggle.onClick.AddListener(ToggleMastery);
            // RenderProgress sets this to false again on every render, so the enhance button is
            // never made clickable here.
            if (this.masteryEnhance != null) this.masteryEnhance.interactable = false;
            // The frame starts hidden; LateUpdate shows it once the visibility conditions hold.
            if (frame != null && frame.activeSelf) frame.SetActive(false);
        }

        /// <summary>
        /// LateUpdate runs after all Update calls, so menu and popup state changed this frame is
        /// already reflected.
        /// </summary>
        private void LateUpdate()
        {
            if (layout == null || frame == null) return;

            bool show = layout.IsSmallPopupOpen()
                && !layout.IsMenuOpen(UIMainMenu.MenuType.GROWTH)
                && !layout.IsMenuOpen(UIMainMenu.MenuType.WORLD)
                && !CubePopup.IsOpen
                && !TradeVesselPopup.IsOpen;
            // Calls SetActive only on a change in state.
            if (frame.activeSelf != show) frame.SetActive(show);
            if (!show) return;

            // For example, class value 3 gives idx 2, the "Illust_Assassin" slot. A class value of
            // 0 gives -1, which matches no slot, so every illustration is hidden.
            int idx = (int)layout.SelectedClass - 1;
            // A null array also skips the title and progress refresh below.
            if (classIllusts == null) return;
            for (int i = 0; i < classIllusts.Length; i++)
            {
                GameObject go = classIllusts[i];
                if (go != null && go.activeSelf != (i == idx)) go.SetActive(i == idx);
            }

            if (title != null
                && SingletonObject<DataGame>.Instance != null
                && SingletonObject<DataText>.Instance != null)
            {
                string name = SingletonObject<DataGame>.Instance.GetHeroClassText(layout.SelectedClass);
                // Assigns only a non-empty name that differs from the current text, so an
                // unchanged title is not rewritten every frame.
                if (!string.IsNullOrEmpty(name) && title.text != name) title.text = name;
            }
            RefreshProgress(layout.SelectedClass);
        }

        private void RefreshProgress(GameStruct.CreatureType type)
        {
            if (levelText == null || expText == null || expFill == null || SingletonObject<Player>.Instance == null || SingletonObject<Player>.Instance.Storage == null
                || SingletonObject<DataGame>.Instance == null
                || SingletonObject<DataText>.Instance == null) return;

            // The base hero id for a class is (class - 1) * 100 + 1; for example, class 3 gives
            // 201.
            int heroId = ((int)type - 1) * 100 + 1;
            HeroStatusProperty hero = SingletonObject<Player>.Instance.Storage.GetHeroStatus(type, heroId);
            GameStruct.CreatureData data = SingletonObject<DataGame>.Instance.CommonData.GetCreature(heroId);
            if (hero == null || data == null) return;
            long committed = hero.Exp;
            bool unlocked = GameStruct.ClassMasteryRules.IsUnlocked(hero);
            // The pending amount comes from the mastery source only when mastery is both preferred
            // and unlocked, matching the view RenderProgress will choose.
            long pending = this.masteryPreferred && unlocked
                ? SingletonObject<Player>.Instance.GetPendingClassMasteryExp(type, hero)
                : SingletonObject<Player>.Instance.GetPendingLeagueHeroExp(type, hero);
            // Language is part of the snapshot so that localized labels redraw after a language
            // change.
            int language = (int)SingletonObject<DataGame>.Instance.clientStoredData.Language;
            // Returns early when every displayed input is unchanged, so most frames skip
            // rendering.
            if (shownType == type && shownLevel == hero.Level
                && shownCommittedExp == committed && shownPendingExp == pending
                && shownMasteryExp == hero.MasteryExp && shownMasteryLevel == hero.MasteryLevel
                && shownMasteryPoints == hero.MasteryPoints && shownLanguage == language
                && shownUnlocked == unlocked) return;
            shownType = type; shownLevel = hero.Level; shownCommittedExp = committed;
            shownPendingExp = pending; shownMasteryExp = hero.MasteryExp;
            shownMasteryLevel = hero.MasteryLevel; shownMasteryPoints = hero.MasteryPoints;
            shownLanguage = language; shownUnlocked = unlocked;
            RenderProgress(hero, pending, data.Grade);
        }
        /// <summary>
        /// Clicks are ignored while locked, judged by the last rendered state. Resetting shownType
        /// to 0 breaks the snapshot match for any selected class other than 0, which forces the
        /// next refresh to redraw in the new mode.
        /// </summary>
        private void ToggleMastery() { if (!shownUnlocked) return; this.masteryPreferred = !this.masteryPreferred; shownType = (GameStruct.CreatureType)0; }

        private void RenderProgress(HeroStatusProperty hero, long pendingExp, GameStruct.ItemGrade grade)
        {
            bool unlocked = GameStruct.ClassMasteryRules.IsUnlocked(hero);
            bool mastery = this.masteryPreferred && unlocked;
            if (this.masteryToggle != null) this.masteryToggle.interactable = unlocked;
            if (this.masteryToggleLock != null) this.masteryToggleLock.SetActive(!unlocked);
            if (this.masteryToggleLabel != null) this.masteryToggleLabel.text = SingletonObject<DataText>.Instance.GetText(mastery ? "TEXT_MASTERY_HERO_LEVEL" : "TEXT_CLASS_MASTERY");
            if (this.masteryToggleTooltip != null) this.masteryToggleTooltip.SetText(unlocked ? "TEXT_MASTERY_SWITCH_TOOLTIP" : "TEXT_MASTERY_UNLOCK_TOOLTIP", true, null);
            if (this.masteryActions != null) this.masteryActions.SetActive(mastery);
            if (this.masteryEnhance != null) this.masteryEnhance.interactable = false;
            if (this.masteryEnhanceLabel != null) this.masteryEnhanceLabel.text = SingletonObject<DataText>.Instance.GetText("TEXT_ENHANCEMENT");
            if (this.masteryEnhanceTooltip != null) this.masteryEnhanceTooltip.SetText("TEXT_MASTERY_ENHANCE_TOOLTIP", true, null);
            if (mastery)
            {
                if (this.masteryRules == null)
                    this.masteryRules = new GameStruct.ClassMasteryRules(SingletonObject<DataGame>.Instance.CommonData.GetRuleServer);
                this.levelText.text = SingletonObject<DataText>.Instance.GetText("TEXT_CLASS_MASTERY") + " Lv. " + hero.MasteryLevel.ToString("N0");
                if (this.masteryPoints != null) this.masteryPoints.text = SingletonObject<DataText>.Instance.GetTextValue("TEXT_MASTERY_POINTS", hero.MasteryPoints.ToString("N0"));
                // A required EXP of 0 for the current mastery level is treated as max. The bar is
                // then full, and the text shows MAX followed by the banked EXP beyond the level
                // total.
                long currentLevelExp = this.masteryRules.RequiredExp(hero.MasteryLevel);
                // Progress within the level is MasteryExp minus TotalExp(level), floored at 0. For
                // example, MasteryExp 1,500, TotalExp 1,000 and required 800 give "EXP  500 / 800"
                // and a fill of 0.625.
                long currentProgress = System.Math.Max(0, hero.MasteryExp - this.masteryRules.TotalExp(hero.MasteryLevel));
                string visibleText = currentLevelExp == 0 ? "MAX · " + SingletonObject<DataText>.Instance.GetTextValue("TEXT_MASTERY_BANKED", currentProgress.ToString("N0")) : string.Format("EXP  {0:N0} / {1:N0}", currentProgress, currentLevelExp);
                // The pending label gets a value only when pendingExp is positive; otherwise null
                // is passed.
                PendingStageRewardUi.Apply(this.expText, this.pendingExpText, visibleText, pendingExp > 0 ? pendingExp.ToString("N0") : null);
                this.expFill.fillAmount = currentLevelExp == 0 ? 1f : Mathf.Clamp01((float)((double)currentProgress / currentLevelExp));
                return;
            }
            long committed = hero.Exp;
            this.levelText.text = string.Format("Lv. {0:N0}", hero.Level);
            // Level 100 or above shows MAX with a full bar and no pending value.
            if (hero.Level >= 100)
            {
                PendingStageRewardUi.Apply(this.expText, this.pendingExpText, "MAX", null);
                this.expFill.fillAmount = 1f;
                return;
            }
            GameStruct.CommonData commonData = SingletonObject<DataGame>.Instance.CommonData;
            double levelTotal = commonData.GetLevelTotalEXP(hero.Level, grade);
            double levelRequired = commonData.GetLevelRequireEXP(hero.Level + 1, grade);
            // inLevel is clamped to the range from 0 to levelRequired. For example, levelTotal
            // 2,000, required 500 and committed 2,300 give 300 / 500 and a fill of 0.6. Committed
            // 3,000 clamps to 500 / 500.
            double inLevel = System.Math.Max(0, committed - levelTotal);
            inLevel = System.Math.Min(inLevel, levelRequired);
            string committedText = string.Format("EXP  {0:N0} / {1:N0}", System.Math.Floor(inLevel), levelRequired);
            PendingStageRewardUi.Apply(this.expText, this.pendingExpText, committedText, pendingExp > 0 ? pendingExp.ToString("N0") : null);
            // A required EXP of 0 shows a full bar instead of dividing by zero.
            this.expFill.fillAmount = levelRequired > 0 ? Mathf.Clamp01((float)(inLevel / levelRequired)) : 1f;
        }
        /// <summary>
        /// Inspector-assigned references take precedence; each lookup below only fills a field that
        /// is still null.
        /// </summary>
        private void Resolve()
        {
            if (layout == null)
            {
                // Searches the parents first, then falls back to a scene-wide search that includes
                // inactive objects.
                layout = GetComponentInParent<BattlePopupLayoutController>();
                if (layout == null)
                    layout = FindFirstObjectByType<BattlePopupLayoutController>(FindObjectsInactive.Include);
            }

            if (frame == null)
            {
                Transform f = this.transform.Find("Frame");
                if (f != null) frame = f.gameObject;
            }

            // A missing or too-short array is replaced entirely by name lookups, which also
            // discards any entries that were already assigned. Without a frame, the array is left
            // as it is.
            if (classIllusts == null || classIllusts.Length < IllustNames.Length)
            {
                if (frame != null)
                {
                    classIllusts = new GameObject[IllustNames.Length];
                    for (int i = 0; i < IllustNames.Length; i++)
                    {
                        Transform c = frame.transform.Find(IllustNames[i]);
                        classIllusts[i] = c != null ? c.gameObject : null;
                    }
                }
            }

            // These lookups need the frame, since every path is relative to it.
            if (title == null && frame != null)
            {
                Transform t = frame.transform.Find("TitleBanner/Title");
                if (t != null) title = t.GetComponent<TextMeshProUGUI>();
            }
            if (levelText == null && frame != null)
            {
                Transform t = frame.transform.Find("Progress/Level");
                if (t != null) levelText = t.GetComponent<TextMeshProUGUI>();
            }
            if (expText == null && frame != null)
            {
                Transform t = frame.transform.Find("Progress/ExpText");
                if (t != null) expText = t.GetComponent<TextMeshProUGUI>();
            }
            // Runs on every Resolve call, whether or not expText was found.
            this.pendingExpText = PendingStageRewardUi.EnsurePendingLabel(this.expText, "PendingExp", new Vector2(0f, 25f), 14f);
            if (expFill == null && frame != null)
            {
                Transform t = frame.transform.Find("Progress/ExpBar/Fill");
                if (t != null) expFill = t.GetComponent<Image>();
            }
        }
    }
}
