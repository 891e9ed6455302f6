/*
 * Row and cell models for a table layout. Each TableLayoutCellModel works on its row's shared Data
 * dictionary. It formats its field's raw value into display Text, applies size, alignment, colour
 * and enabled styling, and keeps the loaded value in OrgValue as a baseline. Setting a cell's
 * Value after the row is initialised in save mode flags a change against that baseline, writes the
 * value back into row Data, updates the table's bottom toolbar and runs the field's triggers. When
 * the triggers succeed, every cell in the row is reformatted while keeping its baseline. A row's
 * Refresh reloads Data by id and reformats all its cells.
 */
using Newtonsoft.Json;
using ObdeTec.Controls;
using ObdeTec.Views.Api;
using WelretraCommon;
using WelretraCommon.Essentials;
using SignaturePad.Forms;
using Syncfusion.SfDataGrid.XForms;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Xamarin.Forms;

namespace ObdeTec.Models
{
    /// <summary>
    /// 行模型
    /// </summary>
    public class TableLayoutRowModel : ListLayoutItemModel
    {
        public TableLayoutModel TableModel;

        public double Height { get; set; } = 50;

        public override bool IsVisible { get; set; } = true;

        /// <summary>
        /// While this is false, setting a cell's Value does no change tracking, write-back or
        /// trigger run.
        /// </summary>
        public bool IsInited = false;
        public override Color BackgroundColor { get; set; }

        public Command OnClick { get; set; }

        public bool IsChanged
        {
            get
            {
                // A row counts as changed if any table cell is flagged. Other cell types are
                // ignored, and an empty Cells list gives false.
                foreach(ListLayoutCellModel item in Cells)
                {
                    if (item is TableLayoutCellModel cellModel && cellModel.IsChanged == true) return true;
                }
                return false;
            }
        }

        public void ChangeCells()
        {
            // Reformats every table cell from the row's current Data by calling SetValue on each.
            Cells.Each(c =>
            {
                if (c is TableLayoutCellModel cell) cell.SetValue();
            });
        }

        public async override void Refresh()
        {
            // Skipped when Data.IsNull() holds. Otherwise a progress dialog stays open while Data
            // is reloaded by id through the table's Parent and the cells are reformatted.
            if (Data.IsNull()) return;
            MessageBox.OpenProgress();
            Data = await ApiSettingExtend.GetDataByIdAsync(TableModel.Parent, Data);
            ChangeCells();
            MessageBox.CloseProgress();
        }
    }

    /// <summary>
    /// 列模型
    /// </summary>
    public class TableLayoutCellModel : ListLayoutCellModel
    {
        public TableLayoutRowModel RowModel;
        /// <summary>
        /// The value last loaded by SetValue. DataChanged compares against it to set IsChanged.
        /// </summary>
        public string OrgValue;
        /// <summary>
        /// Sort order for this column, starting as no sort.
        /// </summary>
        public SortMode Sort = SortMode.None;
        public bool IsChanged;

        /// <summary>
        /// Reads the row's dictionary and discards assignments, so all cells of a row share one
        /// Data and writes land in the row.
        /// </summary>
        public override Dictionary<string, string> Data
        {
            get
            {
                return RowModel.Data;
            }
            set { }
        }

        public override string Value
        {
            get
            {
                return base.Value;
            }
            set
            {
                // Assigning Value here starts change tracking through DataChanged. SetValue writes
                // base.Value directly, so loading a value does not count as an edit.
                base.Value = value;
                DataChanged();
            }
        }

        public double WidthRequest { get; set; } = 100;

        public double HeightRequest { get; set; } = 100;

        public Thickness Margin { get; set; }

        public TextAlignment TextAlignment { get; set; }

        public LayoutOptions HorizontalOptions { get; set; }

        public bool IsEnabled { get; set; } = true;

        public bool IsSortVisible { get; set; }

        public bool IsVisible { get; set; } = true;

        public string SortText { get; set; }

        public Command ClickCommand { get; set; }

        /// <summary>
        /// 设置值
        /// </summary>
        public void SetValue(Dictionary<string, string>? data = null)
        {
            // With no argument, the row's Data is used. For JavaScript defaults the script in
            // OriginalDefaultValue produces the text, and it also becomes the value when the
            // stored value is empty.
            if (data == null) data = Data;
            var field = Field;
            var value = data.Get(field.Field, null, false);
            string text;
            if (field.DefaultType == DefaultType.JavaScript)
            {
                MyJavaScript javaScript = new (){ Element = RowModel?.TableModel?.Parent, Field = field, Data = data };
                text = javaScript.Execute(field.OriginalDefaultValue);
                if (value.IsNull()) value = text;
            }
            else
            {
                if (field.Format.IsNull())
                {
                    text = value;
                }
                else
                {
                    // For date fields, a value that DateTime can parse is rendered with
                    // field.Format. Otherwise the FormatParse template is filled from data.
                    if (field.ControlType == ControlType.DateField || field.ControlType == ControlType.DateTime)
                    {
                        if (DateTime.TryParse(value, out var time))
                        {
                            text = time.ToString(field.Format);
                        }
                        else
                        {
                            text = StringFormat.Format(field.FormatParse, data);
                        }
                    }
                    else
                    {
                        text = field.GetFormatText(data);
                    }
                    // A JSON list such as ["a","b"] is shown as "a/b". An empty result falls back
                    // to the raw value.
                    if (text.IsList())
                    {
                        var list = text.DeserializeObject<string[]>();
                        text = string.Join("/", list);
                    }
                    if (text.IsNull()) text = value;
                }
                if (text.IsJson())
                {
                    text = text.Name();
                }
            }
            // Text, OrgValue and the base value are set before SetStyle, which reads OrgValue for
            // the text colour. SetDataValue may later replace Text asynchronously.
            Text = text;
            OrgValue = value;
            base.Value = value;
            SetStyle();
            SetDataValue();

            OnPropertyChanged("Value", "Text");
        }


