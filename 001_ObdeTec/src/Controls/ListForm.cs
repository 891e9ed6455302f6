/*
 * A list layout that renders each item of its model with ItemTemplate into an inner StackLayout
 * and reads the entered values back out. SetItem builds an item's view once and afterwards only
 * signals a Data change. When SelectedField is set, the item's selection comes from that field,
 * and a CheckBox in the view fires the Changed triggers. FormDatas walks the item views, gathers
 * every IControl value by field name and, with SelectedField set, drops unselected rows;
 * SelectedCount and TransferDatas both build on it.
 */
using WelretraCommon;
using WelretraCommon.Essentials;
using ObdeTec.Models;
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using System.Threading.Tasks;
using System.Linq;
using System.Xml.Schema;
using Syncfusion.SfPicker.XForms;

namespace ObdeTec.Controls
{
    public class ListForm : IListLayout
    {
        #region Bindable

        private StackLayout _Layout = new StackLayout();

        /// <summary>
        /// LayoutPadding and Spacing act on the inner StackLayout, not on this view.
        /// </summary>
        public Thickness LayoutPadding
        {
            get
            {
                return _Layout.Padding;
            }
            set
            {
                _Layout.Padding = value;
            }
        }

        public override double Spacing
        {
            get
            {
                return _Layout.Spacing;
            }
            set
            {
                _Layout.Spacing = value;
            }
        }

        public string SelectedField { get; set; }

        /// <summary>
        /// Rebuilds FormDatas on each read, counting selected rows (or all rows with a view when
        /// SelectedField is unset) by walking every item view.
        /// </summary>
        public int SelectedCount
        {
            get
            {
                return FormDatas.Count;
            }
        }
        #endregion

        #region Constructor

        public ListForm()
        {
            Content = _Layout;
            // Changed triggers run on load as well as on each CheckBox change.
            OnLoaded += ListForm_OnLoaded;
        }

        private void ListForm_OnLoaded(object sender, EventArgs e)
        {
            MyTriggers.RunTriggersAsync(TriggerType.Changed);
        }
        #endregion

        public override async Task SetItem(ListLayoutItemModel item)
        {
            // Without ItemTemplate the item gets no view and is ignored.
            if (ItemTemplate != null)
            {
                if (!SelectedField.IsNull())
                {
                    // Only "true", in any case, selects the item; a missing field gives "" and
                    // leaves it unselected.
                    item.IsSelected = item.Data.Get(SelectedField, "")?.ToLower() == "true";
                }
                if (item.ItemView == null)
                {
                    item.ItemView = AppExtend.CreateView(ItemTemplate);
                    item.ItemView.BindingContext = item;
                    // The add goes through Common.MainInvokeAsync and is awaited before the
                    // CheckBox is looked up.
                    await Common.MainInvokeAsync(() =>
                    {
                        _Layout.Children.Add(item.ItemView);
                    }, "SetItem");
                    if (!SelectedField.IsNull())
                    {
                        var check = item.ItemView.FindView<CheckBox>();
                        if (check != null)
                            check.Changed += CheckBox_Changed;
                    }
                }
                else
                {
                    // Existing views are reused; raising a Data change lets their bindings re-read
                    // the item.
                    item.OnPropertyChanged("Data");
                }
            }
        }
        private void CheckBox_Changed(object sender, ValueEventArgs e)
        {
            MyTriggers.RunTriggersAsync(TriggerType.Changed);
        }
        public override void Clear()
        {
            base.Clear();
            _Layout.Children.Clear();
            _Layout.ResolveLayoutChanges();
        }


        public List<Dictionary<string, string>> FormDatas
        {
            get
            {
                var list = new List<Dictionary<string, string>>();
                foreach (var item in Model.Items)
                {
                    var child = item.ItemView;
                    if (child != null)
                    {
                        var dic = new Dictionary<string, string>();
                        foreach (var v in child.FindViews<IControl>())
                        {
                            // Controls without a field name are skipped; when two controls share a
                            // field name, the later one's value is kept.
                            if (v.Field?.Field.IsNull() == false)
                                dic[v.Field.Field] = v.Value;
                        }
                        list.Add(dic);
                    }
                }
                if (!SelectedField.IsNull())
                {
                    foreach (var item in list.ToArray())
                    {
                        // Rows whose selection field parses to false are dropped; missing or
                        // unparsable values keep the row. Either way the selection key is removed,
                        // so {Sel:"False", Qty:"2"} disappears and {Sel:"True", Qty:"1"} becomes
                        // {Qty:"1"}.
                        if (bool.TryParse(item.Get(SelectedField), out var flag) && !flag)
                        {
                            list.Remove(item);
                        }
                        item.Remove(SelectedField);
                    }
                }
                return list;
            }
        }

        public void TransferDatas(string controlName)
        {
            // A missing page, a missing control, or a control that is not IDatas leaves nothing
            // changed.
            var val = this.ParentContentPage()?.FindView(controlName) as IDatas;
            if (val != null)
            {
                val.Datas = FormDatas;
            }
        }
    }
}
