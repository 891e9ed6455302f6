/*
 * Event data carrying one value: ValueEventArgs holds it both as text and as an object, while
 * ValueEventArgs<T> holds it typed.
 */
using System;

namespace WelretraCommon
{
    public class ValueEventArgs : EventArgs
    {
        public string Value { get; set; }
        public object ValueObj { get; set; }
    }

    public class ValueEventArgs<T> : EventArgs
    {
        public ValueEventArgs() { }
        public ValueEventArgs(T value) => Value = value;
        public T Value { get; set; }
    }
}
