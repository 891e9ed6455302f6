/*
 * Xamarin.Forms view controller contract that adds a settable ControlName.
 */
using Xamarin.Forms;

namespace ObdeTec
{
    public interface ICustomView:IViewController
    {
        string ControlName { get; set; }
    }
}
