// Stand-in for Unity's UnityEngine.Input and KeyCode (not Unity's code): a machine with no keyboard or mouse input.
namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0,
        Escape = 27,
        Plus = 43,
        Minus = 45,
        Alpha1 = 49,
        Equals = 61,
        Keypad1 = 257,
        KeypadMinus = 269,
        KeypadPlus = 270,
        F11 = 292,
        F12 = 293,
        RightShift = 303,
        LeftShift = 304,
        RightControl = 305,
        LeftControl = 306,
        RightAlt = 307,
        LeftAlt = 308,
    }

    /// <summary>No key or button is ever held or pressed; the pointer stays at the origin.</summary>
    public static class Input
    {
        public static bool multiTouchEnabled { get; set; } = true;

        public static Vector3 mousePosition => Vector3.zero;

        public static bool GetKey(KeyCode key) => false;

        public static bool GetKeyDown(KeyCode key) => false;

        public static bool GetKeyDown(string name) => false;

        public static bool GetMouseButton(int button) => false;

        public static bool GetMouseButtonDown(int button) => false;
    }
}
