/*
 * Models the data behind a chart control. ChartSource reads the parent ChartList's page settings
 * and creates one ChartItem for each NumberField field, matching item colours against a copy of
 * the chart's palette. ChartItem takes its text, field, format, check value, colour and filter
 * from a FieldSettings. ChartData is one point. Its label depends on the chart's OnlyTotal flag
 * and stacking type, and its Total sums the same-text points of the visible items through each
 * item's Datas. Its click command opens a program, a template page or a next page, then runs click
 * triggers. ChartModel and ChartItemModel hold display state, and ChartModel picks item templates
 * from the chart content's resources.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using ObdeTec.Views;
using WelretraCommon;
using Syncfusion.SfChart.XForms;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.Json;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Xaml;
using Xamarin.Forms.Xaml.Internals;

namespace ObdeTec.Controls
{
    /// <summary>
    /// The constructor reads PageSetting and CustomColors from the given chart, so both must be set
    /// before construction.
    /// </summary>
    public class ChartSource
    {
        public ChartList Parent { get; set; }

        public List<ChartItem> Items { get; set; } = new List<ChartItem>();

        public List<Color> CustomColors;

        public string Title;

        public ChartSource(ChartList chart)
        {
            Parent = chart;
            PageSettings pageSettings = Parent.PageSetting;

            // Copied so the palette writes below leave the chart's own list unchanged.
            CustomColors = new List<Color>(Parent.CustomColors);
            // Counts numeric fields only and serves as the position in the palette.
            int index = 0;
            pageSettings.Fields.Values.Where(f => f.ControlType == ControlType.NumberField).Each(f =>
            {
                var i = new ChartItem(f) { Parent = this };
                // E.g. palette [red, blue] and fields (no colour, green, no colour) give item
                // colours red, green, Default, and the palette becomes [red, green].
                if (i.Color == Color.Default)
                {
                    if (index < this.CustomColors.Count)
                    {
                        i.Color = this.CustomColors[index];
                    }
                }
                else
                {
                    if (index < this.CustomColors.Count)
                    {
                        // A field's own colour overwrites the palette slot at its position, or is
                        // appended past the end.
                        this.CustomColors[index] = i.Color;
                    }
                    else
                    {
                        this.CustomColors.Add(i.Color);
                    }
                }
                this.Items.Add(i);
                index++;
            });
        }
    }

    public class ChartItem
    {
        public ChartSource Parent { get; set; }

        public string Text { get; set; }

        public string Field { get; set; }

        public string Format { get; set; }

        public string CheckValue { get; set; }

        public string ValueField { get; set; }

        public Color Color { get; set; }

        public ChartSeries ChartSeries;

        /// <summary>
        /// Filled by every read of ChartData.LabelText.
        /// </summary>
        public List<ChartData> CacheDatas = new List<ChartData>();

        public FieldSettings FieldSetting;

        public string[] Filter = new string[0];

        /// <summary>
        /// Points keyed by their Text; ChartData.Total looks up each visible item's entry for the
        /// same text.
        /// </summary>
        public Dictionary<string, ChartData> Datas = new Dictionary<string, ChartData>();

        /// <summary>
        /// Searched by LabelText to find the topmost non-zero point in a stack.
        /// </summary>
        public ObservableCollection<ChartData> ItemsSource = new ObservableCollection<ChartData>();

        public bool IsVisible;

        public ChartItem()
        {
        }

        public ChartItem(FieldSettings field)
        {
            // A null field leaves every member at its default.
            if (field == null)
            {
                return;
            }
            FieldSetting = field;
            Text = field.Name;
            Field = field.Field;
            // A JSON format may carry "field" for ValueField and "format" for Format; absent keys
            // leave them null and other keys are ignored.
            if (field.Format.IsJson())
            {
                var dic = field.Format.ToDictionary();
                if (dic.ContainsKey("field"))
                {
                    ValueField = dic["field"];
                }
                if (dic.ContainsKey("format"))
                {
                    Format = dic["format"].SignParse();
                }
            }
            else
            {
                Format = field.FormatParse;
            }
            // Script default values are not used as a check value.
            if (field.DefaultType != DefaultType.JavaScript)
            {
                CheckValue = field.OriginalDefaultValue;
            }
            // With no colour configured, Default marks the item as uncoloured, so ChartSource
            // gives it a palette colour.
            Color = field.GetColor(0) ?? Color.Default;
            var filter = field.GetFieldProperty("ChartFilter");
            if (!filter.IsNull())
            {
                Filter = filter.Split(',');
            }
        }
    }

    public class ChartData : IModel
    {
        public ChartItem Item { get; set; }

        public string Text { get; set; }

        public double Value { get; set; }

        public double Percentage { get; set; }

        public string PercentageText
        {
            get
            {
                // Two decimals, e.g. 12.5 gives "12.50%".
                return String.Format("{0:f2}%", Percentage);
            }
        }

        public double LabelWidth { get; set; } = 30;

        public DateTime Date { get; set; }

        public ChartData()
        { }

        public ChartData(double value, string text)
        {
            this.Value = value;
            this.Text = text;
        }

        /// <summary>
        /// E.g. visible items holding 3 and 5 for this point's Text and a hidden one holding 2 give
        /// 8; every visible item needs a Datas entry for this Text.
        /// </summary>
        public double Total
        {
            get
            {
                double sum = 0;
                foreach (var item in Item.Parent.Items)
                {
                    if (item.IsVisible)
                    {
                        sum += item.Datas[Text].Value;
                    }
                }
                return sum;
            }
        }

        /// <summary>
        /// Set on the point chosen to carry the stack's total label.
        /// </summary>
        public bool IsLast;

        public bool IsChecked;

        public bool IsLabelVisible => Value != 0;

        /// <summary>
        /// Reading this property also appends the point to its item's CacheDatas.
        /// </summary>
        public string LabelText
        {
            get
            {
                var item = this.Item;
                item.CacheDatas.Add(this);
                var c = item.Parent?.Parent;
                // For stacked charts with OnlyTotal, one label per stack shows the total and the
                // rest return null.
                if (c?.OnlyTotal == true)
                {
                    if (c.Type == ChartType.StackingBar || c.Type == ChartType.StackingColumn)
                    {
                        if (IsLast)
                        {
                            return Total.ToString();
                        }
                        else if (!IsChecked && item == item.Parent.Items.Last())
                        {
                            if (Value == 0)
                            {
                                ChartData last = null;
                                item.Parent.Items.Each(i =>
                                {
                                    var d = i.ItemsSource.Where(d => d.Text == Text && d.Value != 0).LastOrDefault();
                                    if (d != null)
                                    {
                                        last = d;
                                    }
                                });
                                if (last != null)
                                {
                                    last.IsLast = true;
                                    last.ChangeLabelText();
                                    IsChecked = true;
                                }
                                return null;
                            }
                            else
                            {
                                return Total.ToString();
                            }
                        }
                        else
                        {
                            return null;
                        }
                    }
                }
                // Outside the OnlyTotal stacked case, zero values get no label.
                if (Value == 0)
                {
                    return null;
                }
                return this.Value.ToString();
            }
        }

        /// <summary>
        /// Builds a new Command on each read. NavigationPro wins over NavigationPath, which wins
        /// over the first Chart-type next page. Navigation is started without being awaited, and
        /// the click triggers run afterwards in every case, even when no target was found.
        /// </summary>
        public Command ClickCommand
        {
            get
            {
                return new Command(() =>
                {
                    var chart = this.Item?.Parent?.Parent;
                    if (chart == null)
                    {
                        return;
                    }
                    if (!chart.NavigationPro.IsNull())
                    {
                        // Only the part before the first dot names the program.
                        var pro = chart.NavigationPro.Split('.');
                        var p = A.Common.CreateProgram(pro[0]);
                        p.QueryParameters = GetData2(chart);
                        p.IsOpenOnMain = false;
                        p.Open();
                    }
                    else if (!chart.NavigationPath.IsNull())
                    {
                        var path = chart.NavigationPath.Split('.');
                        ((NavigableElement)chart).Navigation.PushAsync(new SimpleTemplatePage(path[0], path.Get(1), GetData2(chart)));
                    }
                    else
                    {
                        var detailPage = chart.PageSetting.NextPages?.Where(p => p.ListType == ListType.Chart).FirstOrDefault();
                        if (detailPage != null)
                        {
                            ((NavigableElement)chart).Navigation.PushAsync(detailPage.GetPage(GetData2(chart)));
                        }
                    }
                    chart.PageSetting?.Trigger.RunTriggersAsync(TriggerType.Click, this.Data);
                });
            }
        }


        /// <summary>
        /// Raises change notices for Data, LabelText and LabelWidth so bound labels recompute, e.g.
        /// after the total moves to this point.
        /// </summary>
        public void ChangeLabelText()
        {
            this.OnPropertyChanged(nameof(this.Data), nameof(this.LabelText), nameof(this.LabelWidth));
        }

        /// <summary>
        /// A JSON NavigationParameters template, formatted with this point's Data, replaces the
        /// data sent on navigation.
        /// </summary>
        private Dictionary<string, string> GetData2(ChartList chart)
        {
            var data = this.Data;
            if (chart.NavigationParameters.IsJson())
            {
                data = chart.NavigationParameters.Format(this.Data).ToDictionary();
            }

            return data;
        }
    }

    public class ChartModel : IModel
    {
        public ChartList Parent { get; set; }

        public ObservableCollection<ChartItemModel> Items { get; set; } = new ObservableCollection<ChartItemModel>();

        /// <summary>
        /// Pie and Doughnut use the resource named after the chart type and every other type uses
        /// "Default"; a missing or non-template resource yields null.
        /// </summary>
        public DataTemplate ItemTemplate
        {
            get
            {
                switch (this.Parent.Type)
                {
                    case ChartType.Pie:
                    case ChartType.Doughnut:
                       return this.Parent.Content.Resources[this.Parent.Type.ToString()] as DataTemplate;
                    default:
                        return this.Parent.Content.Resources["Default"] as DataTemplate;
                }
            }
        }

        public List<ChartData> ChartDatas = new List<ChartData>();
    }

    public class ChartItemModel : IModel
    {
        public ChartModel Parent { get; set; }

        public bool IsLegentVisible { get; set; }

        public string Title { get; set; }

        public double ChartHeight { get; set; }

        public string SeriesLabel { get; set; }

        public string Unit { get; set; }

        public bool UnitVisible { get; set; }

        public object ItemsSource { get; set; }

        public Chart Chart { get; set; }

        public ChartSeriesCollection Series { get; set; } = new ChartSeriesCollection();

        public ChartColorModel ColorModel { get; set; }

        public DataTemplate LabelTemplate { get; set; }

        /// <summary>
        /// The model's Parent chart must already be set, because ChartHeight is copied from it
        /// here.
        /// </summary>
        public ChartItemModel(ChartModel model)
        {
            Parent = model;
            ChartHeight = Parent.Parent.ChartHeight;
        }
    }
}
