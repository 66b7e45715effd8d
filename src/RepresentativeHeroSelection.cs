/*
 * A set of Unity UI helpers that share one namespace. RepresentativeHeroSelection keeps a static
 * hero id and revision tied to the API session generation, and Player.UserProperty is both its
 * source and its write-back target. UIButton scales itself on press and keeps firing its action
 * while held, with a growing count. Several components run hand-driven per-frame tweens,
 * TooltipManager sizes and places one panel above a target, and the MoveObj subclasses start
 * looping DOTween animations when Play is called.
 */
using System;
using System.Linq;
using DG.Tweening;
using GameStruct;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TordeTec
{
    public static class RepresentativeHeroSelection
    {
        /// <summary>
        /// A session of -1 and a revision of -1 mean nothing has been read yet. Once Sync sees a
        /// new session generation, both are reset and the selection falls back to hero 1.
        /// </summary>
        private static long session = -1;
        private static long revision = -1;
        private static int selected = 1;

        public static event Action Changed;

        /// <summary>
        /// Runs before every read. If the API session generation has changed (a missing ApiClient
        /// counts as -1), it drops the cached revision. It then takes the player's stored id
        /// whenever that revision is not older than the cache. Example: cache at 5 and property at
        /// 4 keeps the cache; property at 5 or 6 is re-read and normalized.
        /// </summary>
        private static void Sync()
        {
            var api = ApiClient.Instance;
            long generation = api == null ? -1 : api.SessionGeneration;
            if (session != generation)
            {
                session = generation;
                revision = -1;
                selected = 1;
            }
            var property = SingletonObject<Player>.Instance == null ? null : SingletonObject<Player>.Instance.UserProperty;
            // The comparison is >=, so an equal revision is re-read. After a reset (revision -1),
            // any stored revision is adopted.
            if (property != null && property.RepresentativeHeroRevision >= revision)
            {
                revision = property.RepresentativeHeroRevision;
                selected = RepresentativeHeroRules.Normalize(property.RepresentativeHeroId);
            }
        }

        public static int Current { get { Sync(); return selected; } }
        /// <summary>
        /// Clamps the -1 "never synced" marker to 0, so callers only ever see non-negative
        /// revisions.
        /// </summary>
        public static long Revision { get { Sync(); return Math.Max(0, revision); } }

        /// <summary>
        /// Ignores the value when the caller's session is no longer current, the value is null, or
        /// the hero id fails IsValid. Revisions older than the cache are also dropped, while an
        /// equal revision is accepted and still raises Changed.
        /// </summary>
        public static void Accept(RepresentativeHeroDto value, long expectedSession)
        {
            var api = ApiClient.Instance;
            if (api == null || !api.IsCurrentSession(expectedSession) || value == null ||
                !RepresentativeHeroRules.IsValid(value.RepresentativeHeroId)) return;
            // Syncing first makes a session change reset the revision before the staleness check.
            // Without it, a revision from the old session could block a valid new one.
            Sync();
            if (value.RepresentativeHeroRevision < revision) return;
            selected = value.RepresentativeHeroId;
            revision = value.RepresentativeHeroRevision;
            var property = SingletonObject<Player>.Instance == null ? null : SingletonObject<Player>.Instance.UserProperty;
            // Writing back to the player record keeps later Sync calls from overwriting this value
            // with an older stored one.
            if (property != null)
            {
                property.RepresentativeHeroId = selected;
                property.RepresentativeHeroRevision = revision;
            }
            Changed?.Invoke();
        }

        /// <summary>
        /// The frame must have a child named "Face" carrying an Image. The id is normalized before
        /// the creature lookup, and the Image is disabled whenever no creature or sprite is found.
        /// </summary>
        public static void BindPortrait(Transform frame, int heroId)
        {
            if (frame == null) return;
            var image = frame.Find("Face").GetComponent<Image>();
            var creature = SingletonObject<DataGame>.Instance == null ? null :
                SingletonObject<DataGame>.Instance.CommonData.GetCreature(RepresentativeHeroRules.Normalize(heroId));
            image.sprite = creature == null ? null :
                SingletonObject<ResourceManager>.Instance.GetSpriteFromAtlas("UI_HeroStanding", creature.IconImg);
            image.enabled = image.sprite != null;
        }
    }

    public class UICommonPopup : PopupBase
    {
        /// <summary>
        /// Unless force is set, calls PopupManager.DelPopup before destroying the GameObject. With
        /// force, only the destroy happens.
        /// </summary>
        public override void Hide(bool force = false)
        {
            if (null != SingletonObject<PopupManager>.Instance && !force) SingletonObject<PopupManager>.Instance.DelPopup();
            Destroy(this.gameObject);
        }
    }

    /// <summary>
    /// Scales the button while pressed and, while held, calls the action repeatedly. Each call
    /// passes a count that grows the longer the hold lasts.
    /// </summary>
    [RequireComponent(typeof(Button), typeof(EventTrigger))]
    public class UIButton : MonoBehaviour
    {
        /// <summary>
        /// Multiplier applied to the scale captured at press, for example 1 × 1.075 while held.
        /// </summary>
        public float Scale = 1.075f;
        /// <summary>
        /// Seconds from press to the first repeat. ActionIntervalTime is the gap between later
        /// repeats.
        /// </summary>
        public float ActionDelayTime = .5f;
        public float ActionIntervalTime = .05f;
        /// <summary>
        /// Period after which actionCountPerOnce is adjusted while held.
        /// </summary>
        public float ActionCountIncreaseTime = 1f;
        /// <summary>
        /// Throttles for the effect and sound during repeats. Effects play at most every 0.1 s and
        /// sound every 0.2 s by default.
        /// </summary>
        public float MaxEffectPerformedTime = .1f;
        public float MaxSoundPerformedTime = .2f;

        public string SFX = "SOUND_SFX_BUTTON";
        private RectTransform rt;
        private Button btn;
        protected EventTrigger trg;
        private DoAction doAction;
        private DoActionEffect effectAction;
        private Vector3 oriScale = Vector3.one;
        private Vector3 maxScale = Vector3.one;
        bool isBtnDown;

        float downActionDelayed;
        /// <summary>
        /// actionCountPerOnce is the count handed to doAction on each repeat. The press itself
        /// always passes 1.
        /// </summary>
        int actionCountPerOnce; float actionCountIncreaseTime;
        float effectPerformedInterval; float soundPerformedInterval;
        bool booster;
        public delegate void DoAction(int count);
        public delegate void DoActionEffect();
        /// <summary>
        /// With booster, the count climbs in steps of 5 up to 51. Otherwise it climbs by 1 up to 5.
        /// </summary>
        public void SetAction(DoAction action, bool booster_ = false)
        {
            doAction = action; booster = booster_;
        }
        public void SetEffect(DoActionEffect action) { effectAction = action; }
        private void Awake()
        {
            rt = GetComponent<RectTransform>();
            btn = GetComponent<Button>();
            trg = GetComponent<EventTrigger>();
            isBtnDown = false;

            downActionDelayed = ActionDelayTime;
        }

        /// <summary>
        /// maxScale is fixed from the scale at Start, so it does not follow later scale changes.
        /// Missing trigger entries are created so the three listeners below always have a callback
        /// to attach to.
        /// </summary>
        protected virtual void Start()
        {
            oriScale = rt.localScale;
            maxScale = oriScale * Scale;

            var pointerDown = trg.triggers.Find(o => o.eventID == EventTriggerType.PointerDown);
            var pointerUp = trg.triggers.Find(o => o.eventID == EventTriggerType.PointerUp);
            var pointerExit = trg.triggers.Find(o => o.eventID == EventTriggerType.PointerExit);
            if (pointerDown == null)
            {
                pointerDown = new EventTrigger.Entry { eventID = EventTriggerType.PointerDown, callback = new EventTrigger.TriggerEvent() };
                trg.triggers.Add(pointerDown);
            }

            if (pointerUp == null)
            {
                pointerUp = new EventTrigger.Entry { eventID = EventTriggerType.PointerUp, callback = new EventTrigger.TriggerEvent() };
                trg.triggers.Add(pointerUp);
            }
            if (pointerExit == null)
            {
                pointerExit = new EventTrigger.Entry { eventID = EventTriggerType.PointerExit, callback = new EventTrigger.TriggerEvent() };
                trg.triggers.Add(pointerExit);
            }

            pointerDown.callback.AddListener(data =>
            {
                // The scale is re-captured on each press, so release restores whatever scale the
                // button had just before that press.
                oriScale = rt.localScale;
                rt.localScale = maxScale;
                // The scale-up and the hold state apply even when the button is not interactable;
                // only the action, effect and sound are skipped.
                if (transform.GetComponent<Button>().IsInteractable())
                {
                    doAction?.Invoke(1);
                    effectAction?.Invoke();
                    SingletonObject<SoundManager>.Instance.PlaySFX(SFX);
                }

                // Resets all timers per press. With the effect and sound timers at 0, the first
                // Update re-arms them without playing anything, because no repeat happened yet.
                downActionDelayed = ActionDelayTime;
                actionCountIncreaseTime = ActionCountIncreaseTime;
                effectPerformedInterval = 0f;
                soundPerformedInterval = 0f;
                actionCountPerOnce = 1;

                isBtnDown = true;
            });

            pointerUp.callback.AddListener(data =>
            {
                rt.localScale = oriScale;
                isBtnDown = false;
            });

            // Leaving the button only restores the scale. isBtnDown stays set, so repeats continue
            // until the pointer is released.
            pointerExit.callback.AddListener(data =>
            {
                rt.localScale = oriScale;
            });
        }

        /// <summary>
        /// Trace with defaults and no booster: nothing repeats for 0.5 s, then doAction fires every
        /// 0.05 s. At 1 s and 2 s the count rises to 2, then 3, and stops at 5. A repeat fires at
        /// most once per frame, because the timer gains one interval per firing.
        /// </summary>
        private void Update()
        {
            if (isBtnDown)
            {
                bool isProcess = false;

                // 처음과 반복 일정 간격
                downActionDelayed -= Time.deltaTime;
                if (downActionDelayed <= 0f)
                {
                    downActionDelayed += ActionIntervalTime;

                    if (transform.GetComponent<Button>().IsInteractable())
                    {
                        doAction?.Invoke(actionCountPerOnce);
                        isProcess = true;
                    }
                }

                // 이펙트 일정 간격
                effectPerformedInterval -= Time.deltaTime;
                if (effectPerformedInterval <= 0f)
                {
                    effectPerformedInterval += MaxEffectPerformedTime;
                    if (isProcess) effectAction?.Invoke();
                }

                // 사운드 일정 간격
                soundPerformedInterval -= Time.deltaTime;
                if (soundPerformedInterval <= 0f)
                {
                    soundPerformedInterval += MaxSoundPerformedTime;
                    if (isProcess) SingletonObject<SoundManager>.Instance.PlaySFX(SFX);
                }

                // 횟수 추가
                actionCountIncreaseTime -= Time.deltaTime;
                if (actionCountIncreaseTime <= 0f)
                {
                    actionCountIncreaseTime += ActionCountIncreaseTime;

                    // When a frame is longer than the repeat interval, the count shrinks toward 1
                    // instead of growing. Example: at 20 fps (0.05 s frames) with the 0.05 s
                    // interval, it decreases.
                    if (ActionIntervalTime <= Time.deltaTime)
                    {
                        if (--actionCountPerOnce < 1) actionCountPerOnce = 1;
                    }
                    else if (booster)
                    {
                        // Booster sequence: 1, 6, 11 … 46, 51. After that the < 50 test stops
                        // growth.
                        if (actionCountPerOnce < 50) actionCountPerOnce += 5;
                    }
                    else if (actionCountPerOnce < 5)
                        actionCountPerOnce += 1;
                }
            }
        }
        /// <summary>
        /// Stops repeating when disabled. The pressed scale is not restored here.
        /// </summary>
        private void OnDisable()
        {
            isBtnDown = false;
        }
    }

    /// <summary>
    /// Moves anchoredPosition3D between two points. Each frame adds Time.fixedUnscaledDeltaTime,
    /// the fixed-step length, rather than the frame's own delta.
    /// </summary>
    [RequireComponent(typeof(Image), typeof(RectTransform))]
    public class UIPositionTween : MonoBehaviour
    {
        public bool Loop = true;
        public bool PingPong = true;
        public float Duration = 1f;
        public Vector3 StartPosition = Vector3.zero;
        public Vector3 EndPosition = Vector3.zero;

        private float timer;
        private float halfDuration;
        private RectTransform rt;
        private Image me;
        private void Start()
        {
            timer = 0f;
            // Half the duration is computed once at Start and used as the turning point for
            // PingPong.
            halfDuration = Duration * 0.5f;
            rt = GetComponent<RectTransform>();
            me = GetComponent<Image>();
        }
        private void Update()
        {
            // While the Image is disabled, the timer and position freeze in place.
            if (!gameObject.activeSelf || (me != null && !me.enabled))
                return;

            if (timer < Duration)
            {
                timer += Time.fixedUnscaledDeltaTime;
                float t;
                // Example with Duration 1: timer 0.25 gives t 0.5 on the way out, and timer 0.75
                // gives t 0.5 on the way back. The timer can overshoot by one step, and Lerp
                // clamps t at 1.
                if (PingPong)
                {
                    if (timer < halfDuration)
                    {
                        t = timer / halfDuration;
                        rt.anchoredPosition3D = Vector3.Lerp(StartPosition, EndPosition, t);
                    }
                    else
                    {
                        t = (timer - halfDuration) / halfDuration;
                        rt.anchoredPosition3D = Vector3.Lerp(EndPosition, StartPosition, t);
                    }
                }
                else
                {
                    t = timer / Duration;
                    rt.anchoredPosition3D = Vector3.Lerp(StartPosition, EndPosition, t);
                }
            }
            else
            {
                // Without Loop, the object stays at its last set position. With Loop, the timer
                // resets and the next frame starts from t near 0.
                if (Loop)
                {
                    timer = 0f;
                }
            }
        }
    }

    /// <summary>
    /// The same timing as UIPositionTween applied to localScale. It can also counter-scale direct
    /// children so their visual size stays constant.
    /// </summary>
    [RequireComponent(typeof(Image), typeof(RectTransform))]
    public class UIScaleTween : MonoBehaviour
    {
        public bool Loop = true;
        public bool PingPong = true;
        public float Duration = 1f;
        public Vector3 StartScale = Vector3.one;
        public Vector3 EndScale = Vector3.one;
        /// <summary>
        /// When false, LateUpdate undoes the parent scale on direct children.
        /// </summary>
        public bool WithChildern;

        private float timer;
        private float halfDuration;
        private RectTransform rt;
        private Image me;

        RectTransform[] rts;
        private void Start()
        {
            timer = 0f;
            halfDuration = Duration * 0.5f;
            rt = GetComponent<RectTransform>();
            me = GetComponent<Image>();

            // Children are collected once at Start, so RectTransforms added later are not
            // counter-scaled.
            rts = rt.GetComponentsInChildren<RectTransform>();
        }
        private void Update()
        {
            if (!gameObject.activeSelf || (me != null && !me.enabled))
                return;

            if (timer < Duration)
            {
                timer += Time.fixedUnscaledDeltaTime;
                float t;
                if (PingPong)
                {
                    if (timer < halfDuration)
                    {
                        t = timer / halfDuration;
                        rt.localScale = Vector3.Lerp(StartScale, EndScale, t);
                    }
                    else
                    {
                        t = (timer - halfDuration) / halfDuration;
                        rt.localScale = Vector3.Lerp(EndScale, StartScale, t);
                    }
                }
                else
                {
                    t = timer / Duration;
                    rt.localScale = Vector3.Lerp(StartScale, EndScale, t);
                }
            }
            else
            {
                if (Loop)
                {
                    timer = 0f;
                }
            }
        }

        /// <summary>
        /// Runs after Update, so the inverse uses this frame's tweened scale.
        /// </summary>
        private void LateUpdate()
        {
            if (!WithChildern)
            {
                var parentScale = rt.localScale;
                // Index 0 is this object itself, which GetComponentsInChildren returns first. Each
                // direct child RectTransform gets the inverse scale: a parent at 1.25 gives 0.8. A
                // zero axis gives an infinite scale.
                for (int i = 1; i < rts.Length; ++i)
                {
                    if (rts[i].parent != rt) continue;
                    Vector3 childScale = new Vector3(1f / parentScale.x, 1f / parentScale.y, 1f / parentScale.z);
                    rts[i].localScale = childScale;
                }
            }
        }
    }

    /// <summary>
    /// Makes exactly one GameObject's Graphic the raycast target among this object's Graphic
    /// children. The original flags are restored on disable.
    /// </summary>
    public class UIOnlyOneEvent : MonoBehaviour
    {
        private bool[] oldValues;
        private GameObject selectUI;
        private Graphic[] selectables;

        public void Init(GameObject ui, bool replaceOldValue = false)
        {
            selectUI = ui;

            // The Graphic list and the first snapshot of raycastTarget flags are taken only on the
            // first Init. Later calls reuse them.
            if (selectables == null)
            {
                selectables = GetComponentsInChildren<Graphic>();
                ReplaceOldValue();
            }

            if (selectUI != null && selectables.Length > 0)
            {
                // Re-snapshots the current flags, which may already reflect an earlier Init.
                // OnDisable then restores those instead of the very first ones.
                if (replaceOldValue)
                    ReplaceOldValue();

                foreach (var selectable in selectables)
                    selectable.raycastTarget = selectable.gameObject.Equals(selectUI);
            }
        }
        /// <summary>
        /// Stores one flag per entry of selectables, in the same order, for OnDisable to restore by
        /// index.
        /// </summary>
        private void ReplaceOldValue()
        {
            if (selectables.Length > 0)
            {
                var oldValuestmp = selectables.Select(s => s.raycastTarget).ToArray();

                oldValues = new bool[oldValuestmp.Length];
                oldValuestmp.CopyTo(oldValues, 0);
            }
        }

        /// <summary>
        /// Restores each Graphic's raycastTarget by index from the snapshot.
        /// </summary>
        private void OnDisable()
        {
            if (selectables != null)
            {
                for (int i = 0; i < selectables.Length; i++)
                    selectables[i].raycastTarget = oldValues[i];
            }
        }
    }

    /// <summary>
    /// A Graphic that builds an empty mesh and ignores dirty calls. It draws nothing but still
    /// takes part in UI raycasting, and ExecuteInEditMode lets its gizmo show in the editor.
    /// </summary>
    [ExecuteInEditMode]
    public class UICollider : Graphic
    {
        private RectTransform rect;

        public override void SetMaterialDirty() { return; }
        public override void SetVerticesDirty() { return; }

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
        }

        protected override void Awake()
        {
            base.Awake();
            rect = GetComponent<RectTransform>();
        }

        /// <summary>
        /// Draws a green rectangle centred on the world position, with half-extents of 0.225 ×
        /// sizeDelta. Example: sizeDelta 200×100 gives half-extents of 45 and 22.5.
        /// </summary>
        private void OnDrawGizmosSelected()
        {
            if (rect != null)
            {
                Vector2 pos = (Vector2)rect.transform.position;

                float halfX = rect.sizeDelta.x * 0.225f;
                float halfY = rect.sizeDelta.y * 0.225f;

                Vector2 lineStart = new Vector2(pos.x - halfX, pos.y + halfY);
                Vector2 lineEnd = new Vector2(pos.x + halfX, pos.y + halfY);
                Vector2 lineEnd2 = new Vector2(pos.x - halfX, pos.y - halfY);
                Vector2 lineEnd3 = new Vector2(pos.x + halfX, pos.y - halfY);

                Gizmos.color = Color.green;

                Gizmos.DrawLine(lineStart, lineEnd);
                Gizmos.DrawLine(lineEnd, lineEnd3);
                Gizmos.DrawLine(lineEnd3, lineEnd2);
                Gizmos.DrawLine(lineEnd2, lineStart);
            }
        }
    }

    /// <summary>
    /// Raises onDown and onUp on pointer press and release, and onPressed once per frame between
    /// them. It only receives events when something on the object is a raycast target.
    /// </summary>
    public class UIPointerEvent : MonoBehaviour, IPointerDownHandler, IPointerUpHandler
    {
        public UnityEngine.Events.UnityEvent onPressed;
        public UnityEngine.Events.UnityEvent onDown;
        public UnityEngine.Events.UnityEvent onUp;
        public bool IsDown { get; private set; }

        private void Update()
        {
            if (IsDown) onPressed?.Invoke();
        }

        public void OnPointerDown(PointerEventData eventData)
        {
            IsDown = true;
            onDown?.Invoke();
        }

        public void OnPointerUp(PointerEventData eventData)
        {
            IsDown = false;
            onUp?.Invoke();
        }
    }

    public class UIFloatObj : MoveObj
    {
        /// <summary>
        /// Sets the rise to 10 units and loops up and back forever. Each Play draws a random
        /// duration between minDuration and maxDuration.
        /// </summary>
        public override void Play()
        {
            moveAmount = 10f;
            var tempRect = (RectTransform)transform;
            tempRect.DOGoto(GetGotoValue);
            tempRect.DOAnchorPos3DY(tempRect.anchoredPosition3D.y + moveAmount, UnityEngine.Random.Range(minDuration, maxDuration)).SetEase(ease).SetLoops(-1, LoopType.Yoyo);
        }

        /// <summary>
        /// Kills every tween targeting this RectTransform so none outlive the object.
        /// </summary>
        private void OnDestroy()
        {
            ((RectTransform)transform).DOKill();
        }
    }

    public class UIHeadShakeObj : MoveObj
    {
        Sequence seq;
        /// <summary>
        /// Each loop drops 30 units over maxDuration and returns over minDuration. Both target
        /// heights are captured at Play, so every loop ends at the starting y.
        /// </summary>
        public override void Play()
        {
            moveAmount = 30f;
            var tempRect = (RectTransform)transform;
            seq = DOTween.Sequence()
                .Append(tempRect.DOAnchorPos3DY(tempRect.anchoredPosition3D.y - moveAmount, maxDuration).SetEase(ease))
                .Append(tempRect.DOAnchorPos3DY(tempRect.anchoredPosition3D.y, minDuration).SetEase(ease))
                .SetLoops(-1, LoopType.Restart);
        }

        private void OnDestroy()
        {
            seq.Kill();
        }
    }

    /// <summary>
    /// Floats the text up 250 units while fading it from opaque white to transparent. It then sets
    /// IsDone and stops changing anything.
    /// </summary>
    [RequireComponent(typeof(TextMeshProUGUI))]
    public class TextNotifyTween : MonoBehaviour
    {
        [SerializeField] TextMeshProUGUI txt;
        private float timer = 0f;
        private float duration;

        public bool IsPlay { get; private set; }
        public bool IsDone { get; private set; }

        Color startTextCol = Color.white, endTextCol = Color.white;
        private float startRTY;
        private float endRTY;

        private RectTransform rt;
        private void Awake()
        {
            rt = (RectTransform)transform;
        }
        /// <summary>
        /// Captures the current y as the start, so a replay begins from wherever the text was left.
        /// </summary>
        public void Play(float durationTime)
        {
            IsPlay = true;
            IsDone = false;
            timer = 0f;
            duration = durationTime;

            startTextCol = Color.white;
            startRTY = rt.anchoredPosition3D.y;

            endTextCol = new Color(1f, 1f, 1f, 0f);
            endRTY = startRTY + 250f;
        }

        private void Update()
        {
            if (IsPlay && !IsDone)
            {
                // The timer advances after the values are applied, so the first frame uses t 0 and
                // the last applied t stays below 1. A duration of 0 or less marks the tween done
                // on the first frame without touching position or colour.
                if (timer < duration)
                {
                    float t = timer / duration;
                    var pos = rt.anchoredPosition3D;
                    pos.y = Mathf.Lerp(startRTY, endRTY, t);
                    var col = Color.Lerp(startTextCol, endTextCol, t);
                    rt.anchoredPosition3D = pos;
                    txt.color = col;
                    timer += Time.deltaTime;
                }
                else
                {
                    IsPlay = false;
                    IsDone = true;
                }
            }
        }
    }

    /// <summary>
    /// UGUI 버튼 위에 전체 설명을 띄우는 매니저.
    /// </summary>
    public class TooltipManager : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake, so the last TooltipManager to wake becomes the instance. It is cleared on
        /// destroy only if it still points here.
        /// </summary>
        public static TooltipManager Instance { get; private set; }

        [SerializeField] private RectTransform panel;
        [SerializeField] private TextMeshProUGUI label;
        [SerializeField] private float gap = 8f;
        [SerializeField] private float screenPadding = 8f;

        private Canvas _canvas;
        private RectTransform _canvasRect;
        /// <summary>
        /// The panel and label sizes from the scene layout act as minimum sizes in
        /// resizeForContent.
        /// </summary>
        private Vector2 _basePanelSize;
        private Vector2 _baseLabelSize;

        private const float MaxTooltipWidth = 560f;
        private const float HorizontalPadding = 20f;
        private const float VerticalPadding = 8f;

        private void Awake()
        {
            Instance = this;
            _canvas = GetComponentInParent<Canvas>();
            if (null != _canvas) _canvasRect = _canvas.rootCanvas.transform as RectTransform;
            if (null != panel) _basePanelSize = panel.rect.size;
            if (null != label) _baseLabelSize = label.rectTransform.rect.size;
            hideImmediate();
        }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        /// <summary>
        /// The panel is activated and the canvases are forced to update before positioning. This
        /// makes positionAbove read the size just set by resizeForContent.
        /// </summary>
        public void Show(string text, RectTransform target)
        {
            if (null == panel || null == label || null == target || string.IsNullOrEmpty(text))
                return;
            label.text = text;
            resizeForContent(text);
            if (!panel.gameObject.activeSelf) panel.gameObject.SetActive(true);
            Canvas.ForceUpdateCanvases();
            positionAbove(target);
        }

        /// <summary>
        /// Measures the text twice: first wrapped at the widest allowed width, then at the width
        /// actually chosen, so the height matches the final wrap. Example: base panel 200×60 on a
        /// 1080-wide canvas gives maxWidth min(560, 1064) = 560. A text 300 wide at 540 wrap
        /// becomes width 320, and height is max(60, measured + 8).
        /// </summary>
        private void resizeForContent(string text)
        {
            if (panel == null || label == null) return;

            float availableWidth = _canvasRect != null ? _canvasRect.rect.width : MaxTooltipWidth;
            float maxWidth = Mathf.Max(_basePanelSize.x, Mathf.Min(MaxTooltipWidth, availableWidth - screenPadding * 2f));
            float textWrapWidth = Mathf.Max(1f, maxWidth - HorizontalPadding);
            label.textWrappingMode = TextWrappingModes.Normal;

            var preferred = label.GetPreferredValues(text, textWrapWidth, float.PositiveInfinity);
            float width = Mathf.Clamp(preferred.x + HorizontalPadding, _basePanelSize.x, maxWidth);
            preferred = label.GetPreferredValues(text, Mathf.Max(1f, width - HorizontalPadding), float.PositiveInfinity);
            float height = Mathf.Max(_basePanelSize.y, preferred.y + VerticalPadding);

            // Caps the height so the panel fits inside the canvas with padding on both edges.
            if (_canvasRect != null)
                height = Mathf.Min(height, _canvasRect.rect.height - screenPadding * 2f);

            panel.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, width);
            panel.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, height);
            label.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, Mathf.Max(_baseLabelSize.x, width - HorizontalPadding));
            label.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, Mathf.Max(_baseLabelSize.y, height - VerticalPadding));
        }

        public void Hide()
        {
            if (null != panel && panel.gameObject.activeSelf) panel.gameObject.SetActive(false);
        }

        private void hideImmediate()
        {
            if (null != panel) panel.gameObject.SetActive(false);
        }

        // 대상 버튼의 위 중앙에 pivot 포지셔닝.
        private void positionAbove(RectTransform target)
        {
            if (null == _canvasRect || null == panel) return;

            Canvas targetCanvas = target.GetComponentInParent<Canvas>();
            // For an overlay canvas the camera is null, as RectTransformUtility expects.
            Camera targetCamera = null != targetCanvas && targetCanvas.renderMode != RenderMode.ScreenSpaceOverlay
                ? targetCanvas.worldCamera : null;

            var corners = new Vector3[4];
            target.GetWorldCorners(corners);
            // GetWorldCorners returns bottom-left, top-left, top-right, bottom-right, so corners 1
            // and 2 give the top edge midpoint.
            Vector3 topCenterWorld = (corners[1] + corners[2]) * 0.5f;
            Vector2 screen = RectTransformUtility.WorldToScreenPoint(targetCamera, topCenterWorld);
            screen.y += gap;

            Camera tooltipCamera = _canvas.renderMode != RenderMode.ScreenSpaceOverlay ? _canvas.worldCamera : null;
            RectTransformUtility.ScreenPointToLocalPointInRectangle(_canvasRect, screen, tooltipCamera, out var local);

            Vector2 size = panel.rect.size;
            Vector2 pivot = panel.pivot;
            // Shifts by the pivot so the panel's bottom-centre lands on the point. Pivot (0.5, 0)
            // needs no shift, and pivot (0.5, 1) raises y by the panel height.
            var position = new Vector2(local.x + (pivot.x - 0.5f) * size.x, local.y + pivot.y * size.y);

            // The bounds treat anchoredPosition as measured from the canvas centre. When the panel
            // is larger than the canvas on an axis, min exceeds max and that axis is left
            // unclamped.
            float halfCanvasWidth = _canvasRect.rect.width * 0.5f;
            float halfCanvasHeight = _canvasRect.rect.height * 0.5f;
            float minX = -halfCanvasWidth + size.x * pivot.x + screenPadding;
            float maxX = halfCanvasWidth - size.x * (1f - pivot.x) - screenPadding;
            float minY = -halfCanvasHeight + size.y * pivot.y + screenPadding;
            float maxY = halfCanvasHeight - size.y * (1f - pivot.y) - screenPadding;
            if (minX <= maxX) position.x = Mathf.Clamp(position.x, minX, maxX);
            if (minY <= maxY) position.y = Mathf.Clamp(position.y, minY, maxY);

            panel.anchoredPosition = position;
        }
    }

    public class SlideObj : MoveObj
    {
        /// <summary>
        /// Captured in Awake so every Play slides relative to the first position, not to wherever
        /// an earlier loop left the object.
        /// </summary>
        private Vector3 firstPos;
        [SerializeField]
        private Vector3 direction;

        private void Awake()
        {
            firstPos = transform.localPosition;
        }

        /// <summary>
        /// Loops between the start and start + direction × moveAmount with a random duration.
        /// DOGoto then moves the new tween to the GetGotoValue point and plays it.
        /// </summary>
        public override void Play()
        {
            transform.DOLocalMove(firstPos + direction * moveAmount, UnityEngine.Random.Range(minDuration, maxDuration))
                .SetEase(ease)
                .SetLoops(-1, LoopType.Yoyo);

            transform.DOGoto(GetGotoValue, true);
        }
    }
}
