/*
 * Shows a list of records as rows, each built from a configured item XAML filled with the record's
 * values, or else from a default item view bound to the page's label fields. Outside selection
 * mode, tapping a row stores it as CurrentData, opens the next page for it and registers
 * RefreshItem for AfterSave. RefreshItem then reloads that record and swaps its row in place. Once
 * the select button is pressed, taps and checkboxes add or remove records in SelectedDatas, and
 * the execute button hands that list to an execution page. Datas and ListLayout.Children are kept
 * in the same order, and RefreshItem relies on that.
 */
using WelretraCommon;
using WelretraCommon.Essentials;
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ObdeTec.Views.Api
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SelectorPage : IContentPage
    {
        /// <summary>
        /// Holds the same dictionary instances as Datas. Dictionary uses reference equality, so
        /// Remove drops exactly the record whose row was unchecked.
        /// </summary>
        private List<Dictionary<string, string>> SelectedDatas = new List<Dictionary<string, string>>();
        /// <summary>
        /// Set to true only by SelectBtn_Clicked and never reset here, so once selection starts,
        /// row taps toggle checkboxes instead of navigating.
        /// </summary>
        bool IsSelectorMode;
        /// <summary>
        /// Raw item XAML with the CheckBox tag rewritten by LoadXaml. When null, AddItem falls back
        /// to the default item view.
        /// </summary>
        string ItemXaml;
        /// <summary>
        /// Built once, on the first row that uses the default item view, and reused for every later
        /// row.
        /// </summary>
        DataTemplate ItemTemplate;
        IEnumerable<FieldSettings> ItemFields;

        public SelectorPage(ProgramSettings pro, string pageid, List<Dictionary<string, string>> datas) : base(pro, pageid, datas)
        {
            InitializeComponent();
            try
            {
                PageTitle.Text = Pro.PageSetting.PageName;
                Init();
                // Other code can reach this page through the "Page_" + pageid channel. Only a
                // RefreshItem call carrying a successful ApiDatas has any effect.
                MyMessagingCenter.Subscribe(this, "Page_" + pageid, (ca) =>
                {
                    try
                    {
                        if (ca.MethodName == "RefreshItem")
                        {
                            if (ca.ApiDatas?.IsSuccess == true)
                            {
                                RefreshItem(ca.ApiDatas);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        WelretraCommon.Essentials.Common.WriteError(ex);
                        // A failing handler unsubscribes the page, so later messages on this
                        // channel are ignored.
                        MyMessagingCenter.Remove(this, "Page_" + pageid);
                    }
                });
            }
            catch (Exception ex)
            {
                WelretraCommon.Essentials.Common.WriteError(ex);
            }
            // Runs even if setup threw, so the progress indicator is closed either way.
            MessageBox.CloseProgress();
        }

        public override void Init()
        {
            try
            {
                // Init can run again, so old rows are cleared before the list is rebuilt from
                // Datas.
                ListLayout.Children.Clear();
                LoadXaml();
                // Page-level fields are filled from the first record only. With no records this
                // step is skipped.
                if (Datas.Count > 0) Pro.SetLayoutValues(PageID, Content, Datas[0]);
                AddCustomControls(TopLayout);
                foreach (var d in Datas)
                {
                    AddItem(d);
                }
                IsOnReady();
            }
            catch (Exception ex)
            {
                WelretraCommon.Essentials.Common.WriteError(ex);
            }
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            ObdeTec.Common.PageInfo.CurrentPage = this;
            // Clears the return target that Row_Clicked set before navigating away, now that this
            // page is showing again.
            Pro.ReturnPage = null;
        }

        private void AddItem(Dictionary<string, string> d, int index = -1)
        {
            try
            {
                // True only while a row tap is toggling the checkbox. If setting IsChecked raises
                // Changed, this flag stops that handler from adding or removing the record a
                // second time.
                bool isRowClicked = false;
                View view;
                if (!ItemXaml.IsNull())
                {
                    // The template text is filled with this record's values and the page id before
                    // it is parsed into a view.
                    var xaml = StringFormat.Format(ItemXaml, d, PageID);
                    view = new StackLayout().LoadFromXaml(xaml);
                }
                else
                {
                    view = Common.PageXaml.XamlView("SelectorItem");
                    if (ItemTemplate == null)
                    {
                        // Only label fields are shown in the default row, and ParseData uses the
                        // same field set to shape the bound data.
                        ItemFields = Pro.PageSetting.Fields.Values.Where(f => f.ControlType == ControlType.Label);
                        ItemTemplate = AppExtend.CreateItemTemplate(ItemFields);
                    }
                    if (view.FindByName("Main") is Layout<View> layout)
                    {
                        layout.Children.Add(AppExtend.CreateView(ItemTemplate));
                    }
                    view.BindingContext = new IModel() { Data = AppExtend.ParseData(d, ItemFields) };
                }

                var check = AppExtend.FindView<ObdeTec.Controls.CheckBox>(view);
                // A direct checkbox change reports the new state without toggling it again
                // (changeCheck false).
                check.Changed += (s, e) =>
                {
                    if (!isRowClicked)
                        Row_Clicked(d, check, false);
                };
                view.Clicked(() =>
                {
                    isRowClicked = true;
                    Row_Clicked(d, check, true);
                    isRowClicked = false;
                });

                // Stripes the rows by the child count before insertion. For example, the second
                // row added sees a count of 1 and turns white, while the third sees 2 and keeps
                // its default color.
                if (ListLayout.Children.Count % 2 != 0)
                    view.BackgroundColor = Color.White;
                if (index >= 0)
                    ListLayout.Children.Insert(index, view);
                else
                    ListLayout.Children.Add(view);
            }
            catch (Exception ex)
            {
                WelretraCommon.Essentials.Common.WriteError(ex);
            }
        }

        private void Execute(List<Dictionary<string, string>> datas = null)
        {
            try
            {
                // The execute button passes no list, so the current selection is used. Nothing
                // happens when nothing is selected.
                if (datas == null)
                    datas = SelectedDatas;
                if (datas.Count == 0) return;
                var p = Pro.PageSettings.Get2(PageID);
                PageSettings pro = null;
                // With more than one next page, the second one is the target. Otherwise
                // NextPageID2 is tried, then the page with id "Execute".
                if (p.NextPages.Count > 1)
                {
                    //分开处理和处理列表页面跳到执行页面
                    pro = p.NextPages[1];
                }
                else
                {
                    var refpage = Pro.PageSettings.Get2(p.NextPageID2);
                    pro = refpage != null ? refpage : Pro.PageSettings.Get2("Execute");
                }
                if (pro == null) return;
                pro.State = DataState.New;
                // The target page is created from the first listed record, or from the page's own
                // Data when the list is empty, and then receives the whole selection as its Datas.
                var data = Datas.Count > 0 ? Datas[0] : Data;
                var page = pro.GetPage(data);
                page.Datas = datas;
                Navigation.PushAsync(page);
            }
            catch (Exception ex)
            {
                WelretraCommon.Essentials.Common.WriteError(ex);
            }
        }

        private void Row_Clicked(Dictionary<string, string> d, ObdeTec.Controls.CheckBox c, bool changeCheck = false)
        {
            try
            {
                if (IsSelectorMode)
                {
                    if (changeCheck)
                        c.IsChecked = !c.IsChecked;
                    if (c.IsChecked)
                        SelectedDatas.Add(d);
                    else
                        SelectedDatas.Remove(d);
                    ChangeText();
                }
                else
                {
                    // CurrentData is what RefreshItem reloads after the next page saves.
                    Pro.PageSetting.Data = CurrentData = d;
                    var page = Pro.PageSetting.NextPage?.GetPage(d);
                    if (page == null) return;
                    Pro.ReturnPage = this;
                    Navigation.PushAsync(page);
                    // RefreshItem removes this handler again when it runs, so each navigation adds
                    // one refresh.
                    Pro.Event.AddEvent(EventType.AfterSave, RefreshItem);
                }
            }
            catch (Exception ex)
            {
                WelretraCommon.Essentials.Common.WriteError(ex);
            }
        }

        public async void RefreshItem(ApiDatas d)
        {
            try
            {
                Pro.Event.RemoveEvent(EventType.AfterSave, RefreshItem);
                // The row index comes from the record's position in Datas. If CurrentData is not
                // in Datas, IndexOf returns -1, RemoveAt throws, and the error is logged without
                // changing anything.
                int index = Datas.IndexOf(CurrentData);
                var p = Pro.PageSettings.Get2(PageID);
                // A page with no API url of its own borrows the list page's url for the reload.
                if (p.ApiUrl.IsNull())
                    p.ApiUrl = Common.PageInfo.ListPage.PageSetting.ApiUrl;
                var data = await A.Request.GetData(Pro, CurrentData, PageID, true);
                // Datas and the row views are replaced at the same index, so the refreshed row
                // stays in its place in the list.
                Datas.RemoveAt(index);
                Datas.Insert(index, data);
                ListLayout.Children.RemoveAt(index);
                AddItem(data, index);
            }
            catch (Exception ex)
            {
                WelretraCommon.Essentials.Common.WriteError(ex);
            }
        }

        void AllSelect_StateChanged(object sender, ValueEventArgs e)
        {
            try
            {
                // When unselecting, the list is emptied first; records are added only through each
                // checkbox's Changed handler, so nothing here adds records directly.
                bool b = (bool)e.ValueObj;
                if (!b) SelectedDatas.Clear();
                foreach (var child in ListLayout.Children)
                {
                    // Each row's checkbox handler updates SelectedDatas as its state changes.
                    AppExtend.FindView<ObdeTec.Controls.CheckBox>(child).IsChecked = b;
                }
                ChangeText();
            }
            catch (Exception ex)
            {
                WelretraCommon.Essentials.Common.WriteError(ex);
            }
        }

        void SelectBtn_Clicked(object sender, EventArgs e)
        {
            try
            {
                IsSelectorMode = true;
                SelectBtn.IsVisible = false;
                AllSelect.IsVisible = true;
                AllSelectLabel.IsVisible = true;
                foreach (var child in ListLayout.Children)
                {
                    AppExtend.FindView<ObdeTec.Controls.CheckBox>(child).IsVisible = true;
                }
                ChangeText();
            }
            catch (Exception ex)
            {
                WelretraCommon.Essentials.Common.WriteError(ex);
            }
        }

        void ExecuteBtn_Clicked(object sender, EventArgs e)
        {
            Execute();
        }

        private void ChangeText()
        {
            // The button label shows how many records are currently selected.
            ExecuteBtn.Text = $"(已選{SelectedDatas.Count}件)處理此單";
        }

        private void LoadXaml()
        {
            try
            {
                ItemXaml = Pro.Xaml.GetXaml("SelectorItem");
                if (ItemXaml != null)
                {
                    // Turns the plain CheckBox tag into the app's own control, so
                    // FindView<ObdeTec.Controls.CheckBox> can find it in each row.
                    ItemXaml = ItemXaml.Replace("CheckBox", "my:CheckBox xmlns:my='clr-namespace:ObdeTec.Controls;assembly=ObdeTec' ");
                }
                // An optional page layout replaces the compiled content. The named controls are
                // then looked up again and their handlers reattached, so the rest of the page
                // works with the new layout's controls.
                var str = Pro.Xaml.GetPageXaml("ProSelectoPage");
                if (!str.IsNull())
                {
                    Content = new StackLayout().LoadFromXaml(StringFormat.Format(str, Data));
                    SelectBtn = Content.FindByName<ObdeTec.Controls.IconButton>("SelectBtn");
                    SelectBtn.Clicked += SelectBtn_Clicked;
                    AllSelect = Content.FindByName<ObdeTec.Controls.CheckBox>("AllSelect");
                    AllSelect.Changed += AllSelect_StateChanged;
                    ExecuteBtn = Content.FindByName<Button>("ExecuteBtn");
                    ExecuteBtn.Clicked += ExecuteBtn_Clicked;
                    AllSelectLabel = Content.FindByName<Label>("AllSelectLabel");
                    ListLayout = Content.FindByName<StackLayout>("ListLayout");
                    TopLayout = Content.FindByName<StackLayout>("TopLayout");
                }
                // The configured text keyed by page id is used, with the control's current text as
                // the fallback.
                SelectBtn.Text = Pro.Xaml.GetText($"{PageID}Select", SelectBtn.Text);
                AllSelectLabel.Text = Pro.Xaml.GetText($"{PageID}AllSelect", AllSelectLabel.Text);
            }
            catch (Exception ex)
            {
                WelretraCommon.Essentials.Common.WriteError(ex);
            }
        }
    }
}
