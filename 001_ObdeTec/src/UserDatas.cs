using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using WelretraCommon;
using WelretraCommon.Essentials;
using Xamarin.Essentials;

namespace ObdeTec
{
    public class UserDatas
    {
        #region Properties
        /// <summary>
        /// 使用者序號
        /// </summary>
        public string Id { get; set; }
        /// <summary>
        /// 使用者工號
        /// </summary>
        public string NO_USER { get; set; }
        /// <summary>
        /// 使用者公司
        /// </summary>
        public string NO_COMP { get; set; }
        /// <summary>
        /// 公司名稱
        /// </summary>
        public string NM_CMPS { get; set; }
        /// <summary>
        /// 使用者姓名
        /// </summary>
        public string NM_USER { get; set; }
        /// <summary>
        /// 員工編號
        /// </summary>
        public string NO_EMP { get; set; }
        public string NO_UNIT { get; set; }
        public string NO_BUILD { get; set; }
        public string NO_ARCH { get; set; }
        public string NO_HOUSE { get; set; }
        public string NO_CUST { get; set; }
        public string NO_NOD { get; set; }
        public string Password { get; set; }
        public bool IsLogined { get; set; }
        private bool _IsChanged;
        /// <summary>
        /// Reading clears the flag. Any assignment, even false, marks it changed.
        /// </summary>
        public bool IsChanged { get { var b = _IsChanged; _IsChanged = false; return b; } set { _IsChanged = true; } }
        public Dictionary<string, string> Datas { get; set; }
        public DateTime LoginTime = DateTime.Now;
        #endregion

        #region Login 綁定
        private static List<Action> LoginEvents = new List<Action>();
        /// <summary>
        /// Actions queue until login. If the user is already logged in, the queue runs at once and
        /// is emptied, so each action runs only once.
        /// </summary>
        public static void OnLogined(Action act = null)
        {
            if (act != null) LoginEvents.Add(act);
            if (!Common.UD.IsLogined) return;
            foreach (var a in LoginEvents) { a(); }
            LoginEvents.Clear();
        }
        #endregion

