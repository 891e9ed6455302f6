/*
 * Shared static state and helpers for the app. The current user, home page, menu, page tracking
 * and settings live in static fields that pages read and write directly. The navigation helpers
 * wait a configurable delay and then unwind the stack back to a list page or a target page. The
 * background and main-thread runners catch exceptions and log them instead of throwing them.
 * Smaller utilities cover bindable properties, image sizing, throttling, scanning and push
 * handling, and S holds the string keys these helpers use.
 */
using ObdeTec.Content;
using ObdeTec.Interface;
using ObdeTec.Models;
using ObdeTec.Spec;
using WelretraCommon;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using ZXing;
using static WelretraCommon.Extend;

namespace ObdeTec
{
    using Newtonsoft.Json;
    using WelretraCommon.Essentials;
    using SQLite;
    using Xamarin.Essentials;
    using Xamarin.Forms.PlatformConfiguration.AndroidSpecific;
    using TabbedPage = Xamarin.Forms.TabbedPage;

    public class Common : WelretraCommon.Essentials.Common
    {
        /// <summary>
        /// 基础设置
        /// </summary>
        public static SystemSettings Xaml;
        /// <summary>
        /// 页面样式
        /// </summary>
        public static XamlSettings PageXaml;
        /// <summary>
        /// 控件样式
        /// </summary>
        public static XamlSettings ControlXaml;
        /// <summary>
        /// 用户目录菜单
        /// </summary>
        public static IUserMenu UserMenu;
        /// <summary>
        /// 是否管理员账号
        /// </summary>
        public static bool IsAdmin;

        /// <summary>
        /// Holds the current-page and list-page references that ReturnToPage and ReturnToList read.
        /// </summary>
        public static PageInfo PageInfo = new PageInfo();
        public static MyData<object> Temp { get; } = new MyData<object>();
        private static IHomePage _Home;
        public static IHomePage Home
        {
            get { return _Home; }
            set
            {
                _Home = value;
                // Unsubscribing before subscribing keeps a single handler even when the same page
                // is assigned twice; each time the home page appears, all Xaml setting caches are
                // cleared.
                if (value is Page page)
                {
                    page.Appearing -= HomePage_Appearing;
                    page.Appearing += HomePage_Appearing;
                }
            }
        }

        private static void HomePage_Appearing(object sender, EventArgs e)
        {
            ClearAllCache();
        }

        public static void ClearAllCache()
        {
            XamlSettings.XamlCaches.Clear();
        }

        static UserDatas _UD;

        /// <summary>
        /// 当前用户信息
        /// </summary>
        public static UserDatas UD
        {
            get
            {
                // Lazy load: when _UD is null the getter calls UserDatas.Load and then returns
                // whatever _UD holds, which can still be null.
                if (_UD == null)
                {
                    UserDatas.Load();
                }
                return _UD;
            }
            set
            {
                _UD = value;
                // Every assignment, including null, asks the menu to re-arrange itself for the new
                // user.
                UserMenu?.Arrange();
            }
        }

        /// <summary>
        /// 当前用户token
        /// </summary>
        /// <returns></returns>
        public static string Token(bool urlencode = false)
        {
            if (UD == null)
            {
                return string.Empty;
            }

            // Converting the user to a dictionary lets the Datas member be dropped before
            // encryption, so the token carries only the remaining fields; Remove does nothing if
            // Datas is absent.
            string json = JsonConvert.SerializeObject(UD);
            Dictionary<string, object> dic = JsonConvert.DeserializeObject<Dictionary<string, object>>(json);
            dic.Remove("Datas");

            json = Encrypt(JsonConvert.SerializeObject(dic), "ENCRYPTION_KEY");
            // Set urlencode when the token is placed in a URL.
            if (urlencode)
            {
                return HttpUtility.UrlEncode(json);
            }

            return json;
        }


        public static Task TaskRun(Action act, Action<Exception> error = null)
        {
            return
                Task.Run(() =>
                {
                    // Exceptions from act are caught, so the returned task completes normally. The
                    // exception goes to the caller's error handler, or to the log if there is
                    // none, and then the progress indicator named TaskRun is closed.
                    try
                    {
                        act();
                    }
                    catch (Exception e)
                    {
                        if (error != null)
                        {
                            error(e);
                        }
                        else
                        {
                            Common.WriteError(e);
                        }
                        //提示
                        MessageBox.CloseProgress("TaskRun");
                    }
                });
        }


