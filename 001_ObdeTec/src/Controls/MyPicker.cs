/*
 * Picker that also serves as a form control and selector. Its rows live in Datas as string
 * dictionaries, and a selection change hands the matching row, wrapped in a ComboBoxModel with the
 * current Value, to SelectedChangedCommand. FieldSettings supply the value and display field
 * names; the display field becomes the picker's ItemDisplayBinding.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Newtonsoft.Json;
using WelretraCommon;

namespace ObdeTec.Controls
{
    public class MyPicker : Picker, IControl, ISelector
    {
        public static readonly BindableProperty ValueProperty = Common.BindableProperty("Value", typeof(string), typeof(MyPicker), false, null, BindingMode.TwoWay);

        public static readonly BindableProperty DatasProperty = Common.BindableProperty("Datas", typeof(List<Dictionary<string, string>>), typeof(MyPicker), false, null, BindingMode.OneWay);

        public static readonly BindableProperty SelectedChangedCommandProperty = Common.BindableProperty("SelectedChangedCommand", typeof(Command), typeof(MyPicker), false, null, BindingMode.OneWay);

        public Command SelectedChangedCommand
        {
            get;
            set;
        }

        List<Dictionary<string, string>> _Datas;
        public List<Dictionary<string, string>> Datas
        {
            get
            {
                return _Datas;
            }
            set
            {
                _Datas = value;
            }
        }

        FieldSettings _Field;
        /// <summary>
        /// A null assignment is ignored and keeps the previous settings.
        /// </summary>
        public FieldSettings Field
        {
            get
            {
                return _Field;
            }
            set
            {
                if (value == null)
                {
                    return;
                }
                _Field = value;

                // Filled only when still null, so a ValueField or DisplayField assigned before
                // Field wins over the settings.
                if (ValueField == null)
                {
                    ValueField = value.ValueField;
                }
                if (DisplayField == null)
                {
                    DisplayField = value.DisplayField;
                }
            }
        }

        public string Value { get; set; }

        public string ControlName { get; set; }

        public string Text { get; set; }

        public string BaseValue { get; set; }

        public bool IsSelectored { get; set; }

        public bool IsAutoSelect { get; set; }

        Dictionary<string, string> ISelector.SelectedItem { get; set; }

        public string ValueField { get; set; }

        string _DisplayField;
        public string DisplayField
        {
            get
            {
                return _DisplayField;
            }
            set
            {
                _DisplayField = value;
                // When value.IsNull() is true the previous ItemDisplayBinding stays in place.
                if (!value.IsNull())
                {
                    ItemDisplayBinding = new Binding(DisplayField);
                }
            }
        }

        public ControlMapList Maps { get; } = new ControlMapList();

        /// <summary>
        /// Routes the interface's IsEnabled to the picker's own IsEnabled.
        /// </summary>
        bool IControl.IsEnabled
        {
            get
            {
                return base.IsEnabled;
            }
            set
            {
                base.IsEnabled = value;
            }
        }

        public MyPicker()
        {
            Init();
        }

        public MyPicker(FieldSettings fs)
        {
            Init();
            Field = fs;
        }

        protected override void OnParentSet()
        {
            base.OnParentSet();
        }


        void Init()
        {
            // Both constructors call this, so every instance forwards selection changes.
            SelectedIndexChanged += MyPicker_SelectedIndexChanged;
        }

        public void SetSelectedItem(string value, string text)
        {

        }

        private void MyPicker_SelectedIndexChanged(object sender, EventArgs e)
        {
            // SelectedIndex is -1 when nothing is selected. It counts positions in the picker's
            // items, so Datas must list the rows in the same order. With three rows, an index of 3
            // does nothing.
            if (Datas == null || SelectedIndex < 0 || SelectedIndex >= Datas.Count)
            {
                return;
            }
            Dictionary<string, string> model = Datas[SelectedIndex];
            // Value is not updated by the selection here, so the command receives whatever Value
            // was last assigned.
            SelectedChangedCommand?.Execute(new ComboBoxModel
            {
                Data = model,
                Value = Value
            });
        }

        /// <summary>
        /// Returns an already completed task, so awaiting callers continue at once.
        /// </summary>
        public Task ChangeBy()
        {
            return Task.CompletedTask;
        }

        public void SetChangeBy(bool enable = true)
        {

        }

        public void SetEnabled(bool isEnabled)
        {

        }
    }
}
