/*
 * Hides the inherited DatasJson with a write-only setter that parses the string into Datas with
 * ConvertList.
 */
using WelretraCommon;
namespace ObdeTec.Controls
{
    public class FormField : FieldSettings
    {
        public new string DatasJson
        {
            set
            {
                Datas = value.ConvertList();
            }
        }
    }
}
