/*
 * Keeps a titled menu of items, each backed by a string dictionary, and handles what happens when
 * an item is tapped. When an item is added to a MenuModel's Items, the menu sets the item's
 * Parent, so items can reach the menu page through Parent.Parent. Assigning an item's Data copies
 * its fields and resolves its icon in the background. A tap does one of two things. In favorite
 * mode on the menu page it toggles the favorite, either through API calls or a cached ID list
 * depending on App.AppMode. Otherwise it opens a page, runs a handler or opens a program by ID.
 * SetFavorite and the SetBadge overloads set badge properties and raise change notifications so
 * bound views refresh.
 */
using WelretraCommon;
using WelretraCommon.Essentials;
using WelretraCommon.Models;
using System;
using System.Collections.Generic;
using Xamarin.Forms;

namespace ObdeTec.Models
{
    public class MenuModel : IModel
    {
        #region Proerpty

        /// <summary>
        /// Explicit parent; when unset, the getter falls back to the home page's model.
        /// </summary>
        private MenuPageModel _Parent;
        public MenuPageModel Parent
        {
            get
            {
                // The as cast yields null when Common.Home.Model is not a MenuPageModel, so
                // callers can get null here.
                return _Parent ?? Common.Home.Model as MenuPageModel;
            }
            set
            {
                _Parent = value;
            }
        }

        /// <summary>
        /// Cache key for the favorite ID list, e.g. Id "u1" and NO_COMP "c9" give "u1_c9"; with no
        /// Common.UD both parts concatenate as empty, leaving "_".
        /// </summary>
        public static string FavoriteCacheName { get => Common.UD?.Id + "_" + Common.UD?.NO_COMP; }

        public string Title { get; set; }
        public double Height { get; set; }

        public MyObservableCollection<MenuItemModel> Items { get; set; } = new MyObservableCollection<MenuItemModel>();

        #endregion

        #region Constructor

        public MenuModel()
        {
            // Gives each item reported as added a back-reference to this menu, which Clicked and
            // SetBadge use to reach the page.
            Items.ChildAdded += (s, e) =>
            {
                e.Parent = this;
            };
        }

        #endregion
    }

    public class MenuItemModel : IModel
    {
        /// <summary>
        /// 父層(物件無法帶入XAML屬性值,故使用public)
        /// </summary>
        public MenuModel Parent;

        #region Property

        public string ProID;
        public string ProType;
        public string Title { get; set; }
        public string Title2 { get; set; }
        /// <summary>
        /// Default icon; Init replaces it only when the icon value resolves to a path.
        /// </summary>
        public ImageSource Icon { get; set; } = "icon_location";

        public bool IsFavorite;
        public Type PageType;

        public Action Handler;
        public Command Click
        {
            get
            {
                // A new Command wrapping Clicked is built on every read.
                return new Command(Clicked);
            }
        }

        public bool IsBadgeVisible { get; set; }

        public bool IsBadgeIconVisible { get; set; }

        public bool IsBadgeTextVisible { get; set; } = true;

        public int Badge;

        public string BadgeText { get; set; }

        public Color BadgeBackgroundColor { get; set; } = Color.Red;

        public ImageSource BadgeIcon { get; set; }

        /// <summary>
        /// Endpoint template read from the "badge" key; SetBadge() does nothing when it is empty.
        /// </summary>
        public string BadgeUrl => Data.Get("badge");

        public override Dictionary<string, string> Data
        {
            get
            {
                return base.Data;
            }
            set
            {
                // The data must be stored before Init runs, because Init reads every field from
                // it; the icon may finish loading after this setter returns.
                base.Data = value;
                Init();
            }
        }

        #endregion

        #region Constructor

        public MenuItemModel() { }

        #endregion

        #region Private Function

        /// <summary>
        /// Text fields are set before the first await, so they are in place when the Data setter
        /// returns; only the icon waits on the network.
        /// </summary>
        private async void Init()
        {
            //程式代號
            ProID = Data.Get("url");
            //畫面類型;
            ProType = Data.Get("proType");
            //標題
            this.Title = Data.Get("title");
            Title2 = Data.Get("title2");
            //取得圖示
            var iconurl = Data.Get("icon");
            // With no icon value the default Icon is kept.
            if (iconurl.IsNull())
            {
                return;
            }

            // A null parse result gives a null path through ?., which also keeps the default icon.
            string path = (await ApiFile.ParseAsync(iconurl))?.Url;
            if (path.IsNull()) return;
            Icon = path;
            // Icon is an auto-property that raises nothing itself, so the view is told here.
            OnPropertyChanged("Icon");
        }

