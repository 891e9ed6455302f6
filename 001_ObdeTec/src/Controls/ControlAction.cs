/*
 * Runs configured UI actions: RunAction picks a branch by Mode to sum or count data rows, set a
 * named view's property or call its method by reflection, call an API, navigate, send a message,
 * or change the title, visibility or required mark of page fields. Input rows come from the call's
 * parameters (a dictionary is one row, a list of dictionaries is many rows); when none are passed,
 * the current page's Data or Datas is used. ParseActions builds a ControlActionList from JSON, and
 * ControlActionList.RunActions hands its shared view to each action and then runs the actions
 * whose State matches. After the mode's own work, ApiCommands run with the row dictionary, and
 * exceptions are passed to WriteError rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using WelretraCommon;
using ObdeTec.Views.Content;

namespace ObdeTec.Controls
{
    public class ControlAction : Xamarin.Forms.Element
    {        
        /// <summary>
        /// A change passes the new value to SetProperty under the name "Api", so bound values reach
        /// the plain Api property below.
        /// </summary>
        public static readonly BindableProperty ApiProperty =
            BindableProperty.Create("Api", typeof(string), typeof(ControlAction), default(string),
                propertyChanged: (b, o, n) => { b.SetProperty("Api", n); });

        /// <summary>
        /// Like ApiProperty, a bound value is passed on by name to the Data property, whose setter
        /// stores it in _Data.
        /// </summary>
        public static readonly BindableProperty DataProperty =
           BindableProperty.Create("Data", typeof(Dictionary<string, string>), typeof(ControlAction), default(Dictionary<string, string>),
               propertyChanged: (b, o, n) => { b.SetProperty("Data", n); });

        public string ControlName { get; set; }
        public string MethodName { get; set; }
        public string FieldName { get; set; }
        public string Text { get; set; }
        public string Value { get; set; }
        public string ActionValue { get; set; }
        public string Api { get; set; }
        public string TypeName { get; set; }
        public string MessagingId { get; set; }
        public string PageID { get; set; }
        public string PropertyName { get; set; }
        /// <summary>
        /// Selects the branch taken in RunAction; ParseActions sets it from the "mode" key.
        /// </summary>
        public ActionMode Mode { get; set; }
        /// <summary>
        /// Names of the page fields changed by ChangeTitle, ChangeVisible and ChangeAllowBlank;
        /// ParseActions fills it from the "fields" key.
        /// </summary>
        public List<string> FieldNames = null;
        public ControlMapList Maps { get; private set; } = new ControlMapList();
        public ApiCommandList ApiCommands { get; set; } = new ApiCommandList();
        /// <summary>
        /// Holds the latest response parsed by RunApi or Update.
        /// </summary>
        public ApiDatas ApiDatas = null;
        public Action OnSuccess = null;
        /// <summary>
        /// RunAction(ActionStates, ...) runs this action only when the state it is given equals
        /// this one; RunActions overloads that take no state pass None, which matches this default.
        /// </summary>
        public ActionStates State { get; set; } = ActionStates.None;
        private View _ActionView = null;
        public View ActionView
        {
            get {return _ActionView; }
            set 
            {
                // The same view again (RunActions hands it on at each call) keeps its one
                // recognizer.
                if (_ActionView == value) return;
                _ActionView = value;
                // The Navigation tap handler is attached after a 100 ms delay rather than at once,
                // so the check sees Mode as it stands then.
                WelretraCommon.Essentials.Common.Delay(() =>
                {
                    if (Mode == ActionMode.Navigation)
                    {
                        // The recognizer calls RunAction with no parameters, so Navigation then
                        // builds its page from the current page's Data.
                        _ActionView.GestureRecognizers.Add(new TapGestureRecognizer() { Command = new Command(() => { 
                            RunAction();
                        }) });
                    }
                }, 100);
            }
        }
        public object ActionResult = null;

        /// <summary>
        /// Supplies the fallback Format, the Location title, and the NextField that Update checks.
        /// </summary>
        public FieldSettings Field = null;
        private string _Format = null;
        public string Format
        {
            // A Format set on the action wins; otherwise the Field's Format is used.
            get { return _Format ?? Field?.Format; }
            set { _Format = value; }
        }
        private Dictionary<string, string> _Data = null;
        public Dictionary<string, string> Data
        {
            // Read at call time, so with no Data set it follows whichever page is current.
            get { return _Data ?? Common.PageInfo.CurrentPage2?.Data; }
            set { _Data = value; }
        }

        /// <summary>
        /// For example, with State None, a call with None runs the action and a call with any other
        /// state does nothing.
        /// </summary>
        public void RunAction(ActionStates s, params object[] parameters)
        {
            if (State == s)
                RunAction(parameters);
        }
        /// <summary>
        /// As async void it cannot be awaited; only Method mode awaits inside it, and RunApi,
        /// Update and Navigation are started without waiting for them.
        /// </summary>
        public async void RunAction(params object[] parameters)
        {
            try
            {
                // The view searched for ControlName: the action's own view first, else the current
                // page's content.
                var cp = this.ActionView ?? Common.PageInfo.CurrentPage.Content;
                Dictionary<string, string> data = null;
                List<Dictionary<string, string>> datas = null;
                // The last dictionary and the last list among the parameters win; the full
                // parameter array is still passed on to the mode handlers.
                if (parameters != null)
                {
                    foreach (var p in parameters)
                    {
                        if (p is Dictionary<string, string> d)
                        {
                            data = d;
                            continue;
                        }
                        if (p is List<Dictionary<string, string>> ds)
                        {
                            datas = ds;
                            continue;
                        }
                    }
                }

                switch (Mode)
                {
                    // Values of FieldName that do not parse as double are skipped; rows "3", "x"
                    // and "4.5" give 7.5, written as "7.5".
                    case ActionMode.Sum:
                        if (FieldName.IsNull() == false)
                        {
                            if (datas == null)
                            {
                                datas = Common.PageInfo.CurrentPage2?.Datas;
                            }
                            double sum = 0;
                            datas.Each(d =>
                            {
                                double n;
                                if (double.TryParse(d.Get(FieldName), out n))
                                    sum += n;
                            });

                            if (ControlName.IsNull() == false)
                            {
                                if (cp?.FindView(ControlName) is View v)
                                {
                                    v.SetProperty("Value", sum.ToString());
                                    // Leaving the switch here skips the write to ActionView, so a
                                    // found named control is the only one updated.
                                    break;
                                }
                            }

                            this.ActionView?.SetProperty("Value", sum.ToString());
                        }
                        break;
                    // Text is a format whose {0} receives the row count; Text "Total {0}" with 12
                    // rows gives "Total 12", and no rows at all gives "0".
                    case ActionMode.DatasCount:
                        if (datas == null)
                        {
                            datas = Common.PageInfo.CurrentPage2?.Datas;
                        }
                        if (true)
                        {
                            var txt = string.Format(Text.Default("{0}"),
                                datas == null ? "0" : datas.Count.ToString());
                            // A named control gets only Text, while ActionView gets both Text and
                            // Value.
                            if (cp?.FindView(ControlName) is View v)
                            {
                                v.SetProperty("Text", txt);
                                break;
                            }
                            this.ActionView?.SetProperty("Text", txt);
                            this.ActionView?.SetProperty("Value", txt);
                        }
                        break;
                    // Counts only a list passed in the parameters; unlike DatasCount there is no
                    // fallback to the page's Datas, so nothing happens without one.
                    case ActionMode.SelectedCount:
                        if (datas == null)
                            break;
                        if (true)
                        {
                            var txt = string.Format(Text.Default("{0}"),
                                datas == null ? "0" : datas.Count.ToString());
                            if (cp?.FindView(ControlName) is View v)
                            {
                                v.SetProperty("Text", txt);
                                break;
                            }
                            this.ActionView?.SetProperty("Text", txt);
                            this.ActionView?.SetProperty("Value", txt);
                        }
                        break;
                    case ActionMode.Method:
                        if (MethodName.IsNull() || ControlName.IsNull() || cp == null)
                            break;
                        object o = cp.FindView(ControlName);
                        // The control may not be built yet, so the lookup is retried up to 10
                        // times, 500 ms apart, about 5 seconds in all, and each retry searches the
                        // current page content rather than ActionView.
                        for (int i = 0; i < 10 && o == null; i++)
                        {
                            await Task.Delay(500);
                            cp = Common.PageInfo.CurrentPage.Content;
                            o = cp.FindView(ControlName);
                        }
                        if ((o is View v2) == false)
                            break;
                        // The method receives the whole original parameter array, not just the
                        // extracted rows.
                        v2.InvokeMethod(MethodName, parameters);
                        break;
                    // MethodName here is the name of the property to set; its value is Value, or
                    // else the first string parameter.
                    case ActionMode.Property:
                        {
                            if (MethodName.IsNull() || ControlName.IsNull())
                                break;
                            if ((cp?.FindView(ControlName) is View v2p) == false)
                                break;
                            var t = v2p.GetType().GetProperty(MethodName);
                            if (t == null)
                                break;
                            string v = Value;
                            if (v.IsNull())
                                v = parameters.One<string>();
                            // Matches the lowercased CLR type name, such as "string", "boolean",
                            // "int32", "double" or "single"; every numeric type is given a double,
                            // and other property types are left unchanged.
                            switch (t.PropertyType.Name.ToLower())
                            {
                                case ("string"):
                                    v2p.SetProperty(MethodName, v);
                                    break;
                                case ("bool"):
                                case ("boolean"):
                                    // bool.Parse throws on any text other than true or false, and
                                    // the outer catch then sends that to WriteError.
                                    v2p.SetProperty(MethodName, bool.Parse(v.Default("false")));
                                    break;
                                case ("int"):
                                case ("int32"):
                                case ("double"):
                                case ("float"):
                                case ("single"):
                                case ("nfloat"):
                                    v2p.SetProperty(MethodName, double.Parse(v.Default("0")));
                                    break;
                            }
                        }
                        break;
                    case ActionMode.SetDatas:
                        // The list handed over is the parameter list as is and may be null; there
                        // is no page fallback here.
                        if ((cp?.FindView(ControlName) is View v3) == false)
                            break;
                        v3.SetProperty("Datas", datas);
                        break;
                    case ActionMode.Post:
                        // RunApi falls back to the current page's Data when no row dictionary was
                        // passed.
                        RunApi(ApiMethod.POST, data);
                        break;
                    case ActionMode.Put:
                        RunApi(ApiMethod.PUT, data);
                        break;
                    case ActionMode.Delete:
                        RunApi(ApiMethod.DELETE, data);
                        break;
                    case ActionMode.Update:
                        Update();
                        break;
                    case ActionMode.Navigation:
                        Navigation(parameters);
                        break;
                    case ActionMode.MessagingCenter:
                        if (MessagingId.IsNull())
                            break;
                        // Sends with this action as the sender and no extra argument.
                        MessagingCenter.Send(this, MessagingId);
                        break;
                    case ActionMode.ChangeTitle:
                        ChangeTitle(parameters);
                        break;
                    case ActionMode.ChangeVisible:
                        ChangeVisible(parameters);
                        break;
                    case ActionMode.ChangeAllowBlank:
                        ChangeAllowBlank(parameters);
                        break;
                    case ActionMode.JavaScript:
                        // Value is the script text, run against ActionView.
                        new MyJavaScript() { Element = this.ActionView }.Execute(Value);
                        break;
                    case ActionMode.Location:
                        // The template fills latitude and longitude from this action's Data
                        // blended with the passed row; the result goes into a map query opened in
                        // the app, titled by the Field's name or a fixed default.
                        string url = StringFormat.Format(
                            this.Format.Default("@@latitude#r@@,@@longitude#r@@"),
                            this.Data.Blend(data));
                        string title = (this.Field?.Name).Default("地圖");
                        UrlButton.ShowUrlCurrent($"https://www.google.com/maps?q={url}", 
                            title, false, cp);
                        break;
                    case ActionMode.Pop:
                        (cp).Navigation.PopAsync();
                        break;
                    case ActionMode.ReturnToList:
                        Common.ReturnToList();
                        break;
                    case ActionMode.RefreshCurrent:
                        Common.PageInfo.ListPage?.RefreshCurrent();
                        break;
                    case ActionMode.RefreshList:
                        Common.PageInfo.ListPage?.RefreshData();
                        break;
                    case ActionMode.OpenFile:
                        // Value is handed to OpenFilePage, and Text becomes the pushed page's
                        // title.
                        Common.PageInfo.CurrentPage.Navigation.PushAsync(new OpenFilePage(Value) { Title = Text });
                        break;
                    case ActionMode.Refresh:
                        if (cp != null)
                            cp.ParentIContentPage()?.RefreshData();
                        break;
                }
                // Runs after every mode, including branches that left early, but not after an
                // exception; for the API modes it starts before their responses arrive.
                ApiCommands.RunCommands(data);
                data = null;
            }
            catch (Exception ex)
            {
                WelretraCommon.Essentials.Common.WriteError(ex);
            }
        }
        /// <summary>
        /// Uses ActionView's own Navigation when there is a view, else the current page's. The
        /// "Navigation" progress is closed in finally, so it is also closed after the early
        /// returns.
        /// </summary>
        private async void Navigation(params object[] parameters)
        {
            try
            {
                var nav = ((NavigableElement)this.ActionView)?.Navigation;
                if (nav == null)
                    nav = Common.PageInfo.CurrentPage?.Navigation;
                if (nav == null)
                    return;
                MessageBox.OpenProgress(null, "Navigation");

                // With no PageID the page type is created by reflection from TypeName; when the
                // instance is not a Page, nothing is pushed.
                if (PageID.IsNull())
                {
                    Page page = System.Activator.CreateInstance(Type.GetType(TypeName)) as Page;
                    if (page != null)
                    {
                        await nav.PushAsync(page);
                        return;
                    }
                }
                else
                {
                    // A PageID with no matching page settings ends without navigating.
                    var ps = Common.CurrentPro.PageSettings.Get2(PageID);
                    if (ps == null)
                    {
                        return;
                    }
                    Page page = null;
                    if (parameters != null)
                    {
                        // The last dictionary or list among the parameters picks the page.
                        foreach(var p in parameters)
                        {
                            if (p is Dictionary<string, string> d)
                            {
                                page = ps.GetPage(d);
                                continue;
                            }
                            if (p is List<Dictionary<string, string>> ds)
                            {
                                page = ps.GetPage(ds);
                                continue;
                            }
                        }
                    }
                    if (page == null)
                        page = ps.GetPage(Common.PageInfo.CurrentPage2?.Data);
                    await nav.PushAsync(page);
                }                
            }
            catch (Exception ex)
            {
                WelretraCommon.Essentials.Common.WriteError(ex);
            }
            finally
            {
                MessageBox.CloseProgress("Navigation");
            }
        }
        /// <summary>
        /// Fills the Api template from data after SignParse(false), then puts ActionView's Value
        /// into {0}; Api "items/{0}" with Value "42" becomes "items/42". A success toasts Text and
        /// sends MessagingId when set, and a failure shows the error message.
        /// </summary>
        private async void RunApi(ApiMethod am, Dictionary<string, string> data = null)
        {
            try
            {
                if (Api.IsNull())
                    return;
                if (data == null)
                    data = Common.PageInfo.CurrentPage2?.Data;

                string api = StringFormat.Format(Api.SignParse(false), data);
                api = string.Format(api, this.ActionView?.GetProperty("Value"));
                ApiDatas = ApiDatas.Parse(await A.Request.PostAsync(api, am));

                if (ApiDatas.IsSuccess)
                {
                    MessageBox.Toast(Text, ToastLength.Short);

                    if (MessagingId.IsNull() == false)
                    {
                        MessagingCenter.Send(this, MessagingId);
                    }
                }
                else
                {
                    MessageBox.Show(ApiDatas.ErrorMsg);
                }
            }
            catch (Exception ex)
            {
                WelretraCommon.Essentials.Common.WriteError(ex);
            }
        }
        /// <summary>
        /// Builds the address like RunApi but always from the current page's Data, and shows an
        /// "Update" progress that finally closes.
        /// </summary>
        private async void Update()
        {
            try
            {
                if (Api.IsNull())
                    return;

                MessageBox.OpenProgress(null, "Update");
                string api = StringFormat.Format(Api.SignParse(false), Common.PageInfo.CurrentPage2?.Data);
                api = string.Format(api, this.ActionView?.GetProperty("Value"));
                // The full string goes to GetUrlDictionary before the next line keeps only the
                // text before the first '?'; for "items/x?id=5" the address becomes "items/x".
                var data = api.GetUrlDictionary();
                api = api.Split('?')[0];
                ApiDatas = await A.Request.UpdateAsync(api, data);

                if (ApiDatas.IsSuccess)
                {
                    MessageBox.Toast(Text, ToastLength.Short);

                    if (MessagingId.IsNull() == false)
                    {
                        MessagingCenter.Send(this, MessagingId);
                    }
                    // A NextField of "pop", ignoring case and surrounding spaces, closes the
                    // current page; anything else refreshes it, and the list page is refreshed
                    // either way.
                    if (Field?.NextField?.ToLower().Trim() == "pop")
                    {
                        Common.PageInfo.CurrentPage2?.Navigation.PopAsync();
                    }
                    else
                    {
                        Common.PageInfo.CurrentPage2?.RefreshCurrent();
                    }
                    Common.PageInfo.ListPage?.RefreshCurrent();
                }
                else
                {
                    MessageBox.Show(ApiDatas.ErrorMsg);
                }

            }
            catch (Exception ex)
            {
                WelretraCommon.Essentials.Common.WriteError(ex);
            }
            finally
            {
                MessageBox.CloseProgress("Update");
            }
        }
        private void ChangeTitle(params object[] parameters)
        {
            // The control is the first IControl parameter, else ActionView when it is an IControl.
            IControl input = parameters.One<IControl>() ?? ActionView as IControl;
            if (input == null || Value.IsNull())
                return;
            // With compare unset or "=", titles change only when the control's value equals
            // ActionValue; with "!=", only when it differs; any other compare text applies them
            // always.
            if ((MethodName.Default("=") == "=" && input.Value != ActionValue) ||
                (MethodName == "!=" && input.Value == ActionValue))
                return;
            foreach (string c in FieldNames)
            {
                var f = input.Field?.PageSetting?.GetField(c);
                if (f?.Layout != null)
                {
                    // Value is a format whose {0} is the field name; "{0} (required)" on field
                    // "Phone" gives "Phone (required)".
                    f.Layout.Model.Title = string.Format(Value, f.Name);
                    f.Layout.Model.OnPropertyChanged("Title");
                }
            }
        }
        private void ChangeVisible(params object[] parameters)
        {
            IControl input = parameters.One<IControl>() ?? ActionView as IControl;
            bool v ;
            if (input == null || bool.TryParse(Value, out v) == false)
                return;
            // Unlike ChangeTitle, a failed condition inverts v instead of skipping, so fields
            // toggle both ways; with Value "true", compare "=" and ActionValue "A", input "A"
            // shows them and "B" hides them.
            if ((MethodName.Default("=") == "=" && input.Value != ActionValue) ||
                (MethodName == "!=" && input.Value == ActionValue))
                v = !v;
            foreach (string c in FieldNames)
            {
                var f = input.Field?.PageSetting?.GetField(c);
                if (f?.Layout != null)
                {
                    f.Layout.Model.IsVisible = v;
                    f.Layout.Model.OnPropertyChanged("IsVisible");
                }
            }
        }
        private void ChangeAllowBlank(params object[] parameters)
        {
            IControl input = parameters.One<IControl>() ?? ActionView as IControl;
            bool v;
            if (input == null || bool.TryParse(Value, out v) == false)
                return;
            // Same inversion rule as ChangeVisible, using the parsed Value as the new allow-blank
            // setting.
            if ((MethodName.Default("=") == "=" && input.Value != ActionValue) ||
                (MethodName == "!=" && input.Value == ActionValue))
                v = !v;
            foreach (string c in FieldNames)
            {
                var f = input.Field?.PageSetting?.GetField(c);
                if (f?.Layout != null)
                {
                    f.IsAllowBlank = v;
                    f.Layout.Model.Sign = "*";
                    // The "*" sign shows when blank is not allowed.
                    f.Layout.Model.IsSignVisible = !v;
                    f.Layout.Model.OnPropertyChanged("Sign", "IsSignVisible");
                }
            }
        }
        /// <summary>
        /// Accepts one JSON object or a JSON array of them; a null or unrecognized string gives an
        /// empty list. Entries whose "mode" is not an ActionMode name are skipped.
        /// </summary>
        public static ControlActionList ParseActions(string json)
        {
            ControlActionList actions = new ControlActionList();
            if (json.IsNull())
            {
                return actions;
            }
            List<Dictionary<string, object>> data = null;
            if (json.IsJson())
            {
                data = new List<Dictionary<string, object>>()
                {
                    json.DeserializeObject<Dictionary<string, object>>()
                };
            }
            else if (json.IsList())
            {
                data = json.DeserializeObject<List<Dictionary<string, object>>>();
            }
            // data stays null when the text is neither an object nor a list.
            if (data.IsNull())
            {
                return actions;
            }
            foreach (var d in data)
            {
                if (Enum.TryParse(d.Get("mode"), out ActionMode am))
                {
                    var action = new ControlAction() { Mode = am };
                    actions.Add(action);
                    switch (am)
                    {
                        // Only these three modes read extra keys: "value", "actionValue",
                        // "compare" (stored as MethodName) and "fields"; actions of other modes
                        // keep their defaults.
                        case (ActionMode.ChangeAllowBlank):
                        case (ActionMode.ChangeVisible):
                        case (ActionMode.ChangeTitle):
                            action.Value = d.Get("value");
                            action.ActionValue = d.Get("actionValue");
                            action.MethodName = d.Get("compare");
                            action.FieldNames = d.Get("fields").DeserializeObject<List<string>>();
                            break;
                    }
                }
            }
            return actions;
        }
    }    
    /// <summary>
    /// A list of actions run together for one control.
    /// </summary>
    public class ControlActionList : MyList<ControlAction>
    {
        /// <summary>
        /// Once set, the view is kept, so later calls without a view still hand it to every action.
        /// </summary>
        public View ActionView = null;
        public void RunActions(params object[] parameters)
        {
            RunActions(null, ActionStates.None, parameters);
        }
        public void RunActions(View actionView, params object[] parameters)
        {
            RunActions(actionView, ActionStates.None, parameters);
        }
        public void RunActions(ActionStates s, params object[] parameters)
        {
            RunActions(null, s, parameters);
        }
        /// <summary>
        /// Each action gets the list's view when one is known, then runs only when its State equals
        /// s.
        /// </summary>
        public void RunActions(View actionView, ActionStates s = ActionStates.None, params object[] parameters)
        {
            if (actionView != null)
                ActionView = actionView;
            this.Each(ca =>
            {
                if (ActionView != null)
                {
                    ca.ActionView = ActionView;
                }
                ca.RunAction(s, parameters);
            });
        }
    }    
}
