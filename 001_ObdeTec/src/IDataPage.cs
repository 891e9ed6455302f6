/*
 * Page contract that shows data for a ShowDataRequest, optionally on a given INavigation.
 */
using System.Threading.Tasks;
using Xamarin.Forms;

namespace ObdeTec
{
    public interface IDataPage
    {
        Task ShowData(ShowDataRequest r, INavigation nav = null);
    }
}
