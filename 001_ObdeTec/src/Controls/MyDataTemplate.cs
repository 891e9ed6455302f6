/*
 * Holds a content element to be wrapped as a DataTemplate, and field/value pairs that flatten into
 * a string dictionary.
 */
using System.Collections.Generic;
using Xamarin.Forms;

namespace ObdeTec.Controls
{
    [ContentProperty(nameof(Content))]
    public class MyDataTemplate
    {
        public string Code { get; set; }
        public string Title { get; set; }
        public Element Content { get; set; }
        /// <summary>
        /// Each get returns a new template whose factory hands back the same Content instance every
        /// time.
        /// </summary>
        public DataTemplate DataTemplate => new DataTemplate(() => Content);
    }
    public class MyDictionarys : MyList<MyDictionary>
    {
        public Dictionary<string, string> Dictionary
        {
            get
            {
                var r = new Dictionary<string, string>();
                // Built fresh on each get; a repeated Field keeps its last Value.
                foreach (var d in this)
                    r[d.Field] = d.Value;
                return r;
            }
        }
    }

    public class MyDictionary
    {
        public string Field { get; set; }
        public string Value { get; set; }
        public string Text { get; set; }
    }
}
