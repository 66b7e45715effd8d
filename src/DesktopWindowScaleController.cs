using System.Collections;
using UnityEngine;

namespace TordeTec
{
    /// <summary>
    /// 데스크톱 전용: 창 픽셀 크기 자체를 키워 화면 비율을 보존하며 확대한다.
    /// 창 크기 조정은 UniWindowController에 위임해 투명 배경 상태를 보존하고,
    /// Screen.SetResolution은 부팅 초기 폴백 용도로만 사용한다.
    /// </summary>
#if UNITY_STANDALONE
    [DisallowMultipleComponent]
    public class DesktopWindowScaleController : MonoBehaviour
    {
        /// <summary>
        /// 100% 기준 창 픽셀.
        /// 스케일은 픽셀 배율이라 UI 위치·상대 크기·폰트 굵기가 항상 동일하다.
        /// </summary>
        const int BaseWidth = 1280;
        const int BaseHeight = 1280;
        /// <summary>부팅 초기 화면 폴백 해상도. UniWindowController 초기화 전까지만 사용된다.</summary>
        const int BootWidth = 800;
        const int BootHeight = 800;
        /// <summary>
        /// 창 크기를 바꾼 직후 짧은 안정화 구간 동안 목표 rect를 반복 재적용한다.
        /// </summary>
        const float ResizeStabilizeSeconds = 0.2f;
        /// <summary>모니터 높이와 비교할 실제 콘텐츠 높이(캔버스 기준).</summary>
        const float ContentCanvasHeight = 1260f;
        const float CanvasHeight = 3200f;

        public static DesktopWindowScaleController Instance { get; private set; }

        /// <summary>배율 테이블(정수 100% 단위). 어떤 배율에서도 UI 픽셀이 정수에 정렬된다.</summary>
        static readonly int[] ScalePercents = { 100, 125, 150, 175, 200, 250, 300 };
        Kirurobo.UniWindowController windowController;
        Vector2 targetSize;
        Vector2 targetCenter;
        bool hasTarget;
        bool hasTargetCenter;
        int baseWidth = 1280;
        int baseHeight = 1280;
        int lastShortcutFrame = -1;

        public int CurrentScaleIndex => currentScaleIndex;
        int currentScaleIndex = 0;
        Coroutine applyRoutine;

        /// <summary>배율 단계 수.</summary>
        public static int ScaleCount => ScalePercents.Length;

        /// <summary>UI 팝업에 표시할 배율 문구. 예: 125%</summary>
        public static string ScaleLabelAt(int index)
        {
            index = Mathf.Clamp(index, 0, ScalePercents.Length - 1);
            return ScalePercents[index] + "%";
        }

        /// <summary>슬라이더 인덱스에 해당하는 배율(%).</summary>
        public static int ScalePercentAt(int index)
        {
            index = Mathf.Clamp(index, 0, ScalePercents.Length - 1);
            return ScalePercents[index];
        }

        /// <summary>저장된 배율(%)을 가장 가까운 슬라이더 인덱스로 매핑.</summary>
        public static int ScaleIndexForPercent(int percent)
        {
            int best = 0;
            int bestDist = Mathf.Abs(ScalePercents[0] - percent);
            for (int i = 1; i < ScalePercents.Length; i++)
            {
                int dist = Mathf.Abs(ScalePercents[i] - percent);
                if (dist < bestDist)
                {
                    best = i;
                    bestDist = dist;
                }
            }
            return best;
        }

        /// <summary>해당 배율이 현재 모니터 안에 들어가는지(작은 배율은 항상 허용).</summary>
        public bool CanFitScaleIndex(int index)
        {
            index = Mathf.Clamp(index, 0, ScalePercents.Length - 1);
            if (index <= currentScaleIndex)
                return true;
            return CanFitScale(ScalePercents[index] * 0.01f);
        }

        /// <summary>설정창 슬라이더에서 직접 변경한다(존재하고 모니터 안에 들어가는 경우만).</summary>
        public bool TrySetScaleIndex(int index, bool persist = true)
        {
            index = Mathf.Clamp(index, 0, ScalePercents.Length - 1);
            if (index == currentScaleIndex)
                return true;
            if (index > currentScaleIndex && !CanFitScale(ScalePercents[index] * 0.01f))
                return false;

            ApplyScale(index, persist);
            return true;
        }

