/*
 * Base for bindable models: each setter passes a property name and value to
 * WelretraCommon.Extend.SetProperty, then raises PropertyChanged for that name.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace ObdeTec.Interface
{
    public class IModelBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public void SetProperty(string name, object value)
        {
            WelretraCommon.Extend.SetProperty(this, name, value);
            // Raised after the write and without comparing old and new values, so listeners are
            // notified even when the value did not change.
            OnPropertyChanged(name);
        }

        /// <summary>
        /// 簡易版 只能用在屬性
        /// </summary>
        public void SetPropertyMember(object value, [System.Runtime.CompilerServices.CallerMemberName] string name = null)
        {
            // The name comes from the calling member, so calling this outside a property setter
            // uses the method's name instead.
            SetProperty(name, value);
        }

        public void OnPropertyChanged(params string[] names)
        {
            // A null array raises nothing; otherwise one event is raised per name, in array order.
            if (PropertyChanged != null && names != null)
            {
                foreach (string name in names)
                    PropertyChanged(this, new PropertyChangedEventArgs(name));
            }
        }

        public void OnPropertyChanged([CallerMemberName]string name = null)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(name));
        }
    }
}
