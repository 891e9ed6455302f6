/*
 * LabelControl subclass with no behaviour of its own; both constructors just reach the base
 * constructors.
 */
using WelretraCommon;
using WelretraCommon.Essentials;
using ObdeTec.Models;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;


namespace ObdeTec.Controls
{
    public class MyLabel : LabelControl
    {
        public MyLabel()
        {
        }
        public MyLabel(FieldSettings fs) : base(fs)
        {

        }

    }
}