        /// <summary>창 크기를 100% 배율로 되돌린다.</summary>
        public void RestoreWindowSize()
        {
            TrySetScaleIndex(0, true);
        }

        /// <summary>창을 현재 창 중심이 속한 모니터(없으면 첫 모니터)의 중앙으로 옮긴다.</summary>
        public void RestoreWindowPosition()
        {
            var wc = GetWindowController();
            if (wc == null)
                return;

            Vector2 ws = wc.windowSize;
            if (ws.x <= 1f || ws.y <= 1f)
                return;

            Vector2 center = wc.windowPosition + ws * 0.5f;
            Rect mon = Kirurobo.UniWindowController.GetMonitorRect(0);
            int monitorCount = Kirurobo.UniWindowController.GetMonitorCount();
            for (int i = 0; i < monitorCount; i++)
            {
                Rect r = Kirurobo.UniWindowController.GetMonitorRect(i);
                if (r.Contains(center))
                {
                    mon = r;
                    break;
                }
            }

            wc.windowPosition = new Vector2(mon.x + (mon.width - ws.x) * 0.5f, mon.y + (mon.height - ws.y) * 0.5f);
        }

        void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        void Awake()
        {
            Instance = this;
            // 창 픽셀 자체를 키우는 방식 — UI가 수학적으로 스케일되어 비율 항상 보존.
            baseWidth = BaseWidth;
            baseHeight = BaseHeight;

            // 부팅 초기에는 UniWindowController가 아직 없을 수 있으니
            // 800x800으로 시작하고 Start에서 복원한다.
            int percent = DesktopPrefs.GetWindowScalePercent();
            currentScaleIndex = ScaleIndexForPercent(percent);
            // 저장값이 테이블에 정확히 없으면 가장 가까운 단계 값으로 보정해 저장.
            int resolved = ScalePercentAt(currentScaleIndex);
            if (resolved != percent)
                DesktopPrefs.SetWindowScalePercent(resolved);
        }

        IEnumerator Start()
        {
            // UniWinC attach가 끝나기 전까지는 800x800으로만 동작한다 (5초 타임아웃).
            // 이 시점에 Screen.SetResolution으로 창 크기를 바꾸면 크기만 바뀌고 투명이 풀리므로 시도하지 않는다.
            float until = Time.realtimeSinceStartup + 5f;
            bool rescueChecked = false;
            while (Time.realtimeSinceStartup < until)
            {
                var wc = GetWindowController();
                bool attached = EnsureFreePositioning(wc);
                // UniWinC attach 직후 1회: 창 중심이 모니터 밖이면(멀티모니터 전환 등)
                // 창이 화면 밖에 갇혀 안 보이는 문제를 방지하기 위해 중앙으로 복구.
                if (!rescueChecked && wc != null)
                {
                    Vector2 ws = wc.windowSize;
                    if (ws.x > 1f && ws.y > 1f)
                    {
                        Vector2 c = wc.windowPosition + ws * 0.5f;
                        if (!IsPointOnAnyMonitor(c))
                        {
                            Debug.Log("[WindowRescue] 창 중심이 모든 모니터 밖 — 모니터 중앙으로 복구.");
                            RestoreWindowPosition();
                        }
                        rescueChecked = true;
                    }
                }
                if (attached && rescueChecked)
                {
                    // 저장된 배율이 모니터보다 크면 모니터 안에 들어가는 가장 큰 배율로 다운그레이드.
                    int savedIndex = currentScaleIndex;
                    while (currentScaleIndex > 0 && !CanFitScale(ScalePercents[currentScaleIndex] * 0.01f))
                        currentScaleIndex--;
                    if (currentScaleIndex != savedIndex)
                        DesktopPrefs.SetWindowScalePercent(ScalePercentAt(currentScaleIndex));
                    ApplyScale(currentScaleIndex, false);
                    yield break;
                }
                yield return null;
            }
            // attach 실패(타임아웃) — 폴백: Screen.SetResolution으로 창 크기만이라도 복원.
            int percent = ScalePercentAt(currentScaleIndex);
            Debug.LogWarning($"[WindowScale] UniWinC attach 5s 타임아웃 — Screen.SetResolution 폴백으로 {percent}% 크기 복원");
            Screen.SetResolution(Mathf.RoundToInt(baseWidth * percent * 0.01f), Mathf.RoundToInt(baseHeight * percent * 0.01f), false);
        }

