/*
 * Loads records from the API for this page and shows each as a row with one score control, a radio
 * group or a rating, bound to a ScoreData kept in Items. Init builds the whole page: it loads the
 * templates, fetches Datas, finds the score field, builds rows (optionally under group headers)
 * and picks the pages used for row detail and for the next step. The all-select button cycles
 * every row through the score field's default values. Row_Click opens a detail page and registers
 * Refresh_Current on AfterSave so the edited row is rebuilt in place; OnAppearing removes that
 * handler on return. BtnNext subscribes SaveDatas to BeforeSave, which sends each changed row
 * through Update.
 */
using ObdeTec.Controls;
using WelretraCommon;
using WelretraCommon.Essentials;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ObdeTec.Views.Api
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ScoreListPage : IContentPage
    {
        /// <summary>
        /// The first CheckBox or Rating field found in Pro.Field. When null, rows get no score
        /// control and the all-select button does nothing.
        /// </summary>
        FieldSettings CheckField;
        /// <summary>
        /// Per-page row template. When it is set it takes precedence, and PageItemXaml is never
        /// loaded.
        /// </summary>
        string ItemXaml;
        string PageItemXaml;
        /// <summary>
        /// Group header template; when empty, GroupDatas makes plain Labels instead.
        /// </summary>
        string GroupXaml;

        /// <summary>
        /// Target page ids, both chosen at the end of Init: ItemPageID is used by Row_Click and
        /// ExecutePageID by BtnNext.
        /// </summary>
        string ItemPageID;
        string ExecutePageID;
        /// <summary>
        /// One ScoreData per built row, in build order. A rebuilt row reuses its entry, so
        /// RefreshCurrent adds no duplicate.
        /// </summary>
        List<ScoreData> Items = new List<ScoreData>();
        /// <summary>
        /// Label fields, used to render each row's content.
        /// </summary>
        List<FieldSettings> ItemFields = new List<FieldSettings>();
        /// <summary>
        /// The row whose detail page is open; RefreshCurrent swaps its view.
        /// </summary>
        ScoreData Current;
        /// <summary>
        /// Maps score values to icon names; filled only when CheckField.Icon holds JSON.
        /// </summary>
        Dictionary<string, string> Icons = new Dictionary<string, string>();

        /// <summary>
        /// Position in the comma-separated DefaultValue list used by the next all-select press.
        /// </summary>
        int CurrentIndex = 0;

        public ScoreListPage(ProgramSettings pro, string pageid, Dictionary<string, string> data) : base(pro, pageid, data)
        {
            InitializeComponent();

            // An unknown page id leaves the page untitled and without rows.
            if (!Pro.PageSettings.ContainsKey(PageID))
                return;
            
            this.PageTitle.Text = pro.PageSettings[PageID].PageName;
            // Registers the page as current before Init, so the page can be reached while it is
            // still loading.
            Common.PageInfo.CurrentPage=this;
            this.Init();
        }

        /// <summary>
        /// This is async void, so any failure is handled by the catch below, which logs the error
        /// and removes the page. The progress box is closed after the catch, so it closes on both
        /// paths.
        /// </summary>
        public async override void Init()
        {
            try
            {
                MessageBox.OpenProgress(null, "Init");
                this.ListLayout.Children.Clear();
                
                this.LoadXaml();

                this.AddTopLine(this.Main);
                this.AddCustomControls(TopLayout);

                // Datas holds one dictionary per record; later steps read it to build rows or
                // groups.
                Datas = await A.Request.RequestApiAsync(Pro.PageSettings.Get2(PageID), Data);

                //分數欄位
                FieldSettings groupField = null;                
                // Sorts the fields: the first score field becomes CheckField, Label fields form
                // the row content, and any other field may become the group field.
                Pro.Field.Values.Each(f =>
                {
                    switch(f.ControlType)
                    {
                        case ControlType.CheckBox:
                        case ControlType.Rating:
                            if(CheckField==null)
                            {
                                CheckField = f;
                                // Name and DefaultValue are parallel comma lists, so entry 0 names
                                // the first value the button applies.
                                AllButton.Text = CheckField.Name.Split(',')[0];
                                if (CheckField.Icon.IsNull())
                                {
                                    // With no icon configured, a default pair is set and its first
                                    // entry goes on the button.
                                    CheckField.Icon = "icon_checkbox_status_correct,icon_checkbox_status_error";
                                    AllButton.Source = ApiFile.Parse(CheckField.Icon.Split(',')[0]).Url;
                                }
                                else if (CheckField.Icon.IsJson())
                                {
                                    // A JSON Icon is read as a value-to-icon map; the button shows
                                    // the icon of the first original default value, if any.
                                    Icons = CheckField.Icon.ToDictionary();
                                    string icon = null;
                                    var vs = CheckField.OriginalDefaultValue?.Split(',');
                                    if (vs != null && vs.Length > 0)
                                        icon = Icons.Get(vs[0], null);
                                    if (!icon.IsNull())
                                        AllButton.Source = ApiFile.Parse(icon).Url; 
                                }
                            }
                            break;
                        case ControlType.Label:
                            this.ItemFields.Add(f);
                            break;
                        default:
                            // Because && binds tighter than ||, a Collection field always replaces
                            // groupField, so the last one wins, while an IsShowGrid field is taken
                            // only if none was chosen yet.
                            if (f.ControlType == ControlType.Collection || f.IsShowGrid && groupField == null)
                                groupField = f;
                            break;
                    }
                });                
                
                // A CheckBox score field needs its choice list before the radio groups are built,
                // so it is created here if empty.
                if(CheckField?.ControlType==ControlType.CheckBox && CheckField.Datas.IsNull())
                    CheckField.Datas = await CheckField.CreateDatasAsync();                                
                
                if(groupField==null)
                {
                    Datas.Each(d => {                    
                        this.ListLayout.Children.Add(BuildItem(d).Item);
                    });
                }
                else
                {
                    GroupDatas(groupField);
                }

                this.Pro.PageSetting.Trigger.RunTriggersAsync(TriggerType.Appearing);

                // Three cases. If NextPageID2 is set, it is the execute page and NextPageID
                // (falling back to CheckField.NextField) is the row page. If there is no score
                // field NextField, NextPageID is the row page and no execute page is set.
                // Otherwise NextPageID or "Execute" is the execute page and NextField is the row
                // page.
                if(!PageSetting.NextPageID2.IsNull())
                {
                    this.ExecutePageID = this.PageSetting.NextPageID2;
                    this.ItemPageID = this.PageSetting.NextPageID.Default(CheckField?.NextField);
                }
                else if(CheckField==null || CheckField.NextField.IsNull())
                {
                    this.ItemPageID = this.PageSetting.NextPageID;                    
                }
                else
                {
                    this.ExecutePageID = this.PageSetting.NextPageID.Default("Execute");
                    this.ItemPageID = this.CheckField?.NextField;
                }

                this.IsOnReady();
            }
            catch(Exception ex)
            {
                ex.WriteError();
                IContentPage.Remove(this.Pro.PageID);
            }
            MessageBox.CloseProgress("Init");
        }

        /// <summary>
        /// Buckets records by their display text for groupField, then emits, for each bucket, one
        /// header followed by its rows.
        /// </summary>
        void GroupDatas(FieldSettings groupField)
        {
            try
            {
                if (this.Datas.IsNull())
                    return;

                Dictionary<string, List<Dictionary<string, string>>> datas = new Dictionary<string, List<Dictionary<string, string>>>();
                foreach (var d in this.Datas)
                {
                    string text;
                    // Without a Format, the header text is the field's text for the record's raw
                    // value; with a Format, the whole record is formatted.
                    if (groupField.Format.IsNull())
                    {
                        var name = d.Get(groupField.Field, string.Empty);
                        text = groupField.GetText(name);
                    }
                    else
                        text = groupField.FormatParse?.Format(d);
                    if (!datas.ContainsKey(text))
                        datas[text] = new List<Dictionary<string, string>>();

                    datas[text].Add(d);
                }

                foreach (var group in datas.Keys)
                {
                    if (datas[group].Count == 0)
                        continue;

                    if (GroupXaml.IsNull())
                    {
                        Label label = new Label() { Text = group };
                        this.ListLayout.Children.Add(label);
                        if (groupField.FontSize > 0)
                            label.FontSize = groupField.FontSize;
                        if (groupField.TryGetColor(0, out Color color))
                            label.TextColor = color;
                    }
                    else
                        this.ListLayout.Children.Add(XamlSettingsExtend.LoadXaml(GroupXaml, datas[group][0], group));

                    foreach (var d in datas[group])
                    {
                        var view = BuildItem(d).Item;
                        // BuildItem can fail and leave Item null, so such rows are skipped here.
                        if (view != null)
                            this.ListLayout.Children.Add(view);                        
                    }
                }
            }
            catch (Exception ex)
            {
                ex.WriteError();
            }
        }

        /// <summary>
        /// Builds or rebuilds one row. With no scoreData, a new one is created and appended to
        /// Items. When RefreshCurrent passes an existing one, it is refilled without adding it
        /// again. Errors are logged and the ScoreData is still returned.
        /// </summary>
        private ScoreData BuildItem(Dictionary<string, string> d, ScoreData scoreData = null)
        {
            if(scoreData==null)
            {
                scoreData = new ScoreData();
                this.Items.Add(scoreData);
            }

            try
            {                
                View view;
                string xaml;

                // Template order: the per-page ItemXaml formatted with the record; else the shared
                // item template with its {0} slot emptied and its ItemContent filled from
                // ItemFields; else that shared template with the single Label field's text put
                // into {0}.
                if (!this.ItemXaml.IsNull())
                {
                    xaml = this.ItemXaml.Format(d);
                    view = AppExtend.XamlView(xaml);                    
                }
                else
                {
                    xaml = this.PageItemXaml.Replace("{0}", string.Empty);
                    view = new StackLayout().LoadFromXaml(xaml);
                    var ItemContent = view.FindByName<Layout<View>>("ItemContent");
                    var itemView = AppExtend.BuildItemTemplateContent(this.ItemFields, d);
                    if (ItemContent != null && itemView != null)
                    {
                        ItemContent.Children.Clear();
                        ItemContent.Children.Add(itemView);

                        var Selector = view.FindByName("Selector") as View;
                        // The selector's visibility follows the score field's IsVisible setting.
                        if (Selector != null && CheckField != null)
                            Selector.IsVisible = this.CheckField.IsVisible;
                    }
                    else
                    {
                        string item = null;
                        var one = ItemFields.One();
                        if (one != null)
                            item = one.Format.IsNull() ? d.Get(one.Field).Name(one.DisplayField) : one.Format.Format(d);
                        // When no single field gives text, a fixed placeholder text fills the
                        // slot.
                        xaml = this.PageItemXaml.Replace("{0}", item.Default("無內容")).Format(d);
                        view = new StackLayout().LoadFromXaml(xaml);
                    }
                }
                var selector = view.FindByName<Layout<View>>("Selector");

                scoreData.Item = view;
                scoreData.Layout = selector;
                scoreData.Data = d;
                // OrgValue keeps the score value the record had when the row was built.
                scoreData.OrgValue = CheckField == null ? null : d.Get(CheckField.Field)?.Value(CheckField.ValueField);
                view.BindingContext = scoreData;

                // If the selector starts hidden, tapping a row hides every row's selector and
                // shows this one, so only one is open at a time.
                if (!selector.IsVisible)
                {
                    view.FindByName<StackLayout>("Row").Clicked(() =>
                    {
                        this.Items.Each(item => { item.Layout.IsVisible = false; });
                        selector.IsVisible = true;
                    });
                }
                var btn = selector.FindByName<ImageButton>("EditBtn");
                btn.Clicked += (s, e) => {
                    this.Row_Click(scoreData);
                };

                if(CheckField != null)
                {
                    // The record's current score value seeds the new control.
                    var value = CheckField.GetValue<string>(d);
                    if (CheckField.ControlType == ControlType.CheckBox)
                    {
                        var radio = new CheckButtonGroup(CheckField)
                        {
                            Mode = CheckButtonGroup.CheckButtonGroupMode.Radio,
                            FontSize = this.CheckField.FontSize <= 0 ? 12 : this.CheckField.FontSize
                        };
                        selector.Children.Add(radio);


                        scoreData.Items.Add(new ScoreControlData()
                        {
                            Value = value,
                            Radio = radio
                        });
                        // With no recorded value, both the ScoreData and the radio take the first
                        // default; for example, DefaultValue "1,0" gives "1".
                        if (value.IsNull())
                            scoreData.Value = radio.Value = this.CheckField.DefaultValue?.Split(',').One();
                        else
                            radio.Value = value;

                        radio.Changed += (s, e) => {
                            this.Radio_Changed(scoreData, e.Value);
                        };
                    }
                    else
                    {
                        Controls.Rating rat = new Controls.Rating(CheckField) { Value = value };
                        rat.ValueChanged += (s, e) =>
                        {
                            this.Rating_Changed(scoreData, s as Controls.Rating);
                        };

                        selector.Children.Add(rat);
                        scoreData.Items.Add(new ScoreControlData()
                        {
                            Value = value,
                            Rating = rat
                        });
                    }
                }
                
            }
            catch (Exception ex)
            {
                ex.WriteError();
            }

            return scoreData;

        }

        /// <summary>
        /// Looks up the icon in the program's XAML settings first, then in Icons. The new value
        /// goes to both the ScoreData and its record, so SaveDatas and BtnNext send it.
        /// </summary>
        private void Rating_Changed(ScoreData sd, Controls.Rating rat)
        {
            string icon = Pro.Xaml.GetIcon(rat.Value);
            if (icon.IsNull())
                icon = this.Icons.Get(rat.Value);
            if (!icon.IsNull())
                sd.Icon.Source = ApiFile.Parse(icon).Url;

            sd.Value = sd.Data[CheckField.Field] = rat.Value;
        }

        /// <summary>
        /// Same as Rating_Changed, for a radio group value.
        /// </summary>
        private void Radio_Changed(ScoreData sd, string v)
        {           
            string icon = Pro.Xaml.GetIcon(v);
            if (icon.IsNull())
                icon = this.Icons.Get(v);
            if (!icon.IsNull())
                sd.Icon.Source = ApiFile.Parse(icon).Url;

            sd.Value = sd.Data[CheckField.Field] = v;            
        }

        /// <summary>
        /// Falls back to the second NextPages entry when ItemPageID finds no page; with neither,
        /// the tap does nothing.
        /// </summary>
        private void Row_Click(ScoreData sd)
        {
            var page = this.Pro.PageSettings.Get2(this.ItemPageID);
            if (page == null && this.Pro.PageSetting.NextPages.Count > 1)
                page = this.Pro.PageSetting.NextPages[1];
            if (page == null)
                return;

            Pro.ReturnPage = this;
            this.Current = sd;
            this.CurrentData = sd.Data;

            // Handler lives only while the detail page is open; OnAppearing removes it when this
            // page shows again.
            this.Pro.Event.AddEvent(EventType.AfterSave, (Action<ApiDatas>)this.Refresh_Current);
            this.Navigation.PushAsync(page.GetPage(sd.Data));
        }

        private void Refresh_Current(ApiDatas data)
        {            
            RefreshCurrent(data.Data);
        }

        /// <summary>
        /// Merges the saved values into CurrentData, which is Current's record. It then rebuilds
        /// Current's view and puts it back at the same index, so the row keeps its place in the
        /// list.
        /// </summary>
        public override Task RefreshCurrent(Dictionary<string, string> data = null)
        {
            if (data != null)
            {                                
                foreach (var d in data.Keys)
                {                    
                    this.CurrentData[d] = data[d];
                }                             

                var views = this.ListLayout.Children;
                int index = views.IndexOf(this.Current.Item);
                views.Remove(this.Current.Item);

                views.Insert(index, this.BuildItem(this.CurrentData, this.Current).Item);
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Each press applies the next default value to every row, wrapping around. Example:
        /// DefaultValue "1,0": the first press applies "1" and sets CurrentIndex to 1, the second
        /// applies "0", and the third finds 2 &gt;= 2, resets to 0 and applies "1" again.
        /// </summary>
        private void AllSelect_Clicked(object sender, EventArgs e)
        {            
            if (CheckField == null)
                return;

            try
            {
                var vs = CheckField.DefaultValue.Split(',');
                if(CurrentIndex>=vs.Length)
                    CurrentIndex=0;
                var dv = vs[CurrentIndex];
                this.AllButton.Text = CheckField.Name.Split(',')[CurrentIndex];

                string icon = null;
                // With a JSON icon map, the icon is found by value; otherwise it is taken by
                // position from the comma list.
                if (this.Icons.Count > 0)
                {
                    icon = this.Icons.Get(dv);                    
                }
                else
                    icon = CheckField.Icon.Split(',').ElementAtOrDefault(CurrentIndex);
                if (!icon.IsNull())
                    this.AllButton.Source = ApiFile.Parse(icon).Url;

                CurrentIndex++;

                if (CheckField.ControlType == ControlType.CheckBox)
                {
                    // Writes the value into every record and into each row's controls, and changes
                    // ScoreData.Value only for controls that held a different value.
                    this.Items.Each(d =>
                    {
                        var value = d.Data.Get(this.CheckField.ValueField);
                        d.Data[CheckField.Field] = dv;
                        d.Items.Each(d2 => {
                            if (d2.Radio.Value != dv)
                                d.Value = d2.Radio.Value = dv;
                        });
                    });
                }
                else
                {
                    this.Items.Each(d =>
                    {
                        d.Data[CheckField.Field] = dv;
                        d.Items.Each(d2 =>
                        {
                            if (d2.Rating.Value == dv)
                                return;
                            d.Value = d2.Rating.Value = dv;
                        });
                    });
                }
            }
            catch (Exception ex)
            {
                ex.WriteError();
            }
        }

        private void BtnPre_Clicked(object sender, EventArgs e)
        {            
            this.Navigation.PopAsync();
        }

        /// <summary>
        /// Opens the execute page in edit mode with this page as its previous page. It first
        /// subscribes SaveDatas to BeforeSave and, on a background task, replaces Datas with the
        /// current records of all rows.
        /// </summary>
        private void BtnNext_Clicked(object sender, EventArgs e)
        {
            var page = this.Pro.PageSettings.Get2(this.ExecutePageID);
            if (page == null)
                return;
            page.PrePageID = this.PageID;
            page.State = DataState.Edit;

            MyMessagingCenter.Subscribe(
                this, 
                EventType.BeforeSave, 
                cb =>
                { this.SaveDatas(); });

            Task.Run(() => {
                var datas = new List<Dictionary<string, string>>();
                this.Items.Each(sd => datas.Add(sd.Data));

                this.Datas = datas;
            });
            
            this.Navigation.PushAsync(page.GetPage(this.Data, true));
        }

        /// <summary>
        /// Does nothing without update permission. Otherwise, each changed row's record is combined
        /// with the page's non-score default values, sent through Update, and then AfterSave custom
        /// events run with that record.
        /// </summary>
        private void SaveDatas()
        {
            if (this.Pro.ApiPermission.AllowUpd == false)
                return;

            var page = this.Pro.PageSettings.Get2(PageID);
            Dictionary<string, string> values = new Dictionary<string, string>();
            foreach (var f in page.Fields.Values)
            {
                // Score fields (Rating, CheckBox) are left out here, so a default value never
                // overwrites a score.
                if (f.ControlType == ControlType.Rating || f.ControlType == ControlType.CheckBox)
                    continue;

                // Only fields whose DefaultType is not None add a value.
                if (f.DefaultType != DefaultType.None)
                    values[f.Field] = f.DefaultValue;
            }

            this.Items.Each(async sd =>
            {                
                if (!sd.IsChanged)
                    return;

                var data = sd.Data.Blend(values);

                await A.Request.Update(data, PageID);

                page.RunCustomEvents(EventType.AfterSave, sd.Data);
            });
        }

        /// <summary>
        /// Coming back to this page removes the AfterSave handlers added for the detail page and
        /// clears ReturnPage.
        /// </summary>
        protected override void OnAppearing()
        {
            base.OnAppearing();
            Pro.Event.RemoveEvent(EventType.AfterSave, this.SaveDatas);
            Pro.Event.RemoveEvent(EventType.AfterSave, (Action<ApiDatas>)this.Refresh_Current);
            Pro.ReturnPage = null;
        }

        /// <summary>
        /// Picks the page template: program-specific "ScorePage", else the shared one. It also
        /// picks the row template (PageID + "Item", else the shared "ScoreItem") and the group
        /// template "ScoreGroup".
        /// </summary>
        void LoadXaml()
        {           
            var xaml = this.Pro.Xaml.GetXaml("ScorePage");
            if(xaml.IsNull())
                xaml = Common.PageXaml?.GetXaml("ScorePage"); //共用頁

            this.ItemXaml = this.Pro.Xaml.GetXaml(PageID + "Item");  //專用頁
            if(this.ItemXaml.IsNull())
                this.PageItemXaml = Common.PageXaml?.GetXaml("ScoreItem");  //共用項目頁
            this.GroupXaml = this.Pro.Xaml.GetXaml("ScoreGroup");  //共用頁
            // With a page template, the content is replaced by the template formatted with Data.
            // The named controls are looked up again and the button handlers attached, so all
            // later code uses the template's controls. Without one, the compiled XAML stays.
            if (!xaml.IsNull())
            {
                xaml = xaml.Format(this.Data);
                this.Content = AppExtend.XamlView(xaml);
                this.BtnPre = this.Content.FindByName<Button>("BtnPre");
                this.BtnPre.Clicked += this.BtnPre_Clicked;
                this.BtnNext = this.Content.FindByName<Button>("BtnNext");
                this.BtnNext.Clicked += this.BtnNext_Clicked;
                this.TagLabel = this.Content.FindByName<Label>("TagLabel");
                this.AllButton = this.Content.FindByName<IconButton>("AllButton");
                this.AllButton.Clicked += this.AllSelect_Clicked;
                this.TopLayout = this.Content.FindByName<StackLayout>("TopLayout");
                this.ListLayout = this.Content.FindByName<StackLayout>("ListLayout");
            }
            
            // Configured text, when present, overrides the tag label.
            var tag = Pro.Xaml.GetText("TagLabel");
            if (!tag.IsNull())
                this.TagLabel.Text = tag;
        }
    }
}
