/*
 * Shows an unclaimed stage reward next to the confirmed value. EnsurePendingLabel finds or creates
 * a sibling label under the confirmed label's parent. It copies that label's anchoring and font,
 * shifts it by the given offset, and attaches a tooltip trigger. Apply then writes both texts on
 * each update and hides the pending label when there is nothing to show. The pending text is
 * wrapped in a link whose id equals the trigger's requiredLinkId, so both sides use TooltipLinkId.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TordeTec
{
    /// <summary>미수령 스테이지 보상을 확정 스테이지와 분리해 보는 보기 전용 UI 규약.</summary>
    public static class PendingStageRewardUi
    {
        /// <summary>
        /// Passed with isRefKey true, so it is handed to the trigger as a key rather than as
        /// display text.
        /// </summary>
        public const string TooltipAlias = "TEXT_PENDING_STAGE_REWARD_TOOLTIP";
        /// <summary>
        /// This must match the link tag written in Apply for the tooltip to respond.
        /// </summary>
        public const string TooltipLinkId = "pending_stage_reward";

        const string PendingColor = "#54A9FF"; // 미수령 보상은 파란색

        /// <summary>확정값 라벨 옆에 보기 전용 라벨을 만들거나 재사용해 같은 스타일로 맞춘다.</summary>
        public static TextMeshProUGUI EnsurePendingLabel(
            TextMeshProUGUI confirmedLabel,
            string name,
            Vector2 offset,
            float fontSize)
        {
            // The pending label is created as a sibling, so a parent is required; otherwise null
            // is returned.
            if (confirmedLabel == null || confirmedLabel.rectTransform.parent == null)
                return null;

            var parent = confirmedLabel.rectTransform.parent;
            var existing = parent.Find(name);
            var label = existing != null
                ? existing.GetComponent<TextMeshProUGUI>()
                : null;
            if (label == null)
            {
                var go = new GameObject(name, typeof(RectTransform));
                go.transform.SetParent(parent, false);
                // The new label takes the confirmed label's layer.
                go.layer = confirmedLabel.gameObject.layer;
                label = go.AddComponent<TextMeshProUGUI>();
            }

            var source = confirmedLabel.rectTransform;
            var rt = label.rectTransform;
            rt.anchorMin = source.anchorMin;
            rt.anchorMax = source.anchorMax;
            rt.pivot = source.pivot;
            rt.anchoredPosition = source.anchoredPosition + offset;
            // The width is copied, and the height is capped at 32: a source 40 high gives 32,
            // while one 24 high stays 24.
            rt.sizeDelta = new Vector2(source.sizeDelta.x, Mathf.Min(32f, source.sizeDelta.y));
            // This draws the label above its siblings.
            rt.SetAsLastSibling();

            label.font = confirmedLabel.font;
            if (confirmedLabel.fontSharedMaterial != null)
                label.fontSharedMaterial = confirmedLabel.fontSharedMaterial;
            label.fontStyle = confirmedLabel.fontStyle;
            label.fontSize = fontSize;
            label.enableAutoSizing = true;
            // Auto-size range example: fontSize 20 gives 15 to 20; fontSize 14 gives 9, which is
            // raised to 11.
            label.fontSizeMin = Mathf.Max(11f, fontSize - 5f);
            label.fontSizeMax = fontSize;
            label.alignment = confirmedLabel.alignment;
            label.textWrappingMode = TextWrappingModes.NoWrap;
            label.overflowMode = TextOverflowModes.Ellipsis;
            // Raycasts stay on so pointer events reach the tooltip trigger.
            label.raycastTarget = true;
            BindTooltip(label);
            return label;
        }

        /// <summary>미수령 텍스트가 비어 있으면 보기 전용 라벨을 숨긴다.</summary>
        public static void Apply(
            TextMeshProUGUI confirmedLabel,
            TextMeshProUGUI pendingLabel,
            string confirmedText,
            string pendingText)
        {
            // Null/Empty 일 때만 숨긴다.
            if (confirmedLabel != null)
                confirmedLabel.text = confirmedText ?? "";

            // The confirmed text is still written even when no pending label exists.
            if (pendingLabel == null)
                return;

            // Only null or "" hides the label; whitespace still shows.
            var hasPending = !string.IsNullOrEmpty(pendingText);
            pendingLabel.gameObject.SetActive(hasPending);
            // For example, "120" becomes a blue "+120" inside the tooltip link, with the plus sign
            // added here.
            pendingLabel.text = hasPending
                ? $"<link=\"{TooltipLinkId}\"><color={PendingColor}>+{pendingText}</color></link>"
                : "";
        }

        public static void BindTooltip(TextMeshProUGUI label)
        {
            if (label == null) return;
            label.raycastTarget = true;
            var trigger = label.GetComponent<DeskTooltipTrigger>();
            // An existing trigger is reused, so repeated calls do not stack components.
            if (trigger == null)
                trigger = label.gameObject.AddComponent<DeskTooltipTrigger>();
            trigger.SetText(TooltipAlias, isRefKey: true, requiredLinkId: TooltipLinkId);
        }
    }
}
