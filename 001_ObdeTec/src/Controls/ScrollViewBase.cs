/*
 * Scroll view that runs one command on every scroll and another when the user nears the bottom,
 * with the bottom command firing at most once per two seconds. It also offers helpers to scroll by
 * an offset or to a named child view. Once attached to a parent it registers itself as a custom
 * view, and it exposes itself through Current whenever its binding context changes.
 */
using WelretraCommon;
using WelretraCommon.Essentials;
using System;
using Xamarin.Forms.Xaml;

namespace ObdeTec.Controls
{
    public class ScrollViewBase : Xamarin.Forms.ScrollView, ICustomView
    {
        public Xamarin.Forms.Command ScrolledCommand { get; set; }

        public Xamarin.Forms.Command ScrollToBottomedCommand { get; set; }
        //可以加到XAML的ControlName屬性
        public string ControlName { get; set; }
        //目前ScrollViewBase
        public ScrollViewBase Current { get => GetValue(CurrentProperty) as ScrollViewBase; set => SetValue(CurrentProperty, value); }
        //滾動到底部表示準確,介於0~1之間
        public double Precision { get; set; } = 0.8;
        /// <summary>
        /// 底部每2秒最多觸發1次
        /// </summary>
        private DateTime _Start = DateTime.Now;

        public ScrollViewBase()
        {
            Scrolled += ScrollViewBase_Scrolled;
        }

        private void ScrollViewBase_Scrolled(object sender, Xamarin.Forms.ScrolledEventArgs e)
        {
            ScrolledCommand?.Execute(this);
            // The bottom command fires when ScrollY passes Precision of the scrollable range. For
            // example, content 2000 high in an 800-high view gives a range of 1200, so with 0.8 it
            // fires past 960. Because _Start begins at construction, no bottom command fires in
            // the first two seconds.
            if ((ContentSize.Height - Height) * Precision < e.ScrollY)
            {
                if ((DateTime.Now - _Start).TotalSeconds > 2)
                {
                    _Start = DateTime.Now;
                    ScrollToBottomedCommand?.Execute(this);
                }

            }
        }

        protected override void OnParentSet()
        {
            base.OnParentSet();
            // Registration through SetCustomView is skipped when the view is being detached.
            if (Parent == null)
                return;
            this.SetCustomView();
        }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
            Current = this;
        }

        public void ScrollAddY(double y)
        {
            try
            {
                // Scrolls vertically by y relative to the current position, keeping the horizontal
                // offset, with animation. A negative y scrolls up.
                ScrollToAsync(ScrollX, ScrollY + y, true);
            }
            catch (Exception ex)
            {
                Common.WriteError(ex);
            }
        }


        public void ScrollToViewStart(string controlName)
        {
            ScrollToView(controlName, Xamarin.Forms.ScrollToPosition.Start);
        }

        public void ScrollToViewCenter(string controlName)
        {
            ScrollToView(controlName, Xamarin.Forms.ScrollToPosition.Center);
        }

        public void ScrollToViewEnd(string controlName)
        {
            ScrollToView(controlName, Xamarin.Forms.ScrollToPosition.End);
        }

        public void ScrollToView(string controlName, Xamarin.Forms.ScrollToPosition postition)
        {
            try
            {
                // The child is looked up by control name. If none is found, or the match is not an
                // Element, nothing happens.
                var view = this.FindView(controlName) as Xamarin.Forms.Element;
                if (view != null)
                {
                    ScrollToAsync(view, postition, true);
                }
            }
            catch (Exception ex)
            {
                Common.WriteError(ex);
            }
        }

        #region 定義屬性

        /// <summary>
        /// 滾動時執行Command
        /// </summary>
        public static readonly Xamarin.Forms.BindableProperty ScrolledCommandProperty = Common.BindableProperty("ScrolledCommand", typeof(Xamarin.Forms.Command),
            typeof(ScrollViewBase), false, null, Xamarin.Forms.BindingMode.OneWay);

        /// <summary>
        /// 底部時執行Command
        /// </summary>
        public static readonly Xamarin.Forms.BindableProperty ScrollToBottomedCommandProperty = Common.BindableProperty("ScrollToBottomedCommand", typeof(Xamarin.Forms.Command),
    typeof(ScrollViewBase), false, null, Xamarin.Forms.BindingMode.OneWay);

        /// <summary>
        /// 目前的值
        /// </summary>
        public static readonly Xamarin.Forms.BindableProperty CurrentProperty = Common.BindablePropertyCurrent("Current", typeof(ScrollViewBase));
        #endregion

    }
}
