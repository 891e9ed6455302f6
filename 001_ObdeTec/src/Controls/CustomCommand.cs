/*
 * A configurable action exposed as a Command. When it runs, Event selects navigation or an API
 * run. Navigation optionally replaces Data with the result of Api plus its query parameters, then
 * pushes Target. RunApi resolves the URL and rows, runs the current program's before-save event
 * and checks, sends one request per row and stops at the first failure, then shows a success or
 * error message. CustomParam supplies each query pair.
 */
using Newtonsoft.Json;
using ObdeTec.Views;
using WelretraCommon;
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using static WelretraCommon.ApiMethod;

namespace ObdeTec.Controls
{
    public class CustomCommand
    {
        public View Parent;

        public string Name { get; set; }

        private string _Api;
        /// <summary>
        /// The setter runs SignParse(false), so the getter returns the parsed form.
        /// </summary>
        public string Api { get => _Api; set => _Api = value.SignParse(false); }

        private string _DataApi;
        public string DataApi { get => _DataApi; set => _DataApi = value.SignParse(false); }

        public string Target { get; set; }

        public string SuccessMsg { get; set; }

        public string ErrorMsg { get; set; }

        public bool IsNoCache { get; set; } = true;

        public List<CustomParam> Params { get; } = new List<CustomParam>();

        public CommandType Event { get; set; }

        public ApiMethod Method { get; set; } = Post;

        public string ApiForParams
        {
            get
            {
                if (Api.IsNull())
                {
                    return Api;
                }
                List<String> ls = new List<string>();
                Params.Each(p => ls.Add(p.UrlParam));
                string url = this.Api.IndexOf("?") == -1 ? "?" : "&";
                return this.Api + url + String.Join("&", ls);
            }
        }

        public Dictionary<string, string> Data;

        public Command Command
        {
            get
            {
                return new Command(() =>
                {
                    switch (this.Event)
                    {
                        case CommandType.Navigation:
                            Navigation();
                            break;

                        case CommandType.RunApi:
                            RunApi();
                            break;
                    }
                });
            }
        }

        /// <summary>
        /// Data is pushed as is unless Api is set, in which case the API result formatted from Data
        /// replaces it.
        /// </summary>
        private async void Navigation()
        {
            Dictionary<string, string> data = this.Data;
            if (!this.Api.IsNull())
            {
                data = await A.Request.GetDataAsync(this.ApiForParams.Format(this.Data),false);
            }
            await new NavigationData() { Target = this.Target, Data = data, IsNoCache = this.IsNoCache }.Push();
        }

        public enum CommandType
        {
            Navigation,
            RunApi
        }

        private async void RunApi()
        {
            // The current program supplies the fallback URL and the validation step.
            var pro = Common.CurrentPro;
            string api = this.ApiForParams;
            if (api.IsNull())
            {
                api = pro?.PageSetting?.ApiUrl2;
            }
            if (api.IsNull())
            {
                return;
            }
            // The current page's data is stored on the command, so later runs reuse it.
            if (this.Data.IsNull())
            {
                this.Data = Common.PageInfo.CurrentPage2?.Data;
            }
            List<Dictionary<string, string>> datas = new List<Dictionary<string, string>>();
            if (!this.DataApi.IsNull())
            {
                var data = await A.Request.GetListAsync(this.DataApi.Format(this.Data));
                // A null list keeps the empty one, so no request is sent, nad stays null and the
                // error message is shown.
                datas = data ?? datas;
            }
            else
            {
                datas.Add(this.Data);
            }
            if (pro != null)
            {
                // Either a failed BeforeSave event or failed checks ends the run without a
                // message.
                bool IsCheck = true;
                await Common.TaskRun(() =>
                {
                    IsCheck = pro.Event.RunEvent(EventType.BeforeSave) && pro.CheckDatas(null, true);
                }, null);
                if (!IsCheck)
                {
                    return;
                }
            }
            ApiDatas nad = null;
            await Common.TaskRun(() =>
            {
                // Each row formats the URL separately; nad keeps the last parsed response, and the
                // loop stops on the first failure.
                foreach (var item in datas)
                {
                    var result = A.Request.RequestUrl(api.Format(item), null, this.Method.ToString());
                    nad = ApiDatas.Parse(result);
                    if (!nad.IsSuccess)
                    {
                        return;
                    }
                }
            }, null);
            // The caption comes from the parent view's Text property, with a fixed fallback.
            string caption = this.Parent?.GetProperty("Text")?.ToString() ?? "執行";
            if (nad?.IsSuccess ?? false)
            {
                MessageBox.Show(this.SuccessMsg.Default(caption + "成功"));
            }
            else
            {
                // Precedence is ErrorMsg, then the API's error message, then the caption with a
                // fixed suffix.
                MessageBox.Show(this.ErrorMsg.Default(nad?.ErrorMsg ?? caption + "失敗"));
            }
        }
    }

    public class CustomParam
    {
        public string Name { get; set; }

        public string Field { get; set; }

        public string Sign { get; set; }

        public string UrlParam
        {
            get
            {
                return Name + "=@@" + Field + "#" + Sign + "@@";
            }
        }
    }
}
