/*
 * Shows a maintenance countdown banner while an authenticated session exists. A coroutine started
 * on enable polls the maintenance notice endpoint and stores the start time, the server clock and
 * the local receive time. LateUpdate derives the remaining seconds from these values, toggles the
 * panel, refreshes the text once a second and places the panel under battleBand. Disabling the
 * component stops polling and hides the panel.
 */
using System;
using System.Collections;
using UnityEngine;

namespace TordeTec
{
    public sealed class MaintenanceNoticeBanner : MonoBehaviour
    {
        [Serializable]
        public sealed class NoticeDto
        {
            public long revision;
            /// <summary>
            /// Null means no maintenance is scheduled, which keeps the panel hidden.
            /// </summary>
            public long? startsAtUnixMs;
            public long serverUnixMs;
        }

        public RectTransform battleBand;
        public RectTransform panel;
        public TMPro.TextMeshProUGUI label;

        private long? _startsAtUnixMs;
        private long _serverUnixMs;
        /// <summary>
        /// Local realtime at receipt; elapsed time is measured from here, so the device clock is
        /// never compared with the server clock.
        /// </summary>
        private double _receivedAt;
        private float _nextLabel;
        private readonly Vector3[] _corners = new Vector3[4];

        private void OnEnable()
        {
            _startsAtUnixMs = null;
            if (panel != null) panel.gameObject.SetActive(false);
            StartCoroutine(Poll());
        }

        private void OnDisable()
        {
            StopAllCoroutines();
            _startsAtUnixMs = null;
            if (panel != null) panel.gameObject.SetActive(false);
        }

        private IEnumerator Poll()
        {
            while (true)
            {
                // Every state transition rechecks the current facade singleton and its
                // generation even if the coroutine survived a logout/login or pool reuse.
                ApiClient api = ApiClient.Instance;
                if (api == null || !api.IsAuthenticated || ApiClient.SessionRevoked)
                {
                    _startsAtUnixMs = null;
                    // Without a live session, retry every real second.
                    yield return new WaitForSecondsRealtime(1f);
                    continue;
                }
                // The generation is captured so that a response arriving after logout or relogin
                // is discarded by IsCurrentSession.
                long session = api.SessionGeneration;
                yield return api.Get<NoticeDto>("/service/maintenance-notice", result =>
                {
                    if (!result.Ok || result.Data == null || !api.IsCurrentSession(session))
                        return;
                    _startsAtUnixMs = result.Data.startsAtUnixMs;
                    _serverUnixMs = result.Data.serverUnixMs;
                    _receivedAt = Time.realtimeSinceStartupAsDouble;
                    _nextLabel = 0f;
                }, true, session);
                // Next poll after a random 45 to 60 real seconds.
                yield return new WaitForSecondsRealtime(UnityEngine.Random.Range(45f, 60f));
            }
        }

        private void LateUpdate()
        {
            if (panel == null || label == null)
                return;
            ApiClient api = ApiClient.Instance;
            if (api == null || !api.IsAuthenticated || ApiClient.SessionRevoked)
                _startsAtUnixMs = null;
            // If startsAt minus serverUnixMs is 600000 ms and 30 s have passed since receipt,
            // remaining is 570 s.
            double remaining = _startsAtUnixMs.HasValue
                ? (_startsAtUnixMs.Value - _serverUnixMs) / 1000.0
                  - (Time.realtimeSinceStartupAsDouble - _receivedAt)
                : double.NegativeInfinity;
            // The banner stays up until an hour after the start time; with no start time, negative
            // infinity hides it.
            bool show = remaining > -3600d;
            if (panel.gameObject.activeSelf != show)
                panel.gameObject.SetActive(show);
            if (!show)
                return;
            if (Time.unscaledTime >= _nextLabel)
            {
                _nextLabel = Time.unscaledTime + 1f;
                TMPro.TMP_FontAsset font = GameLogUI.ResolveFont();
                if (font != null)
                    label.font = font;
                // Rounded up to at least 1: 570 s gives 10, 61 s gives 2, and 5 s gives 1.
                int minutes = Math.Max(1, (int)Math.Ceiling(remaining / 60.0));
                // Once the start time passes, the fixed soon text replaces the countdown.
                label.text = remaining > 0
                    ? SingletonObject<DataText>.Instance.GetTextValue(
                        "TEXT_MAINTENANCE_COUNTDOWN", minutes)
                    : SingletonObject<DataText>.Instance.GetText("TEXT_MAINTENANCE_SOON");
            }
            Reposition();
        }

        private void Reposition()
        {
            RectTransform parent = panel.parent as RectTransform;
            // Without battleBand or a RectTransform parent, the panel keeps its current layout.
            if (battleBand != null && parent != null)
            {
                // World corners 1 and 2 are the band's top-left and top-right; the panel is
                // centred on that edge, 2 units lower, and 8 units narrower, clamped at 0.
                battleBand.GetWorldCorners(_corners);
                Vector3 a = parent.InverseTransformPoint(_corners[1]);
                Vector3 b = parent.InverseTransformPoint(_corners[2]);
                panel.anchoredPosition = new Vector2(
                    (a.x + b.x) * .5f,
                    Mathf.Min(a.y, b.y) - 2f);
                panel.sizeDelta = new Vector2(
                    Mathf.Max(0f, Mathf.Abs(b.x - a.x) - 8f),
                    panel.sizeDelta.y);
            }
        }
    }
}
