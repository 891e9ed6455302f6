/*
 * Main page contract: its navigation, a readiness flag, Init, opening a program page, per-proid
 * data lookup, and the home model.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace ObdeTec
{
    /// <summary>
    /// 應用程式主頁表單介面
    /// </summary>
    public interface IHomePage
    {
        INavigation Navigation { get; }
        bool IsReady { get; set; }
        Task OpenProgram(Page page);
        Task Init();
        Dictionary<string, string> GetData(string proid);
        IHomeModel Model { get; }
    }
}
