/*
 * Fills one league reward chest cell: label and tooltip text come from LeagueRewardText, with gear
 * variants when gear is true, and the icon is looked up by chest kind in the UI_Item atlas.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TordeTec
{
    public sealed class LeagueRewardChestCell : MonoBehaviour
    {
        public Image icon;
        public TextMeshProUGUI label;
        public DeskTooltipTrigger tooltip;

        /// <summary>
        /// text is the localisation formatter passed through to every LeagueRewardText call.
        /// </summary>
        public void Bind(LeagueRewardPreviewDto preview, LeagueMaterialChestDto chest,
                         System.Func<string, object[], string> text, bool gear = false)
        {
            label.text = gear ? LeagueRewardText.GearChestLabel(chest, text)
                : LeagueRewardText.ChestLabel(chest, text);
            tooltip.SetText(gear ? LeagueRewardText.GearChestTooltip(preview, chest.Kind, text)
                : LeagueRewardText.ChestTooltip(preview, chest.Kind, text), false, null);
            icon.sprite = SingletonObject<ResourceManager>.Instance != null
                ? SingletonObject<ResourceManager>.Instance.GetSpriteFromAtlas(
                    "UI_Item", LeagueRewardText.ChestIcon(chest.Kind))
                : null;
            // The image is hidden when ResourceManager or the sprite is missing.
            icon.enabled = icon.sprite != null;
        }
    }
}
