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
            set
            {
                _Parent = value;
                foreach (var item in this) Adopt(item);
                // Adopted items follow the parent's later binding contexts, as its own children do.
                if (value != null) value.BindingContextChanged += (s, a) => { foreach (var item in this) if (item is Element e && e.Parent == value) BindableObject.SetInheritedBindingContext(e, value.BindingContext); };
                OnParentSet();
            }
        }

        public event EventHandler<ValueEventArgs<T>> OnItemAdded;

        protected virtual void OnParentSet() { }

        protected override void InsertItem(int index, T item)
        {
            base.InsertItem(index, item);
            Adopt(item);
            OnItemAdded?.Invoke(this, new ValueEventArgs<T>(item));
        }

        /// <summary>An element item without a parent of its own gets the list's, and with it the parent's binding context.</summary>
        void Adopt(T item)
        {
            if (item is Element e && e.Parent == null && _Parent != null) e.Parent = _Parent;
        }

        public void AddRange(IEnumerable<T> items)
        {
            foreach (var item in items) Add(item);
        }
    }
}