        private async void Clicked()
        {
            try
            {
                // The page model is read from Common.Home, not from Parent, so favorite mode is
                // judged on the home menu page.
                var model = Common.Home.Model as MenuPageModel;
                if (model.IsFavoriteMode)
                {
                    //自我近與基本
                    if (App.AppMode == "2")
                    {
                        // When App.AppMode is "2", favorites are kept through API calls.
                        if (this.IsFavorite)
                        {
                            // Finds the stored favorite for this ProID and deletes it by its
                            // "fid"; the request is not awaited, so SetFavorite below runs
                            // straight away.
                            var fmodel = model.Favorites.Get2(this.ProID);
                            _ = A.Request.PostAsync($"baseinfo/userFavorite/delete?id={fmodel.Data.Get("fid")}", ApiMethod.DELETE);
                        }
                        else
                        {
                            var result = await A.Request.PostAsync("baseinfo/userFavorite/create",
                            "codeClientType", "267010", "menuId", Data.Get("id"), "ord", "10", "userId", Common.UD.Id);

                            // On a failed create the toast is shown and IsFavorite stays
                            // unchanged.
                            if (!ApiDatas.CheckResult(result))
                            {
                                MessageBox.Toast("設定失敗", ToastLength.Short);
                                return;
                            }
                            // The new entry's data comes from result.menuId, plus result.id stored
                            // as "fid" so a later removal at the delete branch can find it.
                            var ret = Newtonsoft.Json.Linq.JObject.Parse(result)["result"];
                            var dic = ret["menuId"].ToDictionary();
                            dic["fid"] = ret["id"].ToString();
                            // Stored under this ProID, the same key the delete branch looks up.
                            model.Favorites[this.ProID] = new MenuItemModel { Data = dic };
                        }
                    }
                    else
                    {
                        //個人版
                        var f = await Cache.GetPropertieAsync(MenuModel.FavoriteCacheName);
                        // Starts a fresh list when nothing usable is cached.
                        var list = f.IsList() ? f.DeserializeObject<List<string>>() : new List<string>();
                        if (this.IsFavorite)
                        {
                            //刪除最愛
                            list.Remove(this.ProID);
                        }
                        else
                        {
                            list.Add(this.ProID);

                        }
                        // The whole list is written back under the same key after each toggle.
                        Cache.SetPropertie(MenuModel.FavoriteCacheName, list.Serialize(), "Propertie");
                    }
                    // Both branches flip the flag and update the badge, then return before
                    // CurrentItem is touched.
                    SetFavorite(!this.IsFavorite);
                    return;
                }
                else
                {
                    //如果有定義按下後跳到哪個頁面
                    var tabbed = PageType is Type ? Activator.CreateInstance(PageType) as Page : null;
                    // Order of choice: a page built from PageType, then Handler, then
                    // Program.Open(ProID). A PageType that is not a Page yields null through the
                    // as cast and falls through.
                    if (!(tabbed is null))
                    {
                        await Common.Home.OpenProgram(tabbed);
                    }
                    else if (Handler is Action)
                    {
                        Handler();
                    }
                    else
                    {
                        Program.Open(ProID);
                    }
                }
                // Only reached outside favorite mode; marks this item as the page's current item.
                Parent.Parent.CurrentItem = this;
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed, so a failed tap leaves state as it was at the
                // point of failure.
                WelretraCommon.Essentials.Common.WriteError(ex);

            }

        }
        #endregion

