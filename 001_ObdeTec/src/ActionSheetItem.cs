/*
 * Represents one choice in an action sheet page. Tapping it closes the sheet, runs its own
 * callback and reports the selection to the page. It then writes Value into the page's action
 * element through Maps and fires Click triggers with that Value.
 */
using WelretraCommon;
using WelretraCommon.Essentials;
using System;
using ObdeTec.Views;
using Xamarin.Forms;
using ObdeTec.Controls;

namespace ObdeTec
{
    /// <summary>
    /// 下拉選單項目
    /// </summary>
    public class ActionSheetItem : IModel, IControlMap, ITriggerList
    {
        public Views.ActionSheetPage Parent;
        public int Index { get; set; }
        public string Value { get; set; }
        public string Text { get; set; }
        public Color TextColor { get; set; } = GlobalStyle.TextColor;
        public double FontSize { get; set; } = GlobalStyle.FontSize;
        /// <summary>
        /// A fresh Command is built each time this is read. The sheet is hidden before anything
        /// else runs. The trigger task is started without awaiting, so the command can finish
        /// before the triggers do. Maps and MyTriggers take the action element as parent only when
        /// they have none yet.
        /// </summary>
        public Command ItemClick => new Command(new Action(async () =>
            {
                await Parent.Hide();
                Action?.Invoke();
                Parent.OnSelected(this);

                var view = Parent.ActionElement;
                Maps.Parent ??= view;
                Maps.SetMapValue(view, Value);
                MyTriggers.Parent ??= view;
                _ = MyTriggers.RunTriggersAsync(TriggerType.Click, Value);
            }));
        public Action Action { get; set; }
        public ControlMapList Maps { get; } = [];
        public TriggerList MyTriggers { get; } = [];
    }
}
