/*
 * Common control contract: the bound FieldSettings, a string Value, an enabled flag, the async
 * ChangeBy step, and SetChangeBy, whose flag defaults to true.
 */
using WelretraCommon;
using System.Threading.Tasks;

namespace ObdeTec.Controls
{
    public interface IControl
    {
        /// <summary>
        /// 來源
        /// </summary>
        FieldSettings Field { get; set; }
        string Value { get; set;  }
        bool IsEnabled { get; set; }
        Task ChangeBy();
        void SetChangeBy(bool enable = true);
        void SetEnabled(bool isEnabled);
    }
}
