/*
 * Attaches click handling to the View that hosts a recognizer, once per recognizer.
 * NavigationGestureRecognizer only navigates. ClickGestureRecognizer first sorts its Parameters
 * into navigation, API commands and maps. On a click it runs, in order: confirmation, script,
 * Command, Before maps, API commands, After maps, then navigation. The data passed along is the
 * recognizer's Data or, when that is null, the Data of the view's IModel binding context, read at
 * click time.
 */
using ObdeTec.Controls;
using WelretraCommon;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Xamarin.Forms;
namespace ObdeTec.Controls
{
    public class NavigationGestureRecognizer : Navigation, IGestureRecognizer, INotifyPropertyChanged
    {
        /// <summary>
        /// Set only once a View parent is found, so a non-View parent leaves the handler unattached
        /// until a later View parent arrives.
        /// </summary>
        bool IsSetted;
        public bool IsShowAnimation { get; set; }
        protected override void OnParentSet()
        {
            base.OnParentSet();
            if (!IsSetted)
            {
                if (!(Parent is View v)) return;
                IsSetted = true;
                v.Clicked(() =>
                {
                    if (IsShowAnimation)
                    {
                        MyButton.RunAnimation(v);  
                    }
                    var ads = Data ?? ((v.BindingContext as IModel)?.Data);
                    NavigationAction(v, ads);
                });
            }
        }
    }
    /// <summary>
    /// XAML child elements of this recognizer go into Parameters.
    /// </summary>
    [ContentProperty(nameof(Parameters))]
    public class ClickGestureRecognizer : DatasElement, IGestureRecognizer, INotifyPropertyChanged
    {
        public ControlMapList Maps { get; private set; } = new ControlMapList();
        public ApiCommandList ApiCommands { get; private set; } = new ApiCommandList();
        public bool IsTransferData { get; set; }
        public bool IsShowAnimation { get; set; }
        public static readonly BindableProperty CommandProperty = Common.BindableProperty(nameof(Command), typeof(Command), typeof(ClickGestureRecognizer));

        public Command Command { get; set; }
        public string JavaScript { get; set; }

        bool IsSetted;

        protected override void OnParentSet()
        {
            base.OnParentSet();
            // Runs on every parent change, outside the IsSetted guard. The last Navigation in
            // Parameters wins, and objects of other types are ignored.
            foreach (var o in Parameters)
            {
                if (o is Navigation nav)
                {
                    Navigation = nav;
                }
                else if (o is ApiCommand ac)
                {
                    ApiCommands.Add(ac);
                }
                else if (o is ControlMap map)
                {
                    Maps.Add(map);
                }
            }
            if (!IsSetted)
            {
                if (!(Parent is View v)) return;
                IsSetted = true;
                // The maps and commands use the clicked view as their parent, so message
                // subscriptions of the maps are made on that view.
                Maps.Parent = v;
                ApiCommands.Parent = v;
                v.Clicked(async () =>
                {
                    if (IsShowAnimation)
                    {
                        MyButton.RunAnimation(v);
                    }
                    var data = Data ?? ((v.BindingContext as IModel)?.Data);
                    if (!Confirm.IsNull())
                    {
                        string msg= Confirm.Format(data);
                        // If the user declines, the click stops before the script, Command, maps,
                        // API commands and navigation.
                        if (!await MessageBox.ConfirmAsync(null, msg)) return;
                    }

                    if (!JavaScript.IsNull())
                    {
                        MyJavaScript js = new MyJavaScript()
                        {
                            Element = Parent,
                            Data = data,
                        };
                        string value = js.Execute(JavaScript);
                        // An empty script result keeps the current Value.
                        if (!value.IsNull())
                        {
                            Value = value;
                        }
                    }
                    Command?.Execute(Parent);
                    // This call starts without waiting and also runs maps of State None. Those
                    // maps run again in the After step when the API commands succeed.
                    Maps.SetMapValue(ControlMapState.Before, v, Value, data);

                    if (ApiCommands.Count > 0)
                    {
                        var rs = await ApiCommands.RunCommands(data);
                        // A null result skips the After maps but still navigates. A failed result
                        // shows ErrorMsg and stops before navigation. With no API commands, the
                        // After maps never run.
                        if (rs != null)
                        {
                            if (rs.IsSuccess)
                            {
                                // With IsTransferData, the API result data replaces the click data
                                // for the After maps and for navigation.
                                if (IsTransferData)
                                {
                                    data = rs.Data;
                                }
                                Maps.SetMapValue(ControlMapState.After, v, Value, data);
                            }
                            else
                            {
                                MessageBox.Show(rs.ErrorMsg);
                                return;
                            }
                        }
                    }
                    if (Navigation != null)
                    {
                        // A Navigation that already has a parent keeps it.
                        if (Navigation.Parent == null)
                        {
                            Navigation.Parent = v;
                        }
                        Navigation.NavigationAction(v, data);
                    }
                });
            }
        }
        public ClickGestureRecognizer()
        {
        }

        public List<object> Parameters { get; } = new List<object>();

        public Navigation Navigation { get; set; }
        public string Confirm { get; set; }
    }
}
