/*
 * Validates all the IForm controls found inside this layout together, for example a main form plus
 * its sub-forms, and records the combined result. The Forms getter searches the visual tree on
 * every read. The first time it sees a form, it turns on the form's checking and subscribes to
 * FormChanged, so any later change re-runs CheckForms. CheckForms awaits each form's
 * CheckFormAsync in turn, stores the outcome in Maps and shows FailMessage when a check fails.
 */
using WelretraCommon;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace ObdeTec.Controls
{
    /// <summary>
    /// 表单列表
    /// 检测主要用于需要对多个表单进行集体检测的
    /// 如：主表单 + 子表单
    /// </summary>
    public class FormList : StackLayoutBase, IControlMap, IDatas
    {
        public string FailMessage { get; set; }

        /// <summary>
        /// Builds a new list on each read, holding one dictionary per form in Forms order; reading
        /// it also registers any newly found forms through Forms.
        /// </summary>
        public List<Dictionary<string, string>> Datas
        {
            get
            {
                var datas = new List<Dictionary<string, string>>();
                foreach (var form in Forms)
                {
                    datas.Add(form.GetFormData());
                }
                return datas;
            }
            set {
            }
        }
        public ControlMapList Maps { get; } = new ControlMapList();
        /// <summary>
        /// Forms already subscribed to; without this check, every read of Forms would attach
        /// FormChanged again and one change would trigger several checks.
        /// </summary>
        private List<IForm> _CacheForms = new List<IForm>();
        public IList<IForm> Forms
        {
            get
            {
                var forms = AppExtend.FindViews<IForm>(this);
                foreach (var form in forms)
                {
                    if (!_CacheForms.Contains(form))
                    {
                        form.IsCheckForm = true;
                        form.FormChanged += F_FormChanged;
                        _CacheForms.Add(form);
                    }
                }
                return forms;
            }
        }

        private void F_FormChanged(object sender, EventArgs e)
        {
            CheckForms();
        }

        /// <summary>
        /// All forms are checked, even after one fails, so each form gets to run its own check;
        /// with no forms the result stays true.
        /// </summary>
        public async Task<bool> CheckForms()
        {
            bool isPass = true;
            var forms = Forms;
            foreach (var form in forms)
            {
                var res = await form.CheckFormAsync();
                if (!res)
                {
                    isPass = false;
                }
            }
            // The map value is bool.ToString(), so it is "True" or "False".
            Maps.SetMapValue(this, isPass.ToString());
            if (!isPass && !FailMessage.IsNull())
            {
                MessageBox.Toast(FailMessage, ToastLength.Long);
            }
            return isPass;
        }


    }
}
