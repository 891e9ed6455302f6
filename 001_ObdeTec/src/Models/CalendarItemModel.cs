/*
 * Models one slot of a calendar month grid, or the detail row that CalendarModel inserts under a
 * tapped day, and reads its templates, colours and commands from the Calendar reached through
 * Parent.Parent. A tap navigates, toggles the day's mark through RunCommand, or opens the detail
 * row, and then selects the day and runs the calendar's DayClickCommand. SetDay applies or removes
 * a mark: it moves the parent's DayCount and either builds entry cells or applies the day
 * template. Selection goes through the IsSelected setter into DaySelected, which applies MaxSelete
 * and switches between the day and selected-day templates.
 */
namespace ObdeTec.Models
{
    using ObdeTec.Controls;
    using WelretraCommon;
    using WelretraCommon.Essentials;
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Linq;
    using Xamarin.Forms;

    public class CalendarItemModel: IModel
    {
        public bool IsDetail;
        public bool HasDay;

        public CalendarItemModel(CalendarModel model)
        {
            Parent = model;
            Cells = new ObservableCollection<CalendarCellModel>();
            Datas = new List<Dictionary<string, string>>();

            _TextColor = GlobalStyle.TextColor;
        }

        public CalendarModel Parent { get; set; }
        public DateTime Date { get; set; }

        public bool IsCellsVisible { get{ return Layout.DayItemTemplate != null; } }

        private bool _IsSelected;
        public bool IsSelected 
        {
            get { return _IsSelected; }
            // Setting false only refreshes the colours. Setting true also runs DaySelected, whose
            // own final IsSelected = true comes back here and stops at the equality check.
            set 
            {
                if (IsSelected == value)
                    return;

                _IsSelected = value;
                if (IsSelected)
                    DaySelected();

                OnPropertyChanged(nameof(DayColor), nameof(DayTextColor));
            }

        }

        public Calendar Layout { get { return Parent.Parent; } }
        public ObservableCollection<CalendarCellModel> Cells { get; set; }
        public List<Dictionary<string, string>> Datas { get; set; }
        public DataTemplate ContentTemplate { get; set; }
        public int Column { get; set; }
        public int Row { get; set; }
        public int Day { get; set; }

        private int? _Count;
        public int Count 
        { 
            // A value set explicitly wins over the record count, and with neither the count is 0.
            get { return _Count ?? Datas?.Count ?? 0; }
            set { _Count = value; } 
        }

        public string DayText { get { return Day >= 1 ? Day.ToString() : null; } }

        private bool _IsEllipseVisible;
        public bool IsEllipseVisible 
        {
            // While the calendar doesn't show selected dates the ellipse stays hidden whatever was
            // stored, and the stored value returns once showing is turned on.
            get 
            {
                if (!Layout.IsShowDateSelected)
                    return false;
                
                return _IsEllipseVisible; 
            } 
            set
            {
                _IsEllipseVisible = value;
                OnPropertyChanged();
            }
        }

        public bool IsMoreItems { get; set; }

        private Color _TextColor;
        public Color TextColor 
        { 
            // As with IsEllipseVisible, the stored colour applies only while IsShowDateSelected is
            // on; otherwise the global text colour is used.
            get 
            {
                if (!Layout.IsShowDateSelected)
                    return GlobalStyle.TextColor;
                else
                    return _TextColor; 
            }
            set 
            {
                _TextColor = value;
                OnPropertyChanged();
            }
        }

        public Color DayColor { get { return IsSelected ? Layout.DaySelectedColor : Layout.DayColor; } }
        public Color DayTextColor { get { return IsSelected ? Layout.DaySelectedTextColor : Layout.DayTextColor; } }

        /// <summary>
        /// Each read builds a new Command. Without a DetailTemplate the tap either runs RunCommand
        /// or hands the date to ItemNavigation; with one, it opens the detail row when Datas isn't
        /// IsNull. RunCommand is async void, so the selection and DayClickCommand below run before
        /// its commands finish.
        /// </summary>
        public Command TapCommand 
        { 
            get 
            {
                return new Command(()=>
                {
                    if (Layout.DetailTemplate == null)
                    {
                        if (Layout.ItemNavigation == null)
                            RunCommand();
                        else
                        {
                            var query = new Dictionary<string, string>
                            {
                                [Layout.DateFieldName] = Date.ToUtcString(),
                            };
                            Layout.ItemNavigation.NavigationAction(Layout, query);
                        }
                    }
                    else if (Datas.IsNull() == false)
                        Parent.ShowDetail(this);

                    // Only a day that carries a mark becomes selected, but CurrentItem is set on
                    // every tap.
                    if (HasDay)
                        IsSelected = true;

                    Layout.DayClickCommand?.Execute(this);
                    Layout.CurrentItem = this;
                }); 
            } 
        }

