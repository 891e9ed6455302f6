using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using WelretraCommon;
using Xamarin.Forms;

namespace ObdeTec.Controls
{
    /// <summary>
    /// Builds an API address from Api and its Parameters. Items chain several APIs: each one's
    /// first record feeds the next, and its Maps set values on the owning element.
    /// </summary>
    public class ApiBuilder : Element
    {
        string _Api;

        /// <summary>The address with the parameters that have a value (sign templates stay to be formatted later).</summary>
        public string Api { get => Build(Parameters.GetData(null, null, false)); set => _Api = value; }
        public ApiMethod Method { get; set; }
        public ApiParameterList Parameters { get; } = new ApiParameterList();
        public List<ControlMap> Items { get; } = new List<ControlMap>();

        /// <summary>"left,right": each row is kept only when both sides, formatted with the row, are equal.</summary>
        public string Filter { get; set; }

        protected override void OnParentSet()
        {
            base.OnParentSet();
            Parameters.Parent = Parent;
            foreach (var item in Items)
                item.Parent = Parent;
        }

        /// <summary>The address with the parameters filled from the parent page's data.</summary>
        public async Task<string> GetApiAsync() => Build(await Parameters.GetDataAsync(Parent?.ParentContentPageData(), null, false));

        string Build(Dictionary<string, string> data)
        {
            var ps = data.Where(kv => kv.Value != null).Select(kv => kv.Key + "=" + kv.Value).ToList();
            if (_Api.IsNull() || ps.Count == 0) return _Api;
            return _Api + (_Api.Contains("?") ? "&" : "?") + string.Join("&", ps);
        }

        public Task FilterDatas(ApiDatas datas)
        {
            if (!Filter.IsNull() && datas != null)
            {
                var fs = Filter.Split(',');
                datas.RemoveAll(d => !Helper.Equals(StringFormat.Format(fs[0], d), StringFormat.Format(fs.Length > 1 ? fs[1] : string.Empty, d)));
            }
            return Task.CompletedTask;
        }
    }
}
