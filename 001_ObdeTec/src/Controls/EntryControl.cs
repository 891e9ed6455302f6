/*
 * Text entry that mirrors one key of a string dictionary found on its binding context's Data
 * property. The value is loaded when BindingField is set or the binding context changes, and it is
 * written back when focus leaves. Writing back marks the context as changed through its IsChanged
 * property. An entry built from field settings can also run the field's JavaScript triggers after
 * typing, with a one-second pause and a flag that keeps only one run pending at a time.
 */
using ObdeTec;
using WelretraCommon;
using WelretraCommon.Essentials;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ObdeTec.Controls
{
    /// <summary>
    /// 输入框
    /// </summary>
    public class EntryControl : MyEntry, IControl
    {
        /// <summary>
        /// True while a trigger run is waiting or running; TextChanged events that arrive meanwhile
        /// are dropped until the finally block clears it.
        /// </summary>
        bool IsChangeing = false;
        private string _BindingField;
        /// <summary>
        /// 绑定字段
        /// </summary>
        public string BindingField
        {
            get => _BindingField;
            set
            {
                // The value is loaded here as well as on later context changes, so assigning
                // BindingField after the context is set still fills Text straight away.
                _BindingField = value;
                var context = BindingContext;
                if (context?.GetType().GetProperty("Data")?.GetValue(context) is Dictionary<string, string> rowData)
                    Text = rowData.Get(BindingField);

                // The handlers are attached only in this setter, so an entry whose BindingField is
                // never assigned never loads or saves dictionary values.
                BindingContextChanged += EntryControl_BindingContextChanged;

                Unfocused += BindingValue_Unfocused;
            }
        }

        private void BindingValue_Unfocused(object sender, FocusEventArgs e)
        {
            try
            {
                var context = BindingContext;
                var type = context?.GetType();
                if (type == null)
                    return;
                var p = type.GetProperty("Data");
                if (p != null && p.CanRead)
                {
                    if( p.GetValue(context) is Dictionary<string, string> rowData)
                    {
                        // Unchanged text returns early, so IsChanged stays untouched. A context
                        // with no readable Data dictionary skips this check and still gets
                        // IsChanged set to true.
                        if (rowData.Get(BindingField) == Text)
                            return;

                        rowData[BindingField] = Text;
                    }
                        
                }
                p = type.GetProperty("IsChanged");
                if (p != null && p.CanWrite)
                {
                    p.SetValue(context, true);
                }
            }
            catch (Exception ex)
            {
                ex.WriteError();
            }
        }
        private void EntryControl_BindingContextChanged(object sender, EventArgs e)
        {
            try
            {
                var context = BindingContext;
                if (context?.GetType().GetProperty("Data")?.GetValue(context) is Dictionary<string, string> rowData)
                    Text = rowData.Get(BindingField);
            }
            catch (Exception ex)
            {
                ex.WriteError();
            }
        }

        public EntryControl()
        {
        }
        /// <summary>
        /// 使用Field对象创建输入框
        /// </summary>
        /// <param name="fs"></param>
        public EntryControl(FieldSettings fs)
        {
            Field = fs;
            // One subscription is added per Changed trigger. With two such triggers, the second
            // handler call finds IsChangeing already set by the first and returns, so the triggers
            // still run once per edit burst.
            foreach (var item in fs.Triggers)
            {
                if (item.Type == TriggerType.Changed)
                    TextChanged += EntryControl_TextChanged;
            }
            // A FontSize of zero or less keeps the control's default size.
            if (Field.FontSize > 0)
                FontSize = Field.FontSize;
        }

        private async void EntryControl_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (IsChangeing)
                return;

            if (Field == null)
                return;
            IsChangeing = true;

            try
            {
                // Edits made during this second don't restart the wait; the triggers then see form
                // data read after the delay.
                await Task.Delay(1000);
                var context = Field.Parent.GetFormDatas(Field.PageID);
                // If this throws, the error is logged and IsChangeing is still cleared.
                await Field.Triggers.RunTriggersAsync(TriggerHandle.JavaScript, context );
            }
            catch (Exception ex)
            {
                ex.WriteError();
            }
            finally
            {
                IsChangeing = false;
            }
        }
    }
}
