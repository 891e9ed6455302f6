/*
 * Holds the state behind a chart page: its page settings, chart-type choices, query data, result
 * rows and item models. Setting OnlyTotal stores the flag and passes it on to the page element
 * when that element is a ChartList. The DragCompleted command copies SliderValue into ExtraSize
 * and raises a change notification for ExtraSize.
 */
using ObdeTec.Controls;
using WelretraCommon;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ObdeTec.Views
{
    public class ChartPageModel : IModel
    {
        public ChartPage Parent;

        public PageSettings PageSetting { get; set; }
        public bool IsChartSizeVisible { get; set; } = true;
        public double SliderValue { get; set; }
        public double ExtraSize { get; set; }
        public string ChartType { get; set; }
        public string ChartDateText { get; set; }
        public bool IsChartTypesVisible { get; set; } = false;

        bool _OnlyTotal = false;
        public bool OnlyTotal { get => _OnlyTotal; set
            {
                // Returning on an unchanged value keeps the same flag from being pushed to the
                // chart again.
                if (_OnlyTotal == value) return;
                _OnlyTotal = value;
                // Only a ChartList page element gets the flag; if PageSetting is null or holds
                // another element, only the backing field changes.
                if (PageSetting?.PageElement is ChartList chart)
                {
                    chart.OnlyTotal = value;
                }
            }
        }
        public bool OnlyTotalVisible { get; set; }
        /// <summary>
        /// Each read of this property builds a new Command around SetExtraSize.
        /// </summary>
        public Xamarin.Forms.Command DragCompleted { get => new Xamarin.Forms.Command(SetExtraSize); }

        public Dictionary<string, string> QueryData { get; set; }

        public List<Dictionary<string, string>> Datas { get; set; }

        public ObservableCollection<ChartPageItemModel> Items { get; set; } = new ObservableCollection<ChartPageItemModel>();

        public ObservableCollection<ComboBoxModel> ChartTypes { get; set; }
        public ChartPageModel(ChartPage parent) 
        { 
            Parent = parent;
        }
        void SetExtraSize()
        {
            // ExtraSize follows the slider only when a drag completes, not while it moves; for
            // example, releasing at 40 sets ExtraSize to 40 and then notifies bindings.
            ExtraSize = SliderValue;
            OnPropertyChanged("ExtraSize");
        }
    }

    public class ChartPageItemModel
    {
        public ChartPageModel Parent { get; set; }

        public PageSettings PageSetting { get; set; }
    }
}
