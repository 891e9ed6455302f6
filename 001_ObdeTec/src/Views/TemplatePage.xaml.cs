/*
 * Builds a page at runtime from a XAML template, either a caller-supplied string or the template
 * stored for the page ID, after filling its placeholders from the page's data dictionary. Init
 * loads the template, hosts it in Main and hooks the standard named buttons. It then walks the
 * program's field settings for this page, links each field to its control and applies per-type
 * setup such as combo loading, images, phone dialing and buttons. Field buttons can open another
 * program, send an API request built from the field's script, or push the next configured page.
 * Save and Execute buttons are hidden when the API permissions forbid the action behind them.
 */
using WelretraCommon;
using WelretraCommon.Essentials;
using ObdeTec.Controls;
using ObdeTec.Models;
using Syncfusion.XForms.Buttons;
using System;
using System.Collections.Generic;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using static ObdeTec.Common;
using static ObdeTec.ApiRequest;
using ObdeTec.Views.Api;

namespace ObdeTec.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class TemplatePage : IContentPage
    {
        /// <summary>
        /// Raw XAML text. It is set only by the custom constructor; otherwise Init fills it from
        /// the page's stored template.
        /// </summary>
        private string _Xaml;

        /// <summary>
        /// Set only by the custom-XAML constructor, and makes Init stop after the standard buttons
        /// are hooked.
        /// </summary>
        private bool IsCustom = false;

        private XmlTemplate Xt;

        public string Title { get => PageTitle.Text; set { PageTitle.Text = value; } }

        /// <summary>
        /// Pro is read here right after the base constructor, which receives pro and pageid, so the
        /// title comes from the page settings before Init runs.
        /// </summary>
        public TemplatePage(ProgramSettings pro, string pageid, Dictionary<string, string> data) : base(pro, pageid, data)
        {
            InitializeComponent();

            Title = Pro.PageSetting.PageName;
            Data = data;
            Init();
        }

        /// <summary>
        /// Custom page from a caller-supplied XAML string; it uses a new program from Factory and
        /// the fixed page ID Custom instead of configured page settings.
        /// </summary>
        public TemplatePage(string xaml, Dictionary<string, string> data)
        {
            InitializeComponent();

            _Xaml = xaml;
            Data = data;
            Pro = Factory.CreateProgram();
            PageID = "Custom";
            IsCustom = true;
            Init();
        }

        public override void Init()
        {
            try
            {
                // Stored XAML is fetched only when no custom string was given.
                if (_Xaml.IsNull())
                    _Xaml = Pro.Xaml.GetXaml(PageID);

                Xt = new XmlTemplate(Pro.Xaml, PageID);
                // Placeholders are filled from Data before parsing, so the rendered XAML reflects
                // Data as it is when Init runs.
                var xaml = StringFormat.Format(_Xaml, Data, PageID);
                Xt.LoadFromXaml(xaml);
                // Bindings in the template resolve against an IModel that wraps the same Data
                // dictionary.
                Xt.BindingContext = new IModel() { Data = Data };

                Main.Content = Xt;
                MainView = Main.Content;

                Xt.BindingEvents();
                Xt.BindingPermissions();

                // Each button is hooked only if the template holds a Button with that name;
                // missing names are skipped without error.
                RegisterButton("BtnExecute", BtnExecute_Clicked);
                RegisterButton("BtnNotify", BtnNotify_Clicked);
                RegisterButton("BtnSave", BtnSave_Clicked);
                RegisterButton("BtnReturn", BtnReturn_Clicked);
                RegisterButton("BtnReturnToList", BtnReturnToList_Clicked);

                // Custom pages and pages without field settings end here, so they get no field
                // wiring, layout refresh, permission check, Appearing triggers or IsOnReady call.
                if (IsCustom || (!Pro.Fields.ContainsKey(PageID)))
                    return;

                foreach (var fs in Pro.Fields[PageID].Values)
                {
                    // Each field is set up in its own try, so one failing control is logged and
                    // the remaining fields are still wired.
                    try
                    {
                        var ctrl = Main.Content.FindByName(fs.Field);
                        // The link is two-way: the control gets its settings and the settings get
                        // their control.
                        if (ctrl is IControl ic)
                        {
                            ic.Field = fs;
                            fs.Control = ic;
                        }
                        switch (fs.ControlType)
                        {
                            case ControlType.DateField2:
                                if (ctrl is iDateField idf)
                                    idf.IsTwDate = true;
                                break;
                            case ControlType.ComboBox:
                                // LoadDatas is started without being awaited, so the combo may
                                // fill after Init returns.
                                if (ctrl is ComboBox cb)
                                    _ = cb.LoadDatas();
                                break;
                            case ControlType.Image:
                                if (ctrl is StackLayout sk)
                                {
                                    // Any old children are removed, and an ImageLayout is added
                                    // only when Data holds a non-empty value for the field.
                                    sk.Children.Clear();
                                    var src = Data.Get(fs.Field);
                                    if (!src.IsNull())
                                        sk.Children.Add(new ImageLayout(fs) { Value = src });
                                }

                                break;
                            case ControlType.Phone:
                                if (ctrl is ImageButton ib)
                                {
                                    // A phone button with no number in Data is hidden; otherwise a
                                    // click dials the value read from Data at click time.
                                    if (Data.Get(fs.Field).IsNull())
                                        ib.IsVisible = false;
                                    else
                                        ib.Clicked += (s2, e) => PhoneDialer.Open(Data.Get(fs.Field));
                                }
                                break;
                            case ControlType.Template:
                                if (ctrl is StackLayout sk2)
                                    sk2.Children.Add(new Template(fs));
                                break;
                            case ControlType.Button:
                                // Both a plain Button and an IconButton route their clicks to
                                // Button_Clicked with this field's settings.
                                if (ctrl is Button btn)
                                    btn.Clicked += (s, e) => Button_Clicked(fs);
                                else if (ctrl is IconButton btn2)
                                    btn2.Clicked += (s, e) => Button_Clicked(fs);
                                break;
                        }

                    }
                    catch (Exception ex)
                    {
                        Common.WriteError(ex);
                    }
                }
                (Content as Layout).ResolveLayoutChanges();
                // Permission looks the buttons up by name in Main.Content, so it must run after
                // the template is loaded.
                Permission();

                // Appearing triggers run only when settings exist for this page ID, and they are
                // started without being awaited.
                Pro.PageSettings.Get2(PageID)?.Trigger?.RunTriggersAsync(TriggerType.Appearing);
                IsOnReady();
            }
            catch (Exception ex) { Common.WriteError(ex); }
        }

        /// <summary>
        /// OpenProgram pops to the root page, opens the program named in NextField and stops.
        /// Otherwise an optional request is sent first, then the page named by NextField is pushed.
        /// </summary>
        private async void Button_Clicked(FieldSettings fs)
        {
            if (fs.Event == MobileEvent.OpenProgram)
            {
                await Navigation.PopToRootAsync();
                await Models.Program.Open(fs.NextField);
                return;
            }
            if (fs.SqlScript.IsNull() == false)
            {
                // The script is filled from a copy of Data combined with the parent form's current
                // values, so Data itself is left unchanged.
                var d = new Dictionary<string, string>(Data);
                d.Blend(fs.Parent.GetFormDatas(false, false));

                var url = StringFormat.Format(fs.SqlScript, d);
                switch (fs.Mode)
                {
                    case "PUT":
                    case "POST":
                        var pars = url.GetUrlParams();
                        // The mode text is parsed into ApiMethod, so PUT or POST must match an
                        // enum member name. Any other mode sends no request.
                        var am = (ApiMethod)Enum.Parse(typeof(ApiMethod), fs.Mode);
                        string result = null;
                        // The request runs through Common.TaskRun. A reply that does not parse
                        // into a dictionary shows a short toast and stops before any navigation.
                        await Common.TaskRun(() =>
                        {
                            result = A.Request.Post(url, am, pars.ToArray());
                        });

                        if (result.JsonToDictionary() == null)
                        {
                            MessageBox.Toast("執行失敗", ToastLength.Short);
                            return;
                        }
                        break;

                }

            }

            // Navigation happens only when NextField names an entry in the program's page
            // settings.
            if ((fs.NextField.IsNull()) || (!Pro.PageSettings.ContainsKey(fs.NextField)))
                return;

            Page next = Pro.PageSettings[fs.NextField].GetPage(Data, true);



            await Navigation.PushAsync(next);

        }       

        private async void BtnSave_Clicked(object sender, EventArgs e)
        {
            // On success a message is shown and its callback pops this page. On failure the error
            // message and detail are joined into one message.
            var formdatas = Pro.GetFormDatas(true);
            var rtn = await A.Request.SaveDatas(Pro, formdatas);
            if (rtn.IsSuccess)
            {
                MessageBox.Show(ObdeTec.Resources.AppResources.savesuccess, null, () => { Navigation.PopAsync(); });
            }
            else
            {
                MessageBox.Show(rtn.ErrorMsg + rtn.ErrorDetail);
            }
        }

        private void BtnNotify_Clicked(object sender, EventArgs e)
        {
            MessageBox.Show("通知成功");
        }

        private void BtnExecute_Clicked(object sender, EventArgs e)
        {
            // The current page's configured NextPage is used first, and the page settings entry
            // named Execute is the fallback.
            var next = Pro.PageSetting.NextPage ?? Pro.PageSettings.Get2("Execute");

            if (next == null)
                return;

            // The target settings are marked as new data before the page is built from Data.
            next.State = DataState.New;
            var page = next.GetPage(Data, false);
            // For an EditApiPage the Next button is hidden and the Save button shown.
            if (page is EditApiPage ep)
            {
                ep.NextButton.IsVisible = false;
                ep.SaveButton.IsVisible = true;
            }
            Navigation.PushAsync(page);            
            
            // When an AfterSave event fires, this page is refreshed with its own Data.
            Pro.Event.AddEvent(EventType.AfterSave, () => RefreshCurrent(Data), -1);
        }

        private void BtnReturn_Clicked(object sender, EventArgs e)
        {
            Navigation.PopAsync();
        }

        private async void BtnReturnToList_Clicked(object sender, EventArgs e)
        {
            // After returning to the list, the list page reloads its data if one is registered.
            await Common.ReturnToList(Navigation);

            Common.PageInfo.ListPage?.RefreshData();
        }

        /// <summary>
        /// The handler is attached only when the loaded template holds a Button with this name.
        /// </summary>
        private void RegisterButton(string name, EventHandler eh)
        {
            if (Main.Content.FindByName<Button>(name) is Button btn)
                btn.Clicked += eh;
        }

        /// <summary>
        /// Save is checked against this page's ApiUrl and Execute against the Execute page
        /// settings. A button is hidden when its URL ends in create and adding is not allowed, or
        /// ends in update and updating is not allowed.
        /// </summary>
        private void Permission()
        {
            var btn = Main.Content.FindByName<Button>("BtnSave");

            if (btn != null)
            {
                var api = Pro.PageSetting.ApiUrl;
                if (api.IsNull() == false)
                {
                    if (api.EndsWith("create") && (!Pro.ApiPermission.AllowAdd))
                        btn.IsVisible = false;
                    else if (api.EndsWith("update") && (!Pro.ApiPermission.AllowUpd))
                        btn.IsVisible = false;
                }
            }

            btn = Main.Content.FindByName<Button>("BtnExecute");
            if (btn != null)
            {

                var ps = Pro.PageSettings.Get2("Execute");
                // Without Execute settings the check ends here and the button stays visible.
                if (ps == null)
                    return;

                var api = ps.ApiUrl;
                if (api.IsNull() == false)
                {
                    if (api.EndsWith("create") && (!Pro.ApiPermission.AllowAdd))
                        btn.IsVisible = false;
                    else if (api.EndsWith("update") && (!Pro.ApiPermission.AllowUpd))
                        btn.IsVisible = false;
                }
            }

        }
    }
}
