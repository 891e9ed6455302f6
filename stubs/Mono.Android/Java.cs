// Stand-in for Java.Lang.Object, Java.IO.File and Java.Interop.ExportAttribute.
using System;

namespace Java.Lang
{
    public class Object : IDisposable
    {
        public void Dispose() { Dispose(true); GC.SuppressFinalize(this); }
        /// <summary>
        /// Does nothing here; Xamarin's Java.Lang.Object releases its Java peer on disposal.
        /// </summary>
        protected virtual void Dispose(bool disposing) { }
    }
}

namespace Java.IO
{
    public class File : Java.Lang.Object
    {
        public File(string pathname) { AbsolutePath = System.IO.Path.GetFullPath(pathname); }
        public string AbsolutePath { get; }
    }
}

namespace Java.Interop
{
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Constructor)]
    public sealed class ExportAttribute : Attribute
    {
        public ExportAttribute() { }
        public ExportAttribute(string name) { Name = name; }
        public string Name { get; }
    }
}
