using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using WelretraCommon;

namespace ObdeTec.Controls
{
    public class ApiCommandList : MyList<ApiCommand>
    {
        protected override void OnParentSet()
        {
            base.OnParentSet();
            foreach (var c in this)
                c.Parent = Parent;
        }

        /// <summary>
        /// Runs the commands in order. Of the parameters, the last record is the data and the last
        /// record list gives every command its rows. Stops at the first command that fails or is
        /// cancelled by its script, and returns its result.
        /// </summary>
        public async Task<ApiDatas> RunCommands(params object[] parameters)
        {
            var data = parameters?.OfType<Dictionary<string, string>>().LastOrDefault();
            var datas = parameters?.OfType<List<Dictionary<string, string>>>().LastOrDefault();
            var result = new ApiDatas();
            foreach (var c in this)
            {
                if (datas != null) c.Datas = datas;
                var r = await c.RunCommand(data);
                if (r?.IsSuccess != true) return r;
                if (c.IsTransferData) data = data.Blend(r.Data, true);
                result.Merge(r);
            }
            return result;
        }
    }
}
