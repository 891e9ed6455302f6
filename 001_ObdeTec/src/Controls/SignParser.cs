/*
 * A plain holder pairing a field name with a sign, without behaviour.
 */
using Xamarin.Forms;
using static ObdeTec.Controls.ApiParameter;

namespace ObdeTec.Controls
{
    public class SignParser
    {
        public string Field { get; set; }

        public string Sign { get; set; }
    }
}
