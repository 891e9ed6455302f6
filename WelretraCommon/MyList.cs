using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Xamarin.Forms;

namespace WelretraCommon
{
    /// <summary>A list that knows the element it belongs to and reports added items.</summary>
    public class MyList<T> : Collection<T>
    {
        Element _Parent;
        public Element Parent
        {
            get => _Parent;
            set { _Parent = value; OnParentSet(); }
        }

        public event EventHandler<ValueEventArgs<T>> OnItemAdded;

        protected virtual void OnParentSet() { }

        protected override void InsertItem(int index, T item)
        {
            base.InsertItem(index, item);
            OnItemAdded?.Invoke(this, new ValueEventArgs<T>(item));
        }

        public void AddRange(IEnumerable<T> items)
        {
            foreach (var item in items) Add(item);
        }
    }
}
