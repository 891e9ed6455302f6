/*
 * Slider with a control name that applies the custom view when it gets a parent and can be reset
 * to its minimum.
 */
using Xamarin.Forms;

namespace ObdeTec.Controls
{
    /// <summary>
    /// 进度条
    /// </summary>
    public class Slider:Xamarin.Forms.Slider, ICustomView
    {
        /// <summary>
        /// 控件名称
        /// </summary>
        public string ControlName { get; set; }

        /// <summary>
        /// 父控件初始化触发
        /// </summary>
        protected override void OnParentSet()
        {
            base.OnParentSet();
            this.SetCustomView();
        }

        /// <summary>
        /// 清空初始值
        /// </summary>
        public void Clear()
        {
            Value = Minimum;
            // The reset is reported through the drag-completed command, with the binding context
            // as parameter, as if a drag had ended; a null command is skipped.
            DragCompletedCommand?.Execute(BindingContext);
        }
    }
}
