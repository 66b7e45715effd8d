// Stand-in for Unity's UnityEngine.UI Image, RawImage and Text (not Unity's code).
namespace UnityEngine.UI
{
    public class Image : MaskableGraphic
    {
        /// <summary>
        /// Filled is 2 here but 3 in Unity, which also has Tiled.
        /// </summary>
        public enum Type
        {
            Simple,
            Sliced,
            Filled,
        }

        /// <summary>
        /// Unity numbers these 1 and 4, after Horizontal, Radial90 and Radial180.
        /// </summary>
        public enum FillMethod
        {
            Vertical,
            Radial360,
        }

        public enum OriginVertical
        {
            Bottom,
        }

        public enum Origin360
        {
            Top,
        }

        private Sprite overrideSpriteValue;
        private float fillAmountValue = 1f;

        public Sprite sprite { get; set; }

        // Reads back the sprite shown: the override when one is set, else sprite.
        public Sprite overrideSprite
        {
            get { return overrideSpriteValue != null ? overrideSpriteValue : sprite; }
            set { overrideSpriteValue = value; }
        }

        public bool preserveAspect { get; set; }
        public Type type { get; set; }
        public FillMethod fillMethod { get; set; }
        public int fillOrigin { get; set; }
        public bool fillClockwise { get; set; } = true;

        public float fillAmount
        {
            get { return fillAmountValue; }
            set { fillAmountValue = Mathf.Clamp01(value); }
        }
    }

    public class RawImage : MaskableGraphic
    {
        public Texture texture { get; set; }
    }

    public class Text : MaskableGraphic
    {
        private string textValue = "";

        public string text
        {
            get { return textValue; }
            set { textValue = value ?? ""; }
        }

        public int fontSize { get; set; } = 14;
    }
}
