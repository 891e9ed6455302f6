/*
 * Builds a selection grid with a header row holding a select-all checkbox and column titles, then
 * one row per record holding a checkbox and field labels. Init loads optional XAML overrides, can
 * fetch records from the page's API URL, then builds the header and rows. The `_Datas` list holds
 * one SelectorModel per row and links each row checkbox to its record. Submit goes through that
 * list and handles each checked record, then moves to the next page or a success page. Scrolling
 * Scroll2 sideways moves Scroll1 to the same horizontal offset.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using WelretraCommon;
using WelretraCommon.Essentials;
using ObdeTec.Controls;
using CheckBox = ObdeTec.Controls.CheckBox;

namespace ObdeTec.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SelectorPage2 : IContentPage
    {
        /// <summary>
        /// Row checkbox template, filled with row data; when null, a checkbox built in code is
        /// used, and it is set to null after a load failure.
        /// </summary>
        string CheckBoxXaml;
        string LabelXaml;
        /// <summary>
        /// Count of all fields for the page, hidden ones included, set in AddHead; a value of 1
        /// makes labels stretch instead of taking fixed widths.
        /// </summary>
        int ColumnCount;

        public SelectorPage2()
        {
            InitializeComponent();
        }
        /// <summary>
        /// A single record always asks Init to load, so rows come from the API URL when one is set.
        /// </summary>
        public SelectorPage2(ProgramSettings pro, string pageid, Dictionary<string, string> data = null) : base(pro, pageid, data)
        {
            InitializeComponent();
            Data = data;
            Init(true);
        }
        /// <summary>
        /// With exactly one record it becomes Data and rows are fetched; with, say, three records
        /// those three are shown as given and nothing is fetched.
        /// </summary>
        public SelectorPage2(ProgramSettings pro, string pageid, List<Dictionary<string, string>> datas = null) : base(pro, pageid, datas)
        {
            InitializeComponent();
            if (!Datas.IsNull())
            {
                Data = Datas[0];
                if (Datas.Count == 1)
                    Init(true);
                else
                    Init();
            }
            else
                Init();
        }

        /// <summary>
        /// Holds one model per row, in row order; the header checkbox and Submit both use it.
        /// </summary>
        ObservableCollection<SelectorModel> _Datas = new ObservableCollection<SelectorModel>();
        /// <summary>
        /// Callers cannot await this async void method; errors are logged, and the progress
        /// indicator is closed after the catch either way.
        /// </summary>
        public async void Init(bool loadData = false)
        {
            try
            {
                MessageBox.OpenProgress(null, "Init");
                // Runs first because it may replace Headers and Items, which the later steps fill.
                LoadXaml();

                var p = Pro.PageSettings[PageID];
                if (loadData && !p.ApiUrl.IsNull())
                {
                    // The URL template is filled from the current Data and page id, and the result
                    // replaces Datas.
                    var url = p.ApiUrl.Format(Data, PageID);
                    Datas = await A.Request.GetListAsync(url);
                }
                this.Title = p.PageName;

                AddHead();
                Datas.Each(d => AddRow(d));
                IsOnReady();
            }
            catch (Exception e) { e.WriteError(); }
            MessageBox.CloseProgress("Init");
        }

        public void AddHead()
        {
            var cb = AddCheckBox(Headers);
            // Sets every row model present at the time of the change; the two-way bindings then
            // update the row checkboxes.
            cb.Changed += (s, e) => _Datas.Each(d => d.IsChecked = cb.IsChecked);
            var fields = Pro.Fields[PageID].Values;
            ColumnCount = fields.Count;
            fields.Each(fs =>
            {
                if (!fs.IsVisible)
                    return;
                AddLabel(Headers, fs);
            });
        }

        public void AddRow(Dictionary<string, string> data)
        {
            // A divider goes between rows, never before the first row.
            if (Items.Children.Count > 0)
                Items.Children.Add(new BoxView
                {
                    HeightRequest = 1,
                    BackgroundColor = GlobalStyle.LineColor
                });

            var m = new SelectorModel { Data = data };
            _Datas.Add(m);
            // Rows use the header's height so the columns line up.
            var layout = new StackLayout { Orientation = StackOrientation.Horizontal, Spacing = 0, HeightRequest = Headers.HeightRequest };
            Items.Children.Add(layout);

            var cb = AddCheckBox(layout, data);
            cb.BindingContext = m;
            // Two-way binding: select-all reaches the checkbox through the model, and taps reach
            // the model that Submit reads.
            cb.SetBinding(CheckBox.IsCheckedProperty, "IsChecked", BindingMode.TwoWay);
            Pro.Fields[PageID].Values.Each(fs =>
            {
                if (!fs.IsVisible)
                    return;
                AddLabel(layout, fs, data);
            });
        }

        public CheckBox AddCheckBox(Layout<View> layout, Dictionary<string, string> data = null)
        {
            CheckBox cb;
            if (CheckBoxXaml.IsNull())
            {
                var subLayout = new StackLayout();
                cb = new CheckBox { Margin = new Thickness(10, 0, 0, 0), HorizontalOptions = LayoutOptions.CenterAndExpand, VerticalOptions = LayoutOptions.CenterAndExpand };
                subLayout.Children.Add(cb);
                layout.Children.Add(subLayout);
            }
            else
            {
                try
                {
                    // Formatted with the row data, which is null for the header; the first child
                    // is taken as the checkbox.
                    var subLayout = new StackLayout().LoadFromXaml(CheckBoxXaml.Format(data));
                    cb = subLayout.Children[0] as CheckBox;
                    layout.Children.Add(subLayout);
                }
                catch (Exception e) { e.WriteError(); CheckBoxXaml = null; return AddCheckBox(layout, data); }
            }
            return cb;
        }

        public void AddLabel(Layout<View> layout, FieldSettings fs, Dictionary<string, string> data = null, Color? textColor = null)
        {
            string text;
            // Without data this is a header label showing the field name; otherwise FormatParse is
            // used if set, else the field's value.
            if (data == null)
                text = fs.Name;
            else if (!fs.FormatParse.IsNull())
                text = fs.FormatParse.Format(data, fs.PageID);
            else
                text = fs.GetText<string>(data);

            if (LabelXaml.IsNull())
            {
                var label = new Label
                {
                    TextColor = textColor == null ? GlobalStyle.TextColor : textColor.Value,
                    HorizontalTextAlignment = TextAlignment.Center,
                    VerticalTextAlignment = TextAlignment.Center,
                    VerticalOptions = LayoutOptions.CenterAndExpand,
                    Text = text
                };
                // A single column centres and expands; otherwise the width is fs.Width, or 120
                // when it is 0 or negative.
                if (ColumnCount == 1)
                {
                    label.HorizontalOptions = LayoutOptions.CenterAndExpand;
                    label.Margin = new Thickness(0, 0, 5, 0);
                }
                else
                    label.WidthRequest = fs.Width > 0 ? fs.Width : 120;
                layout.Children.Add(label);
            }
            else
            {
                // The template is first filled from the row data, then string.Format puts the
                // label text into its {0} placeholder.
                var subLayout = new StackLayout().LoadFromXaml(string.Format(LabelXaml.Format(data), text));
                subLayout.WidthRequest = fs.Width > 0 ? fs.Width : 120;
                layout.Children.Add(subLayout);
            }
        }

        public void AddLine(Layout<View> layout)
        {
            layout.Children.Add(new BoxView { WidthRequest = 1, BackgroundColor = GlobalStyle.LineColor });
        }

        void Scroll2_Scrolled(object sender, ScrolledEventArgs e)
        {
            // Copies only the horizontal offset and keeps Scroll1's vertical position.
            Scroll1.ScrollToAsync(e.ScrollX, Scroll1.ScrollY, false);
        }

        /// <summary>
        /// Nothing to refresh; the rows are only built in Init.
        /// </summary>
        public override Task RefreshCurrent(Dictionary<string, string> data = null)
        {
            return Task.CompletedTask;
        }

        public override Task RefreshData(Dictionary<string, string> data = null)
        {
            return Task.CompletedTask;
        }

        private void BtnSubmit_Clicked(object sender, EventArgs e)
        {
            // Not awaited; Submit catches and logs its own errors.
            Submit();
        }

        async Task Submit()
        {
            try
            {
                MessageBox.OpenProgress(null, "Submit");
                // With no settings for this page, the progress indicator is closed here because
                // this return skips the last line.
                var p = Pro?.PageSettings.Get2(PageID);
                if (p == null)
                {
                    MessageBox.CloseProgress("Submit");
                    return;
                }
                // When ApiUrl2 is empty, each checked record runs the AfterSave events and
                // triggers; otherwise it is POSTed to ApiUrl2.
                await Common.TaskRun(() =>
                {
                    _Datas.Each(d =>
                    {
                        if (d.IsChecked)
                        {
                            var url = p.ApiUrl2;
                            if (url.IsNull())
                            {
                                p.RunCustomEvents(EventType.AfterSave, d.Data);
                                p.Trigger.RunTriggersAsync(TriggerType.AfterSave, d.Data);
                            }
                            else
                                A.Request.RequestUrl(url, d.Data, "POST");
                        }
                    });
                });
                // A configured next page opens in edit mode with this page's Data; otherwise a
                // success page is shown, then ReturnToList is called.
                var nextpage = p.NextPage;
                if (nextpage != null)
                {
                    nextpage.State = DataState.Edit;
                    await Navigation.PushAsync(nextpage.GetPage(Data));
                }
                else
                {
                    await Navigation.PushAsync(new SuccessPage(p, Data));
                    Common.ReturnToList(null);
                }
                // Taken off the stack so that Back skips this page.
                Navigation.RemovePage(this);
            }
            catch (Exception e) { e.WriteError(); }
            MessageBox.CloseProgress("Submit");
        }

        void LoadXaml()
        {
            try
            {
                // An optional page override replaces the whole content, so the named controls are
                // looked up again and their handlers attached again.
                var xaml = Pro.Xaml.GetPageXaml("SelectorPage2");
                if (!xaml.IsNull())
                {
                    Content = new StackLayout().LoadFromXaml(xaml.Format(Data));
                    BtnSubmit = Content.FindByName<Button>("BtnSubmit");
                    Scroll1 = Content.FindByName<ScrollView>("Scroll1");
                    Scroll2 = Content.FindByName<ScrollView>("Scroll2");
                    Headers = Content.FindByName<StackLayout>("Headers");
                    Items = Content.FindByName<StackLayout>("Items");
                    BtnSubmit.Clicked += BtnSubmit_Clicked;
                    Scroll2.Scrolled += Scroll2_Scrolled;
                }
                // The row templates are read whether or not the page itself was overridden.
                CheckBoxXaml = Common.Xaml.GetXaml("Selector2CheckBox");
                LabelXaml = Common.Xaml.GetXaml("Selector2Label");
                AddTopLine(Main);
                // Looks up a page-specific submit caption and keeps the current text as the
                // default.
                BtnSubmit.Text = Pro.Xaml.GetText(PageID + "Submit", BtnSubmit.Text);
            }
            catch (Exception e) { e.WriteError(); }
        }
    }
}
