/*
 * Shows a view as an overlay inside a page's root Grid and removes it again. Show finds the page
 * from the element, builds the content from a XAML template when only names are given, and can
 * wrap the page content in a new Grid and the overlay in a tinted background. It then adds the
 * overlay spanning every row and column. Close undoes this and raises Closed. A static list of
 * open overlays makes a repeated Show with the same Title on the same page close the existing one,
 * and the static Close closes by title.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using WelretraCommon;
using Xamarin.Forms;

namespace ObdeTec.Controls
{
    [ContentProperty("Content")]
    public class ContentModal : IData, IControlMap
    {
        public View Content { get; set; }
        public string XamlName { get; set; }
        public string NodeName { get; set; }

        public string Title { get; set; }
        public Dictionary<string, string> Data { get; set; }

        /// <summary>
        /// Binding context given to the content, so its XAML can bind to CloseCommand and
        /// ClickCommand; Parent must be set, which Show does before binding.
        /// </summary>
        private class Model : IModel
        {
            public ContentModal Parent;
            public Command CloseCommand => new Command(Parent.Close);

            public Command ClickCommand { get; set; }
        }
        private Model _Model = new Model();
        
        public Command ClickCommand
        {
            get { return _Model.ClickCommand; }
            // Notifies through the model so content already bound to ClickCommand picks up the new
            // command.
            set { _Model.ClickCommand = value; _Model.OnPropertyChanged(nameof(ClickCommand)); }
        }



        public bool IsModal { get; set; }
        public bool IsBuildGrid { get; set; }
        public bool IsBuildBackground { get; set; }

        public Element _Element;
        private Grid _Grid;
        private TapGestureRecognizer Tap;

        public ControlMapList Maps { get; } = new ControlMapList();

        /// <summary>
        /// Shared by every instance on every page; an entry stays until Close or the page-removal
        /// check drops it.
        /// </summary>
        static List<ContentModal> Modals = new List<ContentModal>();

        public ContentPage Page;
        public event EventHandler Closed;


        public ContentModal() { }
        public ContentModal(string xamlName, string nodeName = null) { XamlName = xamlName; NodeName = nodeName; }
        public ContentModal(Element el, Dictionary<string, string> data = null) { _Element = el; Data = data; }

        public void Show()
        {
            if (Page == null)
                Page = _Element?.ParentContentPage();
            if (Page == null) return;

            if (Content == null && !XamlName.IsNull())
                Content = new SimpleTemplate(XamlName, NodeName, Data);
            if (Content == null) return;

            _Model.Parent = this;
            // Acts as a toggle: a matching open modal is closed and nothing new is shown. Two null
            // Titles also match. A copy is iterated because Close removes from the list.
            foreach (var modal in Modals.ToList())
                if (modal.Title == this.Title && modal.Page == this.Page)
                {
                    modal.Close();
                    return;
                }

            // A non-Grid root is wrapped only when IsBuildGrid is set; otherwise the modal is not
            // shown.
            if (!(Page.Content is Grid grid))
                if (IsBuildGrid)
                {
                    var content = Page.Content;
                    // Detached first because a view can have only one parent.
                    Page.Content = null;
                    grid = new Grid();
                    grid.Children.Add(content);
                    Page.Content = grid;
                }
                else return;

            Maps.SetMapValue(ControlMapState.Before, _Element);

            _Grid = grid;
            Modals.Add(this);
            // Removing before adding keeps a single handler across repeated Show calls.
            Page.Disappearing -= Page_Disappearing;
            Page.Disappearing += Page_Disappearing;

            if (IsBuildBackground)
            {
                var bg = new Grid();
                bg.Children.Add(Content);
                bg.VerticalOptions = LayoutOptions.FillAndExpand;
                bg.HorizontalOptions = LayoutOptions.FillAndExpand;
                // Gray with alpha 80 out of 255, so roughly 31% opaque.
                bg.BackgroundColor = Color.FromRgba(80, 80, 80, 80);
                Content = bg;
            }

            // Non-modal overlays close on tap; the recognizer goes on the background wrapper when
            // one exists, otherwise on the page grid.
            if (!IsModal && Tap == null)
            {
                Tap = new TapGestureRecognizer { Command = new Command(Close) };
                (IsBuildBackground ? Content : grid).GestureRecognizers.Add(Tap);
            }

            if (!grid.Children.Contains(Content))
            {
                Content.BindingContext = _Model;
                // Spanning all definitions makes the overlay cover the whole grid, e.g. a 3-column
                // grid gives ColumnSpan 3.
                if (grid.ColumnDefinitions.Count > 1)
                    Grid.SetColumnSpan(Content, grid.ColumnDefinitions.Count);
                if (grid.RowDefinitions.Count > 1)
                    Grid.SetRowSpan(Content, grid.RowDefinitions.Count);
                grid.Children.Add(Content);
            }
        }
        public void Close()
        {
            Modals.Remove(this);
            if (_Grid != null)
            {
                if (Content != null)
                    _Grid.Children.Remove(Content);
                // Tap is cleared only when it was removed from the grid itself.
                if (Tap != null && _Grid.GestureRecognizers.Remove(Tap))
                    Tap = null;
            }

            Maps.SetMapValue(ControlMapState.After, _Element);
            Closed?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// "All" closes every open modal; a null title closes only modals whose Title is null.
        /// </summary>
        public static void Close(string title = null)
        {
            foreach (var modal in Modals.ToList())
                if (modal.Title == title || title == "All")
                    modal.Close();
        }

        /// <summary>
        /// Waits 5 seconds after the page disappears and drops this modal only if the page has
        /// since lost its parent, so a page merely covered by another keeps its entry.
        /// </summary>
        private async void Page_Disappearing(object sender, EventArgs e)
        {
            await Task.Delay(5000);
            if (sender is ContentPage page && page.Parent == null)
                Modals.Remove(this);
        }
    }
}
