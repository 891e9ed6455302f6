/*
 * Modal page that shows a bindable list of selectable items. Callers fill Items through AddItem or
 * AddItems, which set each item's Parent to this page and its Index to its position, then open the
 * page with Show. OnSelected raises the Selected event, and Hide or HideCommand pops the modal.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using WelretraCommon;
using ObdeTec.Controls;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ObdeTec.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ActionSheetPage : ContentPage
    {
        public Element ActionElement;
        /// <summary>
        /// Each read creates a new Command, which pops this page from its own Navigation.
        /// </summary>
        public Command HideCommand => new Command(() => Hide());
        public ObservableCollection<ActionSheetItem> Items { get; set; } = new ObservableCollection<ActionSheetItem>();
        public event EventHandler<ValueEventArgs<ActionSheetItem>> Selected;

        public ActionSheetPage()
        {
            Init();
        }

        void Init()
        {
            InitializeComponent();

            // Binding the content to the page itself lets the XAML reach Items and HideCommand.
            this.Content.BindingContext = this;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
        }

        /// <summary>
        /// 在指定父級上顯示
        /// </summary>
        /// <param name="nav"></param>
        public void Show(INavigation nav)
        {
            // The push task is not awaited, so this returns before the page appears.
            nav.PushModalAsync(this);
        }

        public Task Hide()
        {
            return this.Navigation.PopModalAsync();
        }

        public void AddItem(params string[] names)
        {
            foreach (var name in names)
            {
                // Index is read before Add, so adding "A" and "B" to an empty sheet gives indexes
                // 0 and 1.
                this.Items.Add(new ActionSheetItem
                {
                    Parent = this,
                    Text = name,
                    Value = name,
                    Index = this.Items.Count,
                });
            }
        }

        public void AddItem(ActionSheetItem item)
        {
            // A null item is skipped, so it takes no index.
            if (item == null)
                return;

            item.Index = this.Items.Count;
            item.Parent = this;
            this.Items.Add(item);
        }

        public void AddItems(IEnumerable<ActionSheetItem> items)
        {
            if (items != null)
            {
                foreach (var item in items)
                    this.AddItem(item);
            }
        }

        public void OnSelected(ActionSheetItem item)
        {
            // Only raises Selected with the item wrapped; this method does not hide the sheet.
            this.Selected?.Invoke(this, new ValueEventArgs<ActionSheetItem>(item));
        }
    }
}
