/*
 * Runs the bottom menu bar of six tabs indexed by MenuType, each with a button, selected
 * background, frame, lock overlay and two badges held in parallel inspector arrays. Awake wires
 * the buttons and subscribes to battle, contents-open, tutorial shortcut and tutorial completion
 * events. ChangeMenu applies lock, league-only and popup rules before toggling currentType, and
 * updateMenu redraws highlights from it. Lock overlays follow the tutorial quest id through the
 * static IsMenuLocked, and Update polls badge state every frame. Most methods return early unless
 * MenuArraysReady confirms every array covers all six tabs.
 */
using DG.Tweening;
using GSPacketIdl;
using Spine.Unity;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.UI.Extensions;
using GameStruct;

namespace TordeTec
{
    public class UIMainMenu : MonoBehaviour
	{
        /// <summary>
        /// Values 0 to 5 index every array below; NONE (-1) means no tab is selected and is never
        /// used as an index.
        /// </summary>
        public enum MenuType {
            NONE = -1,
            HERO,
            INVENTORY,
            GROWTH,
            WORLD,
            CONTENT,
            RANKING,
        }

        public GameObject[] menuList;
        public GameObject[] menuSelectedBgList;
        public GameObject[] frameList;
        public GameObject[] lockList;

        public GameObject[] notificationList;
        public GameObject[] notification2List;

        public MenuType currentType = MenuType.NONE;
        /// <summary>
        /// Last result of a local ChangeMenu, restored by BattleChanged when a league battle starts
        /// with nothing selected.
        /// </summary>
        public MenuType prevType = MenuType.NONE;

        /// <summary>
        /// When assigned, real tabs are handed to this controller instead of changing currentType.
        /// </summary>
        [SerializeField] BattlePopupLayoutController popupLayout;

        BattleContentsType battleType = BattleContentsType.NONE;

        /// <summary>
        /// Needs RANKING + 1 = 6 entries in each array; single entries may still be null and are
        /// skipped where used.
        /// </summary>
        bool MenuArraysReady()
        {
            int need = (int)MenuType.RANKING + 1;
            return menuList != null && menuList.Length >= need
                && menuSelectedBgList != null && menuSelectedBgList.Length >= need
                && frameList != null && frameList.Length >= need
                && lockList != null && lockList.Length >= need
                && notificationList != null && notificationList.Length >= need
                && notification2List != null && notification2List.Length >= need;
        }

        public static bool IsMenuLocked(MenuType type)
        {
            return IsMenuLocked(type, GetTutorialLockProgress());
        }

        /// <summary>
        /// Falls back to AchievementDataId.NONE when no Player exists, which IsMenuLocked then
        /// compares like any other id.
        /// </summary>
        public static AchievementDataId GetTutorialLockProgress()
        {
            if (Player.Instance == null)
            {
                return AchievementDataId.NONE;
            }
            return Player.Instance.GetCurrentTutorialQuestId();
        }

        /// <summary>
        /// Compares the numeric quest id with a threshold per tab: HERO below 713, WORLD below 715,
        /// INVENTORY below 721. With id 714, HERO is open while WORLD and INVENTORY stay locked.
        /// GROWTH, CONTENT and RANKING are never locked, and any other type counts as locked.
        /// </summary>
        public static bool IsMenuLocked(MenuType type, AchievementDataId currentTutorialId)
        {
            switch (type)
            {
                case MenuType.HERO:
                    return (int)currentTutorialId < 713;
                case MenuType.INVENTORY:
                    return (int)currentTutorialId < 721;
                case MenuType.GROWTH:
                case MenuType.CONTENT:
                case MenuType.RANKING:
                    return false;
                case MenuType.WORLD:
                    return (int)currentTutorialId < 715;
            }
            return true;
        }

        /// <summary>
        /// Red is never raised here; blue shows on HERO when stat points remain and on INVENTORY
        /// when a gear collection reward is available.
        /// </summary>
        public static void GetNotificationState(MenuType type, out bool red, out bool blue)
        {
            red = false;
            blue = false;
            switch (type)
            {
                case MenuType.HERO:
                    blue = Player.Instance != null && Player.Instance.HasRemainingHeroStatPoint();
                    break;
                case MenuType.INVENTORY:
                    blue = ContentsNotification.Instance != null
                        && ContentsNotification.Instance.IsContentsAvailable(NotificationType.GEAR_COLLECTION_REWARD);
                    break;
            }
        }

