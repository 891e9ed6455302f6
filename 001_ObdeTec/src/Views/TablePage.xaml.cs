/*
 * Loads rows from an API address built from the page setting and the passed data, then builds grid
 * columns from the setting's fields and shows the rows through a DataTable. Fields with a format
 * get an extra formatted value written into each row first. Submit copies the selected rows into a
 * new table, turns them into string dictionaries, pops the page and hands them to OnSubmit.
 */
using ObdeTec.Controls;
using Newtonsoft.Json;
using Syncfusion.SfDataGrid.XForms;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using WelretraCommon;
using WelretraCommon.Essentials;


namespace ObdeTec.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class TablePage : IContentPage
    {
        /// <summary>
        /// Receives the selected rows after the page has been popped.
        /// </summary>
        public Action<List<Dictionary<string, string>>> OnSubmit;
        bool IsCommandVisible;

        public TablePage(string pageid, Dictionary<string, string> data)
        {
            InitializeComponent();
            PageID = pageid;
            // If there is no current pro this is null, and _Init then fails inside its try and
            // only logs the error.
            PageSetting = Common.CurrentPro?.PageSettings.Get2(pageid);
            Data = data;

            // Not awaited, so the constructor returns before the data arrives, and errors are
            // handled inside _Init.
            _Init();
        }

        async void _Init()
        {
            try
            {
                string path = PageSetting.ApiUrl.SignParse().Format(Data);
                // A path containing lowercase "get" anywhere is fetched with GET; any other path
                // is posted, and its response is parsed through ApiDatas.
                if (path.IndexOf("get") > -1)
                {
                    Datas = await A.Request.GetListAsync(path);
                }
                else
                {
                    Datas = ApiDatas.Parse(await A.Request.PostAsync(path)).Datas;
                }

                dataGrid.Columns.Add(new GridTextColumn()
                {
                    MappingName = "id",
                    IsHidden = true
                });

                foreach (var item in PageSetting.Fields.Values)
                {
                    // A field with a Format binds to a computed key, e.g. Field "price" maps to
                    // "price_format", which the loop below fills in.
                    GridTextColumn column = new GridTextColumn()
                    {
                        HeaderText = item.Name,
                        MappingName = item.Format.IsNull() ? item.Field : item.Field + "_format",
                    };
                    if (item.Additional.Contains("Start"))
                        column.TextAlignment = TextAlignment.Start;
                    else if (item.Additional.Contains("End"))
                        column.TextAlignment = TextAlignment.End;

                    // A negative width switches to star sizing, which shares the remaining grid
                    // width instead of using a fixed size.
                    if (item.Width < 0)
                    {
                        column.ColumnSizer = Syncfusion.SfDataGrid.XForms.ColumnSizer.Star;
                    }
                    else
                    {
                        column.Width = item.Width;
                    }

                    dataGrid.Columns.Add(column);

                    if (!item.Format.IsNull())
                    {
                        for (int i = 0; i < Datas.Count; i++)
                        {
                            var vs = Datas[i];
                            // Written before serialization so the DataTable gets the formatted
                            // column too.
                            vs[item.Field + "_format"] = item.FormatParse.Format(vs);
                        }
                    }
                }

                if (Datas?.Count > 0)
                {
                    // Round-tripping through JSON turns the dictionary keys into DataTable
                    // columns.
                    var dt = JsonConvert.DeserializeObject<DataTable>(Datas.Serialize());
                    dataGrid.ItemsSource = dt;
                }
                else
                {
                    WelretraCommon.MessageBox.Show("無數據");
                    dataGrid.ItemsSource = new DataTable();
                }

                // Evaluated once, after the request, so OnSubmit must be set by then for the
                // commands to show.
                this.IsCommandVisible = OnSubmit != null && Datas?.Count > 0;
                this.BindingContext = new
                {
                    AllSelect = new Command(AllSelect),
                    Submit = new Command(Submit_Clicked),
                    IsCommandVisible
                };
            }
            catch (Exception ex)
            {
                Common.WriteError(ex);
            }

        }

        void AllSelect(object obj)
        {
            // Toggles: when every row is selected it clears, otherwise it selects all.
            if (dataGrid.SelectedItems.Count == Datas.Count)
            {
                dataGrid.ClearSelection();
            }
            else
            {
                dataGrid.SelectAll();
            }

        }
        
        private async void Submit_Clicked()
        {
            try
            {
                var items = dataGrid.SelectedItems;
                if (!(items?.Count > 0)) return;

                // Clone copies only the schema; rows are then added from each selected row's
                // values.
                DataTable table = (items[0] as DataRowView).Row.Table.Clone();
                foreach (var item in items)
                {
                    var view = item as DataRowView;
                    table.Rows.Add(view.Row.ItemArray);
                }
                string result = table.Serialize();
                
                List<Dictionary<string, string>> list = result.ConvertList();

                // The page is popped before the callback runs.
                await Navigation.PopAsync();
                OnSubmit?.Invoke(list);
                return;
            }
            catch (Exception ex)
            {
                Common.WriteError(ex);
            }


        }
    }
}
