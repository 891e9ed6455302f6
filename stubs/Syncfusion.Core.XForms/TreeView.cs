// Stands in for Syncfusion's SfTreeView and its TreeViewNode: each item shown through ItemTemplate, indented, with the children of expanded nodes below it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Syncfusion.TreeView.Engine;
using Xamarin.Forms;

namespace Syncfusion.TreeView.Engine
{
    public class TreeViewNode : INotifyPropertyChanged
    {
        object content;
        bool isExpanded;
        public object Content { get => content; set => Set(ref content, value); }
        public bool IsExpanded { get => isExpanded; set => Set(ref isExpanded, value); }
        public event PropertyChangedEventHandler PropertyChanged;

        void Set<T>(ref T field, T value, [CallerMemberName] string name = null)
        {
            if (Equals(field, value)) return;
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}

namespace Syncfusion.XForms.TreeView
{
    public class QueryNodeSizeEventArgs : EventArgs
    {
        public TreeViewNode Node { get; internal set; }
        public double Height { get; set; } = -1;
        public bool Handled { get; set; }
        // A plain layout sizes each row to its content, which a height of -1 asks for.
        public double GetActualNodeHeight() => -1;
    }

    public class SfTreeView : ContentView
    {
        public static readonly BindableProperty ItemsSourceProperty = BindableProperty.Create(nameof(ItemsSource), typeof(IEnumerable), typeof(SfTreeView), null,
            propertyChanged: (b, o, n) => ((SfTreeView)b).Refresh());
        public static readonly BindableProperty ItemTemplateProperty = BindableProperty.Create(nameof(ItemTemplate), typeof(DataTemplate), typeof(SfTreeView), null,
            propertyChanged: (b, o, n) => ((SfTreeView)b).Refresh());
        public static readonly BindableProperty ChildPropertyNameProperty = BindableProperty.Create(nameof(ChildPropertyName), typeof(string), typeof(SfTreeView), null,
            propertyChanged: (b, o, n) => ((SfTreeView)b).Refresh());

        public IEnumerable ItemsSource { get => (IEnumerable)GetValue(ItemsSourceProperty); set => SetValue(ItemsSourceProperty, value); }
        public DataTemplate ItemTemplate { get => (DataTemplate)GetValue(ItemTemplateProperty); set => SetValue(ItemTemplateProperty, value); }
        public string ChildPropertyName { get => (string)GetValue(ChildPropertyNameProperty); set => SetValue(ChildPropertyNameProperty, value); }

        public event EventHandler<QueryNodeSizeEventArgs> QueryNodeSize;

        readonly Dictionary<object, TreeViewNode> nodes = new Dictionary<object, TreeViewNode>();

        void Refresh()
        {
            var stack = new StackLayout { Spacing = 0 };
            Add(stack, ItemsSource, 0);
            Content = new ScrollView { Content = stack };
        }

        void Add(StackLayout stack, IEnumerable items, int level)
        {
            if (items == null) return;
            foreach (var item in items)
            {
                if (!nodes.TryGetValue(item, out var node))
                {
                    nodes[item] = node = new TreeViewNode { Content = item };
                    // Nodes start collapsed and nothing here expands them on tap; only setting
                    // IsExpanded in code redraws the tree with a node's children, whereas
                    // Syncfusion's tree view shows an expander the user can tap.
                    node.PropertyChanged += (s, e) => { if (e.PropertyName == nameof(TreeViewNode.IsExpanded)) Refresh(); };
                }
                var template = ItemTemplate is DataTemplateSelector sel ? sel.SelectTemplate(item, this) : ItemTemplate;
                var view = template?.CreateContent() as View ?? new Label { Text = item?.ToString() };
                view.BindingContext = item;
                view.Margin = new Thickness(level * 20, 0, 0, 0);
                var args = new QueryNodeSizeEventArgs { Node = node };
                QueryNodeSize?.Invoke(this, args);
                if (args.Handled) view.HeightRequest = args.Height;
                stack.Children.Add(view);
                if (node.IsExpanded && !string.IsNullOrEmpty(ChildPropertyName))
                    Add(stack, item.GetType().GetProperty(ChildPropertyName)?.GetValue(item) as IEnumerable, level + 1);
            }
        }
    }
}
