/*
 * Frame wrapper that joins the control framework through IControl and ICustomView. It carries
 * field settings, a control name, a conversion setting and a string Value fed by a one-way
 * bindable property. ChangeBy and SetChangeBy are empty virtual hooks for subclasses, and the
 * custom view is applied each time the frame receives a parent.
 */
using System;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ObdeTec.Controls
{
    /// <summary>
    /// Frame控件
    /// </summary>
    public class FrameControl : Frame, IControl, ICustomView
    {
        /// <summary>
        /// 绑定数据
        /// </summary>
        public void SetBindingValue(string field = null) => this.SetBindingValue(ValueProperty, field);
        /// <summary>
        /// 权限
        /// </summary>
        public virtual FieldSettings Field { get; set; }
        /// <summary>
        /// 值
        /// </summary>
        public new virtual string Value { get; set; }
        /// <summary>
        /// 控件名称
        /// </summary>
        public string ControlName { get; set; }
        /// <summary>
        /// 转换
        /// </summary>
        public virtual string Convert { get; set; }

        /// <summary>
        /// 动态改变值
        /// </summary>
        /// <returns></returns>
        public virtual Task ChangeBy() => Task.CompletedTask;

        /// <summary>
        /// Empty by default; subclasses override it together with ChangeBy.
        /// </summary>
        public virtual void SetChangeBy(bool enable = true) { }

        /// <summary>
        /// 是否只读
        /// </summary>
        /// <param name="isEnabled"></param>
        public virtual void SetEnabled(bool isEnabled)
        {
            IsEnabled = isEnabled;
        }

        /// <summary>
        /// 父控件初始化触发
        /// </summary>
        protected override void OnParentSet()
        {
            base.OnParentSet();
            // This runs after base.OnParentSet, so the custom view is applied once the frame sits
            // in its parent.
            this.SetCustomView();
        }

        /// <summary>
        /// 值绑定属性
        /// </summary>
        public static readonly BindableProperty ValueProperty = BindableProperty.Create("Value", typeof(string), typeof(FrameControl), null, BindingMode.OneWay, propertyChanged: (b, o, n) =>
        {
            // o and n are typed object, so this compares references. When they differ, the new
            // value is handed to Extend.SetProperty under the name Value, which is how a binding
            // reaches the Value property.
            if (o != n)
                WelretraCommon.Extend.SetProperty(b, "Value", n);
        });

        /// <summary>
        /// Explicit IControl member mapped onto the base VisualElement.IsEnabled, so both names
        /// share one state.
        /// </summary>
        bool IControl.IsEnabled
        {
            get => base.IsEnabled;
            set => base.IsEnabled = value;
        }
    }
}
