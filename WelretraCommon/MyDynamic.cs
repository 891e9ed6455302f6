/*
 * Lets dynamic code read a dictionary's keys or an object's properties. Each member read looks the
 * name up in Content and wraps any non-string reference result again, so chains such as x.a.b keep
 * working.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;

namespace WelretraCommon
{
    /// <summary>Dynamic access to a dictionary's keys or an object's properties.</summary>
    public class MyDynamic : DynamicObject
    {
        public MyDynamic(object content, bool isNullString = false)
        {
            Content = content;
            IsNullString = isNullString;
        }

        public object Content { get; set; }
        public bool IsNullString { get; }

        public override bool TryGetMember(GetMemberBinder binder, out object result)
        {
            object v = Content switch
            {
                IDictionary<string, string> d => d.Get(binder.Name),
                IDictionary<string, object> o => o.Get2(binder.Name),
                null => null,
                _ => Content.GetProperty(binder.Name),
            };
            // With IsNullString a missing member reads as "" instead of null; strings and value
            // types come back bare, not wrapped.
            result = v == null ? (IsNullString ? "" : null) : v is string || v.GetType().IsValueType ? v : new MyDynamic(v, IsNullString);
            return true;
        }

        public override bool TryConvert(ConvertBinder binder, out object result)
        {
            // A cast to a type Content already has returns it unchanged; any other cast goes
            // through D.Delegate.ChangeType.
            result = binder.Type.IsInstanceOfType(Content) ? Content : D.Delegate.ChangeType(Content, binder.Type);
            return true;
        }

        public override string ToString() => Content?.ToString() ?? (IsNullString ? "" : null);
    }
}
