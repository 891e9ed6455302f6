/*
 * Shows a password-change page that works in one of two modes. The parameterless constructor reads
 * the user name from shared user data and runs the normal flow, which needs the old password. The
 * dictionary constructor takes userId, userName and hashCode from its caller, hides the
 * old-password area and runs the reset flow instead. Each flow checks the fields, posts them to
 * its own endpoint and, on success, sets IsSuccess and closes the page once the message is
 * dismissed.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;

using WelretraCommon;
using WelretraCommon.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;


namespace ObdeTec.Views.Special
{
    // 為了避免與 System.Web.DynamicData.Common 衝突所以特別加入功能表名稱
    using A=WelretraCommon.Essentials.Common;
    using MessageBox=WelretraCommon.Essentials.MessageBox;
    
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ChangePassword : ContentPage
    {        
        private string userId = null;
        private string hashCode = null;
        /// <summary>
        /// Chooses which flow the save button runs; only the dictionary constructor sets it to
        /// false.
        /// </summary>
        private bool IsNormal = true;// 正常狀況變更密碼
        /// <summary>
        /// Becomes true only when the server reports success, so the code that opened the page can
        /// read it after the page has closed.
        /// </summary>
        public bool IsSuccess = false;

        public string UserName = null;

        public ChangePassword()
        {       
            InitializeComponent();            
            UserName = Common.UD.Datas.Get("userName");            
            Init();
        }
        public ChangePassword(Dictionary<string,string>data)
        {
            InitializeComponent();

            userId = data.Get("userId");
            UserName = data.Get("userName");
            hashCode = data.Get("hashCode");
            IsNormal = false;
            // The reset flow never sends an old password, so its input is hidden.
            oldLayout.IsVisible = false;
                   
            Init();
        }
        private void Init()
        {
            // Both constructors call this after InitializeComponent, so the button exists before
            // the handler is attached.
            BtnSave.Clicked += BtnSave_Clicked;
        }
        private void BtnSave_Clicked(object sender, EventArgs e)
        {

            try
            {

                if (IsNormal == true)
                    Noraml_ChangePassword();
                else
                    Spec_ChangePassword();
            }
            catch(Exception ex)
            {
                // Any exception caught here is logged, and the user sees only a general failure
                // toast.
                A.WriteError(ex);
                MessageBox.Toast("修改密碼失敗");
            }
        }
        /// <summary>
        /// 一般正常狀況變更密碼程序
        /// </summary>
        private async void Noraml_ChangePassword()
        {
            if(oldPassword.Text.IsNull()==true)
            {
                MessageBox.Show("舊密碼不能為空");
                return;
            }
            if (newPassword.Text.IsNull() == true)
            {
                MessageBox.Show("新密碼不能為空");
                return;
            }
            if (newPassword2.Text.IsNull() == true)
            {
                MessageBox.Show("確認密碼不能為空");
                return;
            }
            // This runs after the three empty checks, so a mismatch message only appears when
            // every field has text.
            if(newPassword.Text != newPassword2.Text)
            {
                MessageBox.Show("兩次填寫的密碼必須一致");
                return;
            }

            // 送出修改密碼請求
            var result = ApiDatas.Parse(await A.Request.PostAsync("auth/oauth/changePassword",
                "userName", UserName,
                "oldPassword", oldPassword.Text,
                "newPassword", newPassword.Text));
            if (result.IsSuccess == true)
            {
                IsSuccess = true;
                // The page is popped in the callback, so the user sees the result before going
                // back.
                MessageBox.Show("密碼修改成功", callback: () => Navigation.PopAsync());
            }
            else
                MessageBox.Show(result.ErrorMsg);




        }
        /// <summary>
        /// 當會員忘記密碼時，以mail發出修改功能。 由Server輸出訂製頁面
        /// </summary>
        private async void Spec_ChangePassword()
        {

            // Here the mismatch is checked first, so two empty fields pass this test and are
            // stopped by the empty checks below.
            if (newPassword.Text != newPassword2.Text)
            {
                MessageBox.Show("兩次填寫的密碼必須一致");
                return;
            }
            if (newPassword.Text.IsNull() == true)
            {
                MessageBox.Show("新密碼不能為空");
                return;
            }
            if (newPassword2.Text.IsNull() == true)
            {
                MessageBox.Show("確認密碼不能為空");
                return;
            }
            // 送出修改密碼請求
            var result = ApiDatas.Parse(await A.Request.PostAsync("baseinfo/user/resetPassword",
                "userId", userId,
                "newPassword", newPassword.Text,
                "newPassword2", newPassword2.Text,
                "hashCode", hashCode));
            // On failure, the server's error text is shown and the page stays open for another
            // try.
            if (result.IsSuccess == true)
            {
                IsSuccess = true;
                MessageBox.Show("重置密碼成功，請使用新密碼登入", callback: () => Navigation.PopAsync());
            }
            else
                MessageBox.Show(result.ErrorMsg);

        }
    }
}
