/*
 * Grid counterpart of the frame wrapper: a layout that joins the control framework with field
 * settings, a control name and a string Value fed by a one-way bindable property. When created
 * from field settings, it registers itself as that field's control. It applies the custom view
 * each time it is given a parent.
 */
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ObdeTec.Controls
{
    /// <summary>
    /// Grid控件
    /// </summary>
    public class GridControl : Grid, IControl, ICustomView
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
        /// 动态改变值
        /// </summary>
        /// <returns></returns>
        public virtual Task ChangeBy() => Task.CompletedTask;

        /// <summary>
        /// Empty virtual hook; subclasses override it together with ChangeBy.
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

        public GridControl()
        {
        }

        public GridControl(FieldSettings field)
        {
            Field = field;
            // Links the settings back to this grid, so code holding the FieldSettings can reach
            // the control. A null field throws here.
            Field.Control = this;
        }

        /// <summary>
        /// 父控件初始化触发
        /// </summary>
        protected override void OnParentSet()
        {
            base.OnParentSet();
            // The custom view is applied after the base handler, once the grid has its parent.
            this.SetCustomView();
        }

        /// <summary>
        /// 值绑定属性
        /// </summary>
        public static readonly BindableProperty ValueProperty = BindableProperty.Create("Value", typeof(string), typeof(GridControl), null, BindingMode.OneWay, propertyChanged: (b, o, n) =>
        {
            // Reference check on object values; a different value is passed to Extend.SetProperty
            // as Value.
            if (o != n)
                WelretraCommon.Extend.SetProperty(b, "Value", n);
        });

        bool IControl.IsEnabled
        {
            get => base.IsEnabled;
            set => base.IsEnabled = value;
        }
    }
}
