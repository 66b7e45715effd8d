/*
 * Drives a content hub popup whose list page leads to two draw panels and to a league page with
 * rules and rewards tabs. The league page fetches league state and reward previews through
 * ApiClient coroutines. Each request is stamped with a sequence number and the session generation,
 * and a callback is dropped if a newer request, a view switch or a session change came after it.
 * Server timestamps are advanced by Unity's real time since the read, which gives an estimated UTC
 * instant for day and aggregation checks. Update keeps the start button and the auto-rematch
 * countdown current every frame, and re-renders, re-polls and re-evaluates the claim button at
 * most once per real-time second.
 */
using System;
using System.Collections;
using GameStruct;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TordeTec
{
    /// <summary>
    /// Unity component whose inspector fields bind the views and controls. Awake wires the handlers
    /// once. OnEnable returns the popup to the list page each time it opens, which also clears old
    /// state, and OnDisable drops all fetched state.
    /// </summary>
    public sealed class ContentHubPopup : MonoBehaviour
    {
        /// <summary>
        /// Root of the list page; leagueView is the league page, and rulesView and rewardsView are
        /// its two tabs.
        /// </summary>
        public GameObject listView;
        public GameObject leagueView;
        public GameObject rulesView;
        public GameObject rewardsView;
        public DrawContentPanel lotteryPanel;
        public DrawContentPanel prizePanel;
        public Button lotteryRow;
        public Button prizeRow;
        public TextMeshProUGUI lotteryCardTitle;
        public TextMeshProUGUI lotteryCardDescription;
        public TextMeshProUGUI prizeCardTitle;
        public TextMeshProUGUI prizeCardDescription;
        public Button leagueRow;
        public Button back;
        public Button close;
        public Button rulesTab;
        public Button rewardsTab;
        public Button startBattle;
        public TextMeshProUGUI title;
        public TextMeshProUGUI ruleSummary;
        public TextMeshProUGUI rewardSummary;
        public TextMeshProUGUI rewardRatio;
        public TextMeshProUGUI status;
        public TextMeshProUGUI leagueSchedule;
        public Image leagueEmblem;
        public Image detailLeagueEmblem;
        public TextMeshProUGUI leagueCardTitle;
        public TextMeshProUGUI leagueCardDescription;
        public GameObject leagueLockMask;
        public Image leagueLockIcon;
        public TextMeshProUGUI leagueLockLabel;
        public TextMeshProUGUI currentLeagueName;
        public TextMeshProUGUI ratingLabel;
        public TextMeshProUGUI remainingLabel;
        public Slider remainingMatches;
        public Button claimRewards;
        public Button saveDefense;
        public Button leagueInfo;
        public LeagueRatingInfoPopup leagueInfoPopup;
        public Button historyDetails;
        public TextMeshProUGUI dailyRecord;
        public LeagueHistoryPopup historyPopup;
        public TextMeshProUGUI saveDefenseLabel;
        public ScrollRect rewardScroll;
        public TextMeshProUGUI rewardRankHeader;
        public TextMeshProUGUI rewardItemsHeader;
        public TextMeshProUGUI rewardClaimStatus;
        /// <summary>
        /// Rank and item rows are indexed by reward band and must have equal lengths for rows to
        /// render.
        /// </summary>
        public TextMeshProUGUI[] rewardRankRows;
        public TextMeshProUGUI[] rewardItemRows;
        /// <summary>
        /// Two chest cells per rank row; the gear cells are one per row.
        /// </summary>
        public LeagueRewardChestCell[] rewardChestCells;
        public LeagueRewardChestCell[] rewardGearChestCells;
        public Toggle autoRestart;
        public GameObject autoRestartOn;
        public GameObject autoRestartOff;
        public TextMeshProUGUI autoRestartLabel;
        public TextMeshProUGUI countdownLabel;
        public TextMeshProUGUI lastResult;
        public TextMeshProUGUI defenseRecord;
        public GameObject paidEntryLine;
        public Image paidEntryCoinIcon;
        public TextMeshProUGUI paidEntryActionLabel;
        public TextMeshProUGUI paidEntryCostLabel;
        /// <summary>
        /// Shared auto-rematch countdown: the toggle, ShowResult and both sub-popup openers queue
        /// it, TickRematch ticks it, and while Requested is set the start button stays inactive.
        /// </summary>
        private readonly LeagueRematchCountdown countdown = new LeagueRematchCountdown();
        /// <summary>
        /// Separate throttles for league state reads and reward preview reads; TryBegin hands out a
        /// Request, or null when no read may start, and that Request goes back to Complete with the
        /// outcome and whether it may be retried.
        /// </summary>
        private readonly LeagueReadSchedule leagueReads = new LeagueReadSchedule(15);
        private readonly LeagueReadSchedule rewardReads = new LeagueReadSchedule(60);
        /// <summary>
        /// Holds the reward claim in flight for a session generation; ClaimFlow releases it in its
        /// finally block.
        /// </summary>
        private readonly SessionOperationSlot rewardClaims = new SessionOperationSlot();
        /// <summary>
        /// Sentinel that neither a real cost nor the -1 free marker equals, so the first
        /// RefreshStartButton after creation or after RefreshText rewrites the button labels.
        /// </summary>
        private long displayedEntryCost = long.MinValue;
        /// <summary>
        /// UTC day start the auto-rematch is pinned to; TickRematch cancels the countdown once the
        /// estimated day no longer matches, so auto-restart does not carry into the next day.
        /// </summary>
        private DateTime? rematchDay;
        /// <summary>
        /// Session generation and user number captured when the popup opened; EnsurePopupSession
        /// compares them with ApiClient before each action.
        /// </summary>
        private long popupSession;
        private long popupUserNo;
        private bool leagueReadFailed;
        /// <summary>
        /// Incremented on every league read and every reset, so a callback whose captured sequence
        /// differs is stale and is ignored; rewardReadSequence works the same way for reward reads.
        /// </summary>
        private int leagueReadSequence;
        private LeagueStateDto leagueState;
        /// <summary>
        /// leagueState is cleared while a read runs, but leagueClockState keeps the last good
        /// snapshot, so the reward summary countdown keeps running between reads.
        /// </summary>
        private LeagueStateDto leagueClockState;
        private TextMeshProUGUI startBattleLabel;
        /// <summary>
        /// Last rating read, kept for the info popup while leagueState is null during a re-read.
        /// </summary>
        private int? leagueInfoRating;
        private int rewardReadSequence;
        private LeagueRewardPreviewDto rewardPreview;
        private bool rewardReadPending;
        private bool rewardReadFailed;
        /// <summary>
        /// Stays true until a reward render has at least one row, so the scroll jumps to the top
        /// when the reward page is entered.
        /// </summary>
        private bool resetRewardScroll = true;
        private string rewardReadMessage = "TEXT_LEAGUE_REWARD_CLAIM_PENDING";
        /// <summary>
        /// Real-time stamps taken when each snapshot arrived; the Estimated properties add the time
        /// elapsed since then to the server clock.
        /// </summary>
        private float leagueReadTime;
        private float rewardReadTime;
        /// <summary>
        /// Real time of the next once-per-second refresh in Update; zero makes the next league-page
        /// frame refresh at once.
        /// </summary>
        private float nextClockCheck;
        /// <summary>
        /// True while a claim started under the current popup session is still running.
        /// </summary>
        private bool rewardClaimBusy { get { return rewardClaims.IsBusy(popupSession); } }
        /// <summary>
        /// Estimates the current server UTC: a snapshot with ServerUtcNow 12:00:00 read at real
        /// time 100 s gives 12:00:30 at real time 130 s. It dereferences leagueState, so callers
        /// check that for null first.
        /// </summary>
        private DateTime EstimatedLeagueUtc { get { return leagueState.ServerUtcNow.AddSeconds(Time.realtimeSinceStartup - leagueReadTime); } }
        /// <summary>
        /// Same estimate for the reward preview clock; it is read only after rewardPreview has been
        /// checked.
        /// </summary>
        private DateTime EstimatedRewardUtc { get { return rewardPreview.ServerUtcNow.AddSeconds(Time.realtimeSinceStartup - rewardReadTime); } }

        private void Awake()
        {
            // Listeners are added only here, in Awake, so reopening the popup through OnEnable
            // does not add them a second time.
            leagueRow.onClick.AddListener(OpenLeague);
            if (lotteryRow != null) lotteryRow.onClick.AddListener(() => OpenDraw(true));
            if (prizeRow != null) prizeRow.onClick.AddListener(() => OpenDraw(false));
            back.onClick.AddListener(OpenList);
            close.onClick.AddListener(Close);
            rulesTab.onClick.AddListener(() => SelectDetails(false));
            rewardsTab.onClick.AddListener(() => SelectDetails(true));
            startBattle.onClick.AddListener(StartLeague);
            if (leagueInfo != null) leagueInfo.onClick.AddListener(OpenLeagueInfo);
            if (historyDetails != null)
            {
                historyDetails.onClick.AddListener(() =>
                {
                    // Same guard as OpenLeagueInfo: a stale session closes the popup, and a locked
                    // league UI or a missing history popup does nothing.
                    if (!EnsurePopupSession() || PopupManager.IsLeagueUiLocked || historyPopup == null)
                        return;
                    // A requested rematch is queued again before the history opens; while the
                    // history is open, LeagueInfoOpen keeps the start button off and makes
                    // TickRematch return early.
                    if (countdown.Requested)
                        countdown.Queue();
                    historyPopup.Show();
                    // Re-evaluated at once so the start button goes inactive in the same frame the
                    // history opens.
                    RefreshStartButton();
                });
            }
            // The start, save and claim buttons begin inactive and become interactable only from
            // fresh server data.
            startBattle.interactable = false;
            if (saveDefense != null) { saveDefense.onClick.AddListener(SaveDefense); saveDefense.interactable = false; }
            if (autoRestart != null)
            {
                autoRestart.onValueChanged.AddListener(value =>
                {
                    // Turning auto-restart on is refused while only paid entries remain: the
                    // toggle is forced back off without re-entering this handler, the runner flag
                    // is cleared, any countdown is cancelled and a notice explains that paid
                    // entries are manual only.
                    if (value && PaidEntryOnly)
                    {
                        autoRestart.SetIsOnWithoutNotify(false);
                        if (ApiClient.Instance != null)
                            ApiClient.Instance.LeagueRunner.AutoRestartEnabled = false;
                        CancelRematch();
                        RefreshAutoIcons();
                        RefreshStartButton();
                        Popup.Notification(GameLogUI.L("TEXT_LEAGUE_PAID_MANUAL_ONLY"));
                        return;
                    }
                    if (ApiClient.Instance != null)
                        ApiClient.Instance.LeagueRunner.AutoRestartEnabled = value;
                    if (!value)
                        CancelRematch();
                    else
                    {
                        // Pins the rematch to today's estimated UTC day start; with no league
                        // state yet it stays null, and TickRematch pins it on its first tick that
                        // has data.
                        rematchDay = leagueState == null ? (DateTime?)null : LeagueBattleRules.DayStart(EstimatedLeagueUtc);
                        countdown.Queue();
                    }
                    RefreshAutoIcons();
                    RefreshStartButton();
                });
            }
            if (claimRewards != null) { claimRewards.onClick.AddListener(ClaimRewards); claimRewards.interactable = false; }
        }

        private void OnEnable()
        {
            // The popup will not open while the league UI or the content menu is locked, or while
            // no player storage exists; it deactivates itself straight away.
            if (PopupManager.IsLeagueUiLocked || UIMainMenu.IsMenuLocked(UIMainMenu.MenuType.CONTENT))
            {
                gameObject.SetActive(false);
                return;
            }
            if (SingletonObject<Player>.Instance == null || SingletonObject<Player>.Instance.Storage == null)
            {
                gameObject.SetActive(false);
                return;
            }
            // Registers the popup's horizontal extent, from 0 to half its rect width, with
            // PopupZone; OnDisable unregisters it.
            PopupZone.RegisterBounds(this, 0f, ((RectTransform)transform).rect.width / 2f);
            // A later mismatch with these captured values makes EnsurePopupSession close the popup
            // or reset it.
            popupSession = ApiClient.Instance != null ? ApiClient.Instance.SessionGeneration : 0L;
            popupUserNo = ApiClient.Instance != null ? ApiClient.Instance.UserNo : 0L;
            // Opening always lands on the list page, and OpenList also clears anything left from
            // the previous opening.
            OpenList();
            // Syncs the toggle to the runner flag without firing its listener, which would
            // otherwise cancel or queue a rematch.
            if (autoRestart != null) autoRestart.SetIsOnWithoutNotify(ApiClient.Instance != null && ApiClient.Instance.LeagueRunner.AutoRestartEnabled);
            if (lastResult != null) lastResult.text = "";
            RefreshAutoIcons();
            RefreshText();
        }

        private void OnDisable()
        {
            // Bumping the read sequences here makes any callback that lands after the popup closes
            // discard its result.
            ResetReads();
            PopupZone.UnregisterBounds(this);
        }

        /// <summary>
        /// Drops every fetched snapshot, closes both sub-popups and cancels the rematch; the
        /// sequence increments invalidate pending league and reward callbacks. EnsurePopupSession
        /// passes false, so a session change leaves the reward scroll flag as it was instead of
        /// forcing a scroll to the top.
        /// </summary>
        private void ResetReads(bool resetRewardView = true)
        {
            if (leagueInfoPopup != null)
                leagueInfoPopup.Hide();
            if (historyPopup != null)
                historyPopup.Hide();
            CancelRematch();
            leagueReadSequence++;
            // Clearing leagueClockState as well means the reward countdown shows the connecting
            // text until the next successful read.
            leagueState = leagueClockState = null;
            leagueInfoRating = null;
            leagueReadFailed = false;
            leagueReads.Reset();
            rewardReadSequence++;
            rewardPreview = null;
            rewardReadPending = rewardReadFailed = false;
            if (resetRewardView)
                resetRewardScroll = true;
            rewardReads.Reset();
            // Zero lets Update run its once-per-second refresh on the next league-page frame.
            nextClockCheck = 0f;
            startBattle.interactable = false;
            if (claimRewards != null) claimRewards.interactable = false;
            if (saveDefense != null) saveDefense.interactable = false;
        }

        public void OpenList()
        {
            // Leaving the league page discards its state; OpenLeague fetches it again on return.
            ResetReads();
            HideDraws();
            listView.SetActive(true);
            leagueView.SetActive(false);
            back.gameObject.SetActive(false);
            title.text = GameLogUI.L("TEXT_MENU_CONTENTS");
            RefreshLeagueAvailability();
        }

        /// <summary>
        /// Zero when there is no player or no storage, which keeps the league locked.
        /// </summary>
        private static int HighestUnlockedDifficulty
        {
            get { return SingletonObject<Player>.Instance != null && SingletonObject<Player>.Instance.Storage != null ? SingletonObject<Player>.Instance.GetMaxUnlockedDifficultyForRules() : 0; }
        }

        private void RefreshLeagueAvailability()
        {
            ApplyLeagueAvailability(HighestUnlockedDifficulty);
        }

        private void ApplyLeagueAvailability(int highestUnlockedDifficulty)
        {
            // The league needs difficulty 2 or higher: 1 locks the row and shows the mask, while 2
            // unlocks the row and hides the mask. Each write happens only when the current value
            // differs, because Update calls this every frame while the list is visible.
            bool locked = highestUnlockedDifficulty < 2;
            if (leagueRow != null && leagueRow.interactable == locked)
                leagueRow.interactable = !locked;
            if (leagueLockMask != null && leagueLockMask.activeSelf != locked)
                leagueLockMask.SetActive(locked);
        }

        public void OpenLeague() { OpenLeague(false); }

        private void HideDraws()
        {
            if (lotteryPanel != null) lotteryPanel.gameObject.SetActive(false);
            if (prizePanel != null) prizePanel.gameObject.SetActive(false);
        }

        /// <summary>
        /// Switches from the list to one draw panel; the back button returns through OpenList,
        /// which hides both panels again.
        /// </summary>
        private void OpenDraw(bool lottery)
        {
            if (!EnsurePopupSession() || PopupManager.IsLeagueUiLocked)
                return;
            ResetReads();
            HideDraws();
            listView.SetActive(false);
            leagueView.SetActive(false);
            back.gameObject.SetActive(true);
            title.text = GameLogUI.L(lottery ? "TEXT_KINGDOM_LOTTERY" : "TEXT_PRIZE_DRAW");
            DrawContentPanel panel = lottery ? lotteryPanel : prizePanel;
            if (panel != null) panel.gameObject.SetActive(true);
        }

        /// <summary>
        /// Locks and the difficulty gate return silently, while a failed EnsurePopupSession closes
        /// the popup. The league view is not reset here, so ShowResult can reopen it without a full
        /// reset.
        /// </summary>
        private void OpenLeague(bool showRewards)
        {
            if (PopupManager.IsLeagueUiLocked || UIMainMenu.IsMenuLocked(UIMainMenu.MenuType.CONTENT))
                return;
            // Also updates the list row, so the row reflects the same gate that stops this call.
            RefreshLeagueAvailability();
            if (HighestUnlockedDifficulty < 2)
                return;
            if (!EnsurePopupSession())
                return;
            HideDraws();
            // The schedule is cleared before RefreshLeagueState asks it for a read, so the request
            // is not judged against an earlier read's timing.
            leagueReads.Reset();
            listView.SetActive(false);
            leagueView.SetActive(true);
            back.gameObject.SetActive(true);
            title.text = GameLogUI.L("TEXT_LEAGUE");
            // When the rewards tab is chosen, SelectDetails also starts a reward read.
            SelectDetails(showRewards);
            RefreshLeagueState();
        }

        /// <summary>
        /// Public entry that reopens the league rules page with a result message. The toggle is
        /// first synced to the runner flag, and the countdown is queued only when a rematch was
        /// asked for and that toggle is on; day becomes the rematch day TickRematch compares with.
        /// </summary>
        public void ShowResult(string result, bool rematch, DateTime? day)
        {
            OpenLeague(false);
            if (autoRestart != null) autoRestart.SetIsOnWithoutNotify(ApiClient.Instance != null && ApiClient.Instance.LeagueRunner.AutoRestartEnabled);
            RefreshAutoIcons();
            if (lastResult != null) lastResult.text = result;
            rematchDay = day;
            if (rematch && autoRestart != null && autoRestart.isOn)
                countdown.Queue();
            RefreshStartButton();
        }

        /// <summary>
        /// Stops the countdown and empties and hides its label.
        /// </summary>
        private void CancelRematch()
        {
            countdown.Cancel();
            if (countdownLabel != null) { countdownLabel.text = ""; countdownLabel.gameObject.SetActive(false); }
        }

        /// <summary>
        /// True while either league sub-popup is showing; this blocks starting a match and pauses
        /// TickRematch.
        /// </summary>
        private bool LeagueInfoOpen
        {
            get { return (leagueInfoPopup != null && leagueInfoPopup.gameObject.activeSelf) || (historyPopup != null && historyPopup.gameObject.activeSelf); }
        }

        private void OpenLeagueInfo()
        {
            if (leagueInfoPopup == null || !EnsurePopupSession() || PopupManager.IsLeagueUiLocked)
                return;
            if (countdown.Requested)
                countdown.Queue();
            // Uses the live rating when state is loaded, otherwise the rating kept from the last
            // successful read, which is null before any read.
            leagueInfoPopup.Show(leagueState != null ? (int?)leagueState.Rating : leagueInfoRating);
            RefreshStartButton();
        }

        /// <summary>
        /// Turns auto-restart fully off when LeagueRematchCountdown says the estimated time, the
        /// pinned rematch day and the closed-aggregation flag require it; clearing rematchDay lets
        /// a later opt-in pin a fresh day.
        /// </summary>
        private void DisableAutoRestartForAggregation()
        {
            if (leagueState == null || !LeagueRematchCountdown.AggregationRequiresOptOut(EstimatedLeagueUtc, rematchDay, leagueState.AggregationClosed))
                return;
            if (ApiClient.Instance != null)
                ApiClient.Instance.LeagueRunner.AutoRestartEnabled = false;
            if (autoRestart != null)
                autoRestart.SetIsOnWithoutNotify(false);
            rematchDay = null;
            CancelRematch();
            RefreshAutoIcons();
        }

        private bool PaidEntryOnly
        {
            // Example: Remaining 0, PaidRemaining 3 and NextEntryCost 500 is paid-only; any free
            // entry left, no paid entries, or a zero cost is not.
            get { return leagueState != null && leagueState.Remaining == 0 && leagueState.PaidRemaining > 0 && leagueState.NextEntryCost > 0; }
        }

        /// <summary>
        /// Runs from RenderStatus, so fresh state with only paid entries left switches auto-restart
        /// off; the auto-rematch path calls SubmitLeagueStart without a cost and so can only start
        /// free entries.
        /// </summary>
        private void DisableAutoRestartForPaidEntry()
        {
            if (!PaidEntryOnly || autoRestart == null || !autoRestart.isOn)
                return;
            if (ApiClient.Instance != null)
                ApiClient.Instance.LeagueRunner.AutoRestartEnabled = false;
            autoRestart.SetIsOnWithoutNotify(false);
            rematchDay = null;
            CancelRematch();
            RefreshAutoIcons();
        }

        private void RefreshAutoIcons()
        {
            bool on = autoRestart != null && autoRestart.isOn;
            if (autoRestartOn != null) autoRestartOn.SetActive(on);
            if (autoRestartOff != null) autoRestartOff.SetActive(!on);
        }

        /// <summary>
        /// Starts a league state read, unless the session is stale or the read schedule refuses one
        /// by returning null.
        /// </summary>
        private void RefreshLeagueState()
        {
            ApiClient api = ApiClient.Instance;
            if (api == null || !api.IsCurrentSession(popupSession))
                return;
            LeagueReadSchedule.Request read = leagueReads.TryBegin(Time.realtimeSinceStartup);
            if (read == null)
                return;
            // The new sequence and session are captured for the callback; clearing leagueState
            // makes RenderStatus show the connecting text while the read runs.
            int sequence = ++leagueReadSequence;
            leagueState = null;
            leagueReadFailed = false;
            RenderStatus();
            long session = popupSession;
            api.StartCoroutine(api.GetLeagueState(result =>
            {
                // The result is discarded if the component was destroyed, disabled, left the
                // league page, was superseded by a newer read, or the session changed.
                if (this == null || !isActiveAndEnabled || !leagueView.activeSelf || sequence != leagueReadSequence || !api.IsCurrentSession(session))
                    return;
                // Only an Ok response with data and a valid quota counts as success; anything else
                // is a failure, and RetryableRead tells the schedule whether it may be retried.
                bool success = result != null && result.Ok && result.Data != null
                    && result.Data.HasValidQuota;
                // When Complete returns false, the callback stops here without touching
                // leagueReadFailed or the view.
                if (!leagueReads.Complete(read, Time.realtimeSinceStartup, success, RetryableRead(result)))
                    return;
                leagueReadFailed = !success;
                if (success)
                {
                    // Both fields take the same snapshot, and leagueReadTime is stamped at that
                    // moment so EstimatedLeagueUtc starts from the server's clock.
                    leagueState = leagueClockState = result.Data;
                    leagueInfoRating = result.Data.Rating;
                    leagueReadTime = Time.realtimeSinceStartup;
                }
                RenderStatus();
            }, session));
        }

        /// <summary>
        /// Rebuilds every league-page readout from leagueState, after first letting the two
        /// auto-restart checks switch the toggle off. It runs after each read, once per second from
        /// Update, on a session change and from RefreshText.
        /// </summary>
        private void RenderStatus()
        {
            DisableAutoRestartForAggregation();
            DisableAutoRestartForPaidEntry();
            if (leagueState != null)
            {
                // Falls back to the last league when GetLeague returns null for this rating.
                LeagueData league = SingletonObject<DataGame>.Instance.CommonData.GetLeague(leagueState.Rating)
                    ?? SingletonObject<DataGame>.Instance.CommonData.GetLastLeague();
                Sprite emblem = LeagueArenaPresentation.Icon(league);
                if (leagueEmblem != null)
                    leagueEmblem.sprite = emblem;
                if (detailLeagueEmblem != null)
                    detailLeagueEmblem.sprite = emblem;
                if (currentLeagueName != null)
                    currentLeagueName.text = LeagueRatingInfoPopup.DisplayName(league,
                        alias => SingletonObject<DataText>.Instance.GetText(alias));
                if (ratingLabel != null)
                    ratingLabel.text = SingletonObject<DataText>.Instance.GetTextValue("TEXT_LEAGUE_RATING_VALUE", leagueState.Rating);
                // Free and paid counts are each shown against 10, and the slider gets the free
                // fraction: 4 remaining sets 0.4.
                if (remainingLabel != null)
                    remainingLabel.text = SingletonObject<DataText>.Instance.GetTextValue(
                        "TEXT_LEAGUE_ENTRY_COUNTS",
                        leagueState.Remaining,
                        10,
                        leagueState.PaidRemaining,
                        10);
                if (remainingMatches != null)
                    remainingMatches.SetValueWithoutNotify(leagueState.Remaining / 10f);
            }
            if (detailLeagueEmblem != null)
                detailLeagueEmblem.gameObject.SetActive(leagueState != null);
            if (currentLeagueName != null)
                currentLeagueName.gameObject.SetActive(leagueState != null);
            if (ratingLabel != null)
                ratingLabel.gameObject.SetActive(leagueState != null);
            if (remainingMatches != null)
                remainingMatches.gameObject.SetActive(leagueState != null);
            // With no state, the status reads connecting while a read runs and retry after a
            // failed one; with state it is empty, which also allows the result line to show.
            status.text = leagueState == null
                ? GameLogUI.L(leagueReadFailed ? "TEXT_RETRY" : "TEXT_LEAGUE_CONNECTING")
                : "";
            if (leagueSchedule != null)
                leagueSchedule.text = leagueState == null
                    ? ""
                    : LeagueRewardText.PlayCountdown(EstimatedLeagueUtc,
                        (alias, args) => SingletonObject<DataText>.Instance.GetTextValue(alias, args),
                        leagueState.AggregationClosed, leagueState.AdmissionsResumeUtc);
            // A result message must not linger into the reward view
            if (lastResult != null)
                lastResult.gameObject.SetActive(!rewardsView.activeSelf && string.IsNullOrEmpty(status.text));
            // The daily line shows the CURRENT UTC day; null when the server
            // record is stale (rolled over since its last read) so no old count shows under today
            LeagueDailyRecordDto today = leagueState == null
                ? null
                : leagueState.RecordDayUtc == LeagueBattleRules.DayStart(EstimatedLeagueUtc) ? leagueState.DailyRecord : null;
            // A missing or stale record shows as 0/0/0 for today instead of an empty line.
            if (dailyRecord != null)
                dailyRecord.text = leagueState == null ? "" : SingletonObject<DataText>.Instance.GetTextValue(
                    "TEXT_LEAGUE_TODAY_RECORD",
                    today != null ? today.Wins : 0,
                    today != null ? today.Losses : 0,
                    today != null ? today.Draws : 0);
            if (historyDetails != null)
                historyDetails.interactable = leagueState != null;
            // A null Defense record also shows as zeros, and literal backslash-n sequences in the
            // localized text become line breaks.
            if (defenseRecord != null)
                defenseRecord.text = leagueState == null ? "" : SingletonObject<DataText>.Instance.GetTextValue(
                    "TEXT_LEAGUE_DEFENSE_RECORD",
                    leagueState.Defense?.Wins ?? 0,
                    leagueState.Defense?.Losses ?? 0,
                    leagueState.Defense?.Draws ?? 0).Replace("\\n", "\n");
            RefreshStartButton();
            RefreshDefenseButton();
        }

        /// <summary>
        /// Saving needs a current session, loaded state with defense saving enabled, no active
        /// match, no locked league UI, no battle owned by the league runner, no save in flight, no
        /// cooldown, and no pending skill preset choice.
        /// </summary>
        private void RefreshDefenseButton()
        {
            if (saveDefense == null) return;
            ApiClient api = ApiClient.Instance;
            bool sessionReady = api != null && api.IsCurrentSession(popupSession);
            // Remaining cooldown in seconds: 125 adds a second label line of 02:05, and zero adds
            // no line.
            int seconds = sessionReady ? api.LeagueDefenseSaveRemaining : 0;
            bool saving = sessionReady && api.LeagueDefenseSaveInFlight;
            saveDefense.interactable = sessionReady && leagueState != null && leagueState.DefenseSaveEnabled
                && leagueState.ActiveMatch == null && !PopupManager.IsLeagueUiLocked
                && !api.LeagueRunner.OwnsBattle && !saving && seconds == 0
                && SingletonObject<Player>.Instance != null
                && !SingletonObject<Player>.Instance.SkillPresetSelectionPending;
            if (saveDefenseLabel != null)
                saveDefenseLabel.text = GameLogUI.L(saving ? "TEXT_LEAGUE_DEFENSE_SAVING" : "TEXT_LEAGUE_DEFENSE_SAVE")
                    + (seconds > 0 ? "\n" + (seconds / 60).ToString("00") + ":" + (seconds % 60).ToString("00") : "");
        }

        /// <summary>
        /// The button is re-evaluated first, because otherwise it is refreshed only through
        /// RenderStatus about once a second; a click on a button that has since become invalid is
        /// ignored.
        /// </summary>
        private void SaveDefense()
        {
            if (!EnsurePopupSession())
                return;
            RefreshDefenseButton();
            if (saveDefense == null || !saveDefense.interactable)
                return;
            // A defense needs exactly five party members; SubmitLeagueStart applies the same rule
            // before a match starts.
            if (SingletonObject<Player>.Instance.CaptureDesiredLeaguePower().PartySize != 5)
            {
                Popup.Notification(GameLogUI.L("TEXT_LEAGUE_FIVE_REQUIRED"));
                return;
            }
            CancelRematch();
            ApiClient.Instance.SaveLeagueDefense((saved, message) =>
            {
                // The callback can arrive after the popup closed or the league UI locked; it then
                // does nothing, and otherwise it shows the localized message returned with the
                // result.
                if (this == null || !isActiveAndEnabled || PopupManager.IsLeagueUiLocked)
                    return;
                RefreshDefenseButton();
                Popup.Notification(GameLogUI.L(message));
            });
            // Both buttons are refreshed against the state left by the request.
            RefreshDefenseButton();
            RefreshStartButton();
        }

        /// <summary>
        /// Called every frame on the league page. The button accepts paid entries, but a requested
        /// countdown keeps it inactive.
        /// </summary>
        private void RefreshStartButton()
        {
            bool ready = CanStartLeague(allowPaid: true);
            startBattle.interactable = !countdown.Requested && ready;
            // The label lookup, which includes inactive children, is cached after the first call.
            if (startBattleLabel == null)
                startBattleLabel = startBattle.GetComponentInChildren<TextMeshProUGUI>(true);
            // -1 marks a free entry; otherwise this is the next paid cost, so Remaining 0,
            // PaidRemaining 2 and NextEntryCost 1500 give 1500, shown as 1,500 in an English
            // culture. Labels are rewritten only when this value changes, so in steady state the
            // per-frame call does no text work.
            long entryCost = leagueState != null && leagueState.Remaining == 0 && leagueState.PaidRemaining > 0 ? leagueState.NextEntryCost : -1L;
            if (startBattleLabel != null && displayedEntryCost != entryCost)
            {
                displayedEntryCost = entryCost;
                bool paid = entryCost >= 0;
                startBattleLabel.gameObject.SetActive(!paid);
                if (!paid)
                    startBattleLabel.text = GameLogUI.L("TEXT_CHALLENGE");
                if (paidEntryLine != null)
                    paidEntryLine.SetActive(paid);
                if (paidEntryActionLabel != null)
                    paidEntryActionLabel.text = GameLogUI.L("TEXT_LEAGUE_PAID_CHALLENGE");
                if (paidEntryCostLabel != null)
                    paidEntryCostLabel.text = paid ? entryCost.ToString("N0") : "";
            }
            // The gold icon is filled once, on the first frame a paid cost shows.
            if (entryCost >= 0 && paidEntryCoinIcon != null && paidEntryCoinIcon.sprite == null && SingletonObject<DataGame>.Instance != null)
                paidEntryCoinIcon.sprite = SingletonObject<DataGame>.Instance.GetItemIconSprite(ItemType.Gold, 0);
            // The countdown label checks free-entry eligibility only, matching what the
            // auto-rematch can submit.
            RefreshRematchLabel(CanStartLeague());
        }

        private void RefreshRematchLabel(bool ready)
        {
            if (countdownLabel == null) return;
            // Visible only on the rules tab, with auto-restart on and a countdown requested. It
            // shows the seconds left when the countdown is pending and a free start is possible;
            // otherwise it shows a waiting message that differs when state has not loaded yet.
            bool visible = countdown.Requested && autoRestart != null && autoRestart.isOn && leagueView.activeSelf && rulesView.activeSelf;
            countdownLabel.gameObject.SetActive(visible);
            countdownLabel.text = !visible ? ""
                : countdown.Pending && ready ? SingletonObject<DataText>.Instance.GetTextValue("TEXT_LEAGUE_AUTO_COUNTDOWN", countdown.Seconds(Time.realtimeSinceStartup))
                : GameLogUI.L(leagueState == null ? "TEXT_LEAGUE_AUTO_WAIT_SERVER" : "TEXT_LEAGUE_AUTO_WAIT");
        }

        /// <summary>
        /// Shared eligibility test: no sub-popup open, a current session, loaded state, admissions
        /// on, outside the aggregation window, an entry available, no active match, and Battle able
        /// to enter. With allowPaid false only free entries count; with true, a paid entry with a
        /// positive cost is also accepted.
        /// </summary>
        private bool CanStartLeague(bool allowPaid = false)
        {
            if (LeagueInfoOpen)
                return false;
            ApiClient api = ApiClient.Instance;
            return api != null && api.IsCurrentSession(popupSession) && leagueState != null
                && leagueState.AdmissionsEnabled
                && !LeagueBattleRules.IsAggregationWindow(EstimatedLeagueUtc)
                && (leagueState.Remaining > 0 || (allowPaid && leagueState.PaidRemaining > 0 && leagueState.NextEntryCost > 0))
                && leagueState.ActiveMatch == null
                && SingletonObject<Battle>.Instance != null && SingletonObject<Battle>.Instance.CanEnterLeague;
        }

        /// <summary>
        /// Per-frame driver; a stale session or a locked league UI closes the popup before anything
        /// else runs.
        /// </summary>
        private void Update()
        {
            if (!EnsurePopupSession())
                return;
            if (PopupManager.IsLeagueUiLocked)
            {
                Close();
                return;
            }
            if (listView.activeSelf)
                RefreshLeagueAvailability();
            if (leagueView.activeSelf)
                RefreshStartButton();
            TickRematch();
            // Everything below runs at most once per real-time second and only on the league page.
            // A reward preview is re-read only when its schedule is due, and only if the last read
            // failed, no preview exists, the aggregation window or the UTC day has changed since
            // the preview's server time, or tracking is on but the latest snapshot is not today's.
            if (!leagueView.activeSelf || Time.realtimeSinceStartup < nextClockCheck) return;
            nextClockCheck = Time.realtimeSinceStartup + 1f;
            RenderStatus();
            RefreshClaimButton();
            RefreshRewardSummary();
            // IsDue lets the league state be re-read periodically; RefreshLeagueState still has to
            // pass TryBegin.
            if (leagueReads.IsDue(Time.realtimeSinceStartup))
                RefreshLeagueState();
            // While the reward page is open, every reset cycle is polled again;
            // an already-loaded snapshot never synthesizes the next day's claim
            if (rewardsView.activeSelf && !rewardClaimBusy && rewardReads.IsDue(Time.realtimeSinceStartup)
                && (rewardReadFailed || rewardPreview == null
                    || LeagueBattleRules.IsAggregationWindow(EstimatedRewardUtc) != LeagueBattleRules.IsAggregationWindow(rewardPreview.ServerUtcNow)
                    || LeagueBattleRules.DayStart(EstimatedRewardUtc) != LeagueBattleRules.DayStart(rewardPreview.ServerUtcNow)
                    || (rewardPreview.TrackingEnabled && (rewardPreview.Latest == null || rewardPreview.Latest.DayUtc != LeagueBattleRules.DayStart(EstimatedRewardUtc)))))
                RefreshRewards(false);
        }

        /// <summary>
        /// A null result is retryable; otherwise the error must not be LEAGUE_UNAVAILABLE and
        /// LeagueBattleRunner must judge the HTTP status transient, since &amp;&amp; binds tighter
        /// than ||.
        /// </summary>
        private static bool RetryableRead<T>(ApiResult<T> result)
        {
            return result == null || result.ErrorCode != "LEAGUE_UNAVAILABLE"
                && LeagueBattleRunner.Transient(result.HttpStatus);
        }

        /// <summary>
        /// Session gate used before actions and every frame. A missing client, a client whose own
        /// generation is not current, or a different user number closes the popup. A new generation
        /// for the same user keeps the popup open but drops all fetched state, cancels the claim
        /// slot, adopts the new generation, turns auto-restart off and re-renders.
        /// </summary>
        private bool EnsurePopupSession()
        {
            ApiClient api = ApiClient.Instance;
            if (api == null || !api.IsCurrentSession(api.SessionGeneration) || api.UserNo != popupUserNo)
            {
                Close();
                return false;
            }
            if (popupSession == api.SessionGeneration)
                return true;
            ResetReads(false);
            rewardClaims.Cancel();
            popupSession = api.SessionGeneration;
            if (lastResult != null) lastResult.text = "";
            rematchDay = null;
            api.LeagueRunner.AutoRestartEnabled = false;
            if (autoRestart != null) autoRestart.SetIsOnWithoutNotify(false);
            RefreshAutoIcons();
            RenderStatus();
            RenderRewards();
            return true;
        }

        /// <summary>
        /// Free entries are submitted directly. Paid entries must pass CanStartLeague with
        /// allowPaid, and then either start at once, when today's confirmation was skipped, or go
        /// through a confirmation dialog. The cost and UTC day captured here go with the start, so
        /// the request carries the values the dialog showed.
        /// </summary>
        private void StartLeague()
        {
            if (!EnsurePopupSession() || !startBattle.interactable || ApiClient.Instance == null)
                return;
            // A null state compares as false here and falls through to the paid checks, which
            // reject it.
            if (leagueState?.Remaining > 0)
            {
                SubmitLeagueStart();
                return;
            }
            if (!CanStartLeague(allowPaid: true))
                return;
            CancelRematch();
            long session = popupSession;
            long cost = leagueState.NextEntryCost;
            DateTime day = LeagueBattleRules.DayStart(EstimatedLeagueUtc);
            // The skip choice is stored per user as a yyyyMMdd day string, so it lapses once the
            // UTC day changes.
            if (PaidConfirmSuppressed(day))
            {
                SubmitLeagueStart(cost, day);
                return;
            }
            // The toggle is assigned after the dialog is built; the OK lambda reads it only when
            // clicked, so it sees the toggle found below.
            Toggle skipToday = null;
            GameObject dialog = Popup.ShowOKCancel(
                new Vector2(640f, 430f),
                GameLogUI.L("TEXT_CHALLENGE"),
                SingletonObject<DataText>.Instance.GetTextValue("TEXT_LEAGUE_PAID_CONFIRM", cost.ToString("N0")),
                TextAlignmentOptions.Center,
                onClickOK: () =>
                {
                    // A session change while the dialog is open fails the popupSession != session
                    // test and drops the click.
                    if (this == null || !isActiveAndEnabled || !EnsurePopupSession() || popupSession != session || !CanStartLeague(allowPaid: true))
                        return;                 // cost, trigger time and eligibility recheck before POST
                    // On a mismatch a fresh read is started instead of a match, so the new cost or
                    // day must be confirmed again.
                    if (day != LeagueBattleRules.DayStart(EstimatedLeagueUtc) || leagueState.NextEntryCost != cost)
                    {
                        RefreshLeagueState();
                        return;                 // day rolled or tier crossed while dialog was open
                    }
                    // The skip is saved only on a confirmed start, and for the day captured when
                    // the dialog opened.
                    if (skipToday != null && skipToday.isOn)
                        SuppressPaidConfirm(day);
                    SubmitLeagueStart(cost, day);
                },
                onClickCancel: () => { });
            if (dialog != null)
            {
                // The shared OK/Cancel dialog is adjusted by child paths: BG gets a
                // PopupZoneFollower once, the content moves to y 35, and the optional skip-today
                // toggle is shown, reset to off, and kept in sync with its icons.
                RectTransform box = dialog.transform.Find("BG") as RectTransform;
                if (box != null && box.GetComponent<PopupZoneFollower>() == null)
                    box.gameObject.AddComponent<PopupZoneFollower>();
                RectTransform content = dialog.transform.Find("BG/Content") as RectTransform;
                if (content != null)
                    content.anchoredPosition = new Vector2(content.anchoredPosition.x, 35f);
                Transform toggleRoot = dialog.transform.Find("BG/LeaguePaidSkipToday");
                if (toggleRoot != null)
                {
                    toggleRoot.gameObject.SetActive(true);
                    skipToday = toggleRoot.GetComponent<Toggle>();
                    // Reset without notification; the listener below keeps the On and Off icons
                    // matching the value.
                    skipToday.SetIsOnWithoutNotify(false);
                    TextMeshProUGUI label = toggleRoot.Find("Label")?.GetComponent<TextMeshProUGUI>();
                    if (label != null)
                        label.text = GameLogUI.L("TEXT_LEAGUE_PAID_CONFIRM_SKIP_TODAY");
                    Transform on = toggleRoot.Find("Icon_On");
                    Transform off = toggleRoot.Find("Icon_Off");
                    if (on != null) on.gameObject.SetActive(false);
                    if (off != null) off.gameObject.SetActive(true);
                    skipToday.onValueChanged.AddListener(value =>
                    {
                        if (on != null) on.gameObject.SetActive(value);
                        if (off != null) off.gameObject.SetActive(!value);
                    });
                }
            }
        }

        /// <summary>
        /// The key carries the user number, so one account's skip choice does not apply to another
        /// account on the same device; the invariant culture keeps the digits fixed.
        /// </summary>
        private string PaidConfirmPreferenceKey { get { return "LeaguePaidConfirmSkipDayV1_" + popupUserNo.ToString(System.Globalization.CultureInfo.InvariantCulture); } }
        /// <summary>
        /// The invariant culture keeps the stored day string the same in every locale, so equality
        /// with the saved value holds.
        /// </summary>
        private static string PaidConfirmDay(DateTime day) { return day.ToString("yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture); }
        private bool PaidConfirmSuppressed(DateTime day) { return PlayerPrefs.GetString(PaidConfirmPreferenceKey, "") == PaidConfirmDay(day); }
        private void SuppressPaidConfirm(DateTime day)
        {
            PlayerPrefs.SetString(PaidConfirmPreferenceKey, PaidConfirmDay(day));
            PlayerPrefs.Save();
        }

        private void SubmitLeagueStart(long? entryCost = null, DateTime? entryDay = null)   // free challenges call with no arguments
        {
            // Paid eligibility is checked only when a cost is passed, so the free path and the
            // auto-rematch cannot start a paid match.
            if (!CanStartLeague(allowPaid: entryCost.HasValue))
                return;
            CancelRematch();
            if (SingletonObject<Player>.Instance.CaptureDesiredLeaguePower().PartySize != 5)
            {
                status.text = GameLogUI.L("TEXT_LEAGUE_FIVE_REQUIRED");
                return;
            }
            // Hands the match to the league runner with the optional cost and day; the popup does
            // not track the battle itself.
            ApiClient.Instance.LeagueRunner.Start(SingletonObject<Battle>.Instance, entryCost, entryDay);
        }

        /// <summary>
        /// Per-frame auto-rematch step. The countdown is cancelled whenever auto-restart is off,
        /// the rules tab is hidden, free entries are used up, a match is active, the aggregation
        /// window is open, or the UTC day has moved past rematchDay. With no state yet it waits,
        /// and while a sub-popup is open it pauses.
        /// </summary>
        private void TickRematch()
        {
            DisableAutoRestartForAggregation();
            if (LeagueInfoOpen)
                return;
            bool rulesOpen = autoRestart != null && autoRestart.isOn && leagueView.activeSelf && rulesView.activeSelf;
            if (!rulesOpen)
            {
                CancelRematch();
                return;
            }
            if (leagueState == null)
                return;
            if (!rematchDay.HasValue)
                rematchDay = LeagueBattleRules.DayStart(EstimatedLeagueUtc);
            bool tierOpen = leagueState.AdmissionsEnabled && leagueState.Remaining > 0 && leagueState.ActiveMatch == null
                && !LeagueBattleRules.IsAggregationWindow(EstimatedLeagueUtc)
                && LeagueBattleRules.DayStart(EstimatedLeagueUtc) == rematchDay.Value;
            if (!tierOpen)
            {
                CancelRematch();
                return;
            }
            // Tick receives the current eligibility; when it reports expiry, a free start is
            // submitted, and that start checks eligibility again.
            bool expired = countdown.Tick(Time.realtimeSinceStartup, rulesOpen, tierOpen, CanStartLeague());
            RefreshStartButton();
            if (expired)
                SubmitLeagueStart();
        }

        /// <summary>
        /// Switches between the rules and rewards tabs and toggles each control that belongs to
        /// only one of them. Entering rewards cancels the countdown and forces a reward read, while
        /// leaving rewards invalidates any pending reward read.
        /// </summary>
        public void SelectDetails(bool rewards)
        {
            if (rewards && !rewardsView.activeSelf)
                resetRewardScroll = true;      // entering the reward page starts at day 1, not whatever the scroll was left at
            if (rewards)
                CancelRematch();
            rulesView.SetActive(!rewards); rewardsView.SetActive(rewards);
            DeskTabStyle.Apply(rulesTab, !rewards);
            DeskTabStyle.Apply(rewardsTab, rewards);
            // The ratio line stays hidden on both tabs.
            rewardRatio.gameObject.SetActive(false);
            startBattle.gameObject.SetActive(!rewards);
            if (autoRestart != null) autoRestart.gameObject.SetActive(!rewards);
            if (countdownLabel != null) countdownLabel.gameObject.SetActive(!rewards && countdown.Requested);
            if (leagueSchedule != null) leagueSchedule.gameObject.SetActive(!rewards);
            if (lastResult != null) lastResult.gameObject.SetActive(!rewards);
            if (defenseRecord != null) defenseRecord.gameObject.SetActive(!rewards);
            if (dailyRecord != null) dailyRecord.gameObject.SetActive(!rewards);
            if (historyDetails != null) historyDetails.gameObject.SetActive(!rewards);
            if (saveDefense != null) saveDefense.gameObject.SetActive(!rewards);
            if (claimRewards != null) claimRewards.gameObject.SetActive(rewards);
            if (rewardClaimStatus != null) rewardClaimStatus.gameObject.SetActive(rewards);
            if (rewards)
                RefreshRewards();
            else
            {
                rewardReadSequence++;
                rewardReads.Reset();
            }
            RefreshStartButton();
        }

        /// <summary>
        /// Reads the reward preview. force clears the schedule, as when the tab opens or after a
        /// claim, while Update passes false so the schedule decides.
        /// </summary>
        private void RefreshRewards(bool force = true)
        {
            ApiClient api = ApiClient.Instance;
            if (api == null || !api.IsCurrentSession(popupSession))
                return;
            if (force)
                rewardReads.Reset();
            LeagueReadSchedule.Request read = rewardReads.TryBegin(Time.realtimeSinceStartup);
            if (read == null)
                return;
            // Marking the read pending before the request makes RenderRewards show loading and
            // keeps the claim button off.
            int sequence = ++rewardReadSequence;
            rewardReadPending = true;
            rewardReadFailed = false;
            rewardReadMessage = "TEXT_LEAGUE_RANKING_LOADING";
            RenderRewards();
            long session = popupSession;
            api.StartCoroutine(api.GetLeagueRewards(result =>
            {
                // Results are dropped unless the rewards tab is still showing for the same read
                // and the same session.
                if (this == null || !isActiveAndEnabled || !leagueView.activeSelf || !rewardsView.activeSelf || sequence != rewardReadSequence || !api.IsCurrentSession(session))
                    return;
                bool success = result != null && result.Ok && result.Data != null && result.Data.IsValid();
                if (!rewardReads.Complete(read, Time.realtimeSinceStartup, success, RetryableRead(result)))
                    return;
                // A non-Ok result passes null, and ApplyRewardPreview flags it as failed; an Ok
                // but invalid preview is flagged by IsValid instead.
                ApplyRewardPreview(result != null && result.Ok ? result.Data : null);
            }, session));
        }

        /// <summary>
        /// Public. A null or invalid preview keeps the previous preview but flags the failure,
        /// while a valid preview replaces it and restamps the reward clock.
        /// </summary>
        public void ApplyRewardPreview(LeagueRewardPreviewDto preview)
        {
            rewardReadPending = false;
            rewardReadFailed = preview == null || !preview.IsValid();
            if (!rewardReadFailed)
            {
                rewardPreview = preview;
                rewardReadTime = Time.realtimeSinceStartup;
            }
            rewardReadMessage = rewardReadFailed ? "TEXT_LEAGUE_REWARDS_UNAVAILABLE" : "TEXT_LEAGUE_REWARD_CLAIM_PENDING";
            RenderRewards();
        }

        /// <summary>
        /// Renders the reward rows and the status line. Rows are rebuilt only when the preview fits
        /// the row arrays or a scroll reset is pending; otherwise they keep their last content and
        /// only the status changes.
        /// </summary>
        private void RenderRewards()
        {
            if (claimRewards == null || rewardRankRows == null || rewardItemRows == null)
                return;
            RefreshRewardSummary();
            RefreshClaimButton();
            Label(claimRewards, "TEXT_GET_REWARD");
            if (rewardRankHeader != null) rewardRankHeader.text = GameLogUI.L("TEXT_LEAGUE_REWARD_RANK_HEADER");
            // Policy version 6 or higher selects the gear header; a null preview compares as false
            // and picks the plain header.
            if (rewardItemsHeader != null) rewardItemsHeader.text = GameLogUI.L(rewardPreview?.PolicyVersion >= 6
                ? "TEXT_LEAGUE_REWARD_GEAR_ITEMS_HEADER"
                : "TEXT_LEAGUE_REWARD_ITEMS_HEADER");
            // The preview fits when there are at least as many rank rows as bands and the item
            // rows match the rank rows one to one: 8 rank rows and 8 item rows fit 5 bands,
            // showing 5 and hiding 3.
            bool previewReady = rewardPreview != null && rewardRankRows.Length >= rewardPreview.Bands.Length
                && rewardItemRows.Length == rewardRankRows.Length;
            int count = previewReady ? rewardPreview.Bands.Length : 0;
            LeagueRewardText.Row[] rows = previewReady
                ? LeagueRewardText.Rows(rewardPreview, (alias, args) => SingletonObject<DataText>.Instance.GetTextValue(alias, args))
                : null;
            if (previewReady || resetRewardScroll)
            {
                for (int i = 0; i < rewardRankRows.Length; i++)
                {
                    // Each row's parent is toggled, so surplus rows disappear entirely.
                    rewardRankRows[i].transform.parent.gameObject.SetActive(i < count);
                    if (i >= count)
                        continue;
                    rewardRankRows[i].text = rows[i].Rank;
                    // Row i uses chest cells 2i and 2i+1, so row 3 uses cells 6 and 7; the chest
                    // layout applies only when the array is exactly twice the row count and both
                    // cells exist.
                    bool chestRow = rewardChestCells != null && rewardChestCells.Length == rewardRankRows.Length * 2
                        && rewardChestCells[i * 2] != null && rewardChestCells[i * 2 + 1] != null;
                    LeagueRewardChestCell gearCell = rewardGearChestCells != null && i < rewardGearChestCells.Length
                        ? rewardGearChestCells[i] : null;
                    // A gear chest needs the chest layout, a gear cell for the row, policy 6 or
                    // higher and at least one gear box, and only the first gear box is bound.
                    bool gearChest = chestRow && gearCell != null && rewardPreview.PolicyVersion >= 6
                        && rewardPreview.Bands[i].GearBoxes.Length > 0;
                    if (gearCell != null)
                        gearCell.gameObject.SetActive(gearChest);
                    rewardItemRows[i].gameObject.SetActive(!gearChest);   // the gear chest replaces, not joins, the ticket row
                    // With the chest layout, the text shows tickets only, because the two
                    // materials are bound to the chest cells below.
                    rewardItemRows[i].text = chestRow ? rows[i].Tickets : rows[i].Items;
                    if (gearChest)
                        gearCell.Bind(rewardPreview, rewardPreview.Bands[i].GearBoxes[0],
                            (alias, args) => SingletonObject<DataText>.Instance.GetTextValue(alias, args), true);
                    if (chestRow)
                        for (int c = 0; c < 2; c++)
                            rewardChestCells[i * 2 + c].Bind(rewardPreview, rewardPreview.Bands[i].Materials[c],
                                (alias, args) => SingletonObject<DataText>.Instance.GetTextValue(alias, args), false);
                }
                UpdateRewardScroll(count);
            }
            if (rewardClaimStatus != null)
            {
                // The status comes from RewardStatusAlias when the rows fit, and from the read
                // message otherwise; it is prefixed with the settled day and rank when a latest
                // snapshot exists.
                string text = GameLogUI.L(previewReady ? RewardStatusAlias() : rewardReadMessage);
                if (previewReady && rewardPreview.Latest != null)
                    text = SingletonObject<DataText>.Instance.GetTextValue("TEXT_LEAGUE_REWARD_SETTLED", rewardPreview.Latest.DayUtc.ToString("yyyy-MM-dd"), rewardPreview.Latest.Rank) + "\n" + text;
                rewardClaimStatus.text = text;
            }
        }

        /// <summary>
        /// Sizes the scroll content to count rows. The step is the vertical gap between the first
        /// two row parents, or the first row's height when there is only one row: rows at y 0 and
        /// -80 with 5 shown give content 400 high.
        /// </summary>
        private void UpdateRewardScroll(int count)
        {
            if (rewardScroll == null || rewardRankRows.Length == 0)
                return;
            float step = rewardRankRows.Length > 1
                ? Mathf.Abs(((RectTransform)rewardRankRows[1].transform.parent).anchoredPosition.y - ((RectTransform)rewardRankRows[0].transform.parent).anchoredPosition.y)
                : ((RectTransform)rewardRankRows[0].transform.parent).rect.height;
            RectTransform content = rewardScroll.content;
            float height = count * step;
            bool resized = !Mathf.Approximately(content.rect.height, height);
            Vector2 offset = content.anchoredPosition;
            if (resized)
                content.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, height);
            if (resetRewardScroll)
            {
                // Entering the reward page starts at day 1, rank-ordered; the
                // flag survives rebuilds until a row exists to show
                rewardScroll.StopMovement();
                // 1 is the top of a vertical ScrollRect.
                rewardScroll.verticalNormalizedPosition = 1f;
                if (count > 0)
                    resetRewardScroll = false;
            }
            else if (resized)
            {
                // Without a reset, a size change clamps the offset: with content 400 high and a
                // 300 viewport, it stays between 0 and 100.
                offset.y = Mathf.Clamp(offset.y, 0f, Mathf.Max(0f, height - rewardScroll.viewport.rect.height));
                content.anchoredPosition = offset;
            }
        }

        /// <summary>
        /// The button is re-evaluated first, so a click on a button that has since become invalid
        /// is ignored. The claim is tied to the latest snapshot's day and to a slot that refuses a
        /// second claim for the session.
        /// </summary>
        private void ClaimRewards()
        {
            RefreshClaimButton();
            if (!EnsurePopupSession() || PopupManager.IsLeagueUiLocked || claimRewards == null || !claimRewards.interactable)
                return;
            ApiClient api = ApiClient.Instance;
            if (api == null || rewardPreview?.Latest == null)
                return;
            // The cycle is sent as a yyyy-MM-dd string, and the response must echo the same string
            // for the claim to be applied.
            string cycle = rewardPreview.Latest.DayUtc.ToString("yyyy-MM-dd");
            SessionOperationSlot.Operation claim = rewardClaims.TryBegin(popupSession);
            if (claim == null)
                return;
            // Re-renders so the busy slot shows loading and turns the button off.
            RenderRewards();
            api.StartCoroutine(ClaimFlow(api, cycle, claim));
        }

        /// <summary>
        /// Order decides the result: a claim in flight, a read pending or a failed read comes
        /// first, then tracking off, the aggregation window, not eligible, already claimed, and
        /// expired by time or by a new UTC day. Otherwise the server's CanClaim chooses between
        /// available and aggregating.
        /// </summary>
        private string RewardStatusAlias()
        {
            if (rewardClaimBusy)
                return "TEXT_LEAGUE_RANKING_LOADING";
            if (rewardReadPending)
                return "TEXT_LEAGUE_RANKING_LOADING";
            if (rewardReadFailed)
                return "TEXT_LEAGUE_REWARDS_UNAVAILABLE";
            if (rewardPreview == null || !rewardPreview.TrackingEnabled)
                return "TEXT_LEAGUE_REWARD_CLAIM_PENDING";
            if (LeagueBattleRules.IsAggregationWindow(EstimatedRewardUtc))
                return "TEXT_LEAGUE_AGGREGATING";
            LeagueRewardSnapshotDto latest = rewardPreview.Latest;
            if (latest == null || !latest.Eligible)
                return "TEXT_LEAGUE_REWARD_INELIGIBLE";
            if (latest.ClaimedUtc.HasValue)
                return "TEXT_LEAGUE_REWARD_CLAIMED";
            if (EstimatedRewardUtc >= latest.ExpiresUtc
                || LeagueBattleRules.DayStart(EstimatedRewardUtc) != latest.DayUtc)
                return "TEXT_LEAGUE_REWARD_EXPIRED";
            return latest.CanClaim ? "TEXT_LEAGUE_REWARD_AVAILABLE" : "TEXT_LEAGUE_AGGREGATING";
        }

        /// <summary>
        /// Interactable only when claims are enabled, nothing is pending or failed, and the status
        /// is available; the status text is rewritten only when interactability flips.
        /// </summary>
        private void RefreshClaimButton()
        {
            if (claimRewards == null)
                return;
            bool ready = ApiClient.Instance != null && ApiClient.Instance.IsCurrentSession(popupSession) && rewardPreview != null
                && rewardPreview.ClaimEnabled && !rewardClaimBusy && !rewardReadPending && !rewardReadFailed
                && RewardStatusAlias() == "TEXT_LEAGUE_REWARD_AVAILABLE";
            bool buttonChanged = claimRewards.interactable != ready;
            claimRewards.interactable = ready;
            if (buttonChanged && rewardClaimStatus != null && rewardPreview != null)
                rewardClaimStatus.text = GameLogUI.L(RewardStatusAlias());
        }

        /// <summary>
        /// Claim coroutine; it stops after each yield if the session has changed. A success must
        /// echo the requested cycle. The returned player state is applied first, and acquisition
        /// notices show only if it applied and the claim was not a repeat. Known error codes map to
        /// their own messages, with a generic fallback.
        /// </summary>
        private IEnumerator ClaimFlow(ApiClient api, string cycle, SessionOperationSlot.Operation operation)
        {
            long session = operation.Session;
            try
            {
                ApiResult<LeagueActionResponseDto> result = null;
                yield return api.ClaimLeagueReward(cycle, r => result = r, session);
                if (!api.IsCurrentSession(session))
                    yield break;
                if (result?.Ok == true && result.Data?.RewardClaim?.Cycle == cycle)
                {
                    bool applied = false;
                    yield return SingletonObject<Player>.Instance.ApplyServerActionSnapshot(result.Data.State, ok => applied = ok, session);   // contiguous state first
                    if (!api.IsCurrentSession(session))
                        yield break;
                    if (applied && result.Data.RewardClaim.Items != null && !result.Data.RewardClaim.AlreadyClaimed)
                        foreach (LeagueRewardItemDto item in result.Data.RewardClaim.Items)
                        {
                            // Master gear gets the achievement hook, a new-gear mark and a notice
                            // with its display name; other items use the player's generic notice.
                            if (item.Type == ItemType.MasterGear && item.Gear != null)
                            {
                                SteamAchievements.OnGearAcquired(item.Gear.GradeTier);
                                SingletonObject<Player>.Instance.MarkNewGear(item.Gear.InstanceId);
                                Popup.Notification(SingletonObject<DataText>.Instance.GetTextValue("TEXT_GETTING_ITEM_VALUE", SingletonObject<DataGame>.Instance.GetGearDisplayName(item.Gear), item.Count), 0.65f, true);
                            }
                            else
                                SingletonObject<Player>.Instance.ShowItemAcquisitionNotification(item.Type, item.Id, item.Count, 0.65f);
                        }
                }
                else
                    Popup.Notification(GameLogUI.L(
                        result?.ErrorCode == "LEAGUE_REWARD_INVENTORY_FULL" ? "TEXT_INVENTORY_FULL"
                        : result?.ErrorCode == "LEAGUE_REWARD_EXPIRED" ? "TEXT_LEAGUE_REWARD_EXPIRED"
                        : result?.ErrorCode == "LEAGUE_AGGREGATING" ? "TEXT_LEAGUE_AGGREGATING"
                        : "TEXT_LEAGUE_REWARDS_UNAVAILABLE"));
            }
            finally
            {
                // The finally block also runs on the yield break paths, so the slot is released
                // there as well unless the component is destroyed. A forced fresh read follows
                // only if the rewards tab is still showing for the same session.
                if (this != null)
                {
                    rewardClaims.Complete(operation);
                    if (isActiveAndEnabled && leagueView.activeSelf && rewardsView.activeSelf && popupSession == session && api.IsCurrentSession(session))
                        RefreshRewards(true);
                }
            }
        }

        /// <summary>
        /// Picks a clock: the reward preview's, else the league snapshot's when its time is marked
        /// UTC, else the connecting text. The aggregation flags for the countdown come from the
        /// league clock snapshot even when the reward clock is used.
        /// </summary>
        private void RefreshRewardSummary()
        {
            if (rewardSummary == null)
                return;
            DateTime? estimated = rewardPreview != null ? (DateTime?)EstimatedRewardUtc
                : leagueClockState != null && leagueClockState.ServerUtcNow.Kind == DateTimeKind.Utc
                    ? leagueClockState.ServerUtcNow.AddSeconds(Time.realtimeSinceStartup - leagueReadTime) : (DateTime?)null;
            string countdown = estimated.HasValue
                ? LeagueRewardText.Countdown(estimated.Value,
                    (alias, args) => SingletonObject<DataText>.Instance.GetTextValue(alias, args),
                    leagueClockState?.AggregationClosed ?? false, leagueClockState?.AdmissionsResumeUtc)
                : GameLogUI.L("TEXT_LEAGUE_CONNECTING");
            rewardSummary.text = ("<color=#FFD978>" + countdown + "</color>\n"
                + GameLogUI.L(rewardPreview?.PolicyVersion >= 6
                    ? "TEXT_LEAGUE_GEAR_DAILY_REWARD_INFO"
                    : "TEXT_LEAGUE_DAILY_REWARD_INFO")).Replace("\\n", "\n");
        }

        /// <summary>
        /// Rewrites every localized label and then re-renders the status, the start button and the
        /// rewards with the new texts.
        /// </summary>
        public void RefreshText()
        {
            if (leagueLockLabel != null)
            {
                leagueLockLabel.font = GameLogUI.ResolveFont();
                leagueLockLabel.text = GameLogUI.L("TEXT_LEAGUE_UNLOCK_HARD");
            }
            if (leagueLockIcon != null && SingletonObject<ResourceManager>.Instance != null)
                leagueLockIcon.sprite = SingletonObject<ResourceManager>.Instance.GetSpriteFromAtlas("UI_CommonIcon", "Lock32x32");
            RefreshLeagueAvailability();
            if (lotteryRow != null) Label(lotteryRow, "TEXT_CONTENT_ENTER");
            if (prizeRow != null) Label(prizeRow, "TEXT_CONTENT_ENTER");
            if (lotteryCardTitle != null) lotteryCardTitle.text = GameLogUI.L("TEXT_KINGDOM_LOTTERY");
            if (prizeCardTitle != null) prizeCardTitle.text = GameLogUI.L("TEXT_PRIZE_DRAW");
            if (lotteryCardDescription != null) lotteryCardDescription.text = GameLogUI.L("TEXT_KINGDOM_CARD").Replace("\\n", "\n");
            if (prizeCardDescription != null) prizeCardDescription.text = GameLogUI.L("TEXT_PRIZE_CARD").Replace("\\n", "\n");
            // Forces the next RefreshStartButton to rewrite the challenge and paid labels after
            // the button labels below are set directly.
            displayedEntryCost = long.MinValue;
            CommonData common = SingletonObject<DataGame>.Instance.CommonData;
            // The third summary argument is the time limit minus the curse lead, e.g. 300 − 60 =
            // 240.
            double limit = common.GetRuleServer("LEAGUE_TIME_LIMIT_SECONDS");
            ruleSummary.text = SingletonObject<DataText>.Instance.GetTextValue(
                "TEXT_LEAGUE_RULE_SUMMARY",
                10,
                10,
                limit - common.GetRuleServer("LEAGUE_BLOOD_CURSE_LEAD_SECONDS"),
                common.GetRuleServer("LEAGUE_BLOOD_CURSE_TICK_SECONDS"),
                common.GetRuleServer("LEAGUE_BLOOD_CURSE_MAX_HP_PERCENT")).Replace("\\n", "\n");
            RefreshRewardSummary();
            // Ratios are shown as percentages, so a draw ratio of 0.5 passes 50. The victory
            // figure comes from LeagueRewardRules.MatchMultiplier with the same ratios, and the
            // defeat percentage is passed twice.
            double draw = common.GetRuleServer("PVP_DRAW_REWARD_RATIO");
            double defeat = common.GetRuleServer("PVP_LOSE_REWARD_RATIO");
            rewardRatio.text = SingletonObject<DataText>.Instance.GetTextValue("TEXT_LEAGUE_COMBAT_REWARD_RATIO",
                LeagueRewardRules.MatchMultiplier(LeagueMatchOutcome.Victory, draw, defeat) * 100d, draw * 100d, defeat * 100d, defeat * 100d).Replace("\\n", "\n");
            RenderStatus();
            Label(leagueRow, "TEXT_CONTENT_ENTER");
            Label(back, "TEXT_LEAGUE_BACK");
            if (leagueCardTitle != null) leagueCardTitle.text = GameLogUI.L("TEXT_CONTENT_LEAGUE_TITLE");
            if (leagueCardDescription != null) leagueCardDescription.text = GameLogUI.L("TEXT_CONTENT_LEAGUE_DESCRIPTION");
            Label(rulesTab, "TEXT_LEAGUE_BATTLE_TAB"); Label(rewardsTab, "TEXT_RANKING_REWARD");
            if (leagueInfo != null)
                Label(leagueInfo, "TEXT_LEAGUE_INFO");
            if (historyDetails != null)
                Label(historyDetails, "TEXT_LEAGUE_HISTORY_DETAILS");
            Label(startBattle, "TEXT_CHALLENGE");
            if (paidEntryActionLabel != null) paidEntryActionLabel.text = GameLogUI.L("TEXT_LEAGUE_PAID_CHALLENGE");
            if (autoRestartLabel != null) autoRestartLabel.text = GameLogUI.L("TEXT_LEAGUE_AUTO_RESTART");
            RefreshStartButton();
            RenderRewards();
        }

        /// <summary>
        /// Sets the first TextMeshPro label under the button, inactive ones included; a button
        /// without a label is left unchanged.
        /// </summary>
        private static void Label(Button button, string alias)
        {
            TextMeshProUGUI label = button.GetComponentInChildren<TextMeshProUGUI>(true);
            if (label != null) label.text = GameLogUI.L(alias);
        }

        /// <summary>
        /// Uses the parent layout controller's CloseContent when there is one, and otherwise
        /// deactivates the popup, which runs OnDisable's reset.
        /// </summary>
        private void Close()
        {
            BattlePopupLayoutController layout = GetComponentInParent<BattlePopupLayoutController>();
            if (layout != null)
                layout.CloseContent();
            else
                gameObject.SetActive(false);
        }
    }
}
