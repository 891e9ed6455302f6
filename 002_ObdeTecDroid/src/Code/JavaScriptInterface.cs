/*
 * Bridges page JavaScript to the app. Each method marked Export and JavascriptInterface is
 * callable from script in the WebView. These calls run on a WebView background thread, so UI work
 * is sent to the main thread with View.Post or Device.BeginInvokeOnMainThread. One constructor
 * takes a HybridWebViewRenderer, which backs Run; the other takes an Activity. Neither sets View,
 * so the owner must assign it before CallJs, Confirm or ShowUrlCurrent are used. TempData is
 * static and shared by all instances.
 */
using Android.Webkit;
using Android.App;
using Android.Content;
using Java.Interop;
using Newtonsoft.Json.Linq;
using System;
using WelretraCommon.Models;
using System.Collections.Generic;
using Xamarin.Forms;
using AlertDialog = Android.App.AlertDialog;
using ObdeTec.Models;
using Newtonsoft.Json;
using ObdeTec.Views;
using WelretraCommon.Essentials;

using Android.Widget;
using ObdeTec.Interface;
using System.IO;
using Plugin.Media;
using Plugin.Media.Abstractions;
using ObdeTec.Controls;
using Xamarin.Essentials;
using FileProvider = AndroidX.Core.Content.FileProvider;


namespace ObdeTec.Droid.Code
{
    public class JavaScriptInterface : Java.Lang.Object
    {
        /// <summary>
        /// The hosting activity, used to start intents, read the launch intent and finish.
        /// </summary>
        Activity Context;
        public Android.Webkit.WebView View;
        /// <summary>
        /// A one-shot handoff value: Commoncs("TempData") writes it, and Parameter("TempData")
        /// reads and clears it.
        /// </summary>
        static string TempData;


        /// <summary>
        /// A weak reference, so this bridge does not keep the renderer alive. Run returns null once
        /// it is collected or its element is not a HybridWebView.
        /// </summary>
        private readonly WeakReference<HybridWebViewRenderer> hybridWebViewRenderer;
        /// <summary>
        /// Taken once, when the object is built. Later token changes are not seen by
        /// Commoncs("Token").
        /// </summary>
        public string Token = ObdeTec.Common.Token();
        public JavaScriptInterface(HybridWebViewRenderer hybridRenderer)
        {
            hybridWebViewRenderer = new WeakReference<HybridWebViewRenderer>(hybridRenderer);
            Context = hybridRenderer.Context as Activity;
        }

        [Export]
        [JavascriptInterface]
        public string Run(string type, string value) =>
            hybridWebViewRenderer.TryGetTarget(out var r) && r.Element is HybridWebView wv ? wv.Jsi.Run(type, value) : null;


        public Dictionary<String, String> Parameters = new Dictionary<string, string>();
        public JavaScriptInterface(Android.App.Activity context)
        {
            this.Context = context;
        }

        [Export]
        [JavascriptInterface]
        public string Commoncs(string type, string value)
        {
            // An unknown type returns null. Cases that act rather than query also fall through to
            // return null.
            switch (type)
            {
                case "ProID":
                    // Replaces the current program with a fresh one from Factory that holds only
                    // the given ProID.
                    Common.CurrentPro = Factory.CreateProgram();
                    Common.CurrentPro.ProID = value;
                    break;
                case "UserData":
                    return JsonConvert.SerializeObject(Common.UD.Datas);
                case "Phone":
                    // ACTION_CALL dials at once, with no dialer confirmation. It needs the
                    // call-phone permission granted.
                    Intent phoneIntent = new Intent(Intent.ActionCall, Android.Net.Uri.Parse("tel:" + value));
                    Context.StartActivity(phoneIntent);

                    break;
                case "Token":
                    return Token;
                case "ShowSimpleReport":
                    // value must be a JSON object with a "name" key, which becomes the page title.
                    Dictionary<string, string> option = JsonConvert.DeserializeObject<Dictionary<string, string>>(value);
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        HtmlPage htmlPage = new HtmlPage(HttpRequest.UrlLocal + "Mobile/SimpleReport.html") { Title = option["name"] };
                        Common.PageInfo.CurrentPage.Navigation.PushAsync(htmlPage);
                    });
                    break;

