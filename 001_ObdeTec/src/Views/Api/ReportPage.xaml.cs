/*
 * Opens a report in a web view by POSTing form-encoded data to the report endpoint on the API
 * server's host. A progress indicator keyed by the type name may be opened before the post and is
 * closed when the view finishes loading.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WelretraCommon;
using WelretraCommon.Essentials;
using ObdeTec.Controls;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Forms.PlatformConfiguration;

namespace ObdeTec.Views.Api
{
    /// <summary>
    /// 報表
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ReportPage : IContentPage
    {
        /// <summary>初始</summary>
        public ReportPage()
        {
            InitializeComponent();

            Title = "示範報表";
            Wv.FinishLoaded += (s, e) =>
            {
                // The key matches the one OpenProgress uses in PostData.
                MessageBox.CloseProgress(GetType().Name);
            };
        }

        /// <summary>
        /// 傳送
        /// </summary>
        /// <param name="reportFile"></param>
        /// <param name="d"></param>
        public void PostData(string reportFile, Dictionary<string, string>? d)
        {
            try
            {
                if (reportFile.IsNull())
                    return;

                d ??= new Dictionary<string, string>();
                // The progress indicator opens unless the ReportNotOpenProgress setting is true.
                if (!Common.Xaml.GetSetting("ReportNotOpenProgress").IsTrue())
                    MessageBox.OpenProgress(null, GetType().Name);

                // These keys overwrite any caller entries of the same name, and a passed
                // dictionary is changed in place.
                d["reportFilePath"] = reportFile;
                d["jwt_access_token"] = ApiRequest.Token!;
                string[] ary = ApiRequest.ApiServerUrl!.Split('/');
                var url = ary[0] + "//" + ary[2] + "/report/report";
                string pdata = DataToUrlParam(d);

                // The body is set before the Uri so the post carries the data.
                Wv.PostDatas = System.Text.Encoding.UTF8.GetBytes(pdata);
                Wv.Uri = url;
                Wv.Navigated += Wv_Navigated;
            }
            catch (System.Exception ex)
            {
                ex.WriteError();
            }
        }

        private void Wv_Navigated(object? sender, WebNavigatedEventArgs e)
        {
            "結束？".WriteLine();
        }

        /// <summary>
        /// Builds "key=value" pairs joined by "&amp;", with keys and values inserted exactly as
        /// stored.
        /// </summary>
        private string DataToUrlParam(Dictionary<string, string> datas)
        {
            List<string> ps = new List<string>();
            foreach (var key in datas.Keys)
            {
                ps.Add(key + "=" + datas[key]);
            }
            return string.Join("&", ps);
        }
    }
}
