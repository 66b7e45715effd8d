// Stand-in for TextMesh Pro's TMP_Text, TextMeshProUGUI and the text style enums (not TextMesh Pro's code).
using System;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        TopLeft,
        TopRight,
        Left,
        Center,
        Right,
        MidlineLeft,
        Midline,
        BottomRight,
    }

    [Flags]
    public enum FontStyles
    {
        Normal = 0,
        Bold = 1,
    }

    public enum TextWrappingModes
    {
        NoWrap,
        Normal,
    }

    public enum TextOverflowModes
    {
        Overflow,
        Ellipsis,
    }

    // Keeps the text and its style values; nothing is drawn. Sizes are estimated from the
    // characters and the font size.
    public abstract class TMP_Text : MaskableGraphic
    {
        // Raised by TextMesh Pro for a <sprite> asset it does not know; no sprite is drawn here.
        public static event Func<int, string, TMP_SpriteAsset> OnSpriteAssetRequest;

        private string textValue = "";
        private TMP_FontAsset fontValue;
        private TMP_TextInfo info;
        private string infoText;
        private bool infoRichText;

        public virtual string text
        {
            get { return textValue; }
            set { textValue = value; }
        }

        // A new font brings its own material.
        public TMP_FontAsset font
        {
            get { return fontValue; }
            set
            {
                fontValue = value;
                if (value != null)
                    fontSharedMaterial = value.material;
            }
        }

        public Material fontSharedMaterial { get; set; }
        public TextAlignmentOptions alignment { get; set; }
        public float fontSize { get; set; } = 36f;
        public float fontSizeMin { get; set; }
        public float fontSizeMax { get; set; }
        public bool enableAutoSizing { get; set; }
        public FontStyles fontStyle { get; set; }
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public TextOverflowModes overflowMode { get; set; }
        public bool richText { get; set; } = true;
        public Vector4 margin { get; set; }
        public float lineSpacing { get; set; }
        public Color32 outlineColor { get; set; } = new Color32(0, 0, 0, 255);
        public float outlineWidth { get; set; }

        public bool enableWordWrapping
        {
            get { return textWrappingMode == TextWrappingModes.Normal; }
            set { textWrappingMode = value ? TextWrappingModes.Normal : TextWrappingModes.NoWrap; }
        }

        public float alpha
        {
            get { return color.a; }
            set
            {
                Color c = color;
                c.a = value;
                color = c;
            }
        }

        // The links in the current text; parsed again whenever the text has changed.
        public TMP_TextInfo textInfo
        {
            get
            {
                if (info == null || !ReferenceEquals(infoText, textValue) || infoRichText != richText)
                    ForceMeshUpdate();
                return info;
            }
        }

        public void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false)
        {
            infoText = textValue;
            infoRichText = richText;
            info = TMP_TextInfo.Parse(textValue, richText);
        }

        // Unwrapped width of the text.
        public float preferredWidth
        {
            get { return GetPreferredValues(textValue, float.PositiveInfinity, float.PositiveInfinity).x; }
        }

        // Height of the text wrapped to the current width.
        public float preferredHeight
        {
            get
            {
                RectTransform rt = rectTransform;
                float width = rt != null ? rt.rect.width : float.PositiveInfinity;
                return GetPreferredValues(textValue, width, float.PositiveInfinity).y;
            }
        }

        // Estimate: Latin characters 0.55 em wide, spaces 0.25 em, CJK, Hangul and sprites 1 em;
        // lines 1.2 em apart plus lineSpacing (in hundredths of an em). With wrapping on, a line
        // breaks before the character that would pass the width.
        public Vector2 GetPreferredValues(string text, float width, float height)
        {
            string visible = richText ? TMP_TextInfo.StripTags(text) : (text ?? "");
            if (visible.Length == 0)
                return new Vector2(margin.x + margin.z, margin.y + margin.w);

            float size = enableAutoSizing && fontSizeMax > 0f ? fontSizeMax : fontSize;
            float innerWidth = width - margin.x - margin.z;
            bool wrap = textWrappingMode == TextWrappingModes.Normal && innerWidth > 0f && !float.IsInfinity(innerWidth);
            float widest = 0f;
            int lines = 0;
            foreach (string line in visible.Split('\n'))
            {
                lines++;
                float lineWidth = 0f;
                foreach (char c in line)
                {
                    if (c == '\r')
                        continue;
                    float w = CharacterWidth(c) * size;
                    if (wrap && lineWidth > 0f && lineWidth + w > innerWidth)
                    {
                        widest = Math.Max(widest, lineWidth);
                        lines++;
                        lineWidth = 0f;
                    }
                    lineWidth += w;
                }
                widest = Math.Max(widest, lineWidth);
            }
            float lineHeight = size * (1.2f + lineSpacing * 0.01f);
            return new Vector2(widest + margin.x + margin.z, lines * lineHeight + margin.y + margin.w);
        }

        private static float CharacterWidth(char c)
        {
            if (c == ' ')
                return 0.25f;
            bool wide = c == TMP_TextInfo.SpriteMark
                || (c >= '\u1100' && c <= '\u11FF')
                || (c >= '\u3040' && c <= '\u30FF')
                || (c >= '\u4E00' && c <= '\u9FFF')
                || (c >= '\uAC00' && c <= '\uD7A3')
                || (c >= '\uFF00' && c <= '\uFF60');
            return wide ? 1f : 0.55f;
        }
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }
}
