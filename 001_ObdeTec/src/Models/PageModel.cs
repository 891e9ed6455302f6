/*
 * Holds bindable page state (named commands, loose property values, one data row, a list of rows,
 * XAML settings); since editing these collections in place raises no notification, callers call
 * Changed afterwards so bound views refresh.
 */
using WelretraCommon;
using System.Collections.Generic;
using System.ComponentModel;
using Xamarin.Forms;

namespace ObdeTec.Models
{
    public class PageModel:INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        public Dictionary<string, Command<DynamicModel>> Commands { get; set; } = new Dictionary<string, Command<DynamicModel>>();
        public Command<DynamicModel> Command=> Commands.One();
        public Dictionary<string,object> Property { get; set; } =new Dictionary<string,object>() ;
        public Dictionary<string, string> Data { get; set; } = new Dictionary<string, string>();
        public List<Dictionary<string, string>> Datas{ get; set; } = new List<Dictionary<string, string>>();
        public XamlSettings Xaml { get; set; }
        public void Changed(params string[] names)
        {
            // With no names given, it notifies Data and Datas, the two row collections.
            if (names.IsNull())
                names = new string[] { "Data", "Datas" };
            // Raises one event per name; nothing happens without subscribers.
            names.Each(name => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name)));
        }
    }
}
