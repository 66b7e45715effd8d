/*
 * Shows a popup listing the league rating bands sorted by starting rating, each with its rating
 * range and karma per match, and highlights the band that holds a given rating. Show makes the
 * popup visible, brings it to the front and applies the resolved font to every label. It then
 * passes the game's league list, text lookup, icon lookup and rule lookup into Render as
 * delegates. Render reuses a pool of rows cloned from rowTemplate and places them by hand. It then
 * sizes the scroll content and scrolls so the current band sits near the middle of the viewport.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TordeTec {
    public sealed class LeagueRatingInfoPopup : MonoBehaviour {
        public Button close;
        public TextMeshProUGUI title;
        public TextMeshProUGUI description;
        public TextMeshProUGUI currentRating;
        public TextMeshProUGUI leagueHeader;
        public TextMeshProUGUI ratingHeader;
        public TextMeshProUGUI karmaHeader;
        public ScrollRect scroll;
        public RectTransform rowTemplate;
        /// <summary>
        /// Pooled row instances. The list only grows, in Render; rows beyond the current band count
        /// are deactivated rather than destroyed.
        /// </summary>
        private readonly List<RectTransform> rows = new List<RectTransform>();

        private void Awake() {
            close.onClick.AddListener(Hide);
        }

        public void Hide() {
            gameObject.SetActive(false);
        }

        public void Show(int? rating) {
            gameObject.SetActive(true);
            transform.SetAsLastSibling();
            var font = GameLogUI.ResolveFont();
            // Passing true includes inactive children, so the template and any hidden pooled rows
            // also get the font.
            foreach (var label in GetComponentsInChildren<TextMeshProUGUI>(true)) label.font = font;
            Render(SingletonObject<DataGame>.Instance.CommonData.GetLeagueDatas(), rating,
                alias => SingletonObject<DataText>.Instance.GetText(alias), LeagueArenaPresentation.Icon,
                SingletonObject<DataGame>.Instance.CommonData.GetRuleServer);
            close.Select();
        }

        private void Render(IReadOnlyList<GameStruct.LeagueData> bands, int? rating, System.Func<string, string> localize,
            System.Func<GameStruct.LeagueData, Sprite> icon, System.Func<string, double> rule) {
            var ordered = OrderSubdivisions(bands);
            var current = CurrentIndex(ordered, rating);
            title.text = localize("TEXT_LEAGUE_INFO");
            description.text = localize("TEXT_LEAGUE_INFO_DESCRIPTION") + "\n" + localize("TEXT_LEAGUE_KARMA_COMPLETION");
            leagueHeader.text = localize("TEXT_LEAGUE");
            ratingHeader.text = localize("TEXT_LEAGUE_RATING_RANGE");
            karmaHeader.text = localize("TEXT_LEAGUE_KARMA_PER_MATCH");
            // current is non-negative only when CurrentIndex found a band, which requires a
            // non-null rating, so rating.Value is safe to read here.
            currentRating.text = current < 0 ? "—" : "<color=#FFD978>" + DisplayName(ordered[current], localize) + "</color>  ·  " + localize("TEXT_LEAGUE_RATING_VALUE").Replace("@0", Number(rating.Value));
            while (rows.Count < ordered.Length) rows.Add(Instantiate(rowTemplate, scroll.content, false));
            var rowHeight = rowTemplate.rect.height;
            for (var i = 0; i < rows.Count; i++) {
                var row = rows[i];
                row.gameObject.SetActive(i < ordered.Length);
                if (i >= ordered.Length) continue;
                var band = ordered[i];
                row.name = "League_" + band.DataId;
                // Rows are stacked with an 8px gap. With a row height of 60, row i sits at y =
                // -68·i, so row 2 is at -136.
                row.anchoredPosition = new Vector2(0f, -i * (rowHeight + 8f));
                row.GetComponent<Image>().color = i == current ? new Color(0.38f, 0.26f, 0.075f, 1f) : i % 2 == 0
                    ? new Color(0.17f, 0.14f, 0.11f, 1f) : new Color(0.12f, 0.105f, 0.085f, 1f);
                row.Find("Current").gameObject.SetActive(i == current);
                row.Find("Icon").GetComponent<Image>().sprite = icon(band);
                var name = row.Find("Name").GetComponent<TextMeshProUGUI>();
                name.text = DisplayName(band, localize);
                name.color = i == current ? new Color(1f, 0.85f, 0.47f) : Color.white;
                // The highest band is shown open-ended (for example "2,000+"), and every other
                // band as a closed range such as "1,000–1,499".
                row.Find("Rating").GetComponent<TextMeshProUGUI>().text = Number(band.StartingRating) +
                    (i == ordered.Length - 1 ? "+" : "–" + Number(band.EndRating));
                row.Find("Karma").GetComponent<TextMeshProUGUI>().text = GameStruct.LeagueRewardRules.MatchKarma(band.DataId, rule).ToString("N0", CultureInfo.InvariantCulture);
            }
            scroll.StopMovement();
            // Content height is n·(h+8)−8, so 10 rows of 60 give 672. Max keeps it at 0 when there
            // are no bands.
            scroll.content.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, Mathf.Max(0f, ordered.Length * (rowHeight + 8f) - 8f));
            // Centers the current row in the viewport. With a row height of 60, a viewport of 400
            // and current = 5, the target is 340 − 170 = 170. It is then clamped to the valid
            // scroll range.
            var target = current < 0 ? 0f : current * (rowHeight + 8f) - (scroll.viewport.rect.height - rowHeight) / 2f;
            var maximum = Mathf.Max(0f, scroll.content.rect.height - scroll.viewport.rect.height);
            scroll.content.anchoredPosition = new Vector2(0f, Mathf.Clamp(target, 0f, maximum));
        }

        private static string Number(int value) {
            return value.ToString("N0", CultureInfo.InvariantCulture);
        }

        private static GameStruct.LeagueData[] OrderSubdivisions(IReadOnlyList<GameStruct.LeagueData> bands) {
            return bands.OrderBy(x => x.StartingRating).ToArray();
        }

        public static string DisplayName(GameStruct.LeagueData band, System.Func<string, string> localize) {
            return localize(band.NameAlias) + " " + (band.SubId == 1 ? "I" : band.SubId == 2 ? "II" : band.SubId == 3 ? "III" : band.SubId == 4 ? "IV" : "V");
        }

        private static int CurrentIndex(IReadOnlyList<GameStruct.LeagueData> ordered, int? rating) {
            // A null or negative rating means no band is highlighted.
            if (rating == null || rating.Value < 0) return -1;
            for (var i = 0; i < ordered.Count; i++) {
                // The last band accepts any rating at or above its start, which matches its
                // open-ended display. Ratings below the first start, or in a gap between bands,
                // fall through to -1.
                if (rating >= ordered[i].StartingRating && (rating <= ordered[i].EndRating || i == ordered.Count - 1)) return i;
            }
            return -1;
        }
    }
}
