/*
 * Holds one displayed month of a Calendar: its day items, the Month and Year text taken from Date,
 * the marked-day counter, and an optional detail row placed under a tapped day. ShowDetail and
 * HideDetail keep item rows, Items and RowDefinitions in step by moving later rows down or up by
 * one.
 */
namespace ObdeTec.Models
{
    using ObdeTec.Controls;
    using WelretraCommon;
    using System;
    using System.Collections.ObjectModel;
    using Xamarin.Forms;

    public class CalendarModel: IModel
    {
        public Calendar Parent { get; set; }
        public ObservableCollection<CalendarItemModel> Items { get; set; } = new ObservableCollection<CalendarItemModel>();

        private DateTime _Date;
        public DateTime Date 
        {
            get { return _Date; }
            // Month and Year are unpadded numbers, so month 3 gives "3" and not "03".
            set 
            {
                _Date = value;
                Month = Date.Month.ToString();
                Year = Date.Year.ToString();
                OnPropertyChanged(nameof(Month), nameof(Year));
            }
        }

        public string Year { get; set; }
        public string Month { get; set; }
        /// <summary>
        /// Each read builds a new Command that calls the calendar's month navigation.
        /// </summary>
        public Command PreCommand { get { return new Command(Parent.PreMonth); } }
        public Command NextCommand { get { return new Command(Parent.NextMonth); } }
        public int DayCount { get; set; }
        public string DayCountText { get { return DayCount.ToString(); } }
        public bool IsAllowChangeMonth { get; set; }

        public View TopContent { get; set; }
        public View BottomContent { get; set; }
        public RowDefinitionCollection RowDefinitions { get; set; } = new RowDefinitionCollection();

        public CalendarItemModel DetailItem;
        /// <summary>
        /// Tapping the day whose detail is open closes it. A day in the row directly above the open
        /// detail reuses it, swapping in its own Datas and Date. Otherwise the old detail is
        /// removed first, so item.Row below already reflects that removal.
        /// </summary>
        public void ShowDetail(CalendarItemModel item)
        {
            if (item.Date == DetailItem?.Date)
            {
                HideDetail();
                return;
            }
            if (item.Row + 1 == DetailItem?.Row)
            {
                DetailItem.Datas = item.Datas;
                DetailItem.Date = item.Date;
                DetailItem.OnPropertyChanged(nameof(DetailItem.Datas));
                return;
            }

            HideDetail();
            DetailItem = new CalendarItemModel(this)
            {
                IsDetail = true, 
                Date = item.Date, 
                Row = item.Row + 1,
                Datas = item.Datas               
            };

            // Runs before DetailItem joins Items, so only existing items move: a tap in row 2 puts
            // the detail in row 3 and moves rows 3 and 4 to 4 and 5.
            foreach (var i in Items)
            {
                if (i.Row >= DetailItem.Row)
                {
                    i.Row += 1;
                    i.OnPropertyChanged(nameof(i.Row));
                }
            }
            Items.Add(DetailItem);
            RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            OnPropertyChanged(nameof(RowDefinitions));
        }

        /// <summary>
        /// Undoes ShowDetail: items at or below the removed row move up one, and one row definition
        /// is removed from the front to match the one ShowDetail added.
        /// </summary>
        public void HideDetail()
        {
            if (DetailItem == null)
                return;

            Items.Remove(DetailItem);
            foreach (var i in Items)
            {
                if (i.Row >= DetailItem.Row)
                {
                    i.Row -= 1;
                    i.OnPropertyChanged(nameof(i.Row));
                }
            }
            DetailItem = null;
            RowDefinitions.RemoveAt(0);
            OnPropertyChanged(nameof(RowDefinitions));
        }

    }
}
