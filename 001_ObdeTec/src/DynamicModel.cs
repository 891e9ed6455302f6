/*
 * Holds display text, an image and keyed data, commands and values for Xamarin.Forms binding; the
 * setters raise no events, so callers must call Changed after edits.
 */
using WelretraCommon;
using System.Collections.Generic;
using System.ComponentModel;
using Xamarin.Forms;

namespace ObdeTec
{
    public class DynamicModel : INotifyPropertyChanged
    {
        /// <summary>
        /// This is evaluated anew on each access by calling One on Commands, so replacing or
        /// filling Commands alters what a binding receives.
        /// </summary>
        public Command<DynamicModel> Command => Commands.One();

        public event PropertyChangedEventHandler PropertyChanged;

        public string Text { get; set; }

        public ImageSource Image { get; set; }

        public Dictionary<string, string> Data { get; set; } = new Dictionary<string, string>();

        public Dictionary<string, Command<DynamicModel>> Commands { get; set; } = new Dictionary<string, Command<DynamicModel>>();

        public Dictionary<string, object> Property { get; set; } = new Dictionary<string, object>();

        public void Changed(params string[] names)
        {
            // When IsNull holds for names, only a change of Property is raised.
            if (names.IsNull())
            {
                names = new string[] { "Property" };
            }
            foreach (var name in names)
            {
                //如果这个响应存在，则接收者将收到响应
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
            }
        }
    }
}
