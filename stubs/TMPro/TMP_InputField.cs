// Stand-in for TextMesh Pro's TMP_InputField (not TextMesh Pro's code).
using UnityEngine.UI;

namespace TMPro
{
    // Holds the text and its settings; no keyboard input or caret exists here.
    public class TMP_InputField : Selectable
    {
        public enum ContentType
        {
            Standard,
        }

        public enum LineType
        {
            SingleLine,
        }

        private string textValue = "";
        private int characterLimitValue;

        public Graphic placeholder { get; set; }
        public TMP_Text textComponent { get; set; }
        public bool readOnly { get; set; }
        public bool richText { get; set; } = true;
        public ContentType contentType { get; set; }
        public LineType lineType { get; set; }

        // The text is cut to the limit; 0 means no limit.
        public int characterLimit
        {
            get { return characterLimitValue; }
            set
            {
                characterLimitValue = value < 0 ? 0 : value;
                SetTextWithoutNotify(textValue);
            }
        }

        // The text is shown through textComponent. Nothing listens for changes here, so
        // setting it and SetTextWithoutNotify do the same.
        public string text
        {
            get { return textValue; }
            set { SetTextWithoutNotify(value); }
        }

        public void SetTextWithoutNotify(string input)
        {
            string value = input ?? "";
            if (characterLimitValue > 0 && value.Length > characterLimitValue)
                value = value.Substring(0, characterLimitValue);
            textValue = value;
            if (textComponent != null)
                textComponent.text = value;
        }

        // No keyboard focus or caret exists here.
        public void ActivateInputField()
        {
        }

        public void MoveTextEnd(bool shift)
        {
        }
    }
}
