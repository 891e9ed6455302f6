/*
 * List page contract with an attached tab button and an async Query taking optional query data.
 */
using ObdeTec.Controls;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace ObdeTec
{
    public interface IListPage 
    {
        ITabButton Tab { get; set; }
        Task Query(Dictionary<string, string> queryData = null);
    }
}
