/*
 * View models for a list-editing page, with its items and back, next and save commands that act on
 * the owning ListEditPage. PageSetting.ExecutePage decides whether the page shows a next button or
 * a save button. Editing an item pushes the page built from PageSetting.NextPage and records that
 * item as CurrentItem. The first time a current item is set, the model subscribes to the "Save"
 * message, so whichever item is current then reloads its data from PageSetting.ApiUrl. Parent must
 * be assigned before any visibility or command property is read, because each one dereferences it.
 */
using ObdeTec.Controls;
using ObdeTec.Views.Api;
using WelretraCommon;
using WelretraCommon.Essentials;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Xamarin.Forms;

namespace ObdeTec.Models
{
    /// <summary>
    /// 列表编辑页面
    /// </summary>
    public class ListEditModel : IModel
    {
        public ListEditPage Parent;

        public ObservableCollection<ListEditItemModel> Items { get; set; } = new ObservableCollection<ListEditItemModel>();

        /// <summary>
        /// 上一步
        /// </summary>
        public bool IsPreVisible { get; set; } = true;

        /// <summary>
        /// 下一步
        /// </summary>
        public bool IsNextVisible
        {
            // IsNextVisible and IsSaveVisible test the same ExecutePage for opposite results, so
            // exactly one of the two buttons is visible.
            get
            {
                return Parent.PageSetting.ExecutePage != null;
            }
        }

        /// <summary>
        /// 保存
        /// </summary>
        public bool IsSaveVisible
        {
            get
            {
                return Parent.PageSetting.ExecutePage == null;
            }
        }

        /// <summary>
        /// 上一步事件
        /// </summary>
        public Command PreCommand
        {
            get
            {
                return new Command(() =>
                {
                    Parent.Navigation.PopAsync();
                });
            }
        }

        /// <summary>
        /// 下一步事件
        /// </summary>
        public Command NextCommand
        {
            get
            {
                return new Command(() =>
                {
                    // The next page is built from the page's Data. If there is no ExecutePage, or
                    // it returns no page, the command does nothing. Otherwise SaveDatas is
                    // registered for the BeforeSave event and the new page is pushed, so saving is
                    // tied to that event instead of running here.
                    var page = Parent.PageSetting.ExecutePage?.GetPage(Parent.Data, true);
                    if (page == null) return;
                    Parent.Pro.Event.AddEvent(EventType.BeforeSave, Parent.SaveDatas);
                    Parent.Navigation.PushAsync(page as Page);
                });
            }
        }

        /// <summary>
        /// 保存事件
        /// </summary>
        public Command SaveCommand
        {
            get
            {
                return new Command(() =>
                {
                    Parent.SaveDatas();
                });
            }
        }

        public ListEditItemModel CurrentItem
        {
            get
            {
                return _CurrentItem;
            }
            set
            {
                // The subscription is made only while _CurrentItem is still null, so later edits
                // add no duplicate handlers. The handler reads the field when the message arrives,
                // so it refreshes whichever item is current at that moment.
                if (_CurrentItem == null)
                {
                    MyMessagingCenter.Subscribe(this, "Save", (m) =>
                    {
                        _CurrentItem?.RefreshItem();
                    });
                }
                _CurrentItem = value;
            }
        }
        private ListEditItemModel _CurrentItem;
    }

    /// <summary>
    /// 列表编辑项
    /// </summary>
    public class ListEditItemModel : IModel
    {
        public ListEditModel Parent;

        /// <summary>
        /// 字段列表
        /// </summary>
        public List<FieldSettings> Fields { get; set; } = new List<FieldSettings>();

        /// <summary>
        /// 编辑命令
        /// </summary>
        public Command EditCommand
        {
            get
            {
                return new Command(() =>
                {
                    // The item's "Form" view supplies form data only when it is a NormalForm;
                    // otherwise d stays null. It is combined with the item's Data through Blend
                    // before NextPage builds the page.
                    var nextPage = Parent.Parent.PageSetting.NextPage;
                    Dictionary<string, string>? d = null;
                    var v = this.Views.Get2("Form");
                    if (v is NormalForm form) d = form.GetFormData();
                    var page = nextPage?.GetPage(d.Blend(Data));
                    if (page == null) return;
                    Parent.Parent.Navigation.PushAsync(page as Page);
                    // CurrentItem is assigned only after a page was actually pushed, so a later
                    // "Save" message refreshes this item.
                    Parent.CurrentItem = this;

                });
            }
        }

        /// <summary>
        /// 刷新状态
        /// </summary>
        public async void RefreshItem()
        {
            try
            {
                // Data is re-fetched by id from ApiUrl using the current Data. Any exception is
                // logged with Common.WriteError and Data keeps its old contents. Because the
                // method is async void, callers cannot await it.
                Data = await Request.GetDataByIdAsync<string>(Parent.Parent.PageSetting.ApiUrl, Data);
                OnPropertyChanged("Data");
            }
            catch (Exception ex)
            {
                Common.WriteError(ex);
            }
        }
    }
}
