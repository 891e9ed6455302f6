/*
 * A string dictionary that can be built from a null dictionary (giving an empty one), merged
 * through Blend, or cast from JSON text.
 */
using System.Collections.Generic;

namespace WelretraCommon
{
    public class MyData : Dictionary<string, string>
    {
        public MyData() { }
        public MyData(IDictionary<string, string> d) : base(d ?? new Dictionary<string, string>()) { }

        public void Merge(IDictionary<string, string> d) => this.Blend(d);

        public static explicit operator MyData(string json) => new MyData(json.ToDictionary());
    }

    public class MyData<T> : Dictionary<string, T> { }
}
