// Stand-in for Unity's UnityEngine.UI Toggle, Slider and Scrollbar (not Unity's code).
using System;
using UnityEngine.Events;

namespace UnityEngine.UI
{
    /// <summary>
    /// Unlike Unity's Toggle, clicks and submits do not flip isOn here; only code changes it.
    /// </summary>
    public class Toggle : Selectable
    {
        public class ToggleEvent : UnityEvent<bool>
        {
        }

        private bool isOnValue;

        public ToggleEvent onValueChanged = new ToggleEvent();

        // Setting a different value fires onValueChanged.
        public bool isOn
        {
            get { return isOnValue; }
            set { Set(value, true); }
        }

        public void SetIsOnWithoutNotify(bool value)
        {
            Set(value, false);
        }

        private void Set(bool value, bool sendCallback)
        {
            if (isOnValue == value)
                return;
            isOnValue = value;
            if (sendCallback)
                onValueChanged.Invoke(value);
        }
    }

    public class Slider : Selectable
    {
        public enum Direction
        {
            LeftToRight,
        }

        public class SliderEvent : UnityEvent<float>
        {
        }

        private float minValueField;
        private float maxValueField = 1f;
        private bool wholeNumbersField;
        private float valueField;

        public SliderEvent onValueChanged { get; set; } = new SliderEvent();
        public RectTransform fillRect { get; set; }
        public RectTransform handleRect { get; set; }
        public Direction direction { get; set; }

        // Changing the range or wholeNumbers clamps the value again, firing onValueChanged if it moves.
        public float minValue
        {
            get { return minValueField; }
            set { minValueField = value; Set(valueField, true); }
        }

        public float maxValue
        {
            get { return maxValueField; }
            set { maxValueField = value; Set(valueField, true); }
        }

        public bool wholeNumbers
        {
            get { return wholeNumbersField; }
            set { wholeNumbersField = value; Set(valueField, true); }
        }

        // Clamped to minValue..maxValue and rounded when wholeNumbers; a change fires onValueChanged.
        public float value
        {
            get { return valueField; }
            set { Set(value, true); }
        }

        public void SetValueWithoutNotify(float input)
        {
            Set(input, false);
        }

        private void Set(float input, bool sendCallback)
        {
            float newValue = Mathf.Clamp(input, minValueField, maxValueField);
            if (wholeNumbersField)
                newValue = (float)Math.Round(newValue);
            if (valueField == newValue)
                return;
            // Unity also moves fillRect and handleRect to the new value; this stub does not.
            valueField = newValue;
            if (sendCallback)
                onValueChanged.Invoke(newValue);
        }
    }

    public class Scrollbar : Selectable
    {
        private float valueField;

        // 0..1 along the bar.
        public float value
        {
            get { return valueField; }
            // Unity's Scrollbar also fires onValueChanged and moves its handle; this only clamps
            // and stores.
            set { valueField = Mathf.Clamp01(value); }
        }
    }
}
