using WelretraCommon;
using Xamarin.Forms;

namespace ObdeTec.Controls
{
    /// <summary>
    /// Exposes ObdeTec.Trigger under the Controls namespace.
    /// </summary>
    public class Trigger : ObdeTec.Trigger
    {
    }
}
