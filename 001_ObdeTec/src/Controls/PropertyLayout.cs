/*
 * A layout that shows or hides a template view and adjusts its children according to a check run
 * on its Value and data. Changed runs Data.CheckData with Value, Check and the field name whenever
 * Value is set or the binding context changes. SetPropertys then adds the template view on success
 * or removes it on failure, and applies every PropertyValue in Values to every child with that
 * result. When Data is not set directly, each read merges the binding context's data with the
 * page's data.
 */
using ObdeTec.Base;
using ObdeTec.Controls.Base;
using ObdeTec.Views;
using WelretraCommon;
using System.Collections.Generic;
using Xamarin.Forms;

namespace ObdeTec.Controls
{
    public class PropertyLayout : StackLayoutBase, IDataValue, IData, IApiSetting
    {
        public string Format { get; set; }

        public string JavaScript { get; set; }
        public FieldSettings Field { get; set; }

        /// <summary>
        /// Write-only: true binds Data through DataProperty, while false does nothing.
        /// </summary>
        public bool IsBindData
        {
            set
            {
                if (value)
                {
                    this.BindingDataValue(DataProperty, null);
                }
            }
        }
        public int Limit { get; set; } = -1;
        public List<PropertyValue> Values { get; } = new List<PropertyValue>();

        Dictionary<string, string> _Data;

        public Dictionary<string, string> Data
        {
            // Without an assigned dictionary, each read recomputes a Join_RightFirst merge of the
            // context's data and the parent page's data.
            get => _Data == null ? ((BindingContext as IData)?.Data).Blend(this.ParentContentPageData(), BlendMode.Join_RightFirst, true) : _Data;
            set
            {
                _Data = value;
                SetDataValue();
            }
        }
        string _Value;
        /// <summary>
        /// Every assignment, even of the same value, re-runs the check and reapplies the rules.
        /// </summary>
        public string Value { get => _Value; set { _Value = value; Changed(); } }

        public string Check { get; set; }
        public string Api { get; set; }
        public ApiBuilder ApiBuilder { get; set; }
        public Xamarin.Forms.DataTemplate Template { get; set; }
        public PropertyValueType ValueType { get; set; }
        public static readonly BindableProperty ValueProperty = Common.BindablePropertyCurrent(nameof(Value), typeof(PropertyLayout));
        public static readonly BindableProperty DataProperty = Common.BindableProperty(nameof(Data), typeof(Dictionary<string, string>), typeof(PropertyLayout), false, propertyChanged: null);

        public PropertyLayout()
        {

        }
        View TemplateView;
        public void SetDataValue()
        {
            this.SetDataValue(() => { }, nameof(Value));
        }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
            // A new binding context can change the merged Data, so the check is run again.
            Changed();
        }
        protected override void OnParentSet()
        {
            base.OnParentSet();
            // ValueType is a shorthand for one PropertyValue of that type; it is appended when the
            // layout is attached, and once more on each later attach.
            if (ValueType != PropertyValueType.None)
            {
                Values.Add(new PropertyValue { Type = ValueType });
            }
        }
        public void Changed()
        {
            SetPropertys(Data.CheckData(Value, Check, Field?.Field));
        }

        private void SetPropertys(bool b)
        {
            if (b)
            {
                if (Template != null && (TemplateView == null || !Children.Contains(TemplateView)))
                {
                    // A passing check adds the template view only when it is not already shown;
                    // it is removed on failure.
                    Children.Add(TemplateView = this.CreateView(Template));
                }
            }
            else if (TemplateView != null)
            {
                Children.Remove(TemplateView);
            }
            // Rules run after the template view is added or removed, so a newly added template
            // view is included and a removed one is not.
            foreach (var p in Values)
            {
                foreach (var item in Children)
                {
                    p.SetProperty(this, item, Value, b);
                }
            }
        }
    }
}