        public static async Task ReturnToPage(Page page, INavigation Navigation = null)
        {
            try
            {
                await Xaml.Delay("NavigationDelay");
                // Falls back to the current page's navigation when none is given or when its stack
                // is empty.
                if (Navigation == null || Navigation.NavigationStack.Count == 0)
                {
                    Navigation = Common.PageInfo.CurrentPage.Navigation;
                }

                var stacks = Navigation.NavigationStack;
                bool isback = false;
                // Walks the stack from the top down and removes each page between the current page
                // and the target. Example: with stack Home, List, Edit, Detail, current page
                // Detail and target List, Detail is marked, Edit is removed, List sends
                // ReturnToPage and stops the loop, and the pop below leaves Home, List.
                for (int i = stacks.Count - 1; i >= 0; i--)
                {
                    var p = stacks[i];
                    if (p == Common.PageInfo.CurrentPage)
                    {
                        isback = true;
                        continue;
                    }
                    else
                    {
                        if (p == page)
                        {
                            MyMessagingCenter.Send("ReturnToPage");
                            break;
                        }
                        else if (p == Home)
                        {
                            // If the home page is reached before the target, the app pops straight
                            // to the root and skips the final pop.
                            await Navigation.PopToRootAsync();
                            return;
                        }

                        Navigation.RemovePage(p);
                    }
                }

                // The current page itself is popped last, after the pages beneath it have been
                // removed.
                if (isback)
                {
                    await Common.PageInfo.CurrentPage.Navigation.PopAsync();
                }
            }
            catch (Exception e)
            {
                Common.WriteError(e);
            }
        }

        public static async Task ReturnToList(INavigation Navigation = null)
        {
            try
            {
                await Xaml.Delay("NavigationDelay");
                if (Navigation == null)
                {
                    Navigation = Common.PageInfo.CurrentPage.Navigation;
                }

                //判断返回某页
                Page page = PageInfo.ListPage;
                // The list page is the default target. A ReturnPage on the current program
                // overrides it once, is cleared when used, and marks the target for a refresh.
                bool isReturnPage = false;
                if (CurrentPro?.ReturnPage != null)
                {
                    page = CurrentPro.ReturnPage;
                    CurrentPro.ReturnPage = null;
                    isReturnPage = true;
                }
                else if (PageInfo.ListPage != null && PageInfo.CurrentPage == PageInfo.ListPage)
                {
                    // Without an override, nothing happens when the list page is already showing.
                    return;
                }

                // With no target at all, the app returns to the root page.
                if (page == null)
                {
                    await Navigation.PopToRootAsync();
                    return;
                }

                // IsReturn set explicitly to false means a single pop; true or null unwinds to the
                // target through ReturnToPage.
                if (CurrentPro?.PageSetting?.IsReturn == false)
                {
                    await Navigation.PopAsync();
                }
                else
                {
                    await ReturnToPage(page, Navigation);
                }

                // Only an overriding target is refreshed, and only if it is a content page.
                if (isReturnPage && page is IContentPage contentPage)
                {
                    //刷新目标
                    contentPage.RefreshCurrent();
                }
            }
            catch (Exception e)
            {
                Common.WriteError(e);
            }

        }

        /// <summary>
        /// Fits an image into a box by keeping the box's longer side and scaling the other side by
        /// the image's aspect ratio, then truncating to integers. Example: box 300x200 with image
        /// 1200x800 gives 300x200; box 200x300 with image 800x1200 gives 200x300. A square box
        /// takes the height branch.
        /// </summary>
        public static System.Drawing.Size ImageSizeMath(double setWidth, double setHeight, double imageWidth, double imageHeight)
        {
            double width, height;
            if (setWidth > setHeight)
            {
                width = setWidth;
                height = setWidth / (imageWidth / imageHeight);
            }
            else
            {
                height = setHeight;
                width = imageWidth / imageHeight * setHeight;
            }

            return new System.Drawing.Size((int)width, (int)height);
        }

        /// <summary>
        /// 打开扫条码页面
        /// </summary>
        public static async void GetBarcode(Action<string> result, List<BarcodeFormat> possibleFormats = null)
        {
            try
            {
                // Because the method is async void, callers cannot await it. The scanner is pushed
                // modally over the current page, result receives the scanned text whenever the
                // page raises OnSubmit, and exceptions from result are logged.
                var navi = Common.PageInfo.CurrentPage.Navigation;
                ScanCodePage scan = new ScanCodePage
                {
                    PossibleFormats = possibleFormats
                };
                scan.OnSubmit += (s, e) =>
                {
                    try
                    {
                        result(e.Value);
                    }
                    catch (Exception ex)
                    {
                        Common.WriteError(ex);
                    }
                };
                await navi.PushModalAsync(scan);
            }
            catch (Exception e)
            {
                Common.WriteError(e);
            }
        }


