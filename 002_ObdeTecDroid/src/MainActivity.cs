/*
 * Android entry activity. It maps shared controls to platform renderers and registers the platform
 * services. It then starts the shared App and passes both launch and later intents to
 * Fcm.NotificationClicked. It also completes an image pick started elsewhere through
 * PickImageTaskCompletionSource.
 */
using System.IO;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.OS;
using ObdeTec.Code;
using ObdeTec.Controls;
using ObdeTec.Droid.Code;
using ObdeTec.Interface;
using Syncfusion.XForms.ComboBox;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

[assembly: ExportRenderer(typeof(NavigationPage), typeof(ObdeTec.Droid.Code.NavigationPageRenderer))]
[assembly: ExportRenderer(typeof(SfComboBox), typeof(ComboBoxRenderer))]
[assembly: ExportRenderer(typeof(Entry), typeof(MyEntryRenderer))]
[assembly: ExportRenderer(typeof(Editor), typeof(MyEditorRenderer))]
[assembly: ExportRenderer(typeof(CustomImage), typeof(CustomImageRenderer))]
[assembly: ExportRenderer(typeof(HybridWebView), typeof(HybridWebViewRenderer))]

namespace ObdeTec.Droid
{
    /// <summary>
    /// SingleTop hands a new intent to the running activity through OnNewIntent instead of starting
    /// another activity.
    /// </summary>
    [Activity(Label = "ObdeTec", Icon = "@drawable/welretra", MainLauncher = true, LaunchMode = Android.Content.PM.LaunchMode.SingleTop)]
    public class MainActivity : FormsAppCompatActivity
    {
        /// <summary>
        /// Set in OnCreate, so it is null until the activity is first created.
        /// </summary>
        public static MainActivity ThisActivity { get; private set; }
        public const int PickImageId = 1000;
        /// <summary>
        /// A caller assigns a new source before each pick, because SetResult on an already
        /// completed source throws.
        /// </summary>
        public TaskCompletionSource<Stream> PickImageTaskCompletionSource { get; set; }

        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);
            ThisActivity = this;
            Forms.Init(this, bundle);
            // Services are registered before LoadApplication so that code run by the App
            // constructor can resolve them.
            DependencyService.Register<CommonInterface, CommonDroid>();
            DependencyService.Register<IToast, MessageBoxDroid>();
            DependencyService.Register<MediaInterface, Code.Media>();
            DependencyService.Register<QrcodeInterface, Qrcode>();
            DependencyService.Register<IPhotoPickerService, PhotoPickerService>();
            LoadApplication(new App());
            Fcm.NotificationClicked(Intent);
        }

        protected override void OnNewIntent(Intent intent)
        {
            base.OnNewIntent(intent);
            Fcm.NotificationClicked(intent);
        }

        protected override void OnActivityResult(int requestCode, Result resultCode, Intent data)
        {
            base.OnActivityResult(requestCode, resultCode, data);
            // Gives null when the pick was cancelled or returned no data; otherwise it opens the
            // file at the returned uri's path.
            if (requestCode == PickImageId)
                PickImageTaskCompletionSource?.SetResult(resultCode == Result.Ok && data?.Data != null ? File.OpenRead(data.Data.Path) : null);
        }
    }
}