        #region Methods
        public virtual void Save()
        {
            Settings.SetXml("UserDatas_" + AppInfo.PackageName.Replace(".", "_"), JsonConvert.SerializeObject(GetDatas()), true);
        }
        /// <summary>
        /// Only public string properties are included, Password among them. LoginTime and other
        /// fields are skipped.
        /// </summary>
        protected Dictionary<string, string> GetDatas()
        {
            var type = GetType();
            Dictionary<string, string> infos = new Dictionary<string, string>();
            foreach (PropertyInfo pi in type.GetProperties())
                if (pi.PropertyType == typeof(string))
                    infos[pi.Name] = pi.GetValue(this) as string;
            return infos;
        }
        public static async Task<bool> Load()
        {
            try
            {
                Common.UD = new UserDatas();
                // On a fresh instance Id is null, so the key is "Token_<host>_", the host-only
                // copy that SaveToken also writes.
                var str = await Cache.GetPropertieAsync(CachekTokenName);
                if (!str.IsNull())
                {
                    var dicToken = str.ToDictionary();
                    ApiRequest.Token = dicToken.Get("token");
                    var dt = dicToken.Get("date");
                    DateTime.TryParse(dt, out DateTime time);
                    // Despite its name, this value is in days: 0.7 days is 16.8 hours. An
                    // unparseable date leaves time at DateTime.MinValue, which forces a refresh.
                    var minutes = (DateTime.Now - time).TotalDays;
                    if (minutes >= 0.7)
                    {
                        // RefreshToken calls LoadDatas itself on success.
                        var cc = await RefreshToken();
                        if (!cc.IsSuccess) return false;
                    }
                    else
                    {
                        Common.UD.LoadDatas();
                    }
                    Common.UD.IsLogined = true;
                    Common.UD.LoginTime = DateTime.Now;
                    OnLogined();
                    return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                Common.WriteError(ex);
                if (Common.UD == null) Common.UD = new UserDatas();
                return false;
            }
        }
        public static async Task<bool> Login(string username, string password, string verifyCode = null)
        {
            try
            {
                if (!Common.IsOnline)
                {
                    // Being offline only shows a toast; the login is still attempted.
                    MessageBox.Toast("網絡連結不正常", ToastLength.Short);
                }
                ApiRequest.Token = null;
                if (!Login(await ApiRequest.SetToken(username, password, verifyCode)))
                    return false;
                // Set after Login(ad), because that call replaces Common.UD.
                Common.UD.Password = password;
                return true;
            }
            catch (Exception ex)
            {
                Common.WriteError(ex);
                return false;
            }
        }
        public static bool Login(ApiDatas ad)
        {
            try
            {
                if (!ad.IsSuccess)
                {
                    MessageBox.Show(ad.ErrorMsg, null);
                    return false;
                }
                // LoadDatas runs before SaveToken so that Id is filled and the cache key includes
                // it.
                Common.UD = new UserDatas
                {
                    IsLogined = true
                };
                Common.UD.LoadDatas();
                SaveToken(ad);
                // Not awaited. It runs after IsLogined is true, so the push token upload is not
                // skipped.
                SavePustToken();
                return true;
            }
            catch (Exception ex)
            {
                Common.WriteError(ex);
                return false;
            }
        }
        /// <summary>
        /// Requires Common.UD to be non-null. After Delete this throws until UD is reassigned.
        /// </summary>
        public static string CachekTokenName => "Token_" + ApiRequest.Host + "_" + Common.UD.Id;
        public static void SaveToken(ApiDatas ad)
        {
            var dicToken = new Dictionary<string, string>
            {
                { "token", ApiRequest.Token },
                { "refreshToken", ad.Data.Get("refreshToken") },
                { "date", DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss")},
            };
            Cache.SetPropertieAsync(CachekTokenName, dicToken.Serialize(), "Propertie");
            // This host-only copy is the one Load can find before any Id is known.
            Cache.SetPropertieAsync("Token_" + ApiRequest.Host + "_", dicToken.Serialize(), "Propertie");
        }
        public static async Task<bool> SavePustToken(string token = null)
        {
            try
            {
                var name = "PushToken";
                // A given token is stored. Without one, the stored token is used. An upload
                // happens only while logged in.
                if (token.IsNull()) token = await Cache.GetPropertieAsync(name);
                else await Cache.SetPropertieAsync(name, token, name);
                if (token.IsNull() || Common.UD?.IsLogined != true) return false;
                await A.Request.UpdatePushToken(token);
                return true;
            }
            catch (Exception ex)
            {
                Common.WriteError(ex);
                return false;
            }
        }
        public static async Task<ApiDatas> RefreshToken(string compid = null, string id = null)
        {
            // Setting Id first makes the lookup read that user's own entry.
            if (!id.IsNull()) Common.UD.Id = id;
            var str = await Cache.GetPropertieAsync(CachekTokenName);
            // Returns failure without a network call when nothing is cached or the app is offline.
            if (str.IsNull() || !Common.IsOnline) return new ApiDatas { IsSuccess = false };
            var ad = await ApiRequest.RefreshToken(str.ToDictionary().Get("refreshToken"),compid);
            if (ad.IsSuccess)
            {
                SaveToken(ad);
                Common.UD.LoadDatas();
                Common.UD.LoginTime = DateTime.Now;
            }
            return ad;
        }
        /// <summary>
        /// 紀錄登入列表
        /// </summary>
        public async void LogLoginUser()
        {
            // One list per host, matched on uid. Matching records are all updated; otherwise a
            // record is appended. Because this is async void, callers cannot await it or see its
            // errors.
            var listName = "LoginUserList_" + ApiRequest.Host;
            var json = await Cache.GetPropertieAsync(listName);
            var records = json.IsNull() ? new List<Dictionary<string, string>>() : json.ConvertList();
            bool first = false;
            foreach (var r in records)
            {
                if (r.Get("uid") == NO_USER)
                {
                    r["id"] = Id;
                    r["name"] = NM_USER;
                    r["pwd"] = Password;
                    first = true;
                }
            }
            if (first == false) records.Add(new Dictionary<string, string> { { "id", Id }, { "uid", NO_USER }, { "name", NM_USER }, { "pwd", Password } });
            Cache.SetPropertieAsync(listName, records.Serialize(), "Propertie");
            Cache.SetPropertieAsync(NO_USER + "_pwd", Password, "Propertie");
        }
        /// <summary>
        /// 重新讀取資料
        /// </summary>
        public void LoadDatas()
        {
            try
            {
                // A malformed token throws here. The exception is logged and earlier field values
                // stay.
                var jwtToken = new JwtSecurityToken(ApiRequest.Token);
                var payload = jwtToken.Payload;
                if (payload == null)
                {
                    MessageBox.Show("Unable to read token information");
                    return;
                }
                NM_USER = payload["name"]?.ToString();
                NO_USER = payload["user_name"]?.ToString();
                var current = payload["current"]?.ToString();
                Datas = current.Deserialize() ?? new Dictionary<string, string>();
                Datas["name"] = NM_USER;
                // The order matters. NO_COMP takes the company "id" from the current claim before
                // the next line overwrites "id" with the user id.
                Datas["userCompanyId"] = NO_COMP = Datas.Get("id");
                Datas["userid"] = Datas["userId"] = Datas["id"] = Id = payload["id"]?.ToString();
                Datas["userName"] = NO_USER;
                Datas["appMode"] = App.AppMode;
                var keys = new string[] { "allBuilding", "allDept", "isUserPermission" };
                foreach (var k in keys)
                {
                    // Lowercasing makes a boolean claim "True" read as "true".
                    if (payload.ContainsKey(k)) Datas[k] = payload[k]?.ToString().ToLower();
                }
                if (payload.TryGetValue("email", out object email)) Datas["email"] = email?.ToString();
                var houseId = Datas.Get("houseId");
                if (!houseId.IsNull() && Datas.Get("customerId").IsNull() && Common.IsOnline)
                {
                    // Not awaited, so customerId and customerName appear later.
                    SetCustomer();
                }
                // Reset on every load. Admin means any comma-separated entry of AdminAuthorities
                // (default "admin") appears in the authorities claim.
                Common.IsAdmin = false;
                if (payload.TryGetValue("authorities", out object admin))//檢查權限
                {
                    var rc = Common.Xaml.GetHostValue("AdminAuthorities", "admin");
                    var ads = admin.ToString().DeserializeObject<List<string>>();
                    foreach (var a in rc.Split(','))
                    {
                        if (ads.Contains(a))
                        {
                            Common.IsAdmin = true; break;
                        }
                    }
                }

                Common.UserMenu?.Arrange();
                // Queued actions run only if IsLogined is already true. On Load's non-refresh path
                // it is set afterwards, and the later OnLogined call runs them.
                OnLogined();
            }
            catch (Exception ex)
            {
                Common.WriteLine(ex);
            }
        }
        /// <summary>
        /// 從網路撈資料
        /// </summary>
        async Task SetCustomer()
        {
            var houseId = Datas.Get("houseId");
            var data = new { houseId = houseId };
            var cs = await A.Request.GetListAsync("baseinfo/houseCustomer/getAll", data);
            if (cs?.Count > 0)
            {
                Datas["customerId"] = cs[0].Get("customerId.id");
                Datas["customerName"] = cs[0].Get("customerId.shortName");
            }
        }
        /// <summary>
        /// 刪除目前帳號
        /// </summary>
        /// <returns></returns>
        public virtual async Task Delete()
        {
            // Only the host-only token is removed; the per-user entry stays.
            await Cache.RemovePropertieAsync("Token_" + ApiRequest.Host + "_");
            await Cache.RemovePropertieAsync("AppMode");
            Common.UD = null;
        }
        /// <summary>
        /// 登出
        /// </summary>
        public virtual async void Logout()
        {
            var api = Common.Xaml.GetSetting("LogoutApi");
            // Neither call is awaited. Cached data and Common.UD are left untouched.
            if (api != null) A.Request.PostAsync(api, new { account = Common.UD.Id, token = await Cache.GetPropertieAsync("PushToken") });
            else A.Request.RemovePushToken();
        }
        #endregion
    }
}
