/*
 * Lists records fetched from a configured API and lets each one be edited through its own form,
 * then sends back only the records whose values differ from what was loaded. Init loads the view,
 * fetches Datas when PageSetting.ApiUrl is set, and wraps each record in a ListEditItemModel
 * holding its own copies of every field in PageSetting.Fields. SaveDatas later reads each item's
 * "Form" view and compares its values with the record. It then posts each changed record with its
 * id.
 */
using WelretraCommon;
using WelretraCommon.Essentials;
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ObdeTec.Controls;
using ObdeTec.Models;

namespace ObdeTec.Views.Api
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ListEditPage : IContentPage
    {
        /// <summary>
        /// Shared binding context: Init fills Items and SaveDatas reads them, so saving only sees
        /// items built by a completed Init.
        /// </summary>
        private ListEditModel Model = new ListEditModel();
        public ListEditPage()
        {
            Init();
        }

        public ListEditPage(PageSettings pageSetting, Dictionary<string, string> data)
        {
            PageSetting = pageSetting;
            Data = data;
            Init();
        }

        /// <summary>
        /// Runs as async void, so callers cannot await it; any exception is logged, and the finally
        /// block closes the "Init" progress box opened below.
        /// </summary>
        public override async void Init()
        {
            try
            {
                MessageBox.OpenProgress(null, "Init");

                // InitializeComponent runs only when LoadXamlView returns false.
                if (!XamlSettingsExtend.LoadXamlView(this))
                {
                    InitializeComponent();
                }
                Model.Parent = this;
                Title = this.PageSetting.PageName;
                this.Content.BindingContext = Model;
                if (!WelretraCommon.Extend.IsNull(PageSetting.ApiUrl))
                {
                    // The URL comes from ApiUrl formatted with this page's Data dictionary.
                    Datas = await A.Request.GetListAsync(StringFormat.Format(PageSetting.ApiUrl, this.Data), ApiMethod.GET);
                }
                
                Datas.Each(d =>
                {
                    // Each record gets its own ProgramSettings with one fresh page id, so the
                    // cloned fields of one item are registered apart from those of other items.
                    ProgramSettings pro = new ProgramSettings { ProID = Guid.NewGuid().ToString() };
                    var pageid = Guid.NewGuid().ToString();
                    pro.PageSettings = new Dictionary<string, PageSettings> {
                        { pageid, new PageSettings { Parent = pro, PageID = pageid}
                        }};
                    pro.Fields = new Dictionary<string, Dictionary<string, FieldSettings>> { [pageid] = new Dictionary<string, FieldSettings>() };
                    var item = new ListEditItemModel { Parent = Model, Data = d };
                    this.PageSetting.Fields.Values.Each(f =>
                    {
                        var field = f.CloneField(pageid);
                        field.Parent = pro;
                        pro.Fields[pageid][field.Field] = field;
                        // The triggers point at the clone, not at the shared field it came from.
                        field.Triggers.Field = field;
                        item.Fields.Add(field);
                    });

                    Model.Items.Add(item);
                });
            }
            catch (Exception ex)
            {
                Common.WriteError(ex);
            }
            finally
            {
                MessageBox.CloseProgress("Init");
            }
        }

        public void SaveDatas()
        {
            List<Dictionary<string, string>> updateDatas = new List<Dictionary<string, string>>();
            foreach (var item in this.Model.Items)
            {
                var hasChanged = false;
                Dictionary<string, string> data = new Dictionary<string, string>();
                // Without a Form view, data stays empty, no field matches, and the item is never
                // sent.
                var form = item.Views.Get2("Form") as NormalForm;
                if (form != null)
                {
                    data = form.GetFormData();
                }
                foreach (var field in item.Fields)
                {
                    if (data.ContainsKey(field.Field))
                    {
                        string orgValue = item.Data.GetValue<string>(field.Field);
                        string value = data[field.Field];
                        switch (field.ControlType)
                        {
                            case ControlType.CheckBox:
                            case ControlType.Switch:
                                // A missing original counts as "false" when the form says "false",
                                // so null versus "false" is no change; otherwise the original is
                                // lowercased, so "True" matches "true".
                                if (orgValue.IsNull())
                                {
                                    if (value == "false")
                                    {
                                        orgValue = "false";
                                    }
                                }
                                else
                                {
                                    orgValue = orgValue.ToLower();
                                }
                                break;
                        }
                        if (orgValue != value)
                        {
                            hasChanged = true;
                            data[field.Field] = value;
                            Common.WriteLine($"Field:{field.Field} orgValue:{orgValue} Value:{value}");
                        }
                    }
                }
                // The sent dictionary holds every form value, not just the changed ones, plus the
                // record's id.
                if (hasChanged)
                {
                    data["id"] = item.Data.Get("id");
                    updateDatas.Add(data);
                }
            }

            // Updates go out only after all items are compared; AfterSave events run for each
            // record right after its Update call.
            foreach (var data in updateDatas)
            {
                A.Request.Update(data, PageID);
                this.PageSetting.RunCustomEvents(EventType.AfterSave, data);
            }
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // SaveDatas is removed from the BeforeSave event each time the page appears.
            Pro.Event.RemoveEvent(EventType.BeforeSave, SaveDatas);
        }
    }
}
