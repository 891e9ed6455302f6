/*
 * An IconButton stores nearly all of its navigation settings in one Navigation object, Nav, and on
 * click asks Nav to navigate with the button's Data. Value and Data are written to both the base
 * control and Nav. Assigning Field fills in the mode, target, size and title. Attaching to a
 * parent sets Nav's parent, fills a missing PageID, applies permission-based visibility and
 * registers the events listed in Successed. If Value is empty at click time, a field script first
 * computes it.
 */
using WelretraCommon;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ObdeTec.Controls
{
    public class NavigationButton:IconButton, IDatas, IApiSetting
    {
        /// <summary>
        /// Nav is getter-only, so each button keeps one Navigation for its whole life.
        /// </summary>
        public Navigation Nav { get; } = new Navigation();
        public string ProID { get => Nav.ProID; set => Nav.ProID = value; }
        public string PageID { get => Nav.PageID; set => Nav.PageID = value; }
        public string XamlName { get => Nav.XamlName; set => Nav.XamlName = value; }
        public string NodeName { get => Nav.NodeName; set => Nav.NodeName = value; }
        public string NullDataMessage { get => Nav.NullDataMessage; set => Nav.NullDataMessage = value; }
        public string Title { get => Nav.Title; set => Nav.Title = value; }
        public bool IsAllowCache { get => Nav.IsAllowCache; set => Nav.IsAllowCache = value; }
        public bool IsAllowNullData { get => Nav.IsAllowNullData; set => Nav.IsAllowNullData = value; }
        public bool IsOpenProgress { get => Nav.IsOpenProgress; set => Nav.IsOpenProgress = value; }
        public bool IsBlendPageData { get => Nav.IsBlendPageData; set => Nav.IsBlendPageData = value; }
        public DataState? State { get => Nav.State; set => Nav.State = value; }
        public NavigationMode NavigationMode { get => Nav.Mode; set => Nav.Mode = value; }
        /// <summary>
        /// Nav.Value is assigned first, and that result is then stored in the base Value.
        /// </summary>
        public override string Value { get => base.Value; set => base.Value = Nav.Value = value; }
        public override Dictionary<string, string> Data { get => base.Data; set => base.Data = Nav.Data = value; }
        public List<Dictionary<string, string>> Datas { get => Nav.Datas; set => Nav.Datas = value; }
        public MyData InsertData { get => Nav.InsertData; set => Nav.InsertData = value; }
        public override ControlMapList Maps { get => Nav.Maps; protected set => Nav.Maps = value; }

        /// <summary>
        /// 檢查是否有這個程式權限pid
        /// </summary>
        public string Permission { get; set; }
        public string Successed { get; set; }
        /// <summary>
        /// Each assignment of Field reruns InitButton with the new settings.
        /// </summary>
        public override FieldSettings Field { get => base.Field; set { base.Field = value; InitButton(); } }
        public string Api { get => Nav.Api; set => Nav.Api = value; }
        public ApiBuilder ApiBuilder { get => Nav.ApiBuilder; set => Nav.ApiBuilder = value; }

        public NavigationButton():base()
        {
            Clicked += NavigationButton_Clicked;
        }
        public NavigationButton(FieldSettings fs) : base(fs)
        {
            Clicked += NavigationButton_Clicked;
        }

        /// <summary>
        /// Nav gets the current Parent before the base initialisation runs.
        /// </summary>
        protected override void Init()
        {
            Nav.Parent = Parent;
            base.Init();
        }

        private void InitButton()
        {
            try
            {
                if (Field == null) return;
                // PageID starts from NextField, with the page setting's NextPageID passed to
                // Default. The mode switch below may override it.
                PageID = Field.NextField.Default(Field.PageSetting?.NextPageID);
                // A Mode that does not parse leaves the current NavigationMode in place.
                if (Enum.TryParse(Field.Mode, out NavigationMode mode)) NavigationMode = mode;
                if (Field.Width > 0) WidthRequest = Field.Width;
                if (Field.Height > 0) HeightRequest = Field.Height;
                var t = Field.Properties.Get("Title");
                if (t != null) Title = t;
                // Example: in Xaml mode, NextField "Form.Detail" gives XamlName "Form" and
                // NodeName "Detail". Pro mode targets program NextField with no page, and ProData
                // targets that program's "Show" page.
                switch (NavigationMode)
                {
                    case NavigationMode.Pro:
                        ProID = Field.NextField;
                        PageID = null;
                        break;
                    case NavigationMode.ProData:
                        ProID = Field.NextField;
                        PageID = "Show";
                        break;
                    case NavigationMode.New:
                        State = DataState.New;
                        break;
                    case NavigationMode.Edit:
                        State = DataState.Edit;
                        break;
                    case NavigationMode.Xaml:
                        var s = Field.NextField?.Split('.');
                        XamlName = s.Get(0);
                        NodeName = s.Get(1);
                        break;
                }
            }
            catch (Exception ex)
            {
                // Configuration errors are logged and never escape the Field setter.
                ex.WriteError();
            }
        }

        /// <summary>
        /// Nav receives the same binding context so it can resolve bound values.
        /// </summary>
        protected override void OnBindingContextChanged() { base.OnBindingContextChanged(); Nav.BindingContext = BindingContext; }
        private async void NavigationButton_Clicked(object sender, EventArgs e)
        {
            try
            {
                // A script runs only when Value is empty and a Field exists. It comes from Script,
                // or from OriginalDefaultValue when the default type is JavaScript, and it
                // receives Data or else the enclosing page's data.
                if (Value.IsNull() && Field != null)
                {
                    if (!Field.Script.IsNull() || Field.DefaultType == DefaultType.JavaScript)
                    {
                        MessageBox.OpenProgress(null, nameof(NavigationButton_Clicked));
                        try
                        {
                        var js = new MyJavaScript() { Element = this, Data = (Data.IsNull()) ? this.ParentContentPageData() : Data };
                        // The script runs off the UI thread; if it throws, the progress is closed
                        // and the catch below logs it.
                        Value = await Task.Run(() => js.Execute(Field.Script ?? Field.OriginalDefaultValue));
                        }
                        finally
                        {
                            MessageBox.CloseProgress(nameof(NavigationButton_Clicked));
                        }
                    }
                }

                // Navigation runs whether or not a script ran, with Value already set by any
                // script.
                Nav.NavigationAction(this, Data);
            }
            catch (Exception ex)
            {
                ex.WriteError();
            }
        }
        /// <summary>
        /// Visibility is only touched when Permission is set. The button is hidden when the home
        /// model has no program model for that ID.
        /// </summary>
        private void SetPermission()
        {
            if (!this.Permission.IsNull())
            {
                IsVisible = Common.Home.Model.GetProModel(Permission) != null;
            }
        }
        protected override void OnParentSet()
        {
            base.OnParentSet();
            Nav.Parent = Parent;
            // An empty PageID is filled from the current program's NextPageID, except in Pro mode,
            // where InitButton cleared it on purpose.
            if (PageID.IsNull() && NavigationMode != NavigationMode.Pro) PageID = Common.CurrentPro?.PageSetting?.NextPageID;
            SetPermission();
            // cp is captured when the button is attached, and the after-save action refreshes that
            // page with its own data. Successed is comma-separated, and only "RefreshCurrent" has
            // an effect.
            var cp = Common.PageInfo.CurrentPage2;
            Successed?.Split(',').Each(ev =>
            {
                switch (ev)
                {
                    case "RefreshCurrent":
                        Common.CurrentPro?.Event.AddEvent(EventType.AfterSave, new ProEvents.ProEventData() { Action = () => cp.RefreshCurrent(cp.Data), IsSingle = true, PageID = PageID }, -1);
                        break;
                }

            });
        }
    }

}