        static bool IsPointOnAnyMonitor(Vector2 p)
        {
            int n = Kirurobo.UniWindowController.GetMonitorCount();
            for (int i = 0; i < n; i++)
            {
                if (Kirurobo.UniWindowController.GetMonitorRect(i).Contains(p))
                    return true;
            }
            return n <= 0;
        }

        void OnApplicationQuit()
        {
            // 종료 시 기본 크기로 되돌려 다음 부팅 해상도와 맞춘다.
            Screen.SetResolution(BootWidth, BootHeight, false);
        }

        void Update()
        {
            if (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift))
            {
                if (Input.GetKeyDown(KeyCode.F11))
                {
                    RestoreWindowSize();
                    return;
                }
                if (Input.GetKeyDown(KeyCode.F12))
                {
                    RestoreWindowPosition();
                    return;
                }
            }

            if (!IsControlDown())
                return;

            if (WasZoomInPressed())
            {
                TryChangeScale(1);
                return;
            }

            if (WasZoomOutPressed())
            {
                TryChangeScale(-1);
                return;
            }
        }

        void OnGUI()
        {
            Event e = Event.current;
            if (e == null || e.type != EventType.KeyDown || !IsControlDown(e))
                return;

            if (IsZoomInKey(e.keyCode, e.character))
            {
                TryChangeScale(1);
                e.Use();
                return;
            }

            if (IsZoomOutKey(e.keyCode, e.character))
            {
                TryChangeScale(-1);
                e.Use();
            }
        }

        void OnApplicationFocus(bool focus)
        {
            if (!focus || !hasTarget || applyRoutine != null)
                return;

            var wc = GetWindowController();
            // 포커스 획득 시 목표 크기를 현재 창 중심 기준으로 한 번 다시 적용한다.
            bool hasCenter = TryGetWindowCenter(wc, out Vector2 center);
            ApplyControllerRect(wc, targetSize, hasCenter, center);
        }

        void ChangeScale(int delta)
        {
            int nextIndex = Mathf.Clamp(currentScaleIndex + delta, 0, ScalePercents.Length - 1);
            if (nextIndex == currentScaleIndex)
                return;

            // 키보드 단축키는 확대(배율 상승)일 때만 모니터 크기를 선제 확인한다.
            // 축소는 항상 허용 — 마우스 선택도 같은 규칙을 쓴다.
            if (delta > 0 && !CanFitScale(ScalePercents[nextIndex] * 0.01f))
                return;

            ApplyScale(nextIndex, true);
        }

        bool CanFitScale(float targetScale)
        {
            var wc = GetWindowController();
            if (wc == null)
                return true;

            Vector2 ws = wc.windowSize;
            if (ws.y <= 1f)
                return true;

            // 현재 창 중심을 기준으로 모니터를 찾는다.
            float pixH = baseHeight * targetScale * (ContentCanvasHeight / CanvasHeight);
            Vector2 target = wc.windowPosition + ws * 0.5f;
            Rect mon = Kirurobo.UniWindowController.GetMonitorRect(0);
            int monitorCount = Kirurobo.UniWindowController.GetMonitorCount();
            for (int i = 0; i < monitorCount; i++)
            {
                Rect r = Kirurobo.UniWindowController.GetMonitorRect(i);
                if (r.Contains(target))
                {
                    mon = r;
                    break;
                }
            }

            if (mon.height <= 1f)
                return true;

            return pixH <= mon.height + 0.5f;
        }

        void TryChangeScale(int delta)
        {
            // 한 프레임 안에서 중복 실행되지 않도록 보호(Update/OnGUI 양쪽 처리 대비)
            if (lastShortcutFrame == Time.frameCount)
                return;

            lastShortcutFrame = Time.frameCount;
            ChangeScale(delta);
        }

        void ApplyScale(int scaleIndex, bool persist)
        {
            currentScaleIndex = Mathf.Clamp(scaleIndex, 0, ScalePercents.Length - 1);
            int percent = ScalePercents[currentScaleIndex];
            float scale = percent * 0.01f;

            int width = Mathf.RoundToInt(baseWidth * scale);
            int height = Mathf.RoundToInt(baseHeight * scale);

            if (persist)
                DesktopPrefs.SetWindowScalePercent(percent);

            if (applyRoutine != null)
                StopCoroutine(applyRoutine);
            applyRoutine = StartCoroutine(ApplyWindowSize(width, height));
        }

