// Stand-in for ComponentOne's C1.WPF event-argument types (SourcedEventArgs, PropertyChangedEventArgs<T>),
// written from the way BookEditor's handlers use them.
using System;

namespace C1.WPF
{
    /// <summary>Arguments of C1 events that name the element the event came from.</summary>
    public class SourcedEventArgs : EventArgs
    {
        public SourcedEventArgs(object source)
        {
            Source = source;
        }

        public object Source { get; private set; }
    }

    /// <summary>Old and new value of a changed property (C1NumericBox.ValueChanged).</summary>
    public class PropertyChangedEventArgs<T> : EventArgs
    {
        public PropertyChangedEventArgs(T oldValue, T newValue)
        {
            OldValue = oldValue;
            NewValue = newValue;
        }

        public T OldValue { get; private set; }
        public T NewValue { get; private set; }
    }
}
