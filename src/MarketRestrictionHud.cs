/*
 * Shows a warning icon with a tooltip while a static restricted flag is set, laid over the sibling
 * "RawImage" with the same anchors, pivot, position and size. SetRestricted stores the flag and
 * refreshes the current instance if there is one, so a flag set earlier is applied once an
 * instance appears. Ensure finds an existing instance, inactive ones included, or creates one
 * under the "Canvas Main" canvas, then builds and refreshes it. If no such canvas exists, Ensure
 * does nothing. Build reuses an existing WarningIcon child, so calling it again does not duplicate
 * the icon.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TordeTec
{
    // 구매제한 상태 표지. 부모의 RawImage 자리에 같은 좌표로 놓입니다.
    public sealed class MarketRestrictionHud : MonoBehaviour
    {
        private const string TooltipAlias = "TEXT_MARKET_ERR_RESTRICTED";
        private const string WarningSprite = "icon-warning";

        /// <summary>
        /// Whichever instance ran Awake last is used; OnDestroy clears the reference only if it
        /// still points to that object.
        /// </summary>
        private static MarketRestrictionHud _instance;
        /// <summary>
        /// Static, so the state outlives any instance and is applied by the next Refresh.
        /// </summary>
        private static bool _restricted;

        private RectTransform _root;
        private GameObject _icon;

        /// <summary>제한 상태를 갱신합니다.</summary>
        public static void SetRestricted(bool restricted)
        {
            _restricted = restricted;
            if (null != _instance)
                _instance.Refresh();
        }

        public static void Ensure()
        {
            if (null == _instance)
                _instance = FindFirstObjectByType<MarketRestrictionHud>(FindObjectsInactive.Include);

            if (null == _instance)
            {
                GameObject canvas = FindCanvasMain();
                if (null == canvas)
                    return;

                GameObject go = new GameObject("MarketRestrictionHud", typeof(RectTransform));
                go.transform.SetParent(canvas.transform, false);
                _instance = go.AddComponent<MarketRestrictionHud>();
            }

            _instance.Build();
            _instance.Refresh();
        }

        // GameObject.Find로 못 찾으면 비활성인 캔버스까지 찾습니다.
        private static GameObject FindCanvasMain()
        {
            // GameObject.Find returns only active objects. The fallback scan also finds inactive
            // ones, and the IsValid check drops assets that are not in a loaded scene.
            GameObject go = GameObject.Find("Canvas Main");
            if (null != go)
                return go;

            Canvas[] canvases = Resources.FindObjectsOfTypeAll<Canvas>();
            for (int i = 0; i < canvases.Length; i++)
            {
                GameObject c = canvases[i].gameObject;
                if (c.name != "Canvas Main")
                    continue;
                if (!c.scene.IsValid())
                    continue;
                return c;
            }

            return null;
        }

        private void Awake()
        {
            // Awake already runs inside AddComponent in Ensure, which then calls Build and Refresh
            // again; Build reuses what exists, so the repeat is harmless.
            _instance = this;
            Build();
            Refresh();
        }

        private void OnDestroy()
        {
            if (_instance == this)
                _instance = null;
        }

        private void Build()
        {
            if (null == _root)
                _root = GetComponent<RectTransform>();
            if (null == _root)
                return;

            // The rect is copied again on each Build, but only when the parent has a RawImage
            // child; otherwise the current layout stays.
            RectTransform source = (null != transform.parent) ? transform.parent.Find("RawImage") as RectTransform : null;
            if (null != source)
            {
                _root.anchorMin = source.anchorMin;
                _root.anchorMax = source.anchorMax;
                _root.pivot = source.pivot;
                _root.anchoredPosition = source.anchoredPosition;
                _root.sizeDelta = source.sizeDelta;
            }

            Transform existing = transform.Find("WarningIcon");
            if (null != existing)
                _icon = existing.gameObject;

            if (null == _icon)
            {
                _icon = new GameObject("WarningIcon", typeof(RectTransform), typeof(Image));
                RectTransform rt = (RectTransform)_icon.transform;
                rt.SetParent(_root, false);
                rt.anchorMin = new Vector2(0f, 1f);
                rt.anchorMax = new Vector2(0f, 1f);
                rt.pivot = new Vector2(0f, 1f);
                rt.anchoredPosition = new Vector2(14f, -14f);
                rt.sizeDelta = new Vector2(34f, 34f);
            }

            Image image = _icon.GetComponent<Image>();
            if (null != image)
            {
                // A sprite is loaded only when none is set, so an existing one is kept.
                if (null == image.sprite && null != SingletonObject<ResourceManager>.Instance)
                    image.sprite = SingletonObject<ResourceManager>.Instance.GetSpriteFromAtlas("UI_CommonIcon", WarningSprite);
                image.color = Color.white;
                image.preserveAspect = true;
                // Must stay a raycast target so pointer events reach the tooltip trigger on the
                // icon.
                image.raycastTarget = true;
            }

            DeskTooltipTrigger trigger = _icon.GetComponent<DeskTooltipTrigger>();
            if (null == trigger)
                trigger = _icon.AddComponent<DeskTooltipTrigger>();
            // The tooltip receives the text alias, not resolved text.
            trigger.SetText(TooltipAlias);
        }

        private void Refresh()
        {
            // Builds again if the icon is missing, then shows it only while restricted.
            if (null == _icon)
                Build();
            if (null != _icon)
                _icon.SetActive(_restricted);
        }
    }
}
