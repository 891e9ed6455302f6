/*
 * Backs a Tab control: TabModel keeps the tab items and the selected one, and each TabItemModel
 * copies its text, value and content from a TabItem. Tapping an unselected item restyles every
 * item so only that one is highlighted and shows its content. The owning control's OnTabChanged
 * then runs, followed by the triggers of the control's Field, if any, using the tapped item's
 * Data.
 */
using ObdeTec.Controls;
using WelretraCommon;
using System.Collections.ObjectModel;
using Xamarin.Forms;

namespace ObdeTec.Models.Tab
{
    public class TabModel:IModel
    {
        public ObdeTec.Controls.Tab Parent;
        /// <summary>
        /// Stays null until the first Tap, which is the only place it is assigned.
        /// </summary>
        public TabItemModel CurrentItem;

        public TabModel(ObdeTec.Controls.Tab tab)
        {
            Parent = tab;
        }

        public ObservableCollection<TabItemModel> Items { get; set; } = new ObservableCollection<TabItemModel>();

        /// <summary>
        /// 元素模版
        /// </summary>
        public DataTemplate TabTemplate { get; set; }


    }

    public class TabItemModel : IModel
    {
        /// <summary>
        /// Back-reference used to reach sibling items and the owning Tab control.
        /// </summary>
        TabModel Parent;

        public TabItemModel(TabModel model)
        {
            Parent = model;
        }

        public string Text { get; set; }
        public string Value { get; set; }
        public string Count { get; set; }
        public Color BackgroundColor { get; set; }

        public Color TextColor { get; set; }

        public View Content{ get; set; }

        /// <summary>
        /// 元素模版
        /// </summary>
        public DataTemplate TabTemplate { get; set; }

        /// <summary>
        /// 内容可见
        /// </summary>
        public bool IsContentVisible { get; set; }

        /// <summary>
        /// 计数可见
        /// </summary>
        public bool IsCountVisible { get; set; }

        public Command TapCommand
        {
            get
            {
                return new Command(() =>
                {
                    // Tapping the item that is already selected does nothing, so OnTabChanged and
                    // the triggers do not run again.
                    if(Parent.CurrentItem==this) return;
                    Tap();
                });
            }
        }
        private ObdeTec.Controls.TabItem _TabItem;

        public ObdeTec.Controls.TabItem TabItem
        {
            get
            {
                return _TabItem;
            }
            // Copies Text, Value and Content once at assignment, so later changes to the TabItem
            // are not picked up. The value must not be null because its members are read directly.
            set
            {
                _TabItem = value;
                Text = value.Text;
                Value = value.Value;
                Content = value.Content;
            }
        }

        public void Tap()
        {
            // Each item gets either the selected style (main colour, white text, content shown) or
            // the unselected style. Change notifications are raised explicitly because these
            // auto-properties do not notify on their own.
            Parent.Items.Each(i =>
            {
                if (i == this) 
                {
                    i.BackgroundColor = GlobalStyle.MainColor;
                    i.TextColor = Color.White;
                    i.IsContentVisible = true;
                    Parent.CurrentItem=this;
                }
                else
                {
                    i.BackgroundColor = Color.White;
                    i.TextColor = GlobalStyle.TextColor;
                    i.IsContentVisible = false;
                }
                i.OnPropertyChanged("BackgroundColor", "TextColor","IsContentVisible");
            });
            Parent.Parent.OnTabChanged();
            // Field and Triggers are null-checked, so tabs without a field skip this step. The
            // trigger run is not awaited.
            Parent.Parent.Field?.Triggers?.RunTriggersAsync(Data);
        }

        public void SetCount(int value)
        {
            // For example, SetCount(3) sets Count to "3" and shows the badge. Nothing here hides
            // it again.
            Count = value.ToString();
            IsCountVisible = true;
            OnPropertyChanged("Count", "IsCountVisible");
        }
    }
}
