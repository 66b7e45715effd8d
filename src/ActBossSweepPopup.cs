/*
 * Lets the player repeat an already-cleared act boss fight at a chosen difficulty several times in
 * one request, limited by owned entry tickets and free box space. Show sets the difficulty and act
 * and asks ApiClient to refresh. Refresh is the single redraw path: it runs on show and enable, on
 * ApiClient's change event, every half second from Update, and after each button press. While
 * ApiClient reports a pending sweep, Refresh replaces the selected act, difficulty and count with
 * the pending values and turns the confirm button into a status check. Boss rounds are addressed
 * as act × 10.
 */
using System;
using GameStruct;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TordeTec
{
    public sealed class ActBossSweepPopup : PopupBase
    {
        public TextMeshProUGUI title;
        public TextMeshProUGUI difficultyLabel;
        public TextMeshProUGUI ticketLabel;
        public TextMeshProUGUI quantityLabel;
        public TextMeshProUGUI hintLabel;
        public TextMeshProUGUI confirmLabel;
        public Image ticketIcon;
        public Button closeButton;
        public Button minusButton;
        public Button plusButton;
        public Button maxButton;
        public Button confirmButton;
        public Button[] bossButtons;
        public TextMeshProUGUI[] bossLabels;
        public GameObject[] bossLockMasks;
        public TextMeshProUGUI[] bossLockLabels;
        public Image[] bossLockIcons;

        /// <summary>
        /// Indexed by difficulty - 1, so difficulty must stay within 1..5.
        /// </summary>
        static readonly string[] DifficultyAliases =
        {
            "TEXT_DIFFICULTY_NORMAL", "TEXT_DIFFICULTY_HARD",
            "TEXT_DIFFICULTY_NIGHTMARE", "TEXT_DIFFICULTY_HELL",
            "TEXT_DIFFICULTY_INFERNO",
        };
        /// <summary>
        /// count is not clamped when changed by a button. The next Refresh brings it back into
        /// range.
        /// </summary>
        int difficulty = 1, act = 1, count = 1;
        float nextRefresh;

        void Awake()
        {
            closeButton.onClick.AddListener(() => Hide(false));
            minusButton.onClick.AddListener(() => { count--; Refresh(); });
            plusButton.onClick.AddListener(() => { count++; Refresh(); });
            maxButton.onClick.AddListener(() => { count = Available(); Refresh(); });
            confirmButton.onClick.AddListener(() =>
                ApiClient.Instance.SweepActBoss(act * 10, difficulty, count));
            for (var index = 0; index < bossButtons.Length; index++)
            {
                var selectedAct = index + 1;
                bossButtons[index].onClick.AddListener(() => { act = selectedAct; Refresh(); });
            }
        }

        public void Show(int selectedDifficulty, int selectedAct)
        {
            difficulty = Mathf.Clamp(selectedDifficulty, 1, 5);
            act = Mathf.Clamp(selectedAct, 1, 4);
            count = 1;
            gameObject.SetActive(true);
            // Moves the popup to the end of its parent's children so it draws on top of its
            // siblings.
            transform.SetAsLastSibling();
            Refresh();
            ApiClient.Instance.RefreshActBossSweep();
        }

        public override void OnEnable()
        {
            base.OnEnable();
            // The change-event subscription is made only when the object is active, and OnDisable
            // removes it.
            if (!gameObject.activeInHierarchy)
                return;
            ApiClient.ActBossSweepChanged += Refresh;
            Refresh();
        }

        void OnDisable()
        {
            ApiClient.ActBossSweepChanged -= Refresh;
        }

        void Update()
        {
            // Unscaled time keeps the half-second polling going while the game's time scale is 0.
            if (Time.unscaledTime < nextRefresh)
                return;

            nextRefresh = Time.unscaledTime + 0.5f;
            Refresh();
        }

        bool Cleared(int selectedAct)
        {
            // Needs at least seven stored values. With fewer, or no stored data, every act counts
            // as not cleared. The check uses the current difficulty.
            var values = SingletonObject<DataGame>.Instance?.clientStoredData?.ReservedIntValues;
            return values != null && values.Length > 6 &&
                   ActBossSweepRules.IsCleared(selectedAct * 10, difficulty, values[5], values[6]);
        }

        int FreeBoxes()
        {
            var storage = SingletonObject<Player>.Instance?.Storage;
            // Free space is capacity minus count, floored at 0, for box kind 2. It is 0 when the
            // player or storage is missing.
            return storage == null
                ? 0
                : Mathf.Max(0, storage.GetRandomBoxCapacity(2) - storage.GetRandomBoxCount(2));
        }

        int Available()
        {
            var ticketOwned = SingletonObject<Player>.Instance == null
                ? 0L
                : SingletonObject<Player>.Instance.GetActBossEntryItemOwned(difficulty);
            return ActBossSweepRules.AvailableCount(ticketOwned, FreeBoxes());
        }

        void Refresh()
        {
            if (!gameObject.activeInHierarchy || SingletonObject<DataText>.Instance == null ||
                SingletonObject<Player>.Instance == null)
            {
                return;
            }

            var api = ApiClient.Instance;
            var busy = api.ActBossSweepBusy;
            var pending = api.ActBossSweepPending;
            // A pending sweep overrides the local selection, for example a pending round 20
            // selects act 2.
            if (api.TryGetPendingActBossSweep(out var pendingRound, out var pendingDifficulty, out var pendingCount))
            {
                act = pendingRound / 10;
                difficulty = pendingDifficulty;
                count = pendingCount;
            }
            var raidActive = SingletonObject<Player>.Instance.IsActBossBattleActive ||
                             PopupManager.IsLeagueUiLocked;
            // Selection and quantity controls are locked while a request is busy or pending,
            // during a battle or league UI lock, or when the client is not authenticated.
            var actionsEnabled = !busy && !pending && !raidActive && api.IsAuthenticated;
            var ticketOwned = SingletonObject<Player>.Instance.GetActBossEntryItemOwned(difficulty);
            var freeBoxes = FreeBoxes();
            var available = ActBossSweepRules.AvailableCount(ticketOwned, freeBoxes);
            // Keeps count in 1..available while nothing is pending. With available 0 it is 1; with
            // available 7 and count 9 it becomes 7.
            if (!pending) count = Mathf.Clamp(count, 1, Mathf.Max(1, available));

            title.text = SingletonObject<DataText>.Instance.GetText("TEXT_ACT_BOSS_SWEEP_TITLE");
            difficultyLabel.text = SingletonObject<DataText>.Instance.GetText(
                DifficultyAliases[difficulty - 1]);
            ticketLabel.text = SingletonObject<DataText>.Instance.GetTextValue(
                "TEXT_ACT_BOSS_SWEEP_TICKETS", ticketOwned);
            var ticket = SingletonObject<DataGame>.Instance.CommonData.GetGroceryData(
                LeagueStage.GetActBossEntryItemAlias(difficulty));
            if (ticket != null)
            {
                ticketIcon.sprite = SingletonObject<DataGame>.Instance.GetItemIconSprite(
                    ItemType.GROCERY, ticket.Id);
            }
            quantityLabel.text = SingletonObject<DataText>.Instance.GetTextValue(
                "TEXT_ACT_BOSS_SWEEP_COUNT", count);

            for (var index = 0; index < bossButtons.Length; index++)
            {
                var number = (index + 1) * 10;
                var cleared = Cleared(index + 1);
                bossLabels[index].text = $"[{LeagueStage.GetDisplay(number)}] {LeagueStage.GetStageName(number)}";
                // The lock arrays are optional and may be shorter than bossButtons, so each
                // element is checked before use.
                if (bossLockMasks != null && index < bossLockMasks.Length &&
                    bossLockMasks[index] != null)
                {
                    bossLockMasks[index].SetActive(!cleared);
                }
                if (bossLockLabels != null && index < bossLockLabels.Length &&
                    bossLockLabels[index] != null)
                {
                    bossLockLabels[index].text =
                        SingletonObject<DataText>.Instance.GetText(
                            "TEXT_ACT_BOSS_SWEEP_CLEAR_REQUIRED");
                }
                // The lock sprite is loaded only while the slot is still empty, so repeated
                // refreshes do not reload it.
                if (bossLockIcons != null && index < bossLockIcons.Length &&
                    bossLockIcons[index] != null && bossLockIcons[index].sprite == null &&
                    SingletonObject<ResourceManager>.Instance != null)
                {
                    bossLockIcons[index].sprite = SingletonObject<ResourceManager>.Instance
                        .GetSpriteFromAtlas("UI_CommonIcon", "Lock32x32");
                }
                bossButtons[index].interactable = actionsEnabled && cleared;
                DeskTabStyle.Apply(bossButtons[index], act == index + 1, false);
            }

            minusButton.interactable = actionsEnabled && count > 1;
            plusButton.interactable = actionsEnabled && count < available;
            maxButton.interactable = actionsEnabled && available > 0;
            // While pending, confirm stays enabled so the result can be checked, regardless of
            // battle state or clears.
            confirmButton.interactable = !busy && api.IsAuthenticated &&
                                         (pending || (!raidActive && Cleared(act) && available > 0));
            confirmLabel.text = SingletonObject<DataText>.Instance.GetText(
                pending ? "TEXT_ACT_BOSS_SWEEP_CHECK" : "TEXT_SWEEP");
            // Checks run in priority order: pending, battle active, not cleared (empty hint), no
            // free boxes, no usable count, then box space below the smaller of 50 and owned
            // tickets. With 80 tickets and 20 free boxes, 20 < 50 selects BOX_LIMIT. With 10
            // tickets and 20 free boxes it falls through to HINT.
            var hint = pending
                ? "TEXT_ACT_BOSS_SWEEP_PENDING"
                : raidActive
                ? "TEXT_ACT_BOSS_SWEEP_BATTLE_ACTIVE"
                : !Cleared(act)
                ? ""
                : freeBoxes < 1
                ? "TEXT_ACT_BOSS_SWEEP_BOX_FULL"
                : available < 1
                ? "TEXT_NEED_ACT_BOSS_KEY"
                : freeBoxes < Math.Min(50L, ticketOwned)
                ? "TEXT_ACT_BOSS_SWEEP_BOX_LIMIT"
                : "TEXT_ACT_BOSS_SWEEP_HINT";
            // BOX_LIMIT is formatted with free boxes and available count, HINT with free boxes
            // only. Other keys are shown as plain text.
            hintLabel.text = string.IsNullOrEmpty(hint)
                ? ""
                : hint == "TEXT_ACT_BOSS_SWEEP_BOX_LIMIT"
                ? SingletonObject<DataText>.Instance.GetTextValue(hint, freeBoxes, available)
                : hint == "TEXT_ACT_BOSS_SWEEP_HINT"
                ? SingletonObject<DataText>.Instance.GetTextValue(hint, freeBoxes)
                : SingletonObject<DataText>.Instance.GetText(hint);
        }
    }
}