        #region Method
        /// <summary>
        /// 設定是否為最愛
        /// </summary>
        /// <param name="isFavorite"></param>
        public void SetFavorite(bool isFavorite)
        {
            this.IsFavorite = isFavorite;
            // With AppMode "2" the badge shows a check on orange or a plus on gray, replacing any
            // count text.
            if (App.AppMode == "2")
            {
                if (isFavorite)
                {
                    this.BadgeIcon = "check";
                    BadgeBackgroundColor = Color.Orange;
                }
                else
                {
                    this.BadgeIcon = "plus";
                    BadgeBackgroundColor = Color.Gray;
                }
                this.IsBadgeTextVisible = false;
                this.IsBadgeIconVisible = true;
                IsBadgeVisible = true;
            }
            else
            {
                //個人化版
                BadgeIcon = isFavorite ? "icon_checkbox_status_correct" : "icon_checkbox_status_empty";
                IsBadgeIconVisible = true;
            }
            // All badge properties are plain auto-properties, so every changed one is announced
            // here.
            OnPropertyChanged(nameof(BadgeIcon), nameof(IsBadgeTextVisible), nameof(IsBadgeIconVisible), nameof(IsBadgeVisible), nameof(BadgeBackgroundColor));
        }

        /// <summary>
        /// 設定小紅點
        /// </summary>
        public async void SetBadge()
        {
            try
            {
                var url = BadgeUrl;
                if (url.IsNull())
                {
                    return;
                }
                // Turns the short form of the endpoint into a full command.
                url = ApiHelper.ChangeApiPaging(url);  //簡易語法化為完整苓指令

                // The template is filled from this item's Data and requested with size 1, since
                // only the total and flags in the response are used.
                var result = await new ApiRequestModel() { IsWriteConsole = false }.GetAsync(StringFormat.Format(url.SignParse(false), Data), ApiMethod.GET, "size", "1");

                var model = ApiDatas.Parse(result);
                if (!model.IsSuccess)
                {
                    return;
                }
                var has = false;
                // Either a true "result" or a true "has" flag marks the item as having something.
                if (model.Data.GetBool("result", null) || model.Data.GetBool("has", null))
                {
                    has = true;
                }

                // A count wins over the flag, e.g. TotalElements 3 shows "3"; a flag alone shows a
                // blank dot.
                if (model.TotalElements > 0)
                {
                    SetBadge(model.TotalElements);
                    Parent?.Parent?.UpdateBadge();
                }
                else if (has)
                {
                    SetBadge(has);
                    Parent?.Parent?.UpdateBadge();
                }
                else
                {
                    // Neither a count nor a flag hides the badge.
                    SetBadge(null);
                }
                Parent?.Parent?.UpdateBadge();
                return;
            }
            catch (Exception ex)
            {
                WelretraCommon.Essentials.Common.WriteError(ex);
            }
        }

        public void SetBadge(object num)
        {
            try
            {
                // Counts are clamped to the page's BadgeMax, e.g. 150 with BadgeMax 99 shows 99;
                // with no Parent chain the lifted comparison is false and no clamp applies.
                if (num is int)
                {
                    var n = (int)num;
                    if (n > Parent?.Parent?.BadgeMax)
                    {
                        n = Parent.Parent.BadgeMax;
                    }
                    this.Badge = n;
                    // Zero or a negative count hides the badge.
                    if (n > 0)
                    {
                        BadgeText = n.ToString();
                        IsBadgeTextVisible = true;
                        IsBadgeVisible = true;
                    }
                    else
                    {
                        IsBadgeTextVisible = false;
                        IsBadgeVisible = false;
                    }
                }
                else if (!(num is null))
                {
                    // Any other non-null value, such as the bool passed by SetBadge(), shows a dot
                    // with blank text and resets Badge to 0.
                    this.Badge = 0;
                    BadgeText = " ";
                    IsBadgeTextVisible = true;
                    IsBadgeVisible = true;
                }
                else
                {
                    // Null only hides the badge; BadgeText keeps its old value.
                    IsBadgeVisible = false;
                }
                // A count badge always hides the favorite icon that SetFavorite may have shown.
                IsBadgeIconVisible = false;
                OnPropertyChanged(nameof(BadgeText), nameof(IsBadgeTextVisible), nameof(IsBadgeIconVisible), nameof(IsBadgeVisible));
            }
            catch (Exception ex)
            {
                WelretraCommon.Essentials.Common.WriteError(ex);
            }
        }
        #endregion

    }
}
