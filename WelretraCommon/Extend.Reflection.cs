using System;
using System.Linq;
using System.Reflection;
using Xamarin.Forms;

namespace WelretraCommon
{
    public static partial class Extend
    {
        const BindingFlags Flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

        static PropertyInfo Prop(object o, string name) =>
            o == null || name.IsNull() ? null
            : o.GetType().GetProperties(Flags).Where(p => p.Name == name).OrderBy(p => p.DeclaringType == o.GetType() ? 0 : 1).FirstOrDefault()
              ?? o.GetType().GetProperties(Flags).FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));

        public static object GetProperty(this object o, string name) => Prop(o, name)?.GetValue(o);

        /// <summary>Sets a property by name, converting the value to its type; false when there is no such writable property.</summary>
        public static bool SetProperty(this object o, string name, object value)
        {
            var p = Prop(o, name);
            if (p == null || !p.CanWrite) return false;
            if (value != null && !p.PropertyType.IsInstanceOfType(value)) value = D.Delegate.ChangeType(value, p.PropertyType);
            p.SetValue(o, value);
            return true;
        }

        public static object Value(this BindableObject v) => v.GetProperty("Value");

        public static object InvokeMethod(this object o, string name, params object[] args)
        {
            args ??= new object[0];
            var ms = o?.GetType().GetMethods(Flags).Where(x => x.Name == name).ToList();
            var m = ms?.FirstOrDefault(x => x.GetParameters().Length == args.Length);
            // A method without parameters is called without the value handed on (a control map calls a page's ShowDetail so).
            if (m == null && (m = ms?.FirstOrDefault(x => x.GetParameters().Length == 0)) != null) args = new object[0];
            return m?.Invoke(m.IsStatic ? null : o, args);
        }
    }
}
