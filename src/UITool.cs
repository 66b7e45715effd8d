/*
 * Gives a Unity game's UI a set of small components and static helpers. Several components pull
 * displayed values from the DataText and DataGame singletons, keyed by an alias or the stored
 * Language. They apply those values once in Start and again only when their public Replace or
 * Reset is called, so a language switch shows up only after those calls. Other parts forward drag
 * input to an enclosing ScrollRect, step through timed scale and fade phases, format numbers with
 * unit suffixes or digit grouping, and cycle sprite frames on a coroutine.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Dan.Models;
using DG.Tweening;

namespace TordeTec
{
    /// <summary>
    /// Lets a drag that starts on the button scroll the nearest ScrollRect above it: the inherited
    /// trg trigger entries for BeginDrag, Drag and EndDrag forward their PointerEventData to that
    /// ScrollRect.
    /// </summary>
    public class UIScrollButton : UIButton
    {
        private ScrollRect scrollRect;

        protected override void Start()
        {
            base.Start();
            // Unity calls OnEnable before Start on first activation, so this method runs twice
            // then; the listener removal at the top of UpdateScrollRectEvent keeps the second run
            // from adding a second set of forwarders.
            UpdateScrollRectEvent();
        }

        private void OnEnable()
        {
            UpdateScrollRectEvent();
        }

        /// <summary>
        /// Rebinds the drag forwarding to whatever ScrollRect is currently an ancestor, so it can
        /// be called again after reparenting.
        /// </summary>
        private void UpdateScrollRectEvent()
        {
            // Only runs once a ScrollRect was found earlier. RemoveAllListeners clears every
            // listener on these three entries, not just the forwarders added below.
            if (scrollRect != null)
            {
                EventTrigger.Entry beginEntry = trg.triggers.Find(o => o.eventID == EventTriggerType.BeginDrag);
                EventTrigger.Entry dragEntry = trg.triggers.Find(o => o.eventID == EventTriggerType.Drag);
                EventTrigger.Entry endEntry = trg.triggers.Find(o => o.eventID == EventTriggerType.EndDrag);
                if (beginEntry != null)
                    beginEntry.callback.RemoveAllListeners();
                if (dragEntry != null)
                    dragEntry.callback.RemoveAllListeners();
                if (endEntry != null)
                    endEntry.callback.RemoveAllListeners();
            }
            // Looks up the parent chain again on every call, so a button moved under a different
            // ScrollRect forwards to the new one.
            scrollRect = GetComponentInParent<ScrollRect>();
            if (scrollRect != null)
            {
                EventTrigger.Entry beginEntry = trg.triggers.Find(o => o.eventID == EventTriggerType.BeginDrag);
                EventTrigger.Entry dragEntry = trg.triggers.Find(o => o.eventID == EventTriggerType.Drag);
                EventTrigger.Entry endEntry = trg.triggers.Find(o => o.eventID == EventTriggerType.EndDrag);
                if (beginEntry == null)
                {
                    beginEntry = new EventTrigger.Entry { eventID = EventTriggerType.BeginDrag, callback = new EventTrigger.TriggerEvent() };
                    trg.triggers.Add(beginEntry);
                }
                if (dragEntry == null)
                {
                    dragEntry = new EventTrigger.Entry { eventID = EventTriggerType.Drag, callback = new EventTrigger.TriggerEvent() };
                    trg.triggers.Add(dragEntry);
                }
                if (endEntry == null)
                {
                    endEntry = new EventTrigger.Entry { eventID = EventTriggerType.EndDrag, callback = new EventTrigger.TriggerEvent() };
                    trg.triggers.Add(endEntry);
                }
                // The lambdas read the scrollRect field when they fire, not when they were added,
                // so they always target the ScrollRect found by the latest call.
                beginEntry.callback.AddListener((data) => { scrollRect.OnBeginDrag((PointerEventData)data); });
                dragEntry.callback.AddListener((data) => { scrollRect.OnDrag((PointerEventData)data); });
                endEntry.callback.AddListener((data) => { scrollRect.OnEndDrag((PointerEventData)data); });
            }
        }
    }

    /// <summary>
    /// Plays a fixed phase sequence on an Image's scale or a TextMeshProUGUI's font size: grow,
    /// shrink, pause, fade out, then deactivate its own GameObject. Example with MinSize 1 and
    /// MaxSize 1.5, which takes about 0.55 s.
    /// </summary>
    public class UISizeScale : MonoBehaviour
    {
        /// <summary>
        /// FADE_IN has no case in Update.
        /// </summary>
        public enum State { DEALY = 1, FADE_IN, FADE_OUT, BIGGER, SMALLER }

        public enum ObjectType { IMAGE = 0, TEXT }

        public ObjectType objectType;

        public float MaxSize;

        public float MinSize;

        public class AnimationInfo
        {
            public State state;
            public float duration;
            public float param1;
            public float param2;
        };

        List<AnimationInfo> animInfoList;
        int currentIndex;
        private float time;

        public void Awake()
        {
            // The phases copy MinSize and MaxSize here, so changing those fields after Awake does
            // not alter the animation.
            animInfoList = new List<AnimationInfo>();
            animInfoList.Add(new AnimationInfo() { state = UISizeScale.State.BIGGER, duration = 0.1f, param1 = MinSize, param2 = MaxSize });
            animInfoList.Add(new AnimationInfo() { state = UISizeScale.State.SMALLER, duration = 0.1f, param1 = MaxSize, param2 = MinSize });
            animInfoList.Add(new AnimationInfo() { state = UISizeScale.State.DEALY, duration = 0.25f, param1 = 0.0f, param2 = 0.0f });
            animInfoList.Add(new AnimationInfo() { state = UISizeScale.State.FADE_OUT, duration = 0.15f, param1 = 0.0f, param2 = 0.0f });
            resetAnim();
        }

        public void OnEnable()
        {
            // Skips the reset when the phase list has not been built.
            if (animInfoList == null)
                return;
            resetAnim();
        }

        public void resetAnim()
        {
            // Restores full opacity and unit scale. A text object also starts at MinSize font
            // size, while an image starts at scale 1 rather than MinSize.
            if (objectType == ObjectType.IMAGE)
            {
                GetComponent<Image>().color = new Color(1.0f, 1.0f, 1.0f, 1.0f);
            }
            else
            {
                GetComponent<TMPro.TextMeshProUGUI>().color = new Color(1.0f, 1.0f, 1.0f, 1.0f);
                GetComponent<TMPro.TextMeshProUGUI>().fontSize = MinSize;
            }
            this.transform.localScale = Vector3.one;
            this.gameObject.SetActive(true);
            currentIndex = 0;
            this.time = 0.0f;
        }

        void Update()
        {
            // Past the last phase the object switches itself off; OnEnable then rewinds it to the
            // first phase.
            if (animInfoList.Count <= currentIndex)
            {
                this.gameObject.SetActive(false);
                return;
            }

            bool done = false;

            AnimationInfo curInfo = animInfoList[currentIndex];
            switch (curInfo.state)
            {
                case State.DEALY:
                    {
                        if (curInfo.duration <= time)
                            done = true;
                    }
                    break;
                case State.BIGGER:
                    {
                        if (time <= curInfo.duration)
                        {
                            // Linear interpolation from param1 to param2. Example: param1 1,
                            // param2 1.5, duration 0.1 and time 0.05 give a = 0.25, so scale 1.25.
                            float a = ((float)(curInfo.param2 - curInfo.param1) * this.time) / curInfo.duration;
                            if (objectType == ObjectType.IMAGE)
                            {
                                this.transform.localScale = Vector3.one * (curInfo.param1 + a);
                            }
                            else
                            {
                                GetComponent<TMPro.TextMeshProUGUI>().fontSize = curInfo.param1 + a;
                            }
                        }
                        else
                        {
                            // The frame that finds time past the duration writes nothing, so the
                            // last value shown is the one from the last frame with time at or
                            // below the duration.
                            done = true;
                        }
                    }
                    break;
                case State.SMALLER:
                    {
                        if (time <= curInfo.duration)
                        {
                            // Mirrors the grow step. Example: param1 1.5, param2 1, duration 0.1
                            // and time 0.05 give a = 0.25, so 1.25.
                            float a = ((float)(curInfo.param1 - curInfo.param2) * this.time) / curInfo.duration;
                            if (objectType == ObjectType.IMAGE)
                            {
                                this.transform.localScale = Vector3.one * (curInfo.param1 - a);
                            }
                            else
                            {
                                GetComponent<TMPro.TextMeshProUGUI>().fontSize = curInfo.param1 - a;
                            }
                        }
                        else
                        {
                            done = true;
                        }
                    }
                    break;
                case State.FADE_OUT:
                    if (time <= curInfo.duration)
                    {
                        if (objectType == ObjectType.IMAGE)
                        {
                            // Alpha falls linearly. Example: time 0.075 of a 0.15 duration gives
                            // alpha 0.5.
                            GetComponent<Image>().color = new Color(1.0f, 1.0f, 1.0f, 1.0f - (this.time / curInfo.duration));
                        }
                        else
                        {
                            GetComponent<TMPro.TextMeshProUGUI>().color = new Color(1.0f, 1.0f, 1.0f, 1.0f - (this.time / curInfo.duration));
                        }
                    }
                    else
                    {
                        done = true;
                    }
                    break;
            }
            if (done)
            {
                currentIndex++;
                // time is reset before this frame's deltaTime is added, so the next phase begins
                // one frame's time in.
                time = 0.0f;
            }
            this.time += Time.deltaTime;
        }
    }

    [RequireComponent(typeof(UnityEngine.UI.Text))]
    public class UIText : MonoBehaviour
    {
        /// <summary>
        /// Key passed to DataText.GetText; the looked-up string replaces the Text contents.
        /// </summary>
        public string alias;

        void Start()
        {
            Replace();
        }

        public string Replace()
        {
            // Replace writes the lookup result and returns it by reading the text back.
            GetComponent<UnityEngine.UI.Text>().text = SingletonObject<DataText>.Instance.GetText(alias);
            return (GetComponent<UnityEngine.UI.Text>().text);
        }
    }

    [RequireComponent(typeof(TMPro.TextMeshProUGUI))]
    public class UITextMesh : MonoBehaviour
    {
        public string alias = "";

        TMPro.TextMeshProUGUI tmp;

        void Start()
        {
            tmp = GetComponent<TMPro.TextMeshProUGUI>();
            Replace();
        }

        public string Replace()
        {
            // An empty alias leaves the text untouched and returns an empty string.
            if (alias.Length == 0)
                return "";
            // tmp is cached in Start, so a Replace call made before Start returns an empty string
            // without writing.
            if (tmp != null)
            {
                tmp.text = SingletonObject<DataText>.Instance.GetText(alias);
                return (tmp.text);
            }
            return "";
        }
    }

    /// <summary>
    /// Picks a TextMeshProUGUI font size per language from the Size array, indexed by the stored
    /// Language's integer value.
    /// </summary>
    [RequireComponent(typeof(TMPro.TextMeshProUGUI))]
    public class UITextMeshSize : MonoBehaviour
    {
        [Tooltip("langType, kor0, eng1, jp2, c_t3, c_s4")]
        public int[] Size;

        void Start()
        {
            Reset();
        }

        public void Reset()
        {
            // Example: Size {30, 28} with language 3 falls past the end and takes the last entry,
            // 28; an empty array gives 0.
            int lang = (int)SingletonObject<DataGame>.Instance.clientStoredData.Language;
            int size = 0;
            if (Size.Length > 0)
            {
                if (Size.Length > lang)
                {
                    size = Size[lang];
                }
                else
                {
                    size = Size[Size.Length - 1];
                }
            }
            else
            {
                size = 0;
            }

            // A size of zero or less leaves the font size the component already had.
            if (size > 0)
                GetComponent<TMPro.TextMeshProUGUI>().fontSize = size;
        }
    }

    [RequireComponent(typeof(UnityEngine.UI.Text))]
    public class UITextSize : MonoBehaviour
    {
        public int Size;

        void Start()
        {
            Reset();
        }

        public void Reset()
        {
            // Sets Size unconditionally, including zero.
            GetComponent<UnityEngine.UI.Text>().fontSize = Size;
        }
    }

    /// <summary>
    /// Swaps the TextMeshProUGUI font for the one DataGame returns for the stored language and the
    /// outline flag.
    /// </summary>
    [RequireComponent(typeof(TMPro.TextMeshProUGUI))]
    public class UITextMeshFont : MonoBehaviour
    {
        public bool outline;

        TMPro.TextMeshProUGUI tmp;

        void Start()
        {
            tmp = GetComponent<TMPro.TextMeshProUGUI>();
            Replace();
        }

        public void Replace()
        {
            if (tmp != null)
            {
                tmp.font = SingletonObject<DataGame>.Instance.GetFont(SingletonObject<DataGame>.Instance.clientStoredData.Language, outline);
            }
        }
    }

    /// <summary>
    /// Same as UITextMeshFont but with a serialized language, so the font stays the same when the
    /// stored language changes.
    /// </summary>
    [RequireComponent(typeof(TMPro.TextMeshProUGUI))]
    public class UITextMeshFixedFont : MonoBehaviour
    {
        public GameStruct.Language language;
        public bool outline;

        TMPro.TextMeshProUGUI tmp;

        void Start()
        {
            tmp = GetComponent<TMPro.TextMeshProUGUI>();
            Replace();
        }

        public void Replace()
        {
            if (tmp != null)
            {
                tmp.font = SingletonObject<DataGame>.Instance.GetFont(language, outline);
            }
        }
    }

    public class UIUtil
    {
        private static string[] UnitSymbol = new string[]
        {
            "",    // 해당하지 않음
            "만",  // 10^4 
            "억",  // 10^8
            "조",  // 10^12
            "경",  // 10^16
            "해",  // 10^20
            "자",  // 10^24
            "양",  // 10^28
            "구",  // 10^32
            "간",  // 10^36
            "정",  // 10^40
            "재",  // 10^44
            "극",  // 10^48
            "항",  // 10^52
            "아",  // 10^56
            "나",  // 10^60
            "불",  // 10^64
            "무",  // 10^68
            "적",  // 10^72
            "우",  // 10^76
            "주",  // 10^80
            "금",  // 10^84
            "강",  // 10^88
            "투",  // 10^92
            "전",  // 10^96
            "화",  // 10^100
            "안",  // 10^104
            "대",  // 10^108
            "성",  // 10^112
            "옥",  // 10^116
            "황",  // 10^120
            "염",  // 10^124
            "라",  // 10^128
            "용",  // 10^132
            "왕",  // 10^136
        };

        private static readonly string[] UnitSymbol_Global = new string[] { "", "K", "M", "B", "T" };

        /// <summary>
        /// Toggles Graphic.enabled rather than GameObject activity, so the objects keep running
        /// while nothing is drawn.
        /// </summary>
        public static void SetActive(GameObject obj, bool enable, bool child = true)
        {
            // If the direct parent has a disabled Graphic, the request is forced to false so a
            // child is not shown under a hidden parent.
            if (obj.transform.parent != null)
            {
                Graphic graphic = obj.transform.parent.GetComponent<Graphic>();
                if (graphic != null && !graphic.enabled)
                {
                    enable = false;
                }
            }

            if (child == true)
            {
                // GetComponentsInChildren includes obj itself but, with its default arguments,
                // skips inactive descendants.
                Graphic[] graphicArr = obj.GetComponentsInChildren<Graphic>();
                foreach (Graphic gra in graphicArr)
                    gra.enabled = enable;
            }
            else
            {
                // With child false, only obj's own Graphic is touched.
                obj.GetComponent<Graphic>().enabled = enable;
            }
        }

        /// <summary>
        /// Formats a magnitude with unit suffixes. Korean uses steps of 10^4 and shows at most the
        /// top two groups; other languages use K, M, B, T in steps of 1000 with up to two decimals.
        /// </summary>
        public static string ToUnitString(double value)
        {
            if (value == 0)
                return "0";
            if (double.IsNaN(value) || double.IsInfinity(value))    // value 가 무한이나 NaN 일때 exit
                return "0";

            double v = System.Math.Abs(value);
            double extent = 0;
            double remain = 0;
            // idx is the unit index of the upper group; idx - 1 names the lower group.
            int idx = 1;
            string str = "";



            if (SingletonObject<DataGame>.Instance.clientStoredData.Language == GameStruct.Language.Korean)
            {
                while (true)
                {
                    // Each pass splits v into groups of 10^4 and continues while the upper part
                    // still has five or more digits. Example: 123456789 gives extent 12345.68 on
                    // the first pass, so idx becomes 2 and the next pass yields extent 1.23 and
                    // remain 2345.
                    extent = v * 0.0001;
                    remain = v % 10000;

                    if (extent < 10000)  // 반복문이 꺠지는 부분
                        break;

                    idx++;
                    v = extent;
                }

                // For values under 10^4, extent is below 1 and only the plain remainder is
                // printed, for example 500 gives "500". For 10000 the remainder is 0, so only "1"
                // with UnitSymbol[1] is printed; the 123456789 example prints both groups.
                if (extent < 1)
                {
                    str = string.Format(string.Format("{0}{1}", (int)remain, UnitSymbol[idx - 1]));
                }
                else if (remain < 1)
                {
                    str = string.Format(string.Format("{0}{1}", (int)extent, UnitSymbol[idx]));
                }
                else
                {
                    str = string.Format(string.Format("{0}{1} {2}{3}", (int)extent, UnitSymbol[idx], (int) remain, UnitSymbol[idx - 1]));
                }

                // The sign is restored only for values of -1 or lower.
                if (value <= -1)
                    str = "-" + str;
            }
            else
            {
                double AbsValue = System.Math.Abs(value);

                // 1,000 미만 (예: 123)
                if (AbsValue < 1000)
                    return ((long)value).ToString("N0"); // 천 단위 구분자 표시

                // 단위 계산
                idx = (int)System.Math.Floor(System.Math.Log(AbsValue, 1000));
                // Example: 1234567 gives log base 1000 of about 2.03, so idx 2 and scaled 1.23,
                // giving "1.23M".
                if (idx >= UnitSymbol_Global.Length)
                    return value.ToString("0.##E+0"); // 너무 큰 수는 지수 표기

                // 단위 나눗셈
                double scaled = System.Math.Round(AbsValue / System.Math.Pow(1000, idx), 2, System.MidpointRounding.AwayFromZero);

                // 스케일값이 반올림으로 1000이 되면 다음 단위로 승격
                if (scaled >= 1000)
                {
                    // Example: 999999 gives idx 1, and 999.999 rounds to 1000.00, so idx becomes 2
                    // and scaled rounds to 1, giving "1M".
                    if (idx + 1 >= UnitSymbol_Global.Length) // 더 이상 높은 단위 없으면
                        return value.ToString("0.##E+0"); // 지수 표기로 폴백
                    idx++;
                    scaled = System.Math.Round(AbsValue / System.Math.Pow(1000, idx), 2, System.MidpointRounding.AwayFromZero);
                }

                // 결과 포맷
                str = scaled.ToString("0.##") + UnitSymbol_Global[idx];

                // 음수 처리
                if (value < 0)
                    str = "-" + str;
            }

            return str;
        }


        /// <summary>
        /// The "#,##0" pattern rounds to a whole number and uses the current culture's group
        /// separator; for example, 1234.7 gives "1,235".
        /// </summary>
        public static string ToCommaString(double value)
        {
            return string.Format("{0:#,##0}", value);
        }

        public static string ToCommaString(long value)
        {
            return string.Format("{0:#,##0}", value);
        }

        public static string ToCommaString(int value)
        {
            return string.Format("{0:#,##0}", value);
        }
    }

    /// <summary>
    /// When the animator leaves a state this behaviour is attached to, it resets three integer
    /// parameters to 0, so later transitions see cleared values.
    /// </summary>
    public class UnitAnimEvent : StateMachineBehaviour
    {
        public override void OnStateExit(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
        {
            animator.SetInteger("Attack", 0);
            animator.SetInteger("Hit", 0);
            animator.SetInteger("Result", 0);
        }
    }

    /// <summary>
    /// Cycles an Image through a sprite array at a fixed interval for as long as the component is
    /// active and enabled.
    /// </summary>
    public class UiPortalIcon : MonoBehaviour
    {
        public float frameInterval = 0.12f;      // 프레임 간격(초)

        private Image _image;
        private Sprite[] _frames;
        private Coroutine _loop;

        /// <summary>
        /// Must be called before anything plays: OnEnable's restart does nothing until frames and
        /// the Image are set. The first frame is shown right away, before the coroutine starts.
        /// </summary>
        public void SetFrames(Sprite[] frames)
        {
            _frames = frames;

            if (null == _image)
            {
                _image = GetComponent<Image>();
            }

            if (null != _image)
            {
                _image.type = Image.Type.Simple;
                _image.preserveAspect = true;

                if (frames != null && frames.Length > 0)
                {
                    _image.sprite = frames[0];
                }
            }

            restart();
        }

        void OnEnable() => restart();

        void OnDisable()
        {
            if (_loop != null) { StopCoroutine(_loop); _loop = null; }
        }

        /// <summary>
        /// Stopping any running loop first ensures at most one play coroutine drives the Image.
        /// </summary>
        void restart()
        {
            if (_loop != null) { StopCoroutine(_loop); _loop = null; }
            if (!isActiveAndEnabled || null == _image || _frames == null || _frames.Length == 0) return;
            _loop = StartCoroutine(play());
        }

        IEnumerator play()
        {
            int i = 0;
            for (; ; )
            {
                // The modulo wraps the frame index. Example: with 3 frames at 0.12 s, each frame
                // shows 0.12 s and a cycle takes 0.36 s. WaitForSeconds uses scaled time, and
                // frameInterval is read on each wait, so a change applies from the next frame.
                _image.sprite = _frames[i % _frames.Length];
                i++;
                yield return new WaitForSeconds(frameInterval);
            }
        }
    }
}
