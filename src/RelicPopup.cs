/*
 * Relic upgrade popup with a per-relic list view and a total-level summary view, toggled by the
 * summary and back buttons. OnEnable captures the ApiClient session, builds RelicRules from the
 * server rules, loads icons once and subscribes Refresh to relic-operation and rune-change events;
 * OnDisable removes those subscriptions. Refresh rebuilds every label and button state from Player
 * storage. It enables upgrades only while the session is unchanged, no relic retry is pending and
 * costs are configured. Upgrade buttons compute a target level and pass it to
 * ApiClient.UpgradeRelic, and the events then redraw the view.
 */
using System;
using GameStruct;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TordeTec
{
    public sealed class RelicPopup : PopupBase
    {
        public TextMeshProUGUI title, wallet, total, notice;
        public Button close, summary, back, retry;
        public GameObject listView, summaryView;
        public Row[] rows;
        public TextMeshProUGUI[] totalRows;
        /// <summary>
        /// Each row's three buttons upgrade its relic by 1 level, by 10 levels, or by as many
        /// levels as karma allows.
        /// </summary>
        [Serializable] public sealed class Row { public Image icon; public TextMeshProUGUI name, level, effect, cost; public Button one, ten, max; }

        /// <summary>
        /// session holds the generation captured on enable; once ApiClient moves to another
        /// session, upgrades stay disabled.
        /// </summary>
        private RelicRules rules; private long session;
        private bool iconsLoaded;

        private void ResolveSceneReferences()
        {
            // Fallback lookup when title was not assigned in the scene. It may stay null, and
            // Refresh allows for that.
            if (title == null) title = transform.Find("TitleBanner/Title")?.GetComponent<TextMeshProUGUI>();
        }

        private void Awake()
        {
            ResolveSceneReferences();
            close.onClick.AddListener(() => Hide()); summary.onClick.AddListener(() => { listView.SetActive(false); summaryView.SetActive(true); }); back.onClick.AddListener(() => { summaryView.SetActive(false); listView.SetActive(true); });
            // The retry button is shown only while ApiClient reports a pending relic retry.
            retry.onClick.AddListener(() => ApiClient.Instance.UpgradeRelic(0, 0));
            // Row i upgrades relic id i + 1. A count of 100 works as a marker meaning the most
            // levels karma can buy.
            for (int i = 0; i < rows.Length; i++) { int id = i + 1; rows[i].one.onClick.AddListener(() => Upgrade(id, 1)); rows[i].ten.onClick.AddListener(() => Upgrade(id, 10)); rows[i].max.onClick.AddListener(() => Upgrade(id, 100)); }
        }
        public override void OnEnable()
        {
            base.OnEnable(); ResolveSceneReferences(); session = ApiClient.Instance != null ? ApiClient.Instance.SessionGeneration : 0L;
            // Rules are rebuilt on every enable so the current server values are used.
            rules = new RelicRules(SingletonObject<DataGame>.Instance.CommonData.GetRuleServer);
            foreach (TextMeshProUGUI label in GetComponentsInChildren<TextMeshProUGUI>(true))
                label.font = GameLogUI.ResolveFont();
            if (!iconsLoaded && SingletonObject<ResourceManager>.Instance != null)
            {
                // D3 pads the number to three digits, so row 0 loads artifact_001 and row 11 loads
                // artifact_012.
                for (int i = 0; i < rows.Length; i++) rows[i].icon.sprite = SingletonObject<ResourceManager>.Instance.GetSpriteFromAtlas("UI_Icon", "artifact_" + (i + 1).ToString("D3"));
                iconsLoaded = true;
            }
            listView.SetActive(true); summaryView.SetActive(false); ApiClient.RelicOperationChanged += Refresh; Player.RuneChangedEvent += Refresh; PopupZone.RegisterBounds(this, 0f, ((RectTransform)transform).rect.width / 2f); Refresh();
        }
        private void OnDisable() { ApiClient.RelicOperationChanged -= Refresh; Player.RuneChangedEvent -= Refresh; PopupZone.UnregisterBounds(this); }
        private static string L(string key){ return SingletonObject<DataText>.Instance.GetText(key); }
        private static string V(string key, params string[] values){ return SingletonObject<DataText>.Instance.GetTextValue(key, values); }
        private int UpgradeTarget(int level, int count, long karma)
        {
            // For the max button, RelicRules gives the highest level karma covers. Other counts
            // are clamped to level 100, so level 95 with count 10 targets 100 and level 3 targets
            // 13.
            if (count == 100) return rules.AffordableTarget(level, karma);
            return Math.Min(100, level + count);
        }
        private string CostSummary(int level, long karma)
        {
            if (level >= 100) return "MAX";
            // Shows karma costs for +1, +10 and max. The max cost is 0 when karma cannot buy even
            // one level.
            long one = rules.Quote(level, level + 1);
            long ten = rules.Quote(level, Math.Min(100, level + 10));
            int target = UpgradeTarget(level, 100, karma);
            long max = target > level ? rules.Quote(level, target) : 0L;
            return L("TEXT_RELIC_KARMA") + " -" + one.ToString("N0") + " / -" + ten.ToString("N0") + " / -" + max.ToString("N0");
        }
        private void Upgrade(int id, int count)
        {
            // Nothing is sent if the session changed, a retry is pending or costs are unknown, the
            // same checks that grey out the buttons.
            if (ApiClient.Instance == null || !ApiClient.Instance.IsCurrentSession(session) || ApiClient.Instance.RelicRetryPending || !rules.CostsConfigured) return;
            PropertyStorage storage = SingletonObject<Player>.Instance.Storage; int level = storage.RelicLevels[id - 1];
            // Nothing is sent when the target is not above the current level, for example at level
            // 100 or on max with too little karma.
            int target = UpgradeTarget(level, count, storage.Karma); if (target <= level) return;
            ApiClient.Instance.UpgradeRelic(id, target);
        }
        public void Refresh()
        {
            PropertyStorage storage = SingletonObject<Player>.Instance?.Storage;
            // Events can call Refresh before OnEnable has built rules, so it returns until storage
            // and rules both exist.
            if (storage == null || rules == null) return;
            ApiClient api = ApiClient.Instance;
            bool cloudReady = api != null && api.IsCurrentSession(session) && !api.RelicRetryPending && rules.CostsConfigured;
            int totalLevel = RelicRules.Total(storage.RelicLevels);
            if (title != null) title.text = L("TEXT_RELIC_TITLE");
            wallet.text = L("TEXT_RELIC_KARMA") + ": " + storage.Karma.ToString("N0");
            total.text = V("TEXT_RELIC_TOTAL", totalLevel.ToString());
            notice.text = rules.CostsConfigured ? L("TEXT_RELIC_NEXT_BATTLE") : L("TEXT_RELIC_KARMA_PENDING");
            summary.GetComponentInChildren<TextMeshProUGUI>().text = L("TEXT_RELIC_TOTAL_STATS");
            back.GetComponentInChildren<TextMeshProUGUI>().text = L("TEXT_LEAGUE_BACK");
            retry.GetComponentInChildren<TextMeshProUGUI>(true).text = L("TEXT_RETRY");
            retry.gameObject.SetActive(api != null && api.RelicRetryPending);
            retry.interactable = api != null && !api.RelicBusy;
            for (int i = 0; i < rows.Length; i++)
            {
                int id = i + 1; int level = storage.RelicLevels[i]; Row row = rows[i];
                row.name.text = L("TEXT_RELIC_NAME_" + id);
                row.level.text = "Lv. " + level + " / 100";
                row.effect.textWrappingMode = TextWrappingModes.NoWrap;
                row.effect.fontSizeMin = 14f;
                // Effect values show up to two decimals, current then next level, or MAX at level
                // 100.
                row.effect.text = L("TEXT_RELIC_EFFECT_" + id) + "  +" + rules.Value(id, level).ToString("0.##") + "%" + (level < 100 ? " → +" + rules.Value(id, level + 1).ToString("0.##") + "%" : "  MAX");
                // Shows a dash while costs are not configured.
                row.cost.text = level == 100 ? "MAX" : !rules.CostsConfigured ? "—" : CostSummary(level, storage.Karma);
                row.cost.textWrappingMode = TextWrappingModes.NoWrap;
                row.cost.fontSizeMin = 14f;
                // Each upgrade button needs cloudReady plus enough karma for its own step.
                row.one.interactable = cloudReady && level < 100 && storage.Karma >= rules.Quote(level, level + 1);
                row.ten.interactable = cloudReady && level < 100 && storage.Karma >= rules.Quote(level, Math.Min(100, level + 10));
                row.max.interactable = cloudReady && rules.AffordableTarget(level, storage.Karma) > level;
                // Summary row i covers total levels i*100+1 to (i+1)*100 and shows the current
                // bonus beside the bonus at total 1100. Progress is clamped to 0..100, so a total
                // of 250 gives 100/100, 100/100, 50/100 and 0/100 for rows 0 to 3.
                totalRows[i].text = "<color=#F2C65C>" + V("TEXT_RELIC_TOTAL_RANGE", (i * 100 + 1).ToString(), ((i + 1) * 100).ToString()) + "  " + L("TEXT_ABILITY_" + RelicRules.TotalAbilities[i]) + "</color>\n+" + rules.TotalValue(id, totalLevel).ToString("0.###") + "% / +" + rules.TotalValue(id, 1100).ToString("0.###") + "%  (" + Math.Max(0, Math.Min(100, totalLevel - i * 100)) + "/100)";
            }
        }
    }
}
