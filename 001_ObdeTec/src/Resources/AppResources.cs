/*
 * Fixed interface texts, each a static read-only property returning a constant literal, so every
 * screen that reads the same property shows the same wording and no caller can change it.
 */
namespace ObdeTec.Resources
{
    /// <summary>
    /// UI texts.
    /// </summary>
    public static class AppResources
    {
        public static string cancel => "取消";
        public static string confirm => "確定";
        public static string confirmdelete => "確定刪除?";
        public static string edit => "編輯";
        public static string login_password => "密碼";
        public static string notnull => "不能為空";
        public static string readfail => "讀取失敗";
        public static string savefail => "存檔失敗";
        public static string savesuccess => "存檔成功";
        public static string Signature => "簽名";
        public static string urlerror => "網址錯誤";
        public static string userid => "帳號";
    }
}