        public Command DaySelectedCommand { get { return new Command(DaySelected); } }
        public Command HideDetailCommand 
        { 
            get 
            { 
                return new Command(()=> 
                { 
                    Parent.HideDetail();
                }); 
            } 
        }

        /// <summary>
        /// Each call moves the parent's DayCount by one in the given direction, whatever HasDay was
        /// before. Exceptions are logged through Common.WriteError and not rethrown.
        /// </summary>
        public void SetDay(bool hasDay, List<Dictionary<string, string>> datas = null)
        {
            try 
            {
                HasDay = hasDay;
                if (hasDay)
                {                    
                    Datas = datas;
                    TextColor = Color.White;
                    IsEllipseVisible = true;
                    Parent.DayCount++;

                    if (Layout.IsShowItems)
                    {
                        // Adds at most MaxItemLength cells. With a limit of 3 and 5 records, cells
                        // 0 to 2 are made and IsMoreItems is set; with exactly 3 records the loop
                        // stops at 3 without the flag.
                        int i = 0;
                        if (datas != null)
                        {
                            foreach (var d in datas)
                            {
                                Cells.Add(new CalendarCellModel(this) { Data = d, Index = i++ });
                                if (i == Layout.MaxItemLength)
                                {
                                    if (datas.Count <= i)
                                        break;

                                    IsMoreItems = true;
                                    OnPropertyChanged(nameof(IsMoreItems));
                                    break;
                                }
                            }
                        }
                    }
                    else if (Layout.DayTemplate != null)
                    {
                        ContentTemplate = Layout.DayTemplate;
                        OnPropertyChanged(nameof(ContentTemplate));
                        ShowDay();
                    }
                    OnPropertyChanged(nameof(Datas), nameof(Count));
                }
                else
                {
                    TextColor = GlobalStyle.TextColor;
                    IsEllipseVisible = false;
                    Parent.DayCount--;
                    // Unmarking removes every entry cell and, when a day template is configured,
                    // sets ContentTemplate to null.
                    Cells.Clear();
                    if (Layout.DayTemplate != null)
                    {
                        ContentTemplate = null;
                        OnPropertyChanged(nameof(ContentTemplate));
                    }
                }
                OnPropertyChanged(nameof(TextColor));
            }
            catch(Exception ex)
            {
                Common.WriteError(ex);
            }
        }

        /// <summary>
        /// Fills Data for the day template with the date under the calendar's DateFieldName as a
        /// UTC string and dayOfWeek as the DayOfWeek number (Sunday is 0, so Wednesday gives "3"),
        /// then blends in the first record with BlendMode.Overwrite. An existing Data dictionary is
        /// reused, so keys from earlier calls stay.
        /// </summary>
        public void ShowDay()
        {
            if (Layout.DayTemplate != null)
            {
                Data = Data ?? new Dictionary<string, string>();

                Data[Layout.DateFieldName] = Date.ToUtcString();
                Data["dayOfWeek"] = ((int)this.Date.DayOfWeek).ToString();
                if (Datas?.Count > 0)
                    Data.Blend(Datas[0], BlendMode.Overwrite);

                ContentTemplate = Layout.DayTemplate;
                OnPropertyChanged(nameof(ContentTemplate), nameof(Data));
            }
        }

