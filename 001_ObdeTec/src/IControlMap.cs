/*
 * Exposes a read-only ControlMapList named Maps for mapped controls.
 */
using ObdeTec.Controls;
using Xamarin.Forms;

namespace ObdeTec
{
    public interface IControlMap 
    {
        ControlMapList Maps { get; } 
    }
}
