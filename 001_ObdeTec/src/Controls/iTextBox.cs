/*
 * An entry for a field that caps its length from the field settings and, once SetChangeBy is
 * called, reports text changes at most once per second to Field.ChangeByDatas and the control
 * maps.
 */
using ObdeTec.Models;
using System;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace ObdeTec.Controls
{
    public class iTextBox : EntryControl
    {

        #region Constructor

        public iTextBox()
        {

        }

        public iTextBox(FieldSettings fs) : base(fs)
        {
            if (fs.MaxLength > 0)
            {
                MaxLength = fs.MaxLength;
            }
        }

        #endregion

        public override void SetChangeBy(bool enable = true)
        {
            TextChanged += ITextBox_TextChanged;
        }

        private bool IsChangeing = false;
        private async void ITextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The first change starts a 1 s wait, and later changes during it are ignored; typing
            // "abc" within that second yields one update, which uses Value as it stands after the
            // wait.
            if (IsChangeing || Field == null)
                return;
            IsChangeing = true;
            await Task.Delay(1000);
            await Field.ChangeByDatas(false);
            await Maps.SetMapValueStateAsync(ControlMapState.Changed, this, Value, null);
            IsChangeing = false;
        }
    }
}
