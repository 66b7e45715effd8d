/*
 * Runs one panel either as an instant prize draw or as a two-digit lottery entry, chosen by the
 * lottery flag, with ApiClient making every request. ReadState fetches the server state, and Clock
 * pins a server-time estimate to realtimeSinceStartup. Update ticks the countdown four times a
 * second; once the close time passes, it polls up to three times for fresh state or the lottery
 * result. A sequence counter and the session generation make callbacks from a superseded read, a
 * disabled panel or an old session return without effect. Render fills the texts and digit styles,
 * and RenderButtons decides which buttons can be pressed.
 */
using System;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TordeTec
{
    /// <summary>Instant prize draw and numeric-kingdom lottery entry. The server is the authority for rolls and winners.</summary>
    public sealed class DrawContentPanel : MonoBehaviour
    {
        /// <summary>
        /// tensButtons[i] and onesButtons[i] each pick digit i + 1, so the chosen number is tens *
        /// 10 + ones, e.g. 3 and 7 give 37.
        /// </summary>
        public bool lottery; public TextMeshProUGUI summary, quota, countdown, selection, result, status, participationHint; public TextMeshProUGUI[] prizeRanks; public Button enter, refresh; public Button[] tensButtons, onesButtons;

        /// <summary>
        /// sequence numbers each read, and reading blocks overlapping reads. entryNeedsFreshState
        /// makes the next Enter re-read state instead of entering. boundaryAttempts caps the polls
        /// made after a close time.
        /// </summary>
        PrizeStateDto prize; LotteryStateDto ticket; long session; int sequence, tens = 1, ones = 1, boundaryAttempts; bool reading, entryNeedsFreshState; private const float ManualRefreshCooldownSeconds = 10f; DateTime serverAtRead, closeUtc; float readTime, nextBoundaryCheck, nextRender, refreshReadyAt;
        /// <summary>
        /// Adds the real seconds elapsed since the last read to the server time of that read, so
        /// the device clock is never used; server 12:00:00 read at realtime 100 gives 12:00:30 at
        /// realtime 130.
        /// </summary>
        DateTime EstimatedUtc { get { return serverAtRead.AddSeconds(UnityEngine.Time.realtimeSinceStartup - readTime); } }
        /// <summary>
        /// False once ApiClient is gone or its session generation differs from the one captured in
        /// OnEnable.
        /// </summary>
        bool Current { get { return ApiClient.Instance != null && ApiClient.Instance.IsCurrentSession(session); } }
        string L(string key) { return SingletonObject<DataText>.Instance.GetText(key); }
        string V(string key, params object[] args) { return SingletonObject<DataText>.Instance.GetTextValue(key, args); }
        void Awake()
        {
            enter.onClick.AddListener(Enter); refresh.onClick.AddListener(ManualRefresh);
            // digit is copied per iteration because a lambda capturing i would see its value after
            // the loop, not the button's own index.
            for (int i = 0; i < tensButtons.Length; i++) { int digit = i + 1; tensButtons[i].onClick.AddListener(() => { tens = digit; Render(); }); }
            for (int i = 0; i < onesButtons.Length; i++) { int digit = i + 1; onesButtons[i].onClick.AddListener(() => { ones = digit; Render(); }); }
        }
        void OnEnable()
        {
            // Includes inactive children, so hidden texts also get the font; only the two
            // digit-row labels are relocalized.
            foreach (TextMeshProUGUI text in GetComponentsInChildren<TextMeshProUGUI>(true)) { text.font = GameLogUI.ResolveFont(); if (text.name == "TEXT_KINGDOM_TENS" || text.name == "TEXT_KINGDOM_ONES") text.text = L(text.name); }
            session = ApiClient.Instance != null ? ApiClient.Instance.SessionGeneration : 0;
            // Clearing closeUtc to default stops Update from counting down until a read succeeds.
            prize = null; ticket = null; closeUtc = default(DateTime); entryNeedsFreshState = false; boundaryAttempts = 0;
            status.text = ""; result.text = ""; ReadState();
        }
        /// <summary>
        /// Bumping sequence makes any callback still in flight fail Accept; clearing reading lets
        /// the next OnEnable start a read.
        /// </summary>
        void OnDisable() { sequence++; reading = false; }

        void ManualRefresh()
        {
            // Ignored while a read runs or within ten seconds of the last manual refresh, e.g. a
            // press at realtime 50 blocks presses until 60.
            if (!Current || reading || UnityEngine.Time.realtimeSinceStartup < refreshReadyAt) return;
            refreshReadyAt = UnityEngine.Time.realtimeSinceStartup + ManualRefreshCooldownSeconds;
            ReadState(); RenderButtons();
        }

        void ReadState()
        {
            if (!Current || reading) return;
            // seq is captured so that only the latest read's callback is applied.
            reading = true; int seq = ++sequence; status.text = L("TEXT_LEAGUE_CONNECTING"); Render();
            // A failed read keeps the previous ticket or prize and only shows the failure text. A
            // pending lottery settlement shows the settling text and sets entryNeedsFreshState.
            if (lottery) ApiClient.Instance.StartCoroutine(ApiClient.Instance.GetLotteryState(r => { if (!Accept(seq)) return; reading = false; if (r != null && r.Ok && r.Data != null) { ticket = r.Data; Clock(ticket.ServerUtc, ticket.CloseUtc); entryNeedsFreshState = ticket.SettlementPending; ShowLottery(ticket.Previous); status.text = ticket.SettlementPending ? L("TEXT_DRAW_SETTLING") : ""; } else status.text = L("TEXT_DRAW_FAILED"); Render(); }, session));
            else ApiClient.Instance.StartCoroutine(ApiClient.Instance.GetPrizeState(r => { if (!Accept(seq)) return; reading = false; if (r != null && r.Ok && r.Data != null) { prize = r.Data; Clock(prize.ServerUtc, prize.ResetUtc); status.text = ""; } else status.text = L("TEXT_DRAW_FAILED"); Render(); }, session));
        }
        /// <summary>
        /// this != null uses Unity's destroyed-object check, so callbacks arriving after
        /// destruction are dropped.
        /// </summary>
        bool Accept(int seq) { return this != null && isActiveAndEnabled && seq == sequence && Current; }
        /// <summary>
        /// The first boundary check is due when end is reached plus 0.3–3 s, e.g. now 12:59:50, end
        /// 13:00:00, readTime 100 gives about 110.3–113. An end already past gives a check almost
        /// at once.
        /// </summary>
        void Clock(DateTime now, DateTime end) { serverAtRead = now; closeUtc = end; readTime = UnityEngine.Time.realtimeSinceStartup; nextBoundaryCheck = readTime + (float)Math.Max(0, (end - now).TotalSeconds) + UnityEngine.Random.Range(.3f, 3f); boundaryAttempts = 0; }

        void Update()
        {
            // Throttles the rest of Update to once per 0.25 s.
            if (UnityEngine.Time.realtimeSinceStartup < nextRender) return; nextRender = UnityEngine.Time.realtimeSinceStartup + .25f;
            if (!Current || closeUtc == default(DateTime)) return;
            // The countdown stays at zero after the close; the hh:mm:ss format shows only the
            // hours component, not days.
            double left = Math.Max(0, (closeUtc - EstimatedUtc).TotalSeconds); countdown.text = V("TEXT_DRAW_COUNTDOWN", TimeSpan.FromSeconds(left).ToString("hh\\:mm\\:ss"));
            // After the close, polls up to three times, the next due 2 s then 4 s later. A
            // successful Clock or lottery result resets the count.
            if (UnityEngine.Time.realtimeSinceStartup >= nextBoundaryCheck && !reading && boundaryAttempts < 3) { boundaryAttempts++; nextBoundaryCheck = UnityEngine.Time.realtimeSinceStartup + 2 * boundaryAttempts; if (lottery) ReadBoundaryResult(); else ReadState(); }
            RenderButtons();
        }

        void ReadBoundaryResult()
        {
            // Without a ticket there is no selection to compare against, so a full state read is
            // done instead.
            if (ticket == null) { ReadState(); return; }
            // The round is taken to start one hour before close, e.g. close 14:00 accepts results
            // with RoundUtc at or after 13:00.
            reading = true; int seq = ++sequence; DateTime expectedRound = closeUtc.AddHours(-1);
            ApiClient.Instance.StartCoroutine(ApiClient.Instance.GetLotteryResult(r => {
                if (!Accept(seq)) return;
                reading = false;
                // An older or missing round means settlement is not finished, so the settling text
                // is shown and Update may poll again.
                if (r != null && r.Ok && r.Data != null && r.Data.RoundUtc.HasValue && r.Data.RoundUtc.Value >= expectedRound) {
                    // The mailbox is refreshed only when the player's own number won.
                    if (ticket.SelectedNumber.HasValue && ticket.SelectedNumber == r.Data.WinningNumber) ApiClient.Instance.RefreshMailbox();
                    // The selection is cleared locally, and entryNeedsFreshState makes the next
                    // Enter press re-read the state first.
                    ShowLottery(r.Data); ticket.SelectedNumber = null; ticket.SettlementPending = false; entryNeedsFreshState = true;
                    // The next close is the top of the following hour from the estimated time,
                    // e.g. 14:00:05 gives 15:00:00; the next check is at least 1 s away plus 0.3–3
                    // s.
                    DateTime now = EstimatedUtc; closeUtc = new DateTime(now.Year, now.Month, now.Day, now.Hour, 0, 0, DateTimeKind.Utc).AddHours(1); nextBoundaryCheck = UnityEngine.Time.realtimeSinceStartup + (float)Math.Max(1, (closeUtc - EstimatedUtc).TotalSeconds) + UnityEngine.Random.Range(.3f, 3f); boundaryAttempts = 0; status.text = "";
                } else status.text = L("TEXT_DRAW_SETTLING");
                Render();
            }, session));
        }

        /// <summary>
        /// A WinnerCount without a value shows as 0.
        /// </summary>
        void ShowLottery(LotteryResultDto previous) { result.text = previous == null || !previous.WinningNumber.HasValue ? L("TEXT_DRAW_NO_RESULT") : V("TEXT_KINGDOM_PREVIOUS", previous.WinningNumber.Value, previous.WinnerCount.GetValueOrDefault()); }

        void Enter()
        {
            if (!Current || reading) return;
            // The inventory check is skipped while a prize retry is pending.
            if (!lottery && !ApiClient.Instance.PrizeRetryPending && SingletonObject<Player>.Instance.IsInventoryFull()) { Popup.Notification(L("TEXT_PRIZE_INVENTORY_FULL"), 0, false); return; }
            // After a settlement or result, pressing Enter re-reads the state instead of entering,
            // unless a lottery retry is pending.
            if (lottery && entryNeedsFreshState && !ApiClient.Instance.LotteryRetryPending) { ReadState(); return; }
            // ownSession lets the callbacks drop results that arrive after the panel has moved to
            // another session.
            long ownSession = session;
            if (lottery) ApiClient.Instance.EnterLottery(ticket, tens, ones, r => {
                if (this == null || !isActiveAndEnabled || session != ownSession || !Current) return;
                // Any response, success or failure, is followed by a state read.
                Popup.Notification(L(r != null && r.Ok ? "TEXT_DRAW_ENTERED" : Error(r != null ? r.ErrorCode : null)), 0, false);
                ReadState();
            });
            else ApiClient.Instance.EnterPrize(prize, 1, r => {
                if (this == null || !isActiveAndEnabled || session != ownSession || !Current) return;
                if (r != null && r.Ok && r.Data != null && r.Data.Draws != null) {
                    // One line per draw: draws with rank above zero show number and rank, the
                    // others only the number.
                    result.text = string.Join("\n", r.Data.Draws.Select(x => x.Rank > 0 ? V("TEXT_PRIZE_WIN", x.Number, x.Rank) : V("TEXT_PRIZE_LOSE", x.Number)));
                    // A single winning draw is enough to refresh the mailbox and play the effect.
                    if (r.Data.Draws.Any(x => x.Rank > 0)) { ApiClient.Instance.RefreshMailbox(); PlayPrizeWinEffect(); }
                } else Popup.Notification(L(Error(r != null ? r.ErrorCode : null)), 0, false);
                ReadState();
            });
            RenderButtons();
        }

        static string Error(string code)
        {
            // The three codes for out-of-date state all ask for a refresh; null and unknown codes
            // fall back to the generic failure text.
            switch (code) { case "DRAW_NOT_ENOUGH_COIN": return "TEXT_DRAW_NO_COIN"; case "DRAW_QUOTA_EXHAUSTED": return "TEXT_DRAW_NO_ENTRIES"; case "DRAW_SOLD_OUT": return "TEXT_DRAW_SOLD_OUT"; case "DRAW_INVENTORY_FULL": return "TEXT_PRIZE_INVENTORY_FULL"; case "DRAW_ALREADY_ENTERED": return "TEXT_DRAW_ENTERED"; case "DRAW_STALE_INTENT": case "DRAW_ROUND_CLOSED": case "DRAW_DAY_PENDING": return "TEXT_DRAW_REFRESH_REQUIRED"; default: return "TEXT_DRAW_FAILED"; }
        }

        /// <summary>
        /// Indexed by rank − 1 after clamping to 1–3 in Render, so rank 5 takes the third colour
        /// and rank 0 the first.
        /// </summary>
        static readonly Color[] PrizeRankColors = { new Color32(255, 226, 73, 255), new Color32(201, 214, 228, 255), new Color32(227, 139, 77, 255) };

        void PlayPrizeWinEffect()
        {
            // The effect is placed on the parent object when there is one, otherwise on this
            // panel.
            var rollArea = transform.parent != null ? transform.parent.gameObject : gameObject;
            var effect = SingletonObject<DataGame>.Instance?.CreateEffectFromObjectPool(rollArea, "UIEffect/MagicCircleBlastYellow", 2.1f, Vector3.zero, 1);
            // Moving the effect to the last sibling draws it over the other children.
            if (effect != null) effect.transform.SetAsLastSibling();
        }

        void Render()
        {
            // The rules texts hold literal backslash-n sequences, which are turned into real line
            // breaks here.
            summary.text = L(lottery ? "TEXT_KINGDOM_RULES" : "TEXT_PRIZE_RULES").Replace("\\n", "\n");
            // Before any state has arrived, the remaining count shows 0.
            int remaining = lottery ? (ticket == null ? 0 : ticket.Remaining) : (prize == null ? 0 : prize.Remaining);
            quota.text = V("TEXT_DRAW_REMAINING", remaining);
            if (participationHint != null) participationHint.text = L("TEXT_PRIZE_INSTANT_REWARD");
            // Shows the server-confirmed number when there is one, otherwise the pending tens * 10
            // + ones choice; the button matching each digit is styled as selected.
            if (lottery) { selection.text = ticket != null && ticket.SelectedNumber.HasValue ? V("TEXT_DRAW_SELECTED", ticket.SelectedNumber.Value) : V("TEXT_DRAW_SELECTING", tens * 10 + ones); for (int i = 0; i < tensButtons.Length; i++) DeskTabStyle.Apply(tensButtons[i], tens == i + 1, false); for (int i = 0; i < onesButtons.Length; i++) DeskTabStyle.Apply(onesButtons[i], ones == i + 1, false); }
            else if (prize?.Ranks != null)
                for (int i = 0; i < prizeRanks.Length && i < prize.Ranks.Length; i++) { var rank = prize.Ranks[i]; prizeRanks[i].text = V("TEXT_PRIZE_RANK", rank.Rank, L("TEXT_ITEM_CLASS_" + (rank.Grade - 1)), rank.Level, rank.RemainingCount, rank.DailyStock) + "\n" + V("TEXT_PRIZE_WINNING_NUMBER", rank.WinningNumber); prizeRanks[i].color = PrizeRankColors[Mathf.Clamp(rank.Rank, 1, PrizeRankColors.Length) - 1]; }
            RenderButtons();
        }

        void RenderButtons()
        {
            float refreshCooldown = Mathf.Max(0f, refreshReadyAt - UnityEngine.Time.realtimeSinceStartup);
            // The remaining cooldown is rounded up, e.g. 3.2 s shows as (4).
            refresh.GetComponentInChildren<TextMeshProUGUI>().text = L("TEXT_DRAW_REFRESH") + (refreshCooldown > 0f ? " (" + Mathf.CeilToInt(refreshCooldown) + ")" : "");
            // In a stale session, both buttons are disabled and nothing else is updated.
            if (!Current) { enter.interactable = refresh.interactable = false; return; }
            bool busy = lottery ? ApiClient.Instance.LotteryBusy : ApiClient.Instance.PrizeBusy;
            bool retry = lottery ? ApiClient.Instance.LotteryRetryPending : ApiClient.Instance.PrizeRetryPending;
            // Lottery entry is possible when a re-read is due, or when nothing is settling,
            // entries remain and no number is chosen. Prize entry needs remaining entries, a rank
            // with stock and an estimated time before the reset.
            bool available = lottery ? (ticket != null && ((entryNeedsFreshState) || (!ticket.SettlementPending && ticket.Remaining > 0 && !ticket.SelectedNumber.HasValue))) : (prize != null && prize.Remaining > 0 && prize.Ranks != null && prize.Ranks.Any(x => x.RemainingCount > 0) && EstimatedUtc < closeUtc);
            // A pending retry enables Enter even when the state alone would not.
            enter.interactable = !reading && !busy && (retry || available);
            refresh.interactable = !reading && !busy && refreshCooldown <= 0f;
            // Label priority is retry first, then refresh or enter for the lottery, then the prize
            // label.
            enter.GetComponentInChildren<TextMeshProUGUI>().text = L(retry ? "TEXT_RETRY" : lottery ? entryNeedsFreshState ? "TEXT_DRAW_REFRESH" : "TEXT_DRAW_ENTER" : "TEXT_PRIZE_ENTER");
            // Digit buttons lock once a number is confirmed, and while busy, reading or retrying.
            foreach (var b in tensButtons.Concat(onesButtons)) b.interactable = !busy && !reading && (ticket == null || !ticket.SelectedNumber.HasValue) && !retry;
        }
    }
}
