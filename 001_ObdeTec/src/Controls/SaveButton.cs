/*
 * Saves data when the icon button is clicked, and then runs the post-save actions listed in
 * `Succeed`. If a form is bound, the form's own confirm step runs first. `FormSave` then merges in
 * the values from `Fields`, validates them with `Check`, runs `BeforeSave` triggers, saves through
 * the form and runs `AfterSave` triggers. If no form is bound, it saves through the current
 * program's settings for `PageID`. Both paths apply the control maps in the `Before` state with
 * the data being sent. They apply them in the `After` state with the returned data, and only when
 * the save succeeds.
 */
using WelretraCommon;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using static WelretraCommon.Extend;
using static ObdeTec.Common;
namespace ObdeTec.Controls {
    public class SaveButton : IconButton, IApiCommand {
        public string PageID { get; set; }
        public string NextPageID { get; set; }
        public string Succeed { get; set; }
        string _Api;
        /// <summary>
        /// Api路徑
        /// </summary>
        public string Api {
            // An explicitly set `_Api` takes priority; otherwise the path comes from `ApiBuilder`,
            // and it is null when neither is set.
            get => _Api ?? ApiBuilder?.Api;
            set => _Api = value;
        }
        /// <summary>
        /// 進階Api設定
        /// </summary>
        public ApiBuilder ApiBuilder { get; set; }
        /// <summary>
        /// `OnParentSet` fills this in when it has not been assigned; its value decides which save
        /// path a click takes.
        /// </summary>
        public IForm Form;
        public string FormName { get; set; }
        public ApiCommandList ApiCommands { get; private set; } = new ApiCommandList();
        /// <summary>
        /// Copied onto the form just before each form save, so the form uses this button's method.
        /// </summary>
        public ApiMethod ApiMethod { get; set; } = ApiMethod.Post;
        /// <summary>
        /// Extra values computed by `GetButtonData` and merged into the form data before saving.
        /// </summary>
        public List<SaveField> Fields { get; } = new();
        /// <summary>
        /// When set, a failed check stops the form save before the progress box or any trigger
        /// runs.
        /// </summary>
        public ApiDataSource Check { get; set; }
        public SaveButton() {
            Source = "icon_save";
            Text = "存檔";
            Clicked += SaveButton_Clicked;
        }
        private async void SaveButton_Clicked(object sender, EventArgs e) {
            try {
                Dictionary<string, string> formData = null;
                if (Form != null) {
                    formData = Form.GetFormData();
                    // The `Before` map gets the raw form data, and `FormSave` reads the form again
                    // afterwards.
                    Maps.SetMapValue(ControlMapState.Before, this, data: formData);
                    // The save confirmation is turned off on the form before `ConfirmAsync` is
                    // awaited.
                    Form.IsShowSaveConfirm = false;
                    if (await Form.ConfirmAsync()) {
                        ApiDatas result = await FormSave();
                        // A null result means validation, a trigger or the save itself failed, so
                        // the `After` map is skipped.
                        if (result == null) return;
                        formData = result.Data;
                    } else return;
                } else {
                    // A missing `PageID` is filled from the current page, and the property keeps
                    // that value for later clicks.
                    if (PageID.IsNull()) PageID = PageInfo.CurrentPage2?.PageID;
                    ProgramSettings pro = Common.CurrentPro;
                    if (pro == null) return;
                    formData = pro.GetFormDatas(PageID);
                    Maps.SetMapValue(ControlMapState.Before, this, data: formData);
                    ApiDatas ad = await pro.SaveData(PageID);
                    if (ad.IsSuccess) {
                        formData = ad.Data;
                        MessagingCenter.Send(new MessagingCenterModel { ApiDatas = ad }, "Save");
                        // On this path the success actions run only after the user dismisses the
                        // message box.
                        MessageBox.Show("存檔成功", null, () => OnSuccessed(ad.Data));
                    } else {
                        // An empty error message falls back to the generic "存檔失敗" text.
                        MessageBox.Show(ad.ErrorMsg.Default("存檔失敗"));
                        return;
                    }
                }
                Maps.SetMapValue(ControlMapState.After, this, data: formData);
            } catch (Exception ex) {
                WelretraCommon.Essentials.Common.WriteError(ex);
            }
        }
        async Task<ApiDatas> FormSave() {
            try {
                // Gives the form a reference to this button before its data is read.
                Form.SaveButton = this;
                var formData = Form.GetFormData();
                var buttonData = await GetButtonData(formData);
                formData = formData.Blend(buttonData, BlendMode.M2);
                // This return sits inside `try`, so `finally` still closes the "FormSave" progress
                // box even though it was never opened.
                if (Check != null && !await Check.Check(formData)) return null;
                MessageBox.OpenProgress(null, "FormSave");
                // `BeforeSave` triggers run in order, and the first one that does not report
                // success cancels the save.
                foreach (Trigger t in from u in MyTriggers where u.Type == TriggerType.BeforeSave select u) {
                    t.PageSetting = Form.PageSetting;
                    // Each trigger receives an action that starts `FormSave` again.
                    t.Action = () => {
                        FormSave();
                    };
                    ApiDatas result = await t.RunTriggerAsync(formData);
                    if (result?.IsSuccess != true) return null;
                }
                Form.ApiMethod = ApiMethod;
                // `OnSuccessed` is passed to `Form.Save` as its success callback, so the `Succeed`
                // actions depend on the form calling it.
                ApiDatas ad = await Form.Save(Api, formData, ad => OnSuccessed(ad?.Data), ApiCommands);
                if (ad?.IsSuccess == true) {
                    // `AfterSave` triggers see the returned data blended with the submitted form
                    // data.
                    await MyTriggers.RunTriggersAsync(TriggerType.AfterSave, ad.Data.Blend(formData));
                    return ad;
                }
            } catch (Exception ex) {
                WelretraCommon.Essentials.Common.WriteError(ex);
            } finally {
                MessageBox.CloseProgress("FormSave");
            }
            return null;
        }
        /// <summary>
        /// Runs the comma-separated names in `Succeed` in order. For example, "RefreshData,Pop"
        /// refreshes the list page and then pops this page. Empty or unknown names are skipped, and
        /// an exception in one action is logged without stopping the later ones.
        /// </summary>
        async void OnSuccessed(Dictionary<string, string> data) {
            try {
                foreach (string method in Succeed?.Split(',') ?? Array.Empty<string>()) {
                    if (method.IsNull()) continue;
                    try {
                        switch (method) {
                            case "RefreshData":
                                Common.PageInfo.ListPage?.RefreshData();
                                break;
                            case nameof(SuccessedMethod.RefreshCurrent):
                                Common.PageInfo.ListPage?.RefreshCurrent(data);
                                break;
                            case nameof(SuccessedMethod.ReturnToList):
                                ReturnToList();
                                break;
                            case nameof(SuccessedMethod.ReturnToRoot):
                                await Common.Xaml.Delay();
                                await Navigation.PopToRootAsync();
                                break;
                            case nameof(SuccessedMethod.Return):
                            case nameof(SuccessedMethod.Pop):
                                await Common.Xaml.Delay();
                                await Navigation.PopAsync();
                                break;
                            case nameof(SuccessedMethod.Navigation):
                                PageSettings settings = Common.CurrentPro?.PageSettings.Get2(NextPageID);
                                // Nothing happens when `NextPageID` has no entry in the current
                                // program's settings.
                                if (settings != null) await Navigation.PushAsync(settings.GetPage(data));
                                break;
                        }
                    } catch (Exception ex) {
                        ex.WriteLine();
                    }
                }
            } catch (Exception ex) {
                ex.WriteLine();
            }
        }
        /// <summary>
        /// Builds one value for each `SaveField` that has a `Field` name. `Format` is used when
        /// present and `Value` otherwise. A field with an `Api` first fetches data and blends it
        /// into `formatData`, so it and every later field can use that response. A later field with
        /// the same name overwrites an earlier one.
        /// </summary>
        async Task<Dictionary<string, string>> GetButtonData(Dictionary<string, string> formatData) {
            Dictionary<string, string> data = new();
            foreach (SaveField field in Fields) {
                if (field.Field.IsNull()) continue;
                if (!field.Api.IsNull()) {
                    Dictionary<string, string> d = await A.Request.GetDataAsync(StringFormat.Format(field.Api, formatData));
                    formatData = formatData.Blend(d);
                }
                if (field.Format.IsNull()) data[field.Field] = StringFormat.Format(field.Value, formatData);
                else data[field.Field] = StringFormat.Format(field.Format, formatData);
            }
            return data;
        }
        protected override async void OnParentSet() {
            base.OnParentSet();
            if (Form == null) {
                // Waits 500 ms before searching, and does not search at all if `Form` was already
                // assigned.
                await Task.Delay(500);
                // A named form is looked up by `FormName`; otherwise the nearest `IForm` among
                // children or parents is used, and a failed cast leaves `Form` null.
                if (!FormName.IsNull())
                    Form = this.FindView(FormName) as IForm;
                else Form = this.FindViewByChildrenOrParent<IForm>();
            }
        }
    }
}
