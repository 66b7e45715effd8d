// Stand-in for Unity's UnityEngine.Color, Color32 and ColorUtility (not Unity's code).
using System;
using System.Collections.Generic;
using System.Globalization;

namespace UnityEngine
{
    /// <summary>
    /// This stub has no arithmetic operators (+, -, *, /), while Unity's Color has them.
    /// </summary>
    public struct Color : IEquatable<Color>
    {
        public float r;
        public float g;
        public float b;
        public float a;

        public Color(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public Color(float r, float g, float b) : this(r, g, b, 1f)
        {
        }

        /// <summary>
        /// This stub defines only five colour constants, while Unity's Color has more, such as red,
        /// blue and yellow.
        /// </summary>
        public static Color white => new Color(1f, 1f, 1f, 1f);
        public static Color black => new Color(0f, 0f, 0f, 1f);
        public static Color clear => new Color(0f, 0f, 0f, 0f);
        public static Color gray => new Color(0.5f, 0.5f, 0.5f, 1f);
        public static Color green => new Color(0f, 1f, 0f, 1f);

        public static Color Lerp(Color a, Color b, float t)
        {
            t = Mathf.Clamp01(t);
            return new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);
        }

        public static bool operator ==(Color x, Color y)
        {
            float dr = x.r - y.r, dg = x.g - y.g, db = x.b - y.b, da = x.a - y.a;
            return dr * dr + dg * dg + db * db + da * da < 1e-10f;
        }

        public static bool operator !=(Color x, Color y) => !(x == y);

        public bool Equals(Color other) => r.Equals(other.r) && g.Equals(other.g) && b.Equals(other.b) && a.Equals(other.a);
        public override bool Equals(object obj) => obj is Color c && Equals(c);
        public override int GetHashCode() => HashCode.Combine(r, g, b, a);

        public override string ToString() =>
            string.Format(CultureInfo.InvariantCulture, "RGBA({0:F3}, {1:F3}, {2:F3}, {3:F3})", r, g, b, a);
    }

    public struct Color32
    {
        public byte r;
        public byte g;
        public byte b;
        public byte a;

        public Color32(byte r, byte g, byte b, byte a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static implicit operator Color(Color32 c) => new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);

        public static implicit operator Color32(Color c) => new Color32(ToByte(c.r), ToByte(c.g), ToByte(c.b), ToByte(c.a));

        static byte ToByte(float v) => (byte)Math.Round(Math.Clamp(v, 0f, 1f) * 255f);

        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "RGBA({0}, {1}, {2}, {3})", r, g, b, a);
    }

    public static class ColorUtility
    {
        static readonly Dictionary<string, uint> Named = new Dictionary<string, uint>(StringComparer.OrdinalIgnoreCase)
        {
            { "red", 0xFF0000 }, { "cyan", 0x00FFFF }, { "blue", 0x0000FF }, { "darkblue", 0x0000A0 },
            { "lightblue", 0xADD8E6 }, { "purple", 0x800080 }, { "yellow", 0xFFFF00 }, { "lime", 0x00FF00 },
            { "fuchsia", 0xFF00FF }, { "white", 0xFFFFFF }, { "silver", 0xC0C0C0 }, { "grey", 0x808080 },
            { "black", 0x000000 }, { "orange", 0xFFA500 }, { "brown", 0xA52A2A }, { "maroon", 0x800000 },
            { "green", 0x008000 }, { "olive", 0x808000 }, { "navy", 0x000080 }, { "teal", 0x008080 },
            { "aqua", 0x00FFFF }, { "magenta", 0xFF00FF },
        };

        /// <summary>
        /// Accepts #RGB, #RGBA, #RRGGBB, #RRGGBBAA and the named colours above. On failure the colour
        /// is left at default (all zero) and false is returned.
        /// </summary>
        public static bool TryParseHtmlString(string htmlString, out Color color)
        {
            color = default;
            if (string.IsNullOrEmpty(htmlString))
            {
                return false;
            }

            if (htmlString[0] != '#')
            {
                if (!Named.TryGetValue(htmlString, out uint rgb))
                {
                    return false;
                }
                color = new Color32((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb, 255);
                return true;
            }

            string hex = htmlString.Substring(1);
            if (!uint.TryParse(hex, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out uint v))
            {
                return false;
            }

            switch (hex.Length)
            {
                case 3:
                    color = new Color32(Nibble(v >> 8), Nibble(v >> 4), Nibble(v), 255);
                    return true;
                case 4:
                    color = new Color32(Nibble(v >> 12), Nibble(v >> 8), Nibble(v >> 4), Nibble(v));
                    return true;
                case 6:
                    color = new Color32((byte)(v >> 16), (byte)(v >> 8), (byte)v, 255);
                    return true;
                case 8:
                    color = new Color32((byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v);
                    return true;
                default:
                    return false;
            }
        }

        // One hex digit doubled: 0xA -> 0xAA.
        static byte Nibble(uint v) => (byte)((v & 0xF) * 17);
    }
}
