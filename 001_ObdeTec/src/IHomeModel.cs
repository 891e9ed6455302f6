/*
 * Home model exposing XamlSettings and looking up an IModel by proid.
 */
using ObdeTec.Models;
using Xamarin.Forms;

namespace ObdeTec
{
    public interface IHomeModel
    {
        XamlSettings Xaml { get;  }
        IModel GetProModel(string proid);
    }
}