        /// <summary>
        /// 推送消息
        /// </summary>
        /// <param name="json"></param>
        /// <returns></returns>
        public static void PushNotification(string json)
        {
            try
            {
                // When the payload's data entry is itself JSON, that inner object replaces the
                // outer dictionary; otherwise the outer keys are passed on unchanged.
                var d = json.ToDictionary();
                var data = d.Get("data", null, false);
                if (data.IsJson())
                {
                    d = data.ToDictionary();
                }

                PushNotification(d);
            }
            catch (Exception e)
            {
                Common.WriteError(e);
            }
        }

        /// <summary>
        /// 推送消息
        /// </summary>
        /// <param name="d"></param>
        /// <returns></returns>
        public static void PushNotification(IDictionary<string, string> d)
        {
            // Handling is passed to the program object that A.Common.CreateProgram returns.
            A.Common.CreateProgram().PushNotification(d);
        }

        public static CommonInterface CrossCommon
        {
            get
            {
                // Resolved through DependencyService on every read, so the platform implementation
                // must be registered.
                return DependencyService.Get<CommonInterface>();
            }
        }


        /// <summary>
        /// 赋值时自动对颜色类型属性进行转换，默认为Color，支持CSS
        /// </summary>
        /// <param name="obj"></param>
        /// <param name="propertyName"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public static bool SetProperty(object obj, string propertyName, object value)
        {
            try
            {
                if (obj == null)
                {
                    return false;
                }

                // For names ending in Color, the value's text is converted with Color.FromHex
                // before assignment, e.g. "#FF0000" for BackgroundColor.
                if (propertyName?.EndsWith("Color") == true)
                {
                    value = Xamarin.Forms.Color.FromHex(value?.ToString());
                }

                return Extend.SetProperty(obj, propertyName, value);
            }
            catch (Exception e)
            {
                // Any failure is written out and reported as false.
                Common.WriteLine(e + "");
                return false;
            }
        }

        public static BindableProperty BindableProperty(string propertyName, Type returnType, Type declaringType, bool isNotEqual = false, Action<BindableObject> propertyChanged = null, BindingMode mode = BindingMode.TwoWay)
        {
            // Creates a property with a null default. Its change callback copies the new value
            // onto the same-named member of the bindable object and then calls propertyChanged.
            // With isNotEqual, the copy is skipped when the old and new values are the same
            // reference, because both are compared as object.
            return Xamarin.Forms.BindableProperty.Create(propertyName, returnType, declaringType, null, mode, null, (b, o, n) =>
            {
                if (isNotEqual && o == n) return;
                b.SetProperty(propertyName, n);
                propertyChanged?.Invoke(b);
            });
        }

        /// <summary>
        /// 保存触发时赋值回绑定的变量中，适用于将绑定变量作为属性传参的场景
        /// </summary>
        /// <param name="name"></param>
        /// <param name="bindType">属性类型</param>
        /// <returns></returns>
        public static BindableProperty BindablePropertyCurrent(string name, Type bindType)
        {
            BindableProperty bp = null; ;
            // bp is declared before Create so that the callback's closure can write the changed
            // value back through the property itself; with OneWayToSource this pushes the value to
            // the bound source.
            bp = Xamarin.Forms.BindableProperty.Create(name, bindType, bindType, null, BindingMode.OneWayToSource, null, (b, o, n) =>
            {
                if (o != n)
                {
                    b.SetValue(bp, n);
                }
            });
            return bp;
        }

        /// <summary>
        /// 查询字符串中的guid，表格name中需要用
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public static List<string> GetGuids(string str)
        {
            List<string> ids = new List<string>();

            // Matches the 8-4-4-4-12 hexadecimal GUID layout anywhere in the text. Matches are
            // returned in order, duplicates included, and a null string throws.
            Regex regex = new Regex(@"[0-9a-fA-F]{8}(-[0-9a-fA-F]{4}){3}-[0-9a-fA-F]{12}", RegexOptions.IgnoreCase);
            for (Match m = regex.Match(str); m.Success; m = m.NextMatch())
            {
                ids.Add(m.Value);
            }
            return ids;
        }

