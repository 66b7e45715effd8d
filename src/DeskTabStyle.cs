/*
 * Styles a tab Button as selected or unselected. A child named "Selected" is toggled when present;
 * otherwise the button's target graphic is tinted. Then the label is recolored, and unless
 * keepInteractable is set, the selected tab is made non-interactable with a white disabledColor.
 * Each call reads and writes only the given tab, so tabs can be restyled in any order.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TordeTec
{
    public static class DeskTabStyle
    {
        public const bool SELECTED_BRIGHT = true;

        public static readonly Color LabelActive = new Color(1f, 0.94f, 0f, 1f);
        public static readonly Color LabelInactive = new Color(0.66f, 0.66f, 0.68f, 1f);

        public static readonly Color PlateOn = Color.white;
        public static readonly Color PlateOff = new Color(0.62f, 0.62f, 0.64f, 1f);

        private const string SELECTED_CHILD = "Selected";

        /// <param name="keepInteractable">true 면 탭의 interactable 과 disabledColor 를 건드리지 않는다.</param>
        public static void Apply(Button tab, bool selected, bool keepInteractable = false)
        {
            if (null == tab) return;

            // A "Selected" child takes precedence; the background tint is used only when that
            // child is missing.
            var selChild = tab.transform.Find(SELECTED_CHILD);
            if (null != selChild)
            {
                // SetActive is called only when the state actually differs.
                if (selChild.gameObject.activeSelf != selected)
                    selChild.gameObject.SetActive(selected);
            }
            else if (null != tab.targetGraphic)
            {
                // Selected 자식이 없는 탭은 배경 색으로 선택 상태를 표시한다.
                var demote = selected;
                tab.targetGraphic.color = demote ? PlateOn : PlateOff;
            }

            var lbl = ResolveLabel(tab);
            if (null != lbl)
                lbl.color = selected ? LabelActive : LabelInactive;

            if (!keepInteractable)
            {
                // 선택된 탭은 비활성화하되, disabledColor 를 흰색으로 두어 틴트가 섞이지 않게 한다.
                var colors = tab.colors;
                // The colors block is reassigned only when disabledColor is not already near
                // white.
                if (!IsSameColor(colors.disabledColor, Color.white))
                {
                    colors.disabledColor = Color.white;
                    tab.colors = colors;
                }
                // This re-enables unselected tabs, so applying false to a previously selected tab
                // makes it clickable again.
                tab.interactable = !selected;
            }
        }

        private static bool IsSameColor(Color a, Color b)
        {
            // Per-channel tolerance: a disabledColor of (0.99, 1, 1, 1) counts as white, but 0.97
            // (difference 0.03) does not.
            const float eps = 0.02f;
            return Mathf.Abs(a.r - b.r) < eps && Mathf.Abs(a.g - b.g) < eps
                && Mathf.Abs(a.b - b.b) < eps && Mathf.Abs(a.a - b.a) < eps;
        }

        private static TextMeshProUGUI ResolveLabel(Button tab)
        {
            // The label is looked up first as "Text", then as "Lbl". If a found child has no
            // TextMeshProUGUI, the first one anywhere below the tab is used, including inactive
            // ones.
            var textChild = tab.transform.Find("Text");
            if (null == textChild) textChild = tab.transform.Find("Lbl");
            var lbl = null != textChild ? textChild.GetComponent<TextMeshProUGUI>() : null;
            if (null == lbl) lbl = tab.GetComponentInChildren<TextMeshProUGUI>(includeInactive: true);
            return lbl;
        }
    }
}
