/*
 * Generic event data whose single value is fixed at construction.
 */
using System;

namespace midafen
{
    public class EventArgs<T> : EventArgs
    {
        public EventArgs(T value)
        {
            Value = value;
        }

        public T Value { get; private set; }
    }
}
