/*
 * Implements CommonInterface for Android. Almost every member acts on the static
 * MainActivity.ThisActivity, so that activity must exist before any call. The image helpers share
 * one pattern: decode a Bitmap from FileModel.Bytes, or else from FilePath, transform it with a
 * Matrix, and compress it into a new byte array. Both bitmaps are recycled afterwards. Badges and
 * notifications are forwarded to Badge and Fcm, and file opening goes through a FileProvider.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Android.Net;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Webkit;
using AndroidX.Core.Content;
using Microsoft.IdentityModel.Tokens;
using ObdeTec.Controls;
using ObdeTec.Droid.Code;
using ObdeTec.Interface;
using ObdeTec.Models;
using ObdeTec.Views;
using WelretraCommon;
using WelretraCommon.Essentials;
using WelretraCommon.Models;
using Newtonsoft.Json;
using Xamarin.Forms;
using Environment = Android.OS.Environment;

namespace ObdeTec.Droid.Code
{
    public class CommonDroid : CommonInterface
    {
        public string FilePath(string type = null, string fileName = null)
        {
            // With a null type, GetExternalFilesDir returns the app-specific external files root;
            // otherwise it returns the named subdirectory. A fileName is appended with
            // Path.Combine.
            string dirPath = MainActivity.ThisActivity.GetExternalFilesDir(type).AbsolutePath;
            if (fileName != null)
            {
                return System.IO.Path.Combine(dirPath, fileName);
            }
            else
            {
                return dirPath;
            }
        }
        public void Orientation(ObdeTec.Interface.ScreenOrientation so)
        {
            // Any value other than Portrait maps to Landscape.
            MainActivity.ThisActivity.RequestedOrientation = so == ObdeTec.Interface.ScreenOrientation.Portrait ?
                 Android.Content.PM.ScreenOrientation.Portrait : Android.Content.PM.ScreenOrientation.Landscape;
        }

        public byte[] CompressImage(FileModel model, int newWidth = 1280, int newHeight = 720, int Quality = 100)
        {
            try
            {
                Bitmap originalImage;
                if (model.Bytes != null)
                {
                    // Bytes take priority over FilePath when both are set. If neither is present,
                    // the method returns null without throwing.
                    originalImage = BitmapFactory.DecodeByteArray(model.Bytes, 0, model.Bytes.Length);
                }
                else if (!string.IsNullOrEmpty(model.FilePath))
                {
                    originalImage = BitmapFactory.DecodeFile(model.FilePath);
                }
                else
                {
                    return null;
                }
                int width = originalImage.Width;
                int height = originalImage.Height;

                System.Drawing.Size s = Common.ImageSizeMath(newWidth, newHeight, width, height);
                newWidth = s.Width;
                newHeight = s.Height;

                Bitmap resizedImage;
                // Upscaling never happens. If the source is smaller than the computed target in
                // either dimension, the original bitmap is reused as-is.
                if (originalImage.Width < newWidth || originalImage.Height < newHeight)
                {
                    resizedImage = originalImage;
                }
                else
                {
                    var resizeMatrix = new Matrix();
                    // Scale factors are per axis, so the aspect ratio follows the target size. For
                    // example, a 2560x1440 source with a 1280x720 target gives 0.5 and 0.5.
                    float val1 = (float)newWidth / (float)width;
                    float val2 = (float)newHeight / (float)height;

                    resizeMatrix.PostScale(val1, val2);
                    resizedImage = Bitmap.CreateBitmap(originalImage, 0, 0, width, height, resizeMatrix, false);
                }


                var resizedStream = new MemoryStream();
                if (!string.IsNullOrEmpty(model.FilePath))
                {
                    // PNG is used only when the file extension contains "png". Byte-array input is
                    // always written as JPEG. Android ignores Quality for PNG.
                    if (System.IO.Path.GetExtension(model.FilePath).ToLower().IndexOf("png") == -1)
                    {
                        resizedImage.Compress(Bitmap.CompressFormat.Jpeg, Quality, resizedStream);
                    }
                    else
                    {
                        resizedImage.Compress(Bitmap.CompressFormat.Png, Quality, resizedStream);
                    }
                }
                else
                {
                    resizedImage.Compress(Bitmap.CompressFormat.Jpeg, Quality, resizedStream);
                }
                // If no scaling happened, resizedImage and originalImage are the same bitmap. The
                // IsRecycled check stops a second Recycle on it.
                if (!originalImage.IsRecycled)
                {
                    originalImage.Recycle();
                }
                if (!resizedImage.IsRecycled)
                {
                    resizedImage.Recycle();
                }
                return resizedStream.ToArray();
            }
            catch (Exception e)
            {
                WelretraCommon.Essentials.Common.WriteError(e);
                return null;
            }

        }
        /// <summary>
        /// Unlike CompressImage, this method has no try/catch, so decode failures reach the caller.
        /// The output is always JPEG at quality 100, whatever the input format.
        /// </summary>
        public byte[] RotateImage(FileModel model, float rotate)
        {
            Bitmap originalImage;
            if (model.Bytes != null)
            {
                originalImage = BitmapFactory.DecodeByteArray(model.Bytes, 0, model.Bytes.Length);
            }
            else if (!string.IsNullOrEmpty(model.FilePath))
            {
                originalImage = BitmapFactory.DecodeFile(model.FilePath);
            }
            else
            {
                return null;
            }
            var rotateMatrix = new Matrix();
            // Rotation is clockwise in degrees around the origin. CreateBitmap moves the result
            // back into a bitmap sized to the rotated bounds.
            rotateMatrix.PostRotate(rotate);

            Bitmap roImage = Bitmap.CreateBitmap(originalImage, 0, 0, originalImage.Width, originalImage.Height, rotateMatrix, false);
            var roImageStream = new MemoryStream();
            roImage.Compress(Bitmap.CompressFormat.Jpeg, 100, roImageStream);
            if (!originalImage.IsRecycled)
            {
                originalImage.Recycle();
            }
            if (!roImage.IsRecycled)
            {
                roImage.Recycle();
            }
            return roImageStream.ToArray();
        }

        public AppVersion GetAppVersion()
        {
            return new AppVersion();
        }
        public void SetBadge(int num)
        {
            // This also posts a visible notification, because Badge.SetSamSungBadgeNum builds one
            // before sending the badge broadcast.
            Badge.SetSamSungBadgeNum(MainActivity.ThisActivity, num);
        }

        //推送
        public void SendNotification(string title, string content, IDictionary<string, string> data = null, int? badge = null)
        {
            Fcm.SendNotification(MainActivity.ThisActivity, title, content, data, badge);
        }
        public bool OpenFile(string path, string title = null)
        {
            try
            {
                Java.IO.File file = new Java.IO.File(path);
                // The authority is the package name plus ".fileprovider". It must match a provider
                // declared for the app, or GetUriForFile throws and the method returns false.
                string pkgname = Android.App.Application.Context.PackageName + ".fileprovider";
                Android.Net.Uri uripath = FileProvider.GetUriForFile(MainActivity.ThisActivity, pkgname, file);
                Intent intent = new Intent(Intent.ActionView);
                intent.SetFlags(ActivityFlags.ClearWhenTaskReset | ActivityFlags.NewTask);
                string extension = MimeTypeMap.GetFileExtensionFromUrl(path);
                // The MIME type comes only from the path's extension. An unknown extension gives a
                // null type.
                string type = MimeTypeMap.Singleton.GetMimeTypeFromExtension(extension.ToLower());
                // Grants the receiving app temporary read access to the content URI. Without it,
                // the viewer could not open a FileProvider URI.
                intent.AddFlags(ActivityFlags.GrantReadUriPermission);
                intent.SetDataAndType(uripath, type);
                MainActivity.ThisActivity.StartActivity(intent);
                return true;
            }
            catch (Exception e)
            {
                // Failures are logged and returned as false. These include an unconfigured
                // provider and no app able to view the type.
                WelretraCommon.Essentials.Common.WriteLine(e.ToString(), false);
                return false;

            }

        }

        public void ClearCookies()
        {
            CookieManager.Instance.RemoveAllCookie();
        }
        public float Brightness
        {
            get
            {
                // A value of -1 means no override, so the window follows the system brightness.
                // Otherwise the value lies between 0 and 1.
                return MainActivity.ThisActivity.Window.Attributes.ScreenBrightness;
            }
            set
            {
                Window window = MainActivity.ThisActivity.Window;
                // The attributes are copied and then reassigned, because the window applies layout
                // changes only when Attributes is set.
                WindowManagerLayoutParams windowParams = new WindowManagerLayoutParams();
                windowParams.CopyFrom(window.Attributes);
                windowParams.ScreenBrightness = value;
                window.Attributes = windowParams;
            }
        }

        public async Task<object> Test()
        {
            try
            {
                await Task.Delay(0);

            }
            catch (Exception e)
            {
                WelretraCommon.Essentials.Common.WriteError(e);
            }
            return null;
        }
        public void CloseApp()
        {
            // Kills this process at once. No activity lifecycle callbacks run.
            Process.KillProcess(Process.MyPid());
        }
        public void SetStatusBarColor(object value)
        {
            if (value is System.Drawing.Color)
            {
                System.Drawing.Color c = ((System.Drawing.Color)value);
                // Only R, G and B are used, so any alpha in the System.Drawing.Color is dropped.
                MainActivity.ThisActivity.Window.SetStatusBarColor(Android.Graphics.Color.Rgb(c.R, c.G, c.B));
                return;
            }
            if (value is Xamarin.Forms.Color)
            {
                Xamarin.Forms.Color c = ((Xamarin.Forms.Color)value);

                // Converts through a hex string, which keeps alpha. Values of any other type are
                // ignored.
                MainActivity.ThisActivity.Window.SetStatusBarColor(Android.Graphics.Color.ParseColor(c.ToHex()));
                return;
            }
        }
    }
}
