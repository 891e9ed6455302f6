/*
 * Button that, when clicked, optionally asks for confirmation, then gathers data from itself or
 * from a named form on the page and sends it to a configured API, a list of API commands, or both,
 * showing each result in a message box. Field maps are updated before the calls and again after a
 * successful one. A progress indicator keyed "ApiButton_Clicked" opens before the work and closes
 * in finally, so early returns and exceptions still close it; exceptions are logged, not rethrown.
 */
using WelretraCommon;
using WelretraCommon.Essentials;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using WelretraCommon.Models;
using Xamarin.Forms;

namespace ObdeTec.Controls
{
    public class ApiButton : IconButton, IApiCommand
    {
        #region 定義物件
        public string Api { get; set; }
        public string DataJson { get; set; }
        public ApiDataSource ApiSource { get; set; }
        public ApiCommandList ApiCommands { get; private set; } = new ApiCommandList();
        public string Confirm { get; set; }
        public string SuccessText { get; set; }
        public string FormName { get; set; }
        public bool IsDebug { get; set; }
        public int Retry { get; set; }
        /// <summary>
        /// Caches the view found under FormName on the parent page, so the lookup happens once and
        /// is reused on later clicks.
        /// </summary>
        private object FormView = null;
        #endregion

        #region 定義屬性
        /// <summary>
        /// Passes each new bound value to SetProperty under the name "Api".
        /// </summary>
        public static readonly BindableProperty ApiProperty = BindableProperty.Create("Api", typeof(string), typeof(ApiButton), null, BindingMode.OneWay,
            propertyChanged: (b, o, n) =>
            {
                b.SetProperty("Api", n);
            });
        #endregion

        public ApiButton()
        {
            // The returned task is discarded, so every error has to be caught inside the handler's
            // own try block.
            Clicked += (s,e)=> ApiButton_Clicked();
        }

        private async Task ApiButton_Clicked()
        {
            try
            {
                if (!Confirm.IsNull())
                {
                    if (!await MessageBox.ConfirmAsync(string.Empty, Confirm))
                        return;
                }
                MessageBox.OpenProgress(null, "ApiButton_Clicked");
                var data = Data;
                List<Dictionary<string, string>> datas = null;
                if (!FormName.IsNull())
                {
                    if (FormView == null)
                        FormView = this.ParentContentPage()?.FindView(FormName);
                    // An IForm is validated and supplies one data set, while an IDatas supplies a
                    // list for ApiCommands. A failed check returns early, and finally still closes
                    // the progress. Any other view leaves data unchanged.
                    switch (FormView)
                    {
                        case IForm form:
                            if (!form.CheckForm())
                                return;
                            data = form.GetFormData();
                            break;
                        case IDatas forms:
                            datas = forms.Datas;
                            break;
                    }
                }
                await Maps.SetMapValueAsync(ControlMapState.Before, this, null, data);
                if (ApiSource != null || !Api.IsNull())
                {
                    // The source is created once and kept. Api and DataJson are copied from the
                    // button only while they are unset, so later edits to those button properties
                    // do not replace them. Retry is overwritten on every click.
                    ApiSource = ApiSource ?? new ApiDataSource();
                    ApiSource.Api = ApiSource.Api ?? Api;
                    ApiSource.DataJson = ApiSource.DataJson ?? DataJson;
                    ApiSource.Retry = Retry;
                    // In debug mode the request and its message are skipped, but RunActions still
                    // runs.
                    if (!IsDebug)
                    {
                        var result = await ApiSource.RequestApi(data);
                        if (result.IsSuccess)
                            _ = Maps.SetMapValueAsync(ControlMapState.After, this, null, null);
                        MessageBox.Show(result.IsSuccess ? SuccessText.Default("執行成功") : result.ErrorMsg);
                    }
                    RunActions();
                }
                if (ApiCommands.Count>0)
                {
                    ApiDatas result;
                    // A list taken from an IDatas form is used in place of the single data object.
                    if (datas == null)
                        result = await ApiCommands.RunCommands(data);
                    else
                        result = await ApiCommands.RunCommands(datas);
                    if (result != null)
                    {
                        if (result.IsSuccess)
                        {
                            if (!SuccessText.IsNull())
                                MessageBox.Show(SuccessText);
                            _ = Maps.SetMapValueAsync(ControlMapState.After, this, null, result.Data);
                        }
                        else
                        {
                            MessageBox.Show(result.ErrorMsg);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Common.WriteError(ex);
            }
            finally
            {
                MessageBox.CloseProgress("ApiButton_Clicked");
            }
        }
    }
}
