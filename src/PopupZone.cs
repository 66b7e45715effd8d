/*
 * Places popups at a shared zone center and keeps a registry of their horizontal extents. The
 * static zone looks up the scene's layout object by name, caches it, and falls back to a fixed
 * center when none exists. Each follower sets its anchored position to that center plus its own
 * offset, and moves again whenever the Changed event fires. It also records its x offset and half
 * width so that AppendBounds can copy every live entry into a clamp list, dropping entries whose
 * keys were destroyed.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TordeTec
{
    public static class PopupZone
    {
        /// <summary>
        /// Y used for the center when no layout object is found; the x is then 0.
        /// </summary>
        public const float AuthoredCenterY = 680f;

        private static RectTransform _layout;

        // Resolved lazily; re-resolves if the layout has been destroyed.
        public static RectTransform Layout
        {
            get
            {
                // While the layout is missing, every read rescans all RectTransforms, so each
                // Center access does a full search until one appears.
                if (_layout == null) _layout = FindLayout();
                return _layout;
            }
        }

        public static Vector2 Center
        {
            get
            {
                var center = Layout;
                // Without a layout, a follower with zoneOffset (20, -40) lands at (20, 640).
                return center != null ? center.anchoredPosition : new Vector2(0f, AuthoredCenterY);
            }
        }

        public static event Action Changed;

        public static void NotifyChanged()
        {
            // Followers subscribe Apply here, so call this after moving the layout to reposition
            // every enabled follower.
            Changed?.Invoke();
        }

        // Per-popup horizontal bounds (offset x, half width); registrants must unregister on disable.
        private static readonly Dictionary<UnityEngine.Object, Vector2> _extraBounds = new Dictionary<UnityEngine.Object, Vector2>();
        /// <summary>
        /// Reused scratch list of dead keys, so pruning allocates nothing per call.
        /// </summary>
        private static readonly List<UnityEngine.Object> _boundsPrune = new List<UnityEngine.Object>();

        public static void RegisterBounds(UnityEngine.Object key, float offsetX, float halfW)
        {
            // A destroyed object also compares equal to null under Unity's equality, so a dead key
            // is never stored.
            if (key == null) return;
            // Registering the same key again overwrites its previous entry.
            _extraBounds[key] = new Vector2(offsetX, halfW);
        }

        public static void UnregisterBounds(UnityEngine.Object key)
        {
            if (key != null) _extraBounds.Remove(key);
        }

        public static void AppendBounds(List<PopupClampMath.Entry> into)
        {
            if (into == null) return;
            _boundsPrune.Clear();
            foreach (var pair in _extraBounds)
            {
                // Destroyed registrants show up as null keys; they are collected and removed after
                // the loop so the dictionary is not changed while it is being enumerated.
                if (pair.Key == null) { _boundsPrune.Add(pair.Key); continue; }
                // Every appended entry gets slot 0, whatever its offset.
                into.Add(new PopupClampMath.Entry { baseX = pair.Value.x, half = pair.Value.y, slot = 0 });
            }
            for (var i = 0; i < _boundsPrune.Count; i++) _extraBounds.Remove(_boundsPrune[i]);
        }

        private static RectTransform FindLayout()
        {
            foreach (var rt in UnityEngine.Object.FindObjectsByType<RectTransform>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                // The first valid match wins; with unsorted search, which of several same-named
                // layouts is returned is not defined.
                if (rt.name != "MainPopupLayout") continue;
                if (!rt.gameObject.scene.IsValid()) continue;   // skip prefab assets
                return rt;
            }
            return null;
        }
    }

    // Keeps a popup pinned to the zone center plus its own offset and registers its bounds.
    [DisallowMultipleComponent]
    public class PopupZoneFollower : MonoBehaviour
    {
        /// <summary>
        /// zoneOffset is added to the center in Apply, and its x is also the offset passed to
        /// RegisterBounds.
        /// </summary>
        [Tooltip("존 중심 대비 추가 오프셋(캔버스 유닛). 기본 = 존 중심 정합.")]
        public Vector2 zoneOffset = Vector2.zero;

        private RectTransform _rt;

        void OnEnable()
        {
            if (_rt == null) _rt = transform as RectTransform;
            Apply();
            PopupZone.Changed += Apply;
            // Skipped while the width is still zero; Start tries again.
            RegisterBounds();
        }

        // Registers again once the layout has resolved its size.
        void Start()
        {
            RegisterBounds();
        }

        void OnDisable()
        {
            PopupZone.Changed -= Apply;
            // Unsubscribing here keeps a disabled follower from being moved by later zone changes.
            PopupZone.UnregisterBounds(this);
        }

        void RegisterBounds()
        {
            // Registers half the width, so a 440-wide popup registers 220; a zero width registers
            // nothing and leaves any earlier entry as it was.
            if (_rt != null && _rt.sizeDelta.x > 0f)
                PopupZone.RegisterBounds(this, zoneOffset.x, _rt.sizeDelta.x * 0.5f);
        }

        public void SetZoneOffset(Vector2 value)
        {
            zoneOffset = value;
            if (_rt == null) _rt = transform as RectTransform;
            Apply();
            // Re-registers so the bounds entry carries the new x offset.
            RegisterBounds();
        }

        void Apply()
        {
            // Null when the component sits on a plain Transform, in which case the follower never
            // moves.
            if (_rt == null) return;
            _rt.anchoredPosition = PopupZone.Center + zoneOffset;
        }
    }
}
