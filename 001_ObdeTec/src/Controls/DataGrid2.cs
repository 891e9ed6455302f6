/*
 * Subclasses SfDataGrid so that every instance starts with a fresh DataGridStyle. If the shared
 * control XAML has a DataGridStyle element holding JSON, each key sets the style property of that
 * name to a color parsed from its hex value.
 */
using ObdeTec.Models;
using WelretraCommon;
using System.Linq;

using Xamarin.Forms;

namespace ObdeTec.Controls
{
    public class DataGrid2 : Syncfusion.SfDataGrid.XForms.SfDataGrid
    {
        public DataGrid2()
        {
            this.GridStyle = new Syncfusion.SfDataGrid.XForms.DataGridStyle();

            var json = Common.ControlXaml?.Root?.Element("DataGridStyle")?.Value;
            if (json.IsJson())
            {
                var props = json.ToDictionary();
                foreach (var f in props.Keys)
                    this.GridStyle.SetProperty(f, Color.FromHex(props[f]));
            }
        }
    }
}