        /// <summary>
        /// 창 크기를 목표 rect로 적용하고, 짧은 안정화 구간 동안 매 프레임 재적용한다.
        /// </summary>
        IEnumerator ApplyWindowSize(int width, int height)
        {
            Vector2 size = new Vector2(width, height);
            var wc = GetWindowController();
            bool hasCenter = TryGetWindowCenter(wc, out Vector2 center);

            ApplyControllerRect(wc, size, hasCenter, center);
            targetSize = size;
            targetCenter = center;
            hasTarget = true;
            hasTargetCenter = hasCenter;

            float until = Time.realtimeSinceStartup + ResizeStabilizeSeconds;
            while (Time.realtimeSinceStartup < until)
            {
                yield return null;
                // 안정화 구간에서는 같은 크기·중심을 매 프레임 다시 적용한다.
                ApplyControllerRect(GetWindowController(), size, hasCenter, center);
            }

            applyRoutine = null;
        }

        /// <summary>
        /// 위치·크기 적용 — 중앙 기준 확장으로 배율 변경 시 창 중심 유지.
        /// 축소는 크기를 먼저, 확대는 위치를 먼저 바꾼 뒤 위치를 다시 지정한다.
        /// </summary>
        static void ApplyControllerRect(Kirurobo.UniWindowController controller, Vector2 size, bool hasCenter, Vector2 center)
        {
            if (controller == null)
                return;

            if (hasCenter)
            {
                Vector2 prev = controller.windowSize;
                Vector2 newPos = center - size * 0.5f;
                if (size.x < prev.x || size.y < prev.y)
                {
                    // 축소: 먼저 목표 크기로 바꾼 뒤 위치를 둠 (축소 시 부풀어 보이는 현상 방지)
                    controller.windowSize = size;
                    controller.windowPosition = newPos;
                }
                else
                {
                    controller.windowPosition = newPos;
                    controller.windowSize = size;
                }
                controller.windowPosition = newPos;
            }
            else
            {
                controller.windowSize = size;
            }
        }

        Kirurobo.UniWindowController GetWindowController()
        {
            if (windowController == null)
            {
                windowController = GetComponent<Kirurobo.UniWindowController>();
                if (windowController == null)
                    windowController = FindFirstObjectByType<Kirurobo.UniWindowController>();
            }

            EnsureFreePositioning(windowController);
            return windowController;
        }

        static bool EnsureFreePositioning(Kirurobo.UniWindowController controller)
        {
            if (controller == null)
                return false;

            // 꺼져 있으면 켜기만 하고, false로 돌리는 동작은 하지 않는다.
            if (!controller.isFreePositioningEnabled)
                controller.isFreePositioningEnabled = true;
            return controller.isFreePositioningEnabled;
        }

        static bool TryGetWindowCenter(Kirurobo.UniWindowController controller, out Vector2 center)
        {
            center = Vector2.zero;
            if (controller == null)
                return false;

            Vector2 size = controller.windowSize;
            if (size.x <= 1f || size.y <= 1f)
                return false;

            center = controller.windowPosition + size * 0.5f;
            return true;
        }

        static bool IsControlDown()
        {
            return Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
        }

        static bool IsControlDown(Event e)
        {
            return e.control || Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
        }

        static bool WasZoomInPressed()
        {
            return IsZoomInKeyDown();
        }

        static bool WasZoomOutPressed()
        {
            return IsZoomOutKeyDown();
        }

        static bool IsZoomInKeyDown()
        {
            return Input.GetKeyDown(KeyCode.KeypadPlus) ||
                   Input.GetKeyDown(KeyCode.Plus) ||
                   Input.GetKeyDown(KeyCode.Equals);
        }

        static bool IsZoomOutKeyDown()
        {
            return Input.GetKeyDown(KeyCode.KeypadMinus) ||
                   Input.GetKeyDown(KeyCode.Minus);
        }

        static bool IsZoomInKey(KeyCode keyCode, char character)
        {
            return keyCode == KeyCode.KeypadPlus ||
                   keyCode == KeyCode.Plus ||
                   keyCode == KeyCode.Equals ||
                   character == '+' ||
                   character == '=';
        }

        static bool IsZoomOutKey(KeyCode keyCode, char character)
        {
            return keyCode == KeyCode.KeypadMinus ||
                   keyCode == KeyCode.Minus ||
                   character == '-' ||
                   character == '_';
        }
    }
#endif
}