                case "TempData":
                    TempData = value;
                    break;
                case "OpenProgress":
                    MessageBox.OpenProgress();
                    break;
                case "CloseProgress":
                    MessageBox.CloseProgress();
                    break;
                case "Sound":
                    FileManage.Download(value,
                        (filePath) =>
                        {
                            // Each call builds a new SoundPool. The sample plays once, at full
                            // volume with no looping, only after LoadComplete.
                            Android.Media.SoundPool.Builder builder = new Android.Media.SoundPool.Builder();
                            builder.SetMaxStreams(10);
                            builder.SetAudioAttributes(null);
                            var soundPool = builder.Build();
                            soundPool.LoadComplete += (s, e) =>
                            {
                                soundPool.Play(e.SampleId, 1, 1, 0, 0, 1);
                            };
                            soundPool.Load(filePath, 1);
                        });
                    break;
                case "ShowUrl":
                    ObdeTec.Controls.UrlButton.ShowUrl(value);
                    break;
                case "ShowUrlCurrent":
                    // Runs on the WebView's thread. ShowUrl above is called directly on the bridge
                    // thread.
                    View.Post(() =>
                    {
                        UrlButton.ShowUrlCurrent(value);
                    });
                    break;
                case "GetFormDatas":
                    return JsonConvert.SerializeObject(Common.CurrentPro.GetFormDatas(false, false));
            }
            return null;
        }

        [Export]
        [JavascriptInterface]
        public void Message(string msg)
        {
            MessageBox.Show(msg);
        }

        [Export]
        [JavascriptInterface]
        public void CallJs(string js)
        {
            // WebView methods must run on its own thread. Posting is needed because bridge calls
            // arrive on another thread.
            View.Post(() =>
            {
                View.LoadUrl("javascript:" + js);
            });
        }

        [Export]
        [JavascriptInterface]
        public string GetUrl()
        {
            Dictionary<string, string> url = new Dictionary<string, string>() {
                { "NO_COMP",Common.UD.NO_COMP},
                { "NO_USER",Common.UD.NO_USER},
                {"NO_BUILD",Common.UD.NO_BUILD }
            };
            string path = Common.CurrentPro.Path;
            // A relative path is prefixed with the server base URL. For example, "Mobile/a.html"
            // becomes base + "Mobile/a.html?ProID=P1&ud=…".
            if (!path.ToLower().StartsWith("http"))
            {
                path = HttpRequest.GetUrl(string.Empty) + path;
            }
            // Chooses "?" or "&" depending on whether the path already has a query string.
            path += path.IndexOf("?") == -1 ? "?" : "&";
            path += "ProID=" + Common.CurrentPro.ProID;
            // Company, user and build numbers go as one encrypted JSON value in the ud parameter.
            path += "&ud=" + JsonConvert.SerializeObject(url).Encrypt();
            return path;
        }

        [Export]
        [JavascriptInterface]
        public void OpenFile(string guid)
        {
        }
        [Export]
        [JavascriptInterface]
        public void Return()
        {
            // Page navigation must happen on the main thread. This pops the current Forms page.
            Device.BeginInvokeOnMainThread(() =>
            {
                Common.PageInfo.CurrentPage.Navigation.PopAsync();
            });
        }

        [Export]
        [JavascriptInterface]
        public void Confirm(string msg, string fn)
        {
            MessageBox.Confirm(string.Empty, msg, () =>
            {

                View.Post(() =>
                {
                    // fn must name a global function with no arguments. For example, "done" runs
                    // "javascript:done();" only after the user confirms.
                    View.LoadUrl(string.Format("javascript:{0}();", fn));
                });
            });
        }

        [Export]
        [JavascriptInterface]
        public void Camere(string guid)
        {
        }

        [Export]
        [JavascriptInterface]
        public string Parameter(string name)
        {

            if (name == "QueryValues")
            {
                Dictionary<string, string> pars = new Dictionary<string, string>();
                // ProID goes in first. A Query field with the same name overwrites it, because the
                // indexer replaces existing keys.
                pars.Add("ProID", Common.CurrentPro.ProID);
                foreach (FieldSettings fs in Common.CurrentPro.Fields["Query"].Values)
                {
                    pars[fs.Field] = fs.Control.Value;
                }
                return JsonConvert.SerializeObject(pars);
            }
            else if (name == "Parameters")
            {
                return JsonConvert.SerializeObject(Parameters);
            }
            else if (name == "TempData")
            {
                // Read-once: a second call returns null until the page sets TempData again.
                string t = TempData;
                TempData = null;
                return t;
            }
            else if (name == "Location")
            {
                return null;
            }
            else
            {
                return null;
            }
        }

        [Export]
        [JavascriptInterface]
        public void Signature(string guid)
        {
        }

        [Export]
        [JavascriptInterface]
        public void FileUpload(string guid, bool isMultiple)
        {
        }

        [Export]
        [JavascriptInterface]
        public void Finish()
        {
            // Finishes the hosting activity, not just the web page.
            Context.Finish();
        }

        [Export]
        [JavascriptInterface]
        public string GetUserData()
        {
            return JsonConvert.SerializeObject(Common.UD.Datas);
        }

        [Export]
        [JavascriptInterface]
        public string GetParameter(string name)
        {
            // Reads a string extra from the intent that started the activity. It is null when the
            // name is absent.
            return this.Context.Intent.GetStringExtra(name);
        }

    }
}
