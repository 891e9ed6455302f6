/*
 * Shows or captures the device's geographic position as a form field value, in a mode read from
 * the field settings. Init builds the UI for the mode and, for most modes, starts one shared
 * geolocator listener. Its updates are broadcast through MessagingCenter under "PositionChanged"
 * to SetValue on every subscribed control. SetValue formats a fix into Value, whose setter mirrors
 * it into the text box or, in PositionMap mode, draws a clickable map link. The static helpers own
 * the single CrossGeolocator listener, so StopListening ends updates for all instances.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using ObdeTec.Base;
using ObdeTec.Resources;
using ObdeTec.Views;
using WelretraCommon;
using WelretraCommon.Essentials;
using Plugin.Geolocator;
using Plugin.Geolocator.Abstractions;
using Xamarin.Forms;

namespace ObdeTec.Controls
{
    public class Position : StackControl
    {
        /// <summary>
        /// Inner text box that shows the value and receives the change-by calls; Init creates it in
        /// every mode but adds it to Children only in the text modes.
        /// </summary>
        iTextBox _Text;
        /// <summary>
        /// Last fix passed to SetValue; stays null until a non-null position arrives.
        /// </summary>
        public Plugin.Geolocator.Abstractions.Position Pos { get; private set; }
        public PositionMode Mode { get; set; }
        public string FieldName { get => Field.Field; set => Field.Field = value; }

        public event EventHandler<Plugin.Geolocator.Abstractions.Position> PositionChanged;

        public enum PositionMode
        {
            /// <summary>
            /// Latitude and Longitude keep one coordinate, while All and the other text modes keep
            /// "lat,lng". OnlyNull stops listening once a value is set, and PositionMap renders a
            /// map link instead of a text box.
            /// </summary>
            All, Latitude, Longitude, Button, Map, Address, PositionMap, OnlyNull
        }
        public Position(FieldSettings fs) : base(fs)
        {
            // The mode must be parsed before Init runs, because Init branches on it; a mode that
            // does not parse leaves All, the enum's default.
            if (Enum.TryParse(fs.Mode, out PositionMode m))
            {
                Mode = m;
            }
            Init();
        }
        public Position()
        {
            // Without settings, the factory creates the field and Mode stays All, so Init takes
            // the default text-box branch.
            Field = Factory.CreateField(null, this);
            Init();
        }
        /// <summary>
        /// Callers cannot await this async void method, so the listener may still be starting when
        /// the constructor returns; any failure shows a read-fail toast and is logged.
        /// </summary>
        async void Init()
        {
            try
            {
                _Text = new iTextBox(Field);
                switch (Mode)
                {
                    case PositionMode.Button:
                        MyButton button = new MyButton { Text = Field.Name };
                        button.Clicked += async (s, e) =>
                        {
                            try
                            {
                                // A null position throws on the next line and lands in the catch
                                // below, leaving Value unchanged.
                                Plugin.Geolocator.Abstractions.Position pos = await GetCurrentPosition();
                                Value = pos.Latitude + "," + pos.Longitude;
                                // Field.Format names a sibling field on the same page. If it is
                                // found, it gets the same "lat,lng" text and its dependent data is
                                // refreshed; otherwise the click ends after setting this control's
                                // own value.
                                Dictionary<string, FieldSettings> dic = Field.Parent.Fields[Field.PageID];
                                if (!dic.TryGetValue(Field.Format, out FieldSettings fs))
                                {
                                    return;
                                }
                                fs.Control.Value = Value;
                                await fs.ChangeByDatas(true);
                            }
                            catch (Exception ex)
                            {
                                Common.WriteLine(ex.ToString());
                            }
                        };
                        Children.Add(button);
                        await StartListening();
                        break;
                    case PositionMode.Address:
                        _Text.Text = string.Empty;
                        Children.Add(_Text);
                        break;
                    // PositionMap adds nothing here and does not listen; its content appears only
                    // when Value is assigned.
                    case PositionMode.PositionMap:
                        break;
                    default:
                        _Text.Text = string.Empty;
                        Children.Add(_Text);
                        await StartListening();
                        break;
                }
                string message = "PositionChanged";
                // The subscription below is removed when the home page appears, so broadcast fixes
                // stop reaching this control after that.
                CommonEvent.AddEvent(CommonEventType.HomeAppearing, () =>
                {
                    MessagingCenter.Unsubscribe<Plugin.Geolocator.Abstractions.Position>(this, message);
                }, true);
                MessagingCenter.Subscribe<Plugin.Geolocator.Abstractions.Position>(this, message, SetValue);
            }
            catch (Exception ex)
            {
                MessageBox.Toast(AppResources.readfail);
                Common.WriteError(ex);
            }
        }
        /// <summary>
        /// Each time the control is attached it asks for a fix once, whether or not the listener is
        /// running.
        /// </summary>
        protected async override void OnParentSet()
        {
            base.OnParentSet();
            await RefreshAsync();
        }
        public async Task RefreshAsync()
        {
            SetValue(await GetCurrentPosition());
        }
        public void SetValue(Plugin.Geolocator.Abstractions.Position pos)
        {
            // A null fix, meaning no location was obtained, is ignored and the shown value is
            // kept.
            if (pos == null)
            {
                return;
            }
            Pos = pos;
            // Subscribers see the fix before Value changes. For example, latitude 35.5 and
            // longitude 139.7 give "35.5" in Latitude mode, "139.7" in Longitude mode and
            // "35.5,139.7" otherwise.
            PositionChanged?.Invoke(this, pos);
            switch (Mode)
            {
                case PositionMode.Latitude:
                    Value = pos.Latitude.ToString();
                    break;
                case PositionMode.Longitude:
                    Value = pos.Longitude.ToString();
                    break;
                default:
                    Value = pos.Latitude + "," + pos.Longitude;
                    break;
            }
        }
        public override string Value { get => base.Value; set
            {
                // PositionMap ignores empty values and replaces all children with one underlined
                // link; the command reads Value when clicked, so it opens the latest value.
                if (Mode == PositionMode.PositionMap)
                {
                    if (value.IsNull())
                    {
                        return;
                    }
                    base.Value = value;
                    Children.Clear();
                    Children.Add(new IconLabel
                    {
                        TextDecorations = TextDecorations.Underline,
                        Source = "earth",
                        Text = value,
                        AllowTextClick = true,
                        Command = new Command(() =>
                        {
                            string url;
                            // A MapLocationUrl setting is used as a format string with Value as
                            // {0}; without it, Value is appended to a built-in map search address.
                            string mapLocationUrl = Common.Xaml.GetSetting("MapLocationUrl");
                            if (mapLocationUrl != null)
                            {
                                url = string.Format(mapLocationUrl, Value);
                            }
                            else
                            {
                                url = "https://www.google.com/maps?q=" + Value;
                            }

                            Navigation.PushAsync(new HtmlPage(url));
                        })
                    });
                    return;
                }
                // Empty values never overwrite the current one.
                if (!value.IsNull())
                {
                    // OnlyNull keeps the first value it gets: the shared listener is stopped
                    // without awaiting, which ends broadcast updates for every Position control.
                    if (Mode == PositionMode.OnlyNull)
                    {
                        _ = StopListening();
                    }
                    base.Value = _Text.Text = value;
                }
            }
        }
        /// <summary>
        /// Measures from the coordinates held by the Position controls on the same page to (lat,
        /// lng). Controls are scanned in order, so later ones overwrite earlier coordinates; a
        /// failed parse sets that coordinate to 0, and a missing control leaves it at 0. For
        /// example, a Latitude control "35.5" and a Longitude control "139.7" give (35.5, 139.7).
        /// Any exception, such as an All value with no comma or a null value, returns
        /// double.MaxValue.
        /// </summary>
        public double GetDistance(double lat, double lng)
        {
            try
            {
                IList<Position> pis = AppExtend.ParentContentPage(this).FindViews<Position>();
                double f_lat = 0, f_lng = 0;
                foreach (Position item in pis)
                {
                    switch (item.Mode)
                    {
                        case PositionMode.Latitude:
                            double.TryParse(item.Value, out f_lat);
                            break;
                        case PositionMode.Longitude:
                            double.TryParse(item.Value, out f_lng);
                            break;
                        case PositionMode.All:
                            string[] sts = item.Value.Split(',');
                            double.TryParse(sts[0], out f_lat);
                            double.TryParse(sts[1], out f_lng);
                            break;
                        default:
                            break;
                    }
                }
                return Common.GetDistance(f_lat, f_lng, lat, lng);
            }
            catch
            {
                return double.MaxValue;
            }
        }
        /// <summary>
        /// Change propagation is delegated to the inner text box, even in modes where that box is
        /// not displayed.
        /// </summary>
        public override Task ChangeBy()
        {
            return _Text.ChangeBy();
        }
        public override void SetChangeBy(bool enable = true)
        {
            _Text.SetChangeBy(enable);
        }
        /// <summary>
        /// Prefers the cached last-known location. Only when none exists, and geolocation is
        /// available and enabled, does it wait up to 20 seconds for a fresh fix. It returns null on
        /// any exception or when no fix is obtained.
        /// </summary>
        public static async Task<Plugin.Geolocator.Abstractions.Position> GetCurrentPosition()
        {
            Plugin.Geolocator.Abstractions.Position position = null;
            try
            {
                IGeolocator locator = CrossGeolocator.Current;
                locator.DesiredAccuracy = 100;

                position = await locator.GetLastKnownLocationAsync();
                if (position != null)
                    return position;
                if (!locator.IsGeolocationAvailable || !locator.IsGeolocationEnabled)
                    return null;
                position = await locator.GetPositionAsync(TimeSpan.FromSeconds(20), null, true);
            }
            catch (Exception)
            {
            }
            if (position == null)
                return null;
            return position;
        }
        public static async Task StartListening()
        {
            try
            {
                // The listener is process-wide, and this check keeps the handlers from being
                // attached twice when several controls start it.
                if (CrossGeolocator.Current.IsListening)
                    return;
                // Updates are requested at least 5 seconds and 10 distance units apart, with
                // heading included; any failure is swallowed.
                await CrossGeolocator.Current.StartListeningAsync(TimeSpan.FromSeconds(5), 10, true);
                CrossGeolocator.Current.PositionChanged += _PositionChanged;
                CrossGeolocator.Current.PositionError += PositionError;
            }
            catch
            {
            }
        }
        static void _PositionChanged(object sender, PositionEventArgs e)
        {
            // Relays each fix to every control that subscribed in Init.
            MessagingCenter.Send(e.Position, "PositionChanged");
        }

        static void PositionError(object sender, PositionErrorEventArgs e)
        {
        }

        //Stop listening for location changes
        public static async Task StopListening()
        {
            // Returns when nothing is listening; otherwise it stops the shared listener for all
            // controls and detaches the handlers attached in StartListening.
            if (!CrossGeolocator.Current.IsListening)
                return;

            await CrossGeolocator.Current.StopListeningAsync();
            CrossGeolocator.Current.PositionChanged -= _PositionChanged;
            CrossGeolocator.Current.PositionError -= PositionError;
        }
    }
}
