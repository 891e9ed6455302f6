/*
 * Submits form data to an API, runs follow-up command lists, and watches form controls so the
 * form's validity is rechecked after edits. Upload resolves the endpoint and sends the data. When
 * the send succeeds, or when there is no endpoint, it runs the commands in order with data
 * gathered from earlier results and stops at the first failure. OnControsPropertyChanged attaches
 * one shared handler per form to each view, kept in a weak table. A Text or Value change waits a
 * second and then calls OnFormChanged, which rechecks the page's data, updates maps and enables or
 * disables Enabled-type fields.
 */
using ObdeTec.Controls;
using WelretraCommon;
using WelretraCommon.Essentials;
using WelretraCommon.Models;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace ObdeTec
{
    public static class IFormExtend
    {
        /// <summary>
        /// Keyed weakly by form, so the table holds one handler per form without keeping the form
        /// alive.
        /// </summary>
        private static readonly ConditionalWeakTable<IForm, System.ComponentModel.PropertyChangedEventHandler> FormHandlers =
            new ConditionalWeakTable<IForm, System.ComponentModel.PropertyChangedEventHandler>();
        #region 上传数据

        /// <summary>
        /// 直接上传数据
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public static async Task<ApiDatas> Upload(this IForm form, Dictionary<string, string> data, string api = null, ApiCommandList commands = null)
        {
            var el = form as Element;
            var result = new ApiDatas();
            //从父容器获取数据
            if (api.IsNull())
                api = form.Api.IsNull() ? el.ParentIContentPage()?.Pro?.PageSetting?.ApiUrl2 : form.Api;
            // By this point api came from the argument, else form.Api, else the page's ApiUrl2;
            // with none, no request is sent but commands still run.
            if (!api.IsNull())
            {
                // The endpoint is a template filled from the data before the suffix checks below.
                api = api.SignParse(false).Format(data).Trim();
                //是否开启调试模式
                if (form.IsDebug)
                {
                    // Debug mode logs the URL and data and returns the data without sending,
                    // running commands or saving caches.
                    Common.WriteLine("FormData:" + api, data);
                    return new ApiDatas { Data = data };
                }
                ApiRequestModel arm = new ApiRequestModel { Retry = form.SaveFailRetry };
                string response;
                // URLs ending in create are posted and those ending in update go through
                // UpdateAsync; any other URL uses the form's ApiMethod, where POST, PUT and PATCH
                // send a body and anything else sends a GET with the data.
                if (api.EndsWith("create"))
                {
                    response = await arm.PostAsync<string>(api, data);
                    result = ApiDatas.Parse(response);
                }
                else if (api.EndsWith("update"))
                {
                    result = await arm.UpdateAsync(api, data);
                }
                else
                {
                    var ml = form.ApiMethod;
                    switch (ml)
                    {
                        case ApiMethod.POST:
                        case ApiMethod.PUT:
                        case ApiMethod.PATCH:
                            response = await arm.PostAsync<string>(api, ml, data);
                            result = ApiDatas.Parse(response);
                            break;

                        default:
                            response = await arm.GetAsync<string>(api, data, ml);
                            result = ApiDatas.Parse(response);
                            break;
                    }
                }
            }
            if (result?.IsSuccess == true || api.IsNull())
            {
                //处理命令的情况
                if (commands == null)
                    commands = form.ApiCommands;
                else
                {
                    // Passed-in commands run before the form's own, and copying them into a new
                    // list leaves the caller's list unchanged.
                    ApiCommandList fs = new ApiCommandList();
                    fs.AddRange(commands);
                    commands = fs;
                    commands.AddRange(form.ApiCommands);
                }
                if (commands?.Count > 0)
                {
                    // Commands see the request data merged with the upload result's data, and a
                    // command with IsTransferData adds its result data for the commands after it.
                    var commandData = data.Blend(result?.Data);
                    var cad = new ApiDatas();
                    if (result == null)
                        result = cad;
                    foreach (var cm in commands)
                    {
                        var cad2 = await cm.RunCommand(commandData);
                        if (cad2?.IsSuccess == true)
                        {
                            if (cm.IsTransferData)
                                commandData = commandData.Blend(cad2.Data);
                            // AfterSave triggers run for each successful command and are awaited
                            // before the next command starts.
                            await cm.MyTriggers.RunTriggersAsync(TriggerType.AfterSave, cad2.Data, el, form.PageSetting?.Parent,
                                form.PageSetting);
                        }
                        // Outcomes collect in cad; at the first failure they are merged into the
                        // result and the loop stops, so later commands never run.
                        cad.Merge(cad2);
                        if (!cad.IsSuccess)
                        {
                            result.Merge(cad);
                            break;
                        }
                    }
                }
            }
            // The sent data is attached to the result and cached whether or not the upload
            // succeeded.
            if (result != null)
                result.RequestData = data;
            //保存缓存数据
            form.PageSetting?.SaveCaches(data);
            return result;
        }

        #endregion 上传数据

        /// <summary>
        /// 控件值变化监控
        /// </summary>
        /// <param name="form"></param>
        public static void OnControsPropertyChanged(this IForm form, IEnumerable<View> views)
        {
            if (views == null)
                return;
            // While one check is waiting, further changes are dropped, so a burst of edits
            // triggers a single check. The handler is built only on the first call for a form, so
            // it keeps that call's flag.
            bool running = false;
            var fc = FormHandlers.GetValue(form, _ => new System.ComponentModel.PropertyChangedEventHandler(async (s, e) =>
            {
                // Only Text or Value changes from IControl senders count.
                if (s is IControl c && e.PropertyName is "Text" or "Value")
                {
                    if (running)
                        return;
                    running = true;
                    // The check runs one second after the first change of a burst.
                    await Task.Delay(1000);
                    OnFormChanged(form, c);
                    running = false;
                }
            }));
            foreach (var view in views)
            {
                if (view == null)
                    continue;
                // Removal always runs first, so turning IsCheckForm off detaches handlers. The
                // delegate is kept per form, so handlers from earlier calls are removed too.
                if (form.IsCheckForm)
                {
                    view.PropertyChanged -= fc;
                    view.PropertyChanged += fc;
                }
                else
                {
                    view.PropertyChanged -= fc;
                }
            }
        }

        /// <summary>
        /// 检查表单并改变表单状态
        /// </summary>
        private static void OnFormChanged(IForm form, IControl c)
        {
            // Without a parent page setting there is nothing to check.
            if (form.PageSetting?.Parent == null)
                return;
            // r is whether the page's data checks out for this form's page id; maps receive it as
            // "True" or "False".
            var r = form.PageSetting.Parent.CheckDatas(form.PageSetting.PageID, false);
            if (form is IControlMap maps && form is Element el)
                maps.Maps.SetMapValueAsync(ControlMapState.Changed, el, r.ToString());
            //设置更改内容,Enabled设置只读，判断是否改变
            foreach (var item in form.Fields)
            {
                // Fields with Enabled validation are enabled only while the data checks out.
                if (item.Control != null && item.ValidateType == ValidateType.Enabled)
                    item.Control.IsEnabled = r;
            }
            form.OnFormChanged();
        }
    }
}