        /// <summary>
        /// Toggles the day's mark through the configured commands, with the stored mark taken as
        /// the current state.
        /// </summary>
        private async void RunCommand()
        {
            try
            {
                // With neither command configured the tap changes nothing and DayCountText isn't
                // refreshed.
                if (Layout.SelectedCommand == null && Layout.UnSelectedCommand == null)
                    return;

                // A day not marked yet is marked by the tap, whether or not its ellipse is shown.
                bool isSelected = !_IsEllipseVisible;
                if (isSelected)
                {
                    // Marking sends a copy of the calendar's Data plus the date. On success the
                    // returned records become Datas, or, when none come back, the sent dictionary
                    // serves as the single record.
                    var ac = Layout.SelectedCommand;
                    if (ac != null)
                    {
                        var data = new Dictionary<string, string>(Layout.Data) 
                        {
                            [Layout.DateFieldName] = Date.ToUtcString(),
                        };
                        var r = await ac.RunCommand(data);
                        if (r?.IsSuccess == true)
                        {
                            var ds = r.Datas;
                            if (ds.IsNull())
                                ds = new List<Dictionary<string, string>>(1){ data };
                            SetDay(isSelected, ds);
                        }
                    }
                }
                else
                {
                    var ac2 = Layout.UnSelectedCommand;
                    if (ac2 != null)
                    {
                        // With no stored records, a single unmark call goes out with a copy of the
                        // day's Data plus the date.
                        if (Datas.IsNull())
                        {
                            var data = new Dictionary<string, string>(Data ?? new Dictionary<string, string>())
                            {
                                [Layout.DateFieldName] = Date.ToUtcString(),
                            };
                            var r = await ac2.RunCommand(data);
                            if (r?.IsSuccess == true)
                                SetDay(isSelected, null);
                        }
                        else
                        {
                            // Otherwise each record is sent in turn and awaited, over a snapshot
                            // from ToList, so changes to Datas during the awaits don't affect the
                            // loop. Only an explicit IsSuccess of false keeps the mark, because a
                            // null result counts as success here: with 3 records and one null
                            // reply, the day is still cleared.
                            bool isChecked = true;
                            foreach (var ds in Datas.ToList())
                            {
                                var data = new Dictionary<string, string>(ds)
                                {
                                    [Layout.DateFieldName] = Date.ToUtcString(),
                                };
                                var r = await ac2.RunCommand(data);
                                if (r?.IsSuccess == false)
                                    isChecked = false;
                            }

                            if (isChecked)
                            {
                                SetDay(isSelected, null);
                                Datas.Clear();
                            }
                        }
                    }
                }

                // Refreshes the counter text after either branch, because SetDay changes DayCount
                // without raising a notification for it.
                Parent.OnPropertyChanged(nameof(Parent.DayCountText));
            }
            catch(Exception ex)
            {
                // Callers can't catch exceptions from an async void method, so they are logged
                // here.
                Common.WriteError(ex);
            }
        }

        /// <summary>
        /// Applies the selection template according to MaxSelete. A value of 1 returns every other
        /// selected day to DayTemplate, int.MaxValue allows any number of selected days, and any
        /// other limit skips the template change once the selected count is above it. Called
        /// directly on an unselected day, it first sets DayTemplate; its final IsSelected = true
        /// then comes back through the setter and switches to DaySelectedTemplate.
        /// </summary>
        public void DaySelected()
        {
            switch(Layout.MaxSelete)
            {
                case 1:
                    foreach (var i in Parent.Items)
                    {
                        if (i != this && i.IsSelected)
                        {
                            i.ContentTemplate = Layout.DayTemplate;
                            i.OnPropertyChanged(nameof(i.ContentTemplate));
                            i.IsSelected = false;
                        }
                    }
                    ContentTemplate = IsSelected ? Layout.DaySelectedTemplate : Layout.DayTemplate;
                    OnPropertyChanged(nameof(ContentTemplate));
                    break;
                case int.MaxValue:
                    ContentTemplate = IsSelected ? Layout.DaySelectedTemplate : Layout.DayTemplate;
                    OnPropertyChanged(nameof(ContentTemplate));
                    break;
                default:
                    // This day is usually counted already, because the setter changes the flag
                    // before calling here. With MaxSelete 3 and three other days selected the
                    // count is 4, so only the template switch is skipped and the day stays
                    // selected.
                    if (Parent.Items.Where(i=>i.IsSelected).Count() > Layout.MaxSelete)
                        return;                    
                    ContentTemplate = IsSelected ? Layout.DaySelectedTemplate : Layout.DayTemplate;
                    OnPropertyChanged(nameof(ContentTemplate));
                    break;
            }
            IsSelected = true;
        }
    }
}
