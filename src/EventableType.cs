using System;

namespace TordeTec
{
    /// <summary>
    /// A value that raises ChangedEvent when a different value is assigned. A plain T converts to
    /// a new EventableType with no listeners.
    /// </summary>
    public class EventableType<T>
    {
        private T _value;

        public event Action<T> ChangedEvent;

        public EventableType(T value)
        {
            _value = value;
        }

        public T Value
        {
            get { return _value; }
            set
            {
                if (Equals(_value, value))
                    return;
                _value = value;
                ChangedEvent?.Invoke(value);
            }
        }

        /// <summary>Removes every ChangedEvent listener.</summary>
        public void ClearEvent()
        {
            ChangedEvent = null;
        }

        public static implicit operator EventableType<T>(T value)
        {
            return new EventableType<T>(value);
        }
    }
}