        private void Awake() {
            Battle.BattleChangedEvent += this.BattleChanged;
            ConfirmPanel.ContentsOpenEvent += this.moveMenu;
            Player.TutorialQuestShortCutEvent += this.openContents;
            Player.TutorialCompletedEvent += this.processTutorial;

            if (!MenuArraysReady())
            {
                return;
            }

            // A per-iteration copy so each listener keeps its own tab.
            for (var i = MenuType.HERO; i <= MenuType.RANKING; ++i)
            {
                MenuType tempType = i;
                if (menuList[(int)i] == null) { continue; }
                menuList[(int)i].GetComponent<Button>().onClick.AddListener(() => {
                    ChangeMenu(tempType);
                    SoundManager.Instance.PlaySFX("SOUND_SFX_BUTTON");
                });
            }
        }

        /// <summary>
        /// Badges start hidden; Update sets them again from GetNotificationState each frame.
        /// </summary>
        private void Start() {
            updateMenu();

            foreach (var obj in notificationList)
            {
                if (obj != null) { obj.SetActive(false); }
            }
            foreach (var obj in notification2List)
            {
                if (obj != null) { obj.SetActive(false); }
            }

            updateLock();
        }

        /// <summary>
        /// In league battles a tab cleared by an earlier battle change comes back from prevType;
        /// any other type clears the selection. Outside hunting battles, all labels are then tinted
        /// grey and the backgrounds hidden, after updateMenu already set them white.
        /// </summary>
        void BattleChanged(BattleContentsType type)
        {
            battleType = type;

            if(BattleContentsType.LEAGUE == type ||
                BattleContentsType.LEAGUE_USER == type)
            {
                if(MenuType.NONE != prevType &&
                    MenuType.NONE == currentType)
                {
                    currentType = prevType;
                    updateMenu();
                }
            }
            else
            {
                currentType = MenuType.NONE;
                updateMenu();
            }

            if (BattleContentsType.HUNTING_BOSS != battleType &&
                BattleContentsType.HUNTING_NORMAL != battleType)
            {
                Color textColor;
                ColorUtility.TryParseHtmlString("#B7B7B7", out textColor);

                foreach (var obj in menuList)
                {
                    obj.transform.Find("Text").gameObject.GetComponent<TextMeshProUGUI>().color = textColor;
                }

                foreach (var obj in menuSelectedBgList)
                {
                    obj.SetActive(false);
                }
            }
        }

		public void Hide() {
			currentType = MenuType.NONE;
			updateMenu();
		}

        /// <summary>
        /// Ignored while league UI is locked, with incomplete arrays, for a tutorial-locked tab, or
        /// outside LEAGUE and LEAGUE_USER battles, the last with a notification. Clicking the open
        /// tab closes it unless notClose is true, so a shortcut to an already open HERO tab keeps
        /// it open. prevType then records the result, even NONE.
        /// </summary>
        public void ChangeMenu(MenuType type, bool notClose = false) {
            if (PopupManager.IsLeagueUiLocked)
            {
                return;
            }

            if (!MenuArraysReady())
            {
                return;
            }

            if (-1 < (int)type && IsMenuLocked(type))
            {
                return;
            }

            if(BattleContentsType.LEAGUE != Battle.Instance.BattleContentsType &&
                BattleContentsType.LEAGUE_USER != Battle.Instance.BattleContentsType)
            {
                Popup.Notification(DataText.Instance.GetText("TEXT_CANNOT_USE_CONTENTS_DURING_BATTLE_CHALLENGE"));
                return;
            }

            // Real tabs go to the controller, leaving currentType, prevType and highlights
            // unchanged; NONE always takes the local path.
            if (null != popupLayout && MenuType.NONE != type)
            {
                popupLayout.OnMenuButton(type);
            }
            else
            {
                if (currentType == type)
                {
                    if(notClose)
                    {
                        return;
                    }
                    currentType = MenuType.NONE;
                }
                else
                {
                    currentType = type;
                }

                prevType = currentType;
                updateMenu();
            }
        }

