// Stand-in for TextMesh Pro's TMP_Dropdown (not TextMesh Pro's code).
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro
{
    // Holds the options and the chosen index; the caption shows the chosen option's text.
    public class TMP_Dropdown : Selectable
    {
        /// <summary>
        /// Here an option holds only text, while TextMesh Pro's OptionData also carries an image
        /// shown beside it.
        /// </summary>
        public class OptionData
        {
            public OptionData(string text)
            {
                this.text = text;
            }

            public string text { get; set; }
        }

        public class DropdownEvent : UnityEvent<int>
        {
        }

        private readonly List<OptionData> optionList = new List<OptionData>();
        private int valueField;

        public TMP_Text captionText { get; set; }
        public DropdownEvent onValueChanged { get; set; } = new DropdownEvent();

        // Clamped to the options; a change fires onValueChanged.
        public int value
        {
            get { return valueField; }
            set { Set(value, true); }
        }

        public void SetValueWithoutNotify(int input)
        {
            Set(input, false);
        }

        public void AddOptions(List<OptionData> options)
        {
            optionList.AddRange(options);
            RefreshShownValue();
        }

        public void AddOptions(List<string> options)
        {
            foreach (string option in options)
                optionList.Add(new OptionData(option));
            RefreshShownValue();
        }

        public void ClearOptions()
        {
            optionList.Clear();
            valueField = 0;
            RefreshShownValue();
        }

        /// <summary>
        /// Only the caption text is updated here, while TextMesh Pro's version also sets the
        /// caption image from the chosen option.
        /// </summary>
        public void RefreshShownValue()
        {
            if (captionText == null)
                return;
            bool inRange = valueField >= 0 && valueField < optionList.Count;
            captionText.text = inRange ? optionList[valueField].text ?? "" : "";
        }

        private void Set(int input, bool sendCallback)
        {
            if (optionList.Count == 0)
                return;
            int newValue = input < 0 ? 0 : (input >= optionList.Count ? optionList.Count - 1 : input);
            if (newValue == valueField)
                return;
            valueField = newValue;
            RefreshShownValue();
            if (sendCallback)
                onValueChanged.Invoke(newValue);
        }
    }
}
