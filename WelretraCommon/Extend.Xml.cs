/*
 * Reads XElement trees: lookups that yield null at any missing step, flattening into name/value
 * pairs, and mapping those pairs onto a new object through SetProperty.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace WelretraCommon
{
    public static partial class Extend
    {
        public static string Attr(this XElement el, string name) => el?.Attribute(name)?.Value;

        /// <summary>The value of the element reached through the given child names.</summary>
        public static string Get(this XElement el, params string[] names)
        {
            // A missing child makes el null, and later steps stay null through ?.; with no names,
            // the result is the element's own value.
            foreach (var n in names) el = el?.Element(n);
            return el?.Value;
        }

        /// <summary>Attributes and child elements as name/value pairs.</summary>
        public static Dictionary<string, string> ToDictionary(this XElement el)
        {
            if (el == null) return null;
            var d = el.Attributes().ToDictionary(a => a.Name.LocalName, a => a.Value);
            // A child element overwrites an attribute of the same local name, and a child with
            // children of its own gives its inner markup.
            foreach (var c in el.Elements()) d[c.Name.LocalName] = c.HasElements ? string.Concat(c.Nodes()) : c.Value;
            return d;
        }

        public static T ToObject<T>(this XElement el) where T : new()
        {
            if (el == null) return default;
            var o = new T();
            foreach (var kv in el.ToDictionary()) o.SetProperty(kv.Key, kv.Value);
            return o;
        }
    }
}
