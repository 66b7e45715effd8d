/*
 * Shows today's league match history for the current API session and keeps it fresh. Show checks
 * the session, localizes the static texts and starts a fetch. Update hides the popup when the
 * session changes or league UI is locked, and refetches when the estimated server day rolls over
 * or no valid data has arrived yet. Fetches are tagged with a sequence number, so replies to
 * superseded requests or to a disabled popup are dropped. Rows come from a pool of template clones
 * that is grown and reused but never destroyed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GameStruct;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TordeTec
{
    public sealed class LeagueHistoryPopup : MonoBehaviour
    {
        public Button close;
        public TextMeshProUGUI title;
        public TextMeshProUGUI description;
        public TextMeshProUGUI status;
        public TextMeshProUGUI opponentHeader;
        public TextMeshProUGUI resultHeader;
        public ScrollRect scroll;
        public RectTransform rowTemplate;

        /// <summary>
        /// Incremented for each request and on disable. A reply is applied only if its captured
        /// number still equals this value.
        /// </summary>
        int sequence;
        long session;
        DateTime day;
        /// <summary>
        /// Server time and the matching day from the last valid reply. default means there is no
        /// valid data yet.
        /// </summary>
        DateTime serverUtc;
        /// <summary>
        /// Local realtime at which serverUtc arrived; used to estimate current server time without
        /// asking the server again.
        /// </summary>
        float receivedAt;
        /// <summary>
        /// Earliest realtime for another automatic fetch, set 5 s after each accepted reply.
        /// </summary>
        float nextRetry;
        bool pending;
        readonly List<RectTransform> rows = new List<RectTransform>();

        void Awake() => close.onClick.AddListener(Hide);
        void OnDisable()
        {
            sequence++;
            pending = false;
            Clear();
        }
        public void Hide() => gameObject.SetActive(false);

        public void Show()
        {
            var api = ApiClient.Instance;
            // Opens nothing unless an API client exists and its session is current.
            if (api == null || !api.IsCurrentSession(api.SessionGeneration)) return;
            session = api.SessionGeneration;
            // Resetting to default makes Update treat the popup as having no data until a new
            // reply is accepted.
            day = serverUtc = default;
            gameObject.SetActive(true);
            transform.SetAsLastSibling();
            foreach (var text in GetComponentsInChildren<TextMeshProUGUI>(true)) text.font = GameLogUI.ResolveFont();
            title.text = GameLogUI.L("TEXT_LEAGUE_HISTORY_TITLE");
            // The localized note may contain a literal backslash-n, which is turned into a real
            // line break.
            description.text = GameLogUI.L("TEXT_LEAGUE_HISTORY_NOTE").Replace("\\n", "\n");
            opponentHeader.text = GameLogUI.L("TEXT_LEAGUE_HISTORY_OPPONENT");
            resultHeader.text = GameLogUI.L("TEXT_LEAGUE_HISTORY_RESULT");
            Clear();
            Read();
            close.Select();
        }

        void Update()
        {
            var api = ApiClient.Instance;
            if (api == null || !api.IsCurrentSession(session) || PopupManager.IsLeagueUiLocked) { Hide(); return; }
            // Estimates server time as serverUtc plus the realtime elapsed since receipt. For
            // example, a reply received at 100 s, checked at 130 s, gives serverUtc plus 30 s. If
            // that falls on a different DayStart than the stored day, the rows are cleared and a
            // fetch starts once nothing is pending and nextRetry has passed.
            if (serverUtc != default && LeagueBattleRules.DayStart(serverUtc.AddSeconds(Time.realtimeSinceStartup - receivedAt)) != day) { Clear(); if (!pending && Time.realtimeSinceStartup >= nextRetry) Read(); }
            else if (serverUtc == default && !pending && Time.realtimeSinceStartup >= nextRetry) Read();
        }

        void Read()
        {
            var api = ApiClient.Instance;
            int request = ++sequence;
            pending = true;
            status.text = GameLogUI.L("TEXT_LEAGUE_CONNECTING");
            api.StartCoroutine(api.GetLeagueHistory(result =>
            {
                // Ignores the reply if the component was destroyed or disabled, a newer request
                // was issued, or the session changed.
                if (this == null || !isActiveAndEnabled || request != sequence || !api.IsCurrentSession(session)) return;
                pending = false;
                nextRetry = Time.realtimeSinceStartup + 5f;
                var response = result != null && result.Ok ? result.Data : null;
                // Accepts only a successful reply whose server time is UTC, whose day equals
                // DayStart of that time, and which has at most 20 entries. Anything else shows
                // retry text and leaves the old day and time untouched.
                if (response == null || response.ServerUtcNow.Kind != DateTimeKind.Utc || response.DayUtc != LeagueBattleRules.DayStart(response.ServerUtcNow)
                    || response.Entries == null || response.Entries.Length > 20)
                { status.text = GameLogUI.L("TEXT_RETRY"); return; }
                day = response.DayUtc;
                serverUtc = response.ServerUtcNow;
                receivedAt = Time.realtimeSinceStartup;
                Render(response.Entries);
            }, session));
        }

        void Clear()
        {
            // Rows are only hidden so Render can reuse them.
            foreach (var row in rows) row.gameObject.SetActive(false);
            scroll.StopMovement();
            scroll.content.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, 0);
            scroll.content.anchoredPosition = Vector2.zero;
        }

        void Render(LeagueHistoryEntryDto[] entries)
        {
            // Passes the real data sources and localization into RenderPreview, which takes them
            // as delegates.
            RenderPreview(entries,
                SingletonObject<DataGame>.Instance.CommonData.GetLeagueDatas(),
                GameLogUI.L,
                (alias, args) => SingletonObject<DataText>.Instance.GetTextValue(alias, args),
                LeagueArenaPresentation.Icon);
        }

        void RenderPreview(LeagueHistoryEntryDto[] entries, IReadOnlyList<LeagueData> bands,
            Func<string, string> localize, Func<string, object[], string> format, Func<LeagueData, Sprite> icon)
        {
            while (rows.Count < entries.Length) rows.Add(Instantiate(rowTemplate, scroll.content, false));
            // Each row takes the template height plus an 8-unit gap. For example, a 100-unit
            // template puts rows at 0, -108 and -216.
            float height = rowTemplate.rect.height + 8f;
            for (int i = 0; i < rows.Count; i++)
            {
                var row = rows[i]; row.gameObject.SetActive(i < entries.Length);
                if (i >= entries.Length) continue;
                var e = entries[i]; row.anchoredPosition = new Vector2(0, -i * height);
                // Matches the opponent's league by DataId. When no band matches, the row shows "—"
                // and no icon.
                var rating = bands.FirstOrDefault(x => x.DataId == e.OpponentLeagueId);
                var name = row.Find("Name").GetComponent<TextMeshProUGUI>();
                // Rich text is turned off so tags inside player names show as literal text.
                // Monster opponents show a localized alias instead.
                name.richText = false;
                name.text = e.OpponentKind == "MONSTER" ? localize(e.OpponentNameAlias) : e.OpponentName;
                row.Find("League").GetComponent<TextMeshProUGUI>().text = (rating == null ? "—" : localize(rating.NameAlias)) + " · " + format("TEXT_LEAGUE_RATING_VALUE", new object[] { e.OpponentRating });
                // Shifts StartedAt by nine hours before formatting, so 14:30 shows as 23:30.
                row.Find("Time").GetComponent<TextMeshProUGUI>().text = e.StartedAt.AddHours(9).ToString("HH:mm");
                row.Find("Icon").GetComponent<Image>().sprite = rating == null ? null : icon(rating);
                var result = row.Find("Rating").GetComponent<TextMeshProUGUI>();
                // Any outcome other than Win or Loss gets the draw text and color.
                string outcome = e.Outcome == LeagueMatchOutcome.Win ? "TEXT_LEAGUE_WIN" : e.Outcome == LeagueMatchOutcome.Loss ? "TEXT_LEAGUE_LOSS" : "TEXT_LEAGUE_DRAW";
                string color = e.Outcome == LeagueMatchOutcome.Win ? "9BE59A" : e.Outcome == LeagueMatchOutcome.Loss ? "F4AC86" : "FFD978";
                // "+0;-0;0" gives 12 as "+12", -5 as "-5" and 0 as "0".
                result.text = "<color=#" + color + ">" + localize(outcome) + "\n" + e.RatingDelta.ToString("+0;-0;0") + " pt</color>";
            }
            status.text = entries.Length == 0 ? localize("TEXT_LEAGUE_HISTORY_EMPTY") : format("TEXT_LEAGUE_TODAY_RECORD", new object[] {
                entries.Count(x => x.Outcome == LeagueMatchOutcome.Win), entries.Count(x => x.Outcome == LeagueMatchOutcome.Loss), entries.Count(x => x.Outcome == LeagueMatchOutcome.Draw) });
            // The trailing gap is left out: three 108-unit rows give 316. An empty list is clamped
            // to 0.
            scroll.content.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, Math.Max(0f, entries.Length * height - 8f));
            scroll.content.anchoredPosition = Vector2.zero;
        }
    }
}
