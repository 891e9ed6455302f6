/*
 * A StackLayout whose children come from one of several sources: a single Content view, a
 * ContentTemplate, a Childrens collection of views, or a DataTemplate found by ResourceKey. When
 * ItemsSource is an observable collection, its change events reach OnCollectionChanged, which
 * calls the overridable OnItemsSourcePropertyChanged; subclasses build their items there. When the
 * layout gets a parent it runs its Ready triggers and can hide itself while empty. Every action
 * added to Actions is bound to this layout as its ActionView.
 */
using WelretraCommon;
using System;
using System.Collections;
using System.Threading.Tasks;
using WelretraCommon;
using Xamarin.Forms;
using System.Collections.Specialized;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace ObdeTec.Controls
{
    public class StackLayoutBase : StackLayout, ITriggerList, ICustomView
    {
        public static readonly BindableProperty ItemsSourceProperty = BindableProperty.Create("ItemsSource", typeof(IEnumerable), typeof(StackLayoutBase), null, BindingMode.TwoWay, null, ItemsSourcePropertyChanged, null, null, null);
        public static readonly BindableProperty ContentProperty = Common.BindableProperty(nameof(Content), typeof(View), typeof(StackLayoutBase), false, null, BindingMode.TwoWay);        
        public static readonly BindableProperty ContentTemplateProperty = Common.BindableProperty(nameof(ContentTemplate), typeof(DataTemplate), typeof(StackLayoutBase), false, null, BindingMode.TwoWay);
        public static readonly BindableProperty ChildrensProperty = Common.BindableProperty(nameof(Childrens), typeof(IEnumerable), typeof(StackLayoutBase), false, null, BindingMode.TwoWay);        
        public static readonly BindableProperty CurrentViewProperty = Common.BindablePropertyCurrent(nameof(CurrentView), typeof(StackLayoutBase));        
        public static readonly BindableProperty ResourceKeyProperty = Common.BindableProperty(nameof(ResourceKey), typeof(string), typeof(StackLayoutBase), false, null, BindingMode.TwoWay);
        /// <summary>
        /// Explicit item template; when null, the getter falls back to the BindableLayout attached
        /// template.
        /// </summary>
        DataTemplate _ItemTemplate;
        /// <summary>
        /// Set while a Reset event is being delayed, so that Reset events arriving in that window
        /// are dropped.
        /// </summary>
        bool IsWaitting;        
        /// <summary>
        /// Moves the collection subscription from the old source to the new one, then always
        /// notifies the subclass, even when the value did not change.
        /// </summary>
        private static void ItemsSourcePropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var ctl = bindable as StackLayoutBase;
            if (oldValue != newValue)
            {
                if (oldValue is INotifyCollectionChanged oldCollection)
                {
                    // Both handlers are removed because either one may have been attached to the
                    // old collection.
                    oldCollection.CollectionChanged -= ctl.OnCollectionChanged;
                    oldCollection.CollectionChanged -= ctl.CollectionChanged;
                }
                if (newValue is INotifyCollectionChanged notifyCollection)
                {
                    // If anything has subscribed to the public CollectionChanged event, the
                    // collection is wired to those subscribers instead of the built-in rebuild;
                    // later subscribers are not picked up until ItemsSource changes again.
                    if (ctl.CollectionChanged != null)
                        notifyCollection.CollectionChanged += ctl.CollectionChanged;
                    else
                        notifyCollection.CollectionChanged += ctl.OnCollectionChanged;
                }
            }
            ctl.OnItemsSourcePropertyChanged(newValue);
        }
        public virtual DataTemplate ItemTemplate
        {
            get { return _ItemTemplate ?? (BindableLayout.GetItemTemplate(this)); }
            set { _ItemTemplate = value; }
        }
        public virtual IEnumerable ItemsSource
        {
            get { return (base.GetValue(ItemsSourceProperty) as IEnumerable) ?? (BindableLayout.GetItemsSource(this)); }
            set { SetValue(ItemsSourceProperty, value); }
        }
        public string ControlName { get; set; }
        
        public string ResourceKey
        {
            set
            {
                SetResource(value);
            }
        }
        public bool IsNullHide { get; set; }
        public int Index { get; set; }
        public bool AllowNull { get; set; } = true;
        /// <summary>
        /// Set to this layout whenever the binding context changes.
        /// </summary>
        public StackLayoutBase CurrentView { get { return this.GetValue(CurrentViewProperty) as StackLayoutBase; } set { SetValue(CurrentViewProperty, value); } }
        
        public virtual TriggerList MyTriggers { get; set; } = new TriggerList();
        public virtual ControlActionList Actions { get; set; } = new ControlActionList();        
        public StackLayoutBase()
        {
            // Binds each added action to this layout so that it can act on it.
            Actions.OnItemAdded += (s, i) => { i.Value.ActionView = this; };
        }       
        /// <summary>
        /// Hook for subclasses; it receives the new items source, or the collection that raised a
        /// change.
        /// </summary>
        protected virtual void OnItemsSourcePropertyChanged(object newValue)
        {
        }
        public event NotifyCollectionChangedEventHandler CollectionChanged;
        /// <summary>
        /// Debounces Reset: the first Reset waits one second and then rebuilds, and further Resets
        /// within that second are ignored. Other actions rebuild at once. Because the method is
        /// async void, exceptions thrown here are not returned to the caller.
        /// </summary>
        protected async void OnCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.Action == NotifyCollectionChangedAction.Reset)
            {
                if (IsWaitting)
                    return;
                IsWaitting = true;
                await Task.Delay(1000);
                IsWaitting = false;
            }

            OnItemsSourcePropertyChanged(sender);
        }

        public View Content
        {
            get
            {
                return this.Children.One();
            }

            set
            {
                // Assigning null clears the children only when AllowNull is true; with AllowNull
                // false, null leaves the current children in place.
                if(value != null || AllowNull)
                    this.Children.Clear();
                if (value == null) return;
                this.Children.Add(value);
            }
        }
        IEnumerable _Childrens;
        NotifyCollectionChangedEventHandler _ChildrensChanged;
        public IEnumerable Childrens
        {
            get
            {
                return this.GetValue(ChildrensProperty) as IEnumerable;
            }
            set
            {
                // Compared against the cached field, not the bindable value, so the same instance
                // set twice is a no-op.
                if (_Childrens == value) return;
                // Detaches the mirror handler from the previous collection so that it stops
                // editing this layout's children.
                if (_Childrens is INotifyCollectionChanged oldObservable && _ChildrensChanged != null)
                {
                    oldObservable.CollectionChanged -= _ChildrensChanged;
                    _ChildrensChanged = null;
                }
                _Childrens = value;
                        // An ObservableCollection<View> is mirrored live: the children are rebuilt
                        // from it now, and later Add and Remove events are applied one by one,
                        // skipping null items.
                        if(value is ObservableCollection<View> observable)
                {
                    this.Children.Clear();
                    foreach (var item in observable)
                    {
                        this.Children.Add(item);
                    }
                    _ChildrensChanged = (s, e) =>
                    {
                        switch(e.Action)
                        {
                            case NotifyCollectionChangedAction.Add:
                                foreach (View item in e.NewItems)
                                {
                                    if(item != null)
                                        this.Children.Add(item);
                                }
                                break;
                            case NotifyCollectionChangedAction.Remove:
                                foreach (View item in e.OldItems)
                                {
                                    if (item != null)
                                        this.Children.Remove(item);
                                }
                                break;
                            case NotifyCollectionChangedAction.Reset:
                                this.Children.Clear();
                                break;
                            // Replace and Move are not mirrored, so after such changes the
                            // children may differ in content or order from the collection.
                            case NotifyCollectionChangedAction.Replace:
                                break;
                            case NotifyCollectionChangedAction.Move:
                                break;
                            default:
                                break;
                        }
                    };
                    observable.CollectionChanged += _ChildrensChanged;
                    return;
                }
                // Any other source falls back to the bound value when null and does nothing when
                // empty. If it differs from the bound value, only the bindable property is updated
                // here. Views are added only when it already equals the bound value, and items
                // that are not Views are skipped.
                var items0 = value ?? Childrens;
                if (items0.Count() <= 0) return;
                if(AllowNull)
                    this.Children.Clear();
                if (Childrens != items0)
                    SetValue(ChildrensProperty, items0);
                else
                {
                    foreach (object item in items0)
                    {
                        if (item is View view)
                            this.Children.Add(view);
                    }
                }
            }
        }

       
        /// <summary>
        /// Passes the same parameters to every action in order.
        /// </summary>
        public virtual void RunActions(params object[] parameters)
        {
           Actions.Each(a => a.RunAction(parameters));
        }

        /// <summary>
        /// Write-only in practice: the getter always returns null and the setter builds a view from
        /// the template and routes it through Content, so AllowNull rules apply.
        /// </summary>
        public virtual DataTemplate ContentTemplate
        {
            get
            {
                return null;
            }

            set
            {
                var view = value?.CreateContent() as View;
                this.Content = view ?? null;
            }
        }

        protected override void OnParentSet()
        {
            base.OnParentSet();
            this.SetCustomView();
            // The Ready triggers are started without being awaited, so they may finish after this
            // method returns.
            MyTriggers.RunTriggersAsync(TriggerType.Ready);
            // Hides an empty layout; OnChildAdded makes it visible again once a child arrives.
            if (IsNullHide && Children.Count == 0) IsVisible = false;
        }
        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
            CurrentView = this;
            // The first view to bind a model becomes its CurrentView; later views do not replace
            // it.
            if (BindingContext is IModel model && model.CurrentView == null)
                model.CurrentView = this;
        }
        protected override void OnChildAdded(Element child)
        {
            base.OnChildAdded(child);
            if (IsNullHide) IsVisible = true;
        }

        /// <summary>
        /// Polls for the named DataTemplate on the parent page: up to 11 attempts spaced 500 ms
        /// apart (about 5 seconds). This allows for the page or its resources not being available
        /// when the key is set. It does nothing if Childrens already has items.
        /// </summary>
        async void SetResource(string value)
        {
            if (value.IsNull() || Childrens.Count() > 0) return;
            for (int i = 0; ; i++)
            {
                var view = AppExtend.GetResource<DataTemplate>(AppExtend.ParentContentPage(this), value);
                if (view != null)
                {
                    // Replaces any existing children with the single view created from the
                    // template.
                    Children.Clear();
                    this.Children.Add(AppExtend.CreateView(view));
                    break;
                }
                if (i >= 10) break;
                await Task.Delay(500);               
            }           
        }
    }
}
