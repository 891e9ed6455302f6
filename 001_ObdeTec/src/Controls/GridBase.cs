/*
 * Extends a Xamarin.Forms Grid so children are placed into rows and columns automatically, either
 * one at a time as they are added or in a full pass. OnChildAdded places each new child using the
 * Column and Row cursors. Once Arrange has run in column mode, it sets _IsAuto and from then on
 * only Arrange positions children. Setting ItemsSource rebuilds views from Templates, one per item
 * and template, arranges them, and re-arranges whenever an item reports an IsVisible change.
 * ExtraViewTemplates and Childrens add further views, and attaching the grid to a parent runs the
 * Ready triggers.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using WelretraCommon;
using Xamarin.Forms;

namespace ObdeTec.Controls
{
    public class GridBase : Grid, ITriggerList, ICustomView
    {
        public string ControlName { get; set; }
        /// <summary>
        /// Triggers held here run with TriggerType.Ready each time the grid gets a non-null parent;
        /// that call is not awaited.
        /// </summary>
        public TriggerList MyTriggers { get; private set; } = new TriggerList();
        /// <summary>
        /// Set by Arrange in column mode; once true, OnChildAdded stops positioning children, so
        /// later layout depends on calling Arrange.
        /// </summary>
        private bool _IsAuto;
        public readonly static BindableProperty ValueProperty = Common.BindableProperty("Value", typeof(string), typeof(GridBase), false);
        public virtual string Value { get; set; }
        public readonly static BindableProperty ExtraViewTemplatesProperty = Common.BindableProperty(
                propertyName: "ExtraViewTemplates",
                returnType: typeof(List<DataTemplate>),
                declaringType: typeof(GridBase)
                );
        /// <summary>
        /// Backed by _ExtraViews rather than the bindable property. Each set starts ShowExtraViews
        /// without awaiting it and removes no views added by earlier sets.
        /// </summary>
        public List<DataTemplate> ExtraViewTemplates
        {
            get => _ExtraViews;
            set
            {
                _ExtraViews = value;
                ShowExtraViews();
            }
        }

        public readonly static BindableProperty CurrentViewProperty = Common.BindablePropertyCurrent("CurrentView", typeof(GridBase));
        public GridBase CurrentView
        {
            get
            {
                return GetValue(CurrentViewProperty) as GridBase;
            }
            set
            {
                SetValue(CurrentViewProperty, value);
            }
        }

        private List<DataTemplate> _ExtraViews;

        public readonly static BindableProperty ItemsSourceProperty = Common.BindableProperty(
            propertyName: "ItemsSource",
            returnType: typeof(IEnumerable),
            declaringType: typeof(GridBase)
            );

        public IEnumerable ItemsSource
        {
            // Falls back to the source attached through BindableLayout when nothing is set on this
            // property.
            get => GetValue(ItemsSourceProperty) as IEnumerable ?? BindableLayout.GetItemsSource(this);
            set
            {
                if (ItemsSource != value)
                    SetValue(ItemsSourceProperty, value);
                // Templates are rebuilt on every set, replacing the views built on the previous set.
                ShowTemplates();
            }
        }

        public readonly static BindableProperty ChildrensProperty = Common.BindableProperty(
            propertyName: "Childrens",
            returnType: typeof(IEnumerable),
            declaringType: typeof(GridBase)
            );

        public IEnumerable Childrens
        {
            get => GetValue(ChildrensProperty) as IEnumerable;
            // Null means the stored sequence, so assigning null re-adds its views. Children is
            // cleared first. A sequence equal to the stored one has its View entries added and
            // other entries skipped, while a different sequence is only stored by this call.
            set
            {
                var childs = value ?? Childrens;
                if (childs == null) return;
                Children.Clear();
                if (childs != null)
                    if (Childrens != childs)
                        SetValue(ChildrensProperty, childs);
                    else
                        foreach (var child in childs)
                        {
                            if (child is View v)
                                Children.Add(v);
                        }
            }
        }

        public List<DataTemplate> Templates { get; } = new List<DataTemplate>();
        private readonly List<View> _TemplateViews = new List<View>();
        public int AutoColumn
        {
            get => AutoArrange;
            set => AutoArrange = value;
        }

        /// <summary>
        /// Column count for automatic placement; the default -1, or any value of 0 or less, turns
        /// column placement off, and only then is AutoRow used.
        /// </summary>
        public int AutoArrange { get; set; } = -1;
        public bool AutoRow { get; set; }

        /// <summary>
        /// Cursors used only by OnChildAdded; Arrange keeps its own local counters.
        /// </summary>
        int Column;
        int Row;

        /// <summary>
        /// Example with AutoArrange 2 and three visible single-span children: they go to (row 0,
        /// col 0) and (0, 1); column then reaches 2, so the third wraps to (1, 0) and a second Auto
        /// row is added. A child spanning 2 columns keeps its own column but still advances the
        /// cursor by 2.
        /// </summary>
        public void Arrange()
        {
            if (Children.Count == 0)
                return;
            if (AutoArrange > 0)
            {
                _IsAuto = true;
                // Columns are created only when none exist, so predefined ColumnDefinitions stay
                // even if their count differs from AutoArrange.
                if (ColumnDefinitions.Count == 0)
                    for (int i = 0; i < AutoArrange; i++)
                        ColumnDefinitions.Add(new ColumnDefinition() { Width = GridLength.Auto });

                // Rows are rebuilt from scratch so hidden children leave no empty rows.
                RowDefinitions.Clear();
                var column = 0;
                var row = 0;
                RowDefinitions.Add(new RowDefinition() { Height = GridLength.Auto });
                foreach (var v in Children)
                {
                    // Invisible children take no cell, which is why an IsVisible change needs
                    // another Arrange.
                    if (v.IsVisible)
                    {
                        if (column >= AutoArrange)
                        {
                            column = 0;
                            row++;
                            RowDefinitions.Add(new RowDefinition() { Height = GridLength.Auto });
                        }
                        var colspan = Grid.GetColumnSpan(v);
                        if (colspan == 1)
                            Grid.SetColumn(v, column);
                        column += colspan;
                        if (Grid.GetRowSpan(v) == 1)
                            Grid.SetRow(v, row);
                    }
                }
            }
            else if (AutoRow)
            {
                var row = 0;
                // Rows are added only if the grid had none at the start; existing RowDefinitions
                // are reused.
                var isRow0 = RowDefinitions.Count == 0;
                foreach (var v in Children)
                {
                    // Only children still at row 0 with no multi-row span are stacked, and the
                    // counter restarts at 0 on every call.
                    if (Grid.GetRowSpan(v) <= 1 && Grid.GetRow(v) <= 0)
                    {
                        if (isRow0)
                            RowDefinitions.Add(new RowDefinition() { Height = GridLength.Auto });
                        Grid.SetRow(v, row++);
                    }
                }
            }
        }
        protected override void OnParentSet()
        {
            base.OnParentSet();
            // Also called on removal from a parent; the early return keeps setup and Ready
            // triggers to attachment.
            if (Parent == null) return;
            this.SetCustomView();
            MyTriggers.RunTriggersAsync(TriggerType.Ready);
        }
        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
            // An IModel context takes this grid as its CurrentView only if it has none yet, so the
            // first grid bound to a model keeps that slot.
            CurrentView = this;
            if (BindingContext is IModel md && md.CurrentView == null)
                md.CurrentView = this;
        }

        protected override void OnChildAdded(Element child)
        {
            base.OnChildAdded(child);
            if (_IsAuto)
                return;
            if (AutoArrange > 0)
            {
                // With Templates set, children come from ShowTemplates, which places them through
                // Arrange, so nothing is placed here.
                if (Templates.Count == 0)
                {
                    //不可見元素跳過
                    if (child is VisualElement ve && !ve.IsVisible)
                        return;

                    if (ColumnDefinitions.Count == 0)
                        for (int i = 0; i < AutoArrange; i++)
                            ColumnDefinitions.Add(new ColumnDefinition() { Width = GridLength.Auto });
                    if (Column >= AutoArrange)
                    {
                        Column = 0;
                        Row++;
                    }
                    if (RowDefinitions.Count <= Row)
                        RowDefinitions.Add(new RowDefinition() { Height = GridLength.Auto });
                    // A child with a nonzero row or a multi-row span keeps its row but still uses
                    // up a column.
                    if (Grid.GetRow(child) == 0 && Grid.GetRowSpan(child) == 1)
                        Grid.SetRow(child, Row);
                    var colspan = Grid.GetColumnSpan(child);
                    if (colspan == 1)
                        Grid.SetColumn(child, Column);
                    Column += colspan;
                }

            }
            else if (AutoRow && Grid.GetRowSpan(child) <= 1 && Grid.GetRow(child) <= 0)
            {
                if (RowDefinitions.Count <= Row)
                    RowDefinitions.Add(new RowDefinition() { Height = GridLength.Auto });
                Grid.SetRow(child, Row++);
            }
        }

        /// <summary>
        /// Reads the list, waits about 100 ms, then appends each template's View widened to span at
        /// least 2 columns; null templates and non-View content are skipped.
        /// </summary>
        async Task ShowExtraViews()
        {
            var templates = ExtraViewTemplates;
            if (templates.IsNull()) return;
            await Task.Delay(100);
            foreach (var template in templates)
                if (template?.CreateContent() is View v)
                {
                    if (Grid.GetColumnSpan(v) < 2)
                        Grid.SetColumnSpan(v, 2);
                    Children.Add(v);
                }
        }
        async void ShowTemplates()
        {
            // Only views this method created are removed; other children stay.
            foreach (var old in _TemplateViews)
                Children.Remove(old);
            _TemplateViews.Clear();
            if (ItemsSource == null || Templates.Count == 0) return;
            foreach (var item in ItemsSource)
                foreach (var template in Templates)
                    if (template.CreateContent() is View v)
                    {
                        v.BindingContext = item;
                        _TemplateViews.Add(v);
                        Children.Add(v);
                    }
            // Arrange runs again after the 100 ms delay, picking up visibility that changed in
            // between.
            Arrange();
            await Task.Delay(100);
            Arrange();
            //監聽isvisble變動
            foreach (var item in ItemsSource)
            {
                // Each rebuild subscribes again to every item that raises PropertyChanged;
                // handlers from earlier rebuilds stay attached.
                if (item is INotifyPropertyChanged ip)
                    ip.PropertyChanged += (s, e) =>
                    {
                        if (e.PropertyName == nameof(IsVisible))
                            Arrange();
                    };
            }
        }
    }

}
