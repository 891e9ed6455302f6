/*
 * Holds the state a schedule page binds to: the calendar, query values, data rows, date field,
 * text fields, item view and commands. Its NewCommand works through the owning page's program
 * settings and navigation. Unless replaced through its setter, it clears grouped data and opens
 * the head page in New state with empty data.
 */
using System.Collections.Generic;
using Xamarin.Forms;
using ObdeTec.Controls;

namespace ObdeTec.Models
{
    /// <summary>
    /// 日程管理程序配置
    /// </summary>
    public class ScheduleModel :IModel
    {
        private readonly IContentPage Page;
        public ScheduleModel(IContentPage page)
        {
            Page = page;
        }

        public Calendar Calendar { get; set; }
        public Dictionary<string, string> QueryData { get; set; }
        public List<Dictionary<string, string>> Datas { get; set; }
        public string DateField { get; set; }
        public bool IsNewVisible { get; set; }
        public List<FieldSettings> TextFields { get; set; }
        public View ItemsContent { get; set; }
        /// <summary>
        /// While no command is set, the getter builds a new command on each read; with no head page
        /// it does nothing.
        /// </summary>
        public Command NewCommand { get => _NewCommand ?? new Command(() =>
        {
            var pro = Page.Pro;
            var page = pro.GetPageSetting(PageIDType.Head);
            if (page == null) return;
            pro.GroupDatas.Clear();
            page.State = DataState.New;
            Page.Navigation.PushAsync(page.GetPage(new Dictionary<string, string>()));
        }); set => _NewCommand = value; }

        Command _NewCommand;

        public string NewText { get; set; }
        public Command ChangeMonthCommand { get; set; }
    }
}
