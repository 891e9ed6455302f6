/*
 * Holds visibility rules for a field's control, read from a JSON object or a list of them.
 * CreatePermissions builds a root permission of type None whose child permissions share the same
 * field. RunPermission applies the rule of the given permission, or of this one, and then runs
 * each child the same way. A Limit rule shows or hides the control depending on how many items a
 * target list layout holds, and a Pro rule shows it only when a pro model exists for ProID. Errors
 * are passed to WriteError.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using WelretraCommon;
using Xamarin.Forms;
namespace ObdeTec.Controls
{
    /// <summary>
    /// 控制权限
    /// </summary>
    public class ControlPermission
    {
        /// <summary>
        /// 权限类型
        /// </summary>
        public ControlPermissionType PermissionType { get; set; }
        public enum ControlPermissionType
        {
            None,
            /// <summary>
            /// 限制
            /// </summary>
            Limit,
            /// <summary>
            /// PRO 判断
            /// </summary>
            Pro,
        }
        public string Target { get; set; }
        /// <summary>
        /// 数值
        /// </summary>
        public string Value { get; set; }
        /// <summary>
        /// 是否显示
        /// </summary>
        public bool IsVisible { get; set; }
        /// <summary>
        /// PRO ID
        /// </summary>
        public string ProID { get; set; }
        /// <summary>
        /// The field whose control is shown or hidden; CreatePermissions sets it on the root and on
        /// every child.
        /// </summary>
        public FieldSettings Field;
        public List<ControlPermission> Permissions = new List<ControlPermission>();
        public ControlPermission() { }
        public ControlPermission(Dictionary<string, string> d)
        {
            // A missing or unmatched "type" value leaves PermissionType at None, and such a rule
            // changes nothing.
            if(Enum.TryParse(d.Get("type"),out ControlPermissionType cp))
            {
                PermissionType = cp;
            }
            Target = d.Get("target");
            Value = d.Get("value");
            IsVisible = d.GetBool("isVisible");
            ProID = d.Get("proid");
        }
        public async void RunPermission(Dictionary<string, string> data,ControlPermission per=null)
        {
            try
            {
                if (per==null)
                {
                    per = this;
                }
                // If the field's control is not a View, the method returns before running any
                // child permissions.
                var control = per.Field?.Control;
                View tv = control as View;
                if (tv == null) return;
                switch (per.PermissionType)
                {
                    case ControlPermissionType.Limit:
                        // The target is looked up among the page fields of this instance's Field.
                        // The rule needs a ListLayout target and an integer Value; otherwise
                        // nothing changes.
                        control = Field.PageSetting.Fields.Get2(per.Target)?.Control;
                        if (control is ListLayout ll&&int.TryParse(per.Value,out int checkCount))
                        {
                            int tryCount = 0;
                            // Waits at most 60 rounds of 500 ms (about 30 seconds) for the list to
                            // be initialised, then checks the items anyway.
                            while (!ll.IsInited&&tryCount++<60)
                            {
                                await Task.Delay(500);
                            }
                            bool show = per.IsVisible;
                            // IsVisible is used when the item count is at or below Value and is
                            // flipped when it is above. For example, IsVisible true with Value "3"
                            // shows the control for 3 items and hides it for 5.
                            if (ll.Items != null && ll.Items.Count>checkCount)
                            {
                                show = !show;
                            }
                            tv.IsVisible = show;
                        }
                        break;
                    case ControlPermissionType.Pro:
                        IModel proModel = Common.Home.Model.GetProModel(per.ProID);
                        tv.IsVisible = proModel != null;
                        break;
                    default:
                        break;
                }
                // Each child is started through the async void method without waiting, so a child
                // may start before an earlier child's Limit wait ends.
                per.Permissions.Each(p =>
                {
                    RunPermission(data, p);
                });
            }
            catch (System.Exception err)
            {
                WelretraCommon.Essentials.Common.WriteError(err);
            }
        }
        public static ControlPermission CreatePermissions(FieldSettings field,string setting)
        {
            ControlPermission cp = new ControlPermission()
            {
                Field = field
            };
            // A JSON object gives one child and a list gives one child per entry. Any other
            // setting returns a root with no children, and running that root changes nothing.
            if (setting.IsJson())
            {
                ControlPermission p = new ControlPermission(setting.ToDictionary())
                {
                    Field = field
                };
                cp.Permissions.Add(p);
            }
            else if (setting.IsList())
            {
                setting.ConvertList().Each(d =>
                {
                    ControlPermission p = new ControlPermission(d)
                    {
                        Field = field
                    };
                    cp.Permissions.Add(p);
                });
            }
            return cp;
        }
    }
}
