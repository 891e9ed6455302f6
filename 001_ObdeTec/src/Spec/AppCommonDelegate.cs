/*
 * Implements CommonDelegate by routing the shared library's hooks to this app's services:
 * main-thread dispatch, string formatting, file paths and caching, settings, type conversion and
 * message boxes.
 */
using WelretraCommon;
using WelretraCommon.Models;
using System;
using Xamarin.Essentials;

namespace ObdeTec.Spec
{
    public class AppCommonDelegate : CommonDelegate
    {
        public override Action<Action> InvokeOnMainThread
        {
            get
            {
                // BeginInvokeOnMainThread queues the action and returns at once, so callers do not
                // wait for it to run.
                return MainThread.BeginInvokeOnMainThread;

            }
        }

        public override string Format(string str, System.Collections.Generic.Dictionary<string, string> data, string pageid = null)
        {
            return StringFormat.Format(str, data, pageid);
        }

        public override string FilePath(string dir = null, string fileName = null)
        {
            return FileManage.FilePath(dir, fileName);
        }

        /// <summary>
        /// Cache.Save takes the file name first and the directory last, the reverse of this
        /// method's parameter order.
        /// </summary>
        public override string SaveFile(string dir, string fileName, byte[] bytes)
        {
            return Cache.Save(fileName, bytes, dir);
        }

        /// <summary>
        /// Returns null both when the file is missing and when reading fails; a failure is logged
        /// through WriteError before returning.
        /// </summary>
        public override byte[] GetFile(string dir, string fileName)
        {
            try
            {
                var filePath = FileManage.FilePath(dir, fileName);
                if (System.IO.File.Exists(filePath) == false) return null;
                using (var fs = new System.IO.FileStream(filePath, System.IO.FileMode.Open))
                {
                    byte[] bytes = new byte[fs.Length];
                    fs.Read(bytes, 0, bytes.Length);
                    return bytes;
                }
            }
            catch (Exception e)
            {
                WelretraCommon.Essentials.Common.WriteError(e);
                return null;
            }
        }

        public override string GetSetting(string name)
        {
            // Gives null while Common.Xaml is not set.
            return Common.Xaml?.GetSetting(name);
        }

        public override Func<object, Type, object> ChangeType
        {
            get
            {
                return AppExtend.ChangeType;
            }
        }

        public override void Show(string msg, string title = null, Action act = null)
        {
            MessageBox.Show(msg, title, act);
        }

        /// <summary>
        /// Shows msg as a short toast.
        /// </summary>
        public override void Toask(string msg)
        {
            MessageBox.Toast(msg, ToastLength.Short);
        }
    }

}
