/*
 * Shows buttons that pick a skill preset page, for league or stage play depending on league, and
 * keeps their highlight and enabled state in step with the player's stored selection by polling
 * every frame.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TordeTec
{
    public sealed class SkillPresetSelector : MonoBehaviour
    {
        public bool league;
        public Button[] buttons;
        public TextMeshProUGUI label;

        private int shownPage = -1;
        private bool shownEnabled;

        private void Awake()
        {
            for (var i = 0; i < buttons.Length; i++)
            {
                // Button index i selects page i + 1; copying into page gives each listener its own
                // value.
                var page = i + 1;
                buttons[i].onClick.AddListener(() => SingletonObject<Player>.Instance.SelectSkillPreset(page, league));
            }
        }

        private void OnEnable()
        {
            // Clears the cached page so the next Refresh restyles the buttons.
            shownPage = -1;
            if (label != null)
            {
                label.text = GameLogUI.L(league ? "TEXT_LEAGUE_SKILL_PRESETS" : "TEXT_HERO_SKILL_PRESETS");
            }
            Refresh();
        }

        private void Update()
        {
            Refresh();
        }

        private void Refresh()
        {
            var player = SingletonObject<Player>.Instance;
            var presets = player?.Storage?.SkillPresets;
            var page = presets == null
                ? 1
                : league ? presets.SelectedLeaguePage : presets.SelectedStagePage;
            var enabled = player != null && player.CanSelectSkillPreset;
            // Skips restyling when neither the page nor the enabled state changed; with no stored
            // presets, page 1 is shown.
            if (page == shownPage && enabled == shownEnabled)
            {
                return;
            }

            shownPage = page;
            shownEnabled = enabled;
            for (var i = 0; i < buttons.Length; i++)
            {
                DeskTabStyle.Apply(buttons[i], page == i + 1);
                buttons[i].interactable = enabled;
            }
        }
    }
}
