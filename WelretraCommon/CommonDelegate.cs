/*
 * Host-dependent hooks that the library reaches through D.Delegate. An app assigns a subclass to
 * replace the console and temp-folder defaults.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace WelretraCommon
{
    public class CommonDelegate
    {
        public virtual Action<Action> InvokeOnMainThread => a => a();
        public virtual string Format(string str, Dictionary<string, string> data, string pageid = null) => str;
        /// <summary>
        /// Null parts count as empty, so FilePath() is the temp folder itself.
        /// </summary>
        public virtual string FilePath(string dir = null, string fileName = null) =>
            Path.Combine(Path.GetTempPath(), dir ?? "", fileName ?? "");
        public virtual string SaveFile(string dir, string fileName, byte[] bytes)
        {
            var p = FilePath(dir, fileName);
            // The folder is created first so that writing into a new directory works.
            Directory.CreateDirectory(Path.GetDirectoryName(p));
            File.WriteAllBytes(p, bytes);
            return p;
        }
        public virtual byte[] GetFile(string dir, string fileName)
        {
            var p = FilePath(dir, fileName);
            // A missing file gives null instead of an exception.
            return File.Exists(p) ? File.ReadAllBytes(p) : null;
        }
        public virtual string GetSetting(string name) => null;
        public virtual Func<object, Type, object> ChangeType => Essentials.Common.ChangeType;
        /// <summary>
        /// Prints the message and then runs the callback at once.
        /// </summary>
        public virtual void Show(string msg, string title = null, Action act = null) { Console.WriteLine(msg); act?.Invoke(); }
        public virtual void Toask(string msg) => Console.WriteLine(msg);
    }

    public static class D
    {
        public static CommonDelegate Delegate { get; set; } = new CommonDelegate();
    }
}