        /// <summary>
        /// Resets every label to white and interactable and hides all backgrounds and frames, then
        /// shows the current tab in yellow with its background and frame.
        /// </summary>
        void updateMenu() {
            if (!MenuArraysReady())
            {
                return;
            }

            Color textColor;

            ColorUtility.TryParseHtmlString("#FFFFFF", out textColor);

            foreach (var obj in menuList)
            {
                if (obj == null) { continue; }
                obj.transform.Find("Text").gameObject.GetComponent<TextMeshProUGUI>().color = textColor;
                obj.GetComponent<Button>().interactable = true;
            }

            foreach (var obj in menuSelectedBgList)
            {
                if (obj != null) { obj.SetActive(false); }
            }

            foreach (var obj in frameList)
            {
                if (obj != null) { obj.SetActive(false); }
            }

            ColorUtility.TryParseHtmlString("#FFF000", out textColor);

            if (MenuType.NONE != currentType)
            {
                if (menuList[(int)currentType] != null)
                {
                    menuList[(int)currentType].transform.Find("Text").gameObject.GetComponent<TextMeshProUGUI>().color = textColor;
                }
                if (menuSelectedBgList[(int)currentType] != null)
                {
                    menuSelectedBgList[(int)currentType].SetActive(true);
                }
                if (frameList[(int)currentType] != null)
                {
                    frameList[(int)currentType].SetActive(true);
                }
            }
        }

        /// <summary>
        /// Refreshes locks, then opens WORLD for a free duel, raid or tower quota notification.
        /// </summary>
        void moveMenu(NotificationType type)
        {
            updateLock();

            if (NotificationType.DUEL_FREE_QUOTA_REMAINED == type ||
                NotificationType.RAID_FREE_QUOTA_REMAINED == type ||
                NotificationType.TOWER_FREE_QUOTA_REMAINED == type)
            {
                ChangeMenu(MenuType.WORLD);
            }
        }

        /// <summary>
        /// Opens tabs with notClose so an open tab stays open: HERO, MY_INFO and LEAGUE_SCORE open
        /// HERO, PROMOTION opens GROWTH, WEAPON opens INVENTORY, and dungeon, duel, raid or defense
        /// open WORLD. NONE closes the current tab; other types only refresh locks.
        /// </summary>
        void openContents(TutorialQuestType type)
        {
            updateLock();

            if (TutorialQuestType.NONE == type)
            {
                ChangeMenu(MenuType.NONE);
                return;
            }

            //정보창
            if (TutorialQuestType.HERO == type ||
                TutorialQuestType.MY_INFO == type ||
                TutorialQuestType.LEAGUE_SCORE == type)
            {
                ChangeMenu(MenuType.HERO, true);
                return;
            }

            if (TutorialQuestType.PROMOTION == type)
            {
                ChangeMenu(MenuType.GROWTH, true);
                return;
            }

            //무기창
            if (TutorialQuestType.WEAPON == type)
            {
                ChangeMenu(MenuType.INVENTORY, true);
                return;
            }

            if (TutorialQuestType.DUNGEON == type ||
                TutorialQuestType.DUEL == type ||
                TutorialQuestType.RAID == type ||
                TutorialQuestType.DEFENSE == type)
            {
                ChangeMenu(MenuType.WORLD, true);
            }
        }

        void processTutorial(AchievementDataId id)
        {
            updateLock();
        }

        /// <summary>
        /// Reads the tutorial id once and sets each tab's lock overlay from IsMenuLocked.
        /// </summary>
        void updateLock()
        {
            if (!MenuArraysReady())
            {
                return;
            }

            var currentTutorialId = GetTutorialLockProgress();
            for (MenuType type = MenuType.HERO; type <= MenuType.RANKING; ++type)
            {
                if (lockList[(int)type] != null)
                {
                    lockList[(int)type].SetActive(IsMenuLocked(type, currentTutorialId));
                }
            }
        }

        /// <summary>
        /// Badges follow player data by polling each frame, not through events.
        /// </summary>
        private void Update()
        {
            if (!MenuArraysReady())
            {
                return;
            }

            for (var i = MenuType.HERO; i <= MenuType.RANKING; ++i)
            {
                bool red;
                bool blue;
                GetNotificationState(i, out red, out blue);

                if (notificationList[(int)i] != null) { notificationList[(int)i].SetActive(red); }
                if (notification2List[(int)i] != null) { notification2List[(int)i].SetActive(blue); }
            }
        }
    }
}
