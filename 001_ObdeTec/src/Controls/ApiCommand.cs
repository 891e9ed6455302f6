using System.Collections.Generic;
using System.Threading.Tasks;
using WelretraCommon;
using Xamarin.Forms;

namespace ObdeTec.Controls
{
    /// <summary>
    /// Sends the data (built by Parameters when there are any) to Api, once or, in Multiple mode,
    /// once per row. Then runs its child Commands and, on success, its Actions.
    /// </summary>
    [ContentProperty(nameof(Parameters))]
    public class ApiCommand : Element
    {
        public enum ApiCommandMode { Single, Multiple }

        public string Api { get; set; }
        public ApiMethod Method { get; set; } = ApiMethod.POST;
        public ApiCommandMode Mode { get; set; }
        /// <summary>Stores this command's result in the parent command's KeyResults under this key.</summary>
        public string Key { get; set; }
        /// <summary>Runs first; a script that returns false cancels the command.</summary>
        public string JavaScript { get; set; }
        /// <summary>Blends this command's result into the data of the commands after it.</summary>
        public bool IsTransferData { get; set; }
        public List<Dictionary<string, string>> Datas { get; set; }
        public ApiCommand ParentCommand { get; set; }
        public Dictionary<string, ApiDatas> KeyResults { get; } = new Dictionary<string, ApiDatas>();
        public ApiParameterList Parameters { get; } = new ApiParameterList();
        public ApiCommandList Commands { get; } = new ApiCommandList();
        public ControlActionList Actions { get; } = new ControlActionList();
        public TriggerList MyTriggers { get; } = new TriggerList();

        protected override void OnParentSet()
        {
            base.OnParentSet();
            Parameters.Parent = Commands.Parent = Actions.Parent = MyTriggers.Parent = Parent;
        }

        /// <summary>A failed result, with no message, when the script cancels; a failed result stops the command.</summary>
        public async Task<ApiDatas> RunCommand(Dictionary<string, string> data = null)
        {
            if (!JavaScript.IsNull() && new MyJavaScript { Element = Parent, Data = data, Datas = Datas }.Execute(JavaScript).IsFalse())
                return new ApiDatas { IsSuccess = false };
            var result = new ApiDatas();
            if (!Api.IsNull())
            {
                var rows = Mode == ApiCommandMode.Multiple ? Datas ?? ParentCommand?.Datas ?? new List<Dictionary<string, string>>() : new List<Dictionary<string, string>> { null };
                foreach (var row in rows)
                {
                    var r = await Send(data.Blend(row, true));
                    if (r?.IsSuccess != true) return r;
                    result.Merge(r);
                }
            }
            foreach (var c in Commands)
                c.ParentCommand = this;
            if (Commands.Count > 0)
            {
                var r = await Commands.RunCommands(data);
                if (r?.IsSuccess != true) return r;
                result.Merge(r);
            }
            if (!Key.IsNull() && ParentCommand != null)
                ParentCommand.KeyResults[Key] = result;
            Actions.RunActions(result.Data);
            return result;
        }

        /// <summary>An API ending in "update" goes to UpdateAsync; any other is sent with Method.</summary>
        async Task<ApiDatas> Send(Dictionary<string, string> data)
        {
            var body = Parameters.Count > 0 ? await Parameters.GetDataAsync(data, this) : data;
            var api = StringFormat.Format(Api.SignParse(false), data).Trim();
            if (api.IsUpdateApi(false))
                return await A.Request.UpdateAsync(api, body);
            return ApiDatas.Parse(await A.Request.PostAsync<string>(api, Method, body));
        }
    }
}
