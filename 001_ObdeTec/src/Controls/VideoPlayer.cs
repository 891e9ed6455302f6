/*
 * A video view that does no playback itself: Play, Pause and Stop only raise events for the
 * renderer to act on. Setting Value stores the address and starts playback once IsPrepared turns
 * true; a blank value stops playback. FullScreen pushes a page holding a second player for the
 * same address, and the inline player resumes when that page goes away. The IControl change hooks
 * are empty, and enabling only sets IsEnabled.
 */
using WelretraCommon;
using WelretraCommon.Essentials;
using System;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace ObdeTec.Controls
{
    public class VideoPlayer : View, IControl
    {
        public static readonly BindableProperty ValueProperty = BindableProperty.Create(nameof(Value), typeof(string), typeof(VideoPlayer), null, BindingMode.OneWay,
            propertyChanged: (b, o, n) =>
            {
                // Hands a changed bound value to SetProperty under the Value name.
                if (o != n)
                {
                    b.SetProperty(nameof(Value), n);
                }
            });

        public static readonly BindableProperty AutoPlayProperty = BindableProperty.Create(nameof(AutoPlay), typeof(bool), typeof(VideoPlayer), defaultValue: true, BindingMode.OneWay);

        #region 🚀 公用
        public void SetBindingValue(string field = null) => AppExtend.SetBindingValue(this, ValueProperty, field);
        public bool IsLandscape;
        public string Uri;
        public bool IsPrepared;

        public FieldSettings Field { get; set; }
        public string Value
        {
            get => Uri;

            set
            {
                try
                {
                    Uri = value;
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        // Polls every 300 ms. While IsPrepared is false the timer keeps running;
                        // once it is true, Play is raised once and the timer stops.
                        Device.StartTimer(TimeSpan.FromMilliseconds(300), () =>
                        {
                            if (!IsPrepared)
                            {
                                return true;
                            }

                            Play();
                            return false;
                        });
                    }
                    else
                    {
                        Stop();
                    }

                }
                catch (Exception ex)
                {
                    WelretraCommon.Essentials.Common.WriteLine(ex.ToString());
                }
            }
        }
        public bool AllowClick = true;
        public VideoPlayer(FieldSettings fs)
        {
            Field = fs;
            HeightRequest = 300;
        }
        #endregion 🚀 公用

        public bool AutoPlay
        {
            get => (bool)GetValue(AutoPlayProperty);
            set => SetValue(AutoPlayProperty, value);
        }

        /// <summary>
        /// Subscribers do the actual playback; with no subscriber nothing happens.
        /// </summary>
        public event EventHandler PlayRequested;
        public void Play()
        {
            PlayRequested?.Invoke(this, EventArgs.Empty);
        }

        public event EventHandler PauseRequested;
        public void Pause()
        {
            PauseRequested?.Invoke(this, EventArgs.Empty);
        }

        public event EventHandler StopRequested;
        public void Stop()
        {
            StopRequested?.Invoke(this, EventArgs.Empty);
        }

        public void FullScreen()
        {
            // Does nothing when clicks are not allowed or there is no address. The inline player
            // is stopped before the full-screen page opens.
            if (!AllowClick || string.IsNullOrWhiteSpace(Uri)) return;
            Stop();
            // The full-screen copy gets its address through the Uri field rather than Value, so no
            // polling timer starts. Setting AllowClick to false stops it from opening another
            // full-screen page.
            var vp = new VideoPlayer(Field)
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Uri = Uri,
                AllowClick = false
            };

            var layout = new StackLayout
            {
                Children = { vp },
                Orientation = StackOrientation.Horizontal,
            };

            var cp = new ContentPage
            {
                Title = Field.Name
            };

            // Plays the copy when the page appears. Once Disappearing has cleared vp, a later
            // Appearing pops the page instead.
            cp.Appearing += (s, e) =>
            {
                if (vp == null)
                {
                    cp.Navigation.PopAsync();
                }
                else
                {
                    vp.Play();
                }
            };

            // Leaving the page stops and drops the copy, then raises Play for the inline player.
            cp.Disappearing += (s, e) =>
            {
                vp?.Stop();
                vp = null;
                Play();
            };

            cp.Content = layout;
            Common.PageInfo.CurrentPage.Navigation.PushAsync(cp);
        }

        /// <summary>
        /// These IControl members have no behavior here.
        /// </summary>
        public Task ChangeBy()
        {
            return Task.CompletedTask;
        }

        public void SetChangeBy(bool enable = true)
        {

        }

        public void SetEnabled(bool isEnabled)
        {
            IsEnabled = isEnabled;
        }

        bool IControl.IsEnabled { get => IsEnabled; set => IsEnabled = value; }
    }
}
