/*
 * A list control that builds its Content only once it is attached to a parent. It makes Content a
 * padded StackLayout when none is given and binds Items and ItemTemplate to it through
 * BindableLayout. It also attaches a click action to each child view that the binding creates.
 */
using System.Threading.Tasks;
using Xamarin.Forms;

namespace ObdeTec.Controls
{
    public class ListLayout4 : IListLayout
    {
        public Thickness LayoutPadding { get; set; }
        public ListLayout4():base()
        {
            
        }

        protected override void OnParentSet()
        {
            base.OnParentSet();
            // A null Parent means the control was detached, so nothing is set up.
            if (Parent != null)
            {
                if (Content == null)
                {
                    Content = new StackLayout()
                    {
                        Padding = LayoutPadding
                    };
                }
                else
                {
                    var layout = Content as Layout;
                    if (layout != null)
                    {
                        // An existing layout keeps its own padding unless LayoutPadding has a
                        // non-zero side.
                        if (!LayoutPadding.IsEmpty)
                        {
                            layout.Padding = LayoutPadding;
                        }
                    }
                }

                // The handler is subscribed before the items source is set so that the children
                // BindableLayout generates for Items also pass through Layout_ChildAdded.
                Content.ChildAdded += Layout_ChildAdded;

                BindableLayout.SetItemsSource(Content, Items);
                //列表
                if (BindableLayout.GetItemTemplate(Content) == null && ItemTemplate != null)
                {
                    // A template already set on Content wins over ItemTemplate.
                    BindableLayout.SetItemTemplate(Content, ItemTemplate);
                }
            }
        }

        void Layout_ChildAdded(object sender, ElementEventArgs e)
        {
            if (e.Element is View view)
            {
                // A layout-wide ClickCommand takes precedence and gets the item's BindingContext
                // as its parameter. Otherwise the item model's own command is used, unless its
                // IsCallClicked is set.
                if (ClickCommand != null)
                {
                    view.GestureRecognizers.Add(new TapGestureRecognizer
                    {
                        Command = ClickCommand,
                        CommandParameter = view.BindingContext
                    });
                }
                else if (view.BindingContext is Models.ListLayoutItemModel model && !model.IsCallClicked)
                {
                    AppExtend.Clicked(view, model.ClickCommand);
                }
            }
        }

        /// <summary>
        /// Only items that already have a view raise a "Data" change so that their bindings
        /// refresh. No async work is done.
        /// </summary>
        public override Task SetItem(Models.ListLayoutItemModel item)
        {
            if(item.ItemView != null)
            item.OnPropertyChanged("Data");

            return Task.CompletedTask;
        }

        public override void Clear()
        {
            base.Clear();
            // Generated children are removed directly as well as clearing Items.
            if (Content is Layout<View> layout)
            {
                layout.Children.Clear();
            }
            Items.Clear();
        }
    }
}