        /// <summary>
        /// 设置样式
        /// </summary>
        public void SetStyle()
        {
            var field = Field;
            switch (field.ControlType)
            {
                case ControlType.Signature:
                case ControlType.Image:
                case ControlType.Cameras:
                    LoadImage();
                    break;
                case ControlType.Rating:
                    // Rating fields get height 20 when none is set. It is written onto the field,
                    // so the height check below applies it.
                    if (field.Height <= 0) field.Height = 20;
                    break;
                default:
                    break;
            }
            // Only positive sizes override the default width and height of 100.
            if (field.Width > 0) WidthRequest = field.Width;
            if (field.Height > 0) HeightRequest = field.Height;

            if (field.FontSize > 0) FontSize = field.FontSize;
            if (field.Margin != null) Margin = field.Margin.Value;
            if (field.Align != null)
            {
                // Align values other than "Right" and "Center" leave the alignment unchanged.
                switch (field.Align)
                {
                    case "Right":
                        TextAlignment = TextAlignment.End;
                        HorizontalOptions = LayoutOptions.End;
                        break;
                    case "Center":
                        TextAlignment = TextAlignment.Center;
                        HorizontalOptions = LayoutOptions.Center;
                        break;
                }
            }

            // The text colour comes from the field's colour-format rules applied to OrgValue. A
            // null result keeps the current colour.
            var tColor = field.GetColorFormatValue(OrgValue);
            if (tColor != null) TextColor = tColor.Value;

            // A cell is editable only when the table's Parent is in save mode and the field is not
            // IsReadOnlyEdit.
            if (RowModel.TableModel.Parent.IsSave) IsEnabled = !Field.IsReadOnlyEdit;
            else IsEnabled = false;
        }

        /// <summary>
        /// 加载图片
        /// </summary>
        private async void LoadImage()
        {
            // The image is parsed from the raw data value of the field. A null result leaves Image
            // unchanged.
            var image = await FileManage.ParseImageSourceAsync(Data.Get(Field.Field));
            if (image == null) return;
            Image = image;
            OnPropertyChanged("Image");
        }

        /// <summary>
        /// 设置默认值
        /// </summary>
        public async void SetDataValue()
        {
            // Only Api and JavaScript default types replace Text with the asynchronously computed
            // default. Other types keep the formatted text.
            if (Field == null || Data.IsNull()) return;
            switch (Field.DefaultType)
            {
                case DefaultType.Api:
                case DefaultType.JavaScript:
                    Text = await Field.GetDefaultValueAsync(Data);
                    OnPropertyChanged("Text");
                    break;
            }
        }

        /// <summary>
        /// 数据值修改事件
        /// </summary>
        private async void DataChanged()
        {//不是保存模式时没有变更
            // Edits made before the row is initialised are also ignored.
            if (!RowModel.IsInited || !RowModel.TableModel.Parent.IsSave) return;
            if (Field.ControlType == ControlType.CheckBox)
            {
                // Both sides go through Default("false") before comparing, so an unset checkbox is
                // measured against the same fallback as its baseline.
                IsChanged = Value.Default("false") != OrgValue.Default("false");
            }
            else
            {
                IsChanged = Value != OrgValue;
            }
            // Writing into the shared row Data lets the triggers and the row's save see the edit.
            Data[Field.Field] = Value;
            //显示保存按钮
            var table = RowModel.TableModel;
            if (!table.Parent.PageSetting.ApiUrl2.IsNull())
            {
                // The toolbar is managed only when ApiUrl2 is set, and it reflects whether any row
                // of the whole table has changed.
                table.IsBottomToolbarVisible = table.IsChanged;
                table.OnPropertyChanged("IsBottomToolbarVisible");
            }

            //触发器是否返回成功
            var run = await Field.Triggers.RunTriggersAsync(Data);
            if (run != null && run.IsSuccess)
            {
                //刷新页面数据
                foreach (ListLayoutCellModel item in RowModel.Cells)
                {
                    // SetValue writes base.Value, not Value, so reformatting here does not call
                    // DataChanged again.
                    if (item is TableLayoutCellModel cell)
                    {
                        // Keep the loaded baseline so later edits still compare against it.
                        var orgValue = cell.OrgValue;
                        cell.SetValue();
                        cell.OrgValue = orgValue;
                    }
                }
            }
        }

        public enum SortMode
        {
            /// <summary>
            /// 无排序
            /// </summary>
            None,
            /// <summary>
            /// 升序
            /// </summary>
            Asc,
            /// <summary>
            /// 降序
            /// </summary>
            Desc,
        }
    }
}