        public static bool IsLowAndroid { get => Device.RuntimePlatform == Device.Android && Xamarin.Essentials.DeviceInfo.Version.Major < 9; }

        /// <summary>
        /// A throttle shared by all callers through PreDate: it returns false when fewer than
        /// second seconds have passed since the last accepted call. Example with 3: a call at 0 s
        /// is accepted, 2 s is rejected, 3.5 s is accepted. Rejected calls do not move the window,
        /// and PreDate starts at DateTime.MinValue, so the first call passes.
        /// </summary>
        public static bool RunInterval(double second = 3)
        {
            DateTime currentTime = DateTime.Now;

            if ((currentTime - PreDate).TotalSeconds < second)
            {
                return false;
            }
            PreDate = currentTime;
            return true;
        }
        public static DateTime PreDate;


        /// <summary>
        /// A guard keyed on the calling member's name. The first call waits delay milliseconds and
        /// then returns false; calls with the same name during that wait return true at once.
        /// </summary>
        public static async Task<bool> TimeLimit(int delay, [CallerMemberName] string name = null)
        {
            if (TimeCache.Contains(name))
            {
                return true;
            }
            TimeCache.Add(name);

            await Task.Delay(delay);

            TimeCache.Remove(name);
            return false;
        }

        static List<string> TimeCache = new List<string>();

        public static ProgramSettings CurrentPro;
        public static ObdeTec.Interface.IApp CurrentApp;

        /// <summary>
        /// 滚动菜单中是否能滑动切换页面
        /// </summary>
        public static bool IsSwipePagingEnabled
        {
            set
            {
                // Applies only to a tabbed main page on a non-iOS app, since swipe paging is an
                // Android-specific setting; CurrentApp must be set whenever the main page is
                // tabbed.
                if (Xamarin.Forms.Application.Current.MainPage is TabbedPage main && !CurrentApp.IsIOS)
                {
                    main.On<Xamarin.Forms.PlatformConfiguration.Android>().SetIsSwipePagingEnabled(value);
                }
            }
        }

        public static bool IsGestureEnabled
        {
            set
            {
                // Has an effect only when the main page is a flyout page.
                if (Xamarin.Forms.Application.Current.MainPage is FlyoutPage page)
                {
                    page.IsGestureEnabled = value;
                }
            }
        }

        /// <summary>
        /// 首页将禁用左右滑动菜单动作，编辑等其他页面是否支持滑动菜单动作
        /// </summary>
        public static bool IsFixedHome { set { IsGestureEnabled = !value; } }

        public static void MainInvoke(Action act, [CallerMemberName] string name = null)
        {
            // Posts act to the main thread without waiting for it; exceptions are logged with the
            // caller's member name.
            MainThread.BeginInvokeOnMainThread(() =>
            {
                try
                {
                    act();
                }
                catch (Exception e)
                {
                    Common.WriteError($"{name} {e}");
                }
            });
        }

        public static Task MainInvokeAsync(Func<Task> func, [CallerMemberName] string name = null)
        {
            // The awaitable variant: exceptions from func are logged with the caller's name, so
            // the returned task does not fault because of them.
            return MainThread.InvokeOnMainThreadAsync(async () =>
            {
                try
                {
                    await func();
                }
                catch (Exception e)
                {
                    Common.WriteError($"{name} {e}");
                }
            });
        }

        public static Task MainInvokeAsync(Action act, [CallerMemberName] string name = null)
        {
            return MainThread.InvokeOnMainThreadAsync(() =>
            {
                try
                {
                    act();
                }
                catch (Exception e)
                {
                    Common.WriteError($"{name} {e}");
                }
            });
        }
    }

    /// <summary>
    /// String keys shared across pages; NavigationDelay names the setting that Xaml.Delay reads
    /// before navigation unwinds.
    /// </summary>
    public class S
    {
        public const string ymd = "yyyy/MM/dd";
        public const string ymd2 = "yyyy/MM/dd HH:mm";
        public const string Field = nameof(Field);
        public const string Page = nameof(Page);
        public const string Value = nameof(Value);
        public const string Text = nameof(Text);
        public const string Name = nameof(Name);
        public const string Source = nameof(Source);
        public const string ProID = nameof(ProID);

        /// <summary>
        /// 后退或前进页面时增加延时，避免催折databinding
        /// </summary>
        public const string NavigationDelay = nameof(NavigationDelay);

    }
}
