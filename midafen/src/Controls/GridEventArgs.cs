/*
 * Event data holding one typed value; GridView sends the tapped item in it.
 */
using System;

namespace midafen.Controls
{
    public class GridEventArgs<T> : EventArgs
    {
        public T Value { get; }

        public GridEventArgs(T value)
        {
            Value = value;
        }
    }
}
