/*
 * Two orientations for CommonInterface.Orientation: Portrait, the default zero value, and
 * Landscape.
 */
using System.Runtime.Serialization.Formatters.Binary;
using System.Xml.Serialization;
using ObdeTec.Code;
using Newtonsoft.Json;
using Xamarin.Essentials;

namespace ObdeTec.Interface
{
    public enum ScreenOrientation
    {
        Portrait,
        Landscape
    }
}
