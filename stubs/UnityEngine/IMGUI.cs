// Stand-in for Unity's immediate-mode GUI (GUI, GUILayout, GUIStyle, GUISkin, Event, TextAnchor, FontStyle) (not Unity's code); it draws nothing.
namespace UnityEngine
{
    public enum TextAnchor
    {
        UpperLeft = 0,
        UpperCenter = 1,
        MiddleLeft = 3,
        MiddleCenter = 4,
    }

    public enum FontStyle
    {
        Normal = 0,
        Bold = 1,
    }

    public enum EventType
    {
        KeyDown = 4,
        Layout = 8,
        Used = 12,
    }

    /// <summary>The input event of the GUI pass. The stand-in has no input, so the current event is a Layout event.</summary>
    public class Event
    {
        /// <summary>
        /// Never null here, even outside a GUI pass, unlike Unity, where Event.current is null
        /// outside OnGUI.
        /// </summary>
        public static Event current { get; set; } = new Event();

        public EventType type { get; set; } = EventType.Layout;
        public KeyCode keyCode { get; set; }
        public char character { get; set; }
        public bool control { get; set; }
        public bool shift { get; set; }
        public bool alt { get; set; }
        public Vector2 mousePosition { get; set; }

        public void Use()
        {
            type = EventType.Used;
        }
    }

    public class GUIStyleState
    {
        public Color textColor { get; set; } = Color.black;
        public Texture2D background { get; set; }
    }

    public class GUIStyle
    {
        public GUIStyle()
        {
        }

        /// <summary>A copy of other's settings.</summary>
        public GUIStyle(GUIStyle other)
        {
            if (other == null)
            {
                return;
            }
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            alignment = other.alignment;
            richText = other.richText;
            wordWrap = other.wordWrap;
            normal = Copy(other.normal);
            hover = Copy(other.hover);
            active = Copy(other.active);
            padding = new RectOffset(other.padding.left, other.padding.right, other.padding.top, other.padding.bottom);
            margin = new RectOffset(other.margin.left, other.margin.right, other.margin.top, other.margin.bottom);
        }

        static GUIStyleState Copy(GUIStyleState s) => new GUIStyleState { textColor = s.textColor, background = s.background };

        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool richText { get; set; }
        public bool wordWrap { get; set; }
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public GUIStyleState hover { get; set; } = new GUIStyleState();
        public GUIStyleState active { get; set; } = new GUIStyleState();
        public RectOffset padding { get; set; } = new RectOffset();
        public RectOffset margin { get; set; } = new RectOffset();
    }

    public class GUISkin
    {
        public GUIStyle box { get; set; } = new GUIStyle();
        public GUIStyle label { get; set; } = new GUIStyle { richText = true, wordWrap = true };
        public GUIStyle button { get; set; } = new GUIStyle { alignment = TextAnchor.MiddleCenter };
        public GUIStyle toggle { get; set; } = new GUIStyle();
        public GUIStyle textField { get; set; } = new GUIStyle();
        public GUIStyle window { get; set; } = new GUIStyle { alignment = TextAnchor.UpperCenter };
    }

    /// <summary>A layout hint (fixed or minimum size, stretching). The stand-in only keeps it.</summary>
    public sealed class GUILayoutOption
    {
        internal GUILayoutOption(string kind, float value)
        {
            Kind = kind;
            Value = value;
        }

        internal string Kind { get; }
        internal float Value { get; }
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);

        public static Color backgroundColor { get; set; } = Color.white;
        public static Color contentColor { get; set; } = Color.white;
        public static Color color { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;
        /// <summary>
        /// Any value is stored as given and can be read anywhere, unlike Unity, which swaps a null
        /// skin for the default skin and throws when the skin is read or set outside OnGUI.
        /// </summary>
        public static GUISkin skin { get; set; } = new GUISkin();

        /// <summary>
        /// Both overloads are empty, so a window never moves here; in Unity they let the user drag
        /// the window with the mouse (the whole window, or only within position).
        /// </summary>
        public static void DragWindow()
        {
        }

        public static void DragWindow(Rect position)
        {
        }
    }

    /// <summary>
    /// Automatic-layout controls that draw nothing: buttons are never clicked, and toggles, sliders and
    /// text fields return the value they are given. Begin/End pairs do nothing.
    /// </summary>
    public static class GUILayout
    {
        public static GUILayoutOption Width(float width) => new GUILayoutOption("Width", width);
        public static GUILayoutOption Height(float height) => new GUILayoutOption("Height", height);
        public static GUILayoutOption MinWidth(float minWidth) => new GUILayoutOption("MinWidth", minWidth);
        public static GUILayoutOption ExpandWidth(bool expand) => new GUILayoutOption("ExpandWidth", expand ? 1f : 0f);

        public static void Label(string text, params GUILayoutOption[] options)
        {
        }

        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options)
        {
        }

        public static void Box(string text, params GUILayoutOption[] options)
        {
        }

        public static bool Button(string text, params GUILayoutOption[] options) => false;

        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) => false;

        public static bool Toggle(bool value, string text, params GUILayoutOption[] options) => value;

        public static string TextField(string text, params GUILayoutOption[] options) => text;

        public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options) => value;

        public static void Space(float pixels)
        {
        }

        public static void FlexibleSpace()
        {
        }

        public static void BeginHorizontal(params GUILayoutOption[] options)
        {
        }

        public static void BeginHorizontal(GUIStyle style, params GUILayoutOption[] options)
        {
        }

        public static void EndHorizontal()
        {
        }

        public static void BeginVertical(params GUILayoutOption[] options)
        {
        }

        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options)
        {
        }

        public static void EndVertical()
        {
        }

        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) => scrollPosition;

        public static void EndScrollView()
        {
        }

        /// <summary>Runs the window's contents once (as a GUI pass would) and returns the rect unchanged.</summary>
        public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, string text, params GUILayoutOption[] options)
        {
            // Unity does not run func inside this call: it queues the window and calls func later,
            // during window processing. The rect it returns can be moved by dragging or resized to
            // fit the contents.
            func?.Invoke(id);
            return screenRect;
        }
    }
}
