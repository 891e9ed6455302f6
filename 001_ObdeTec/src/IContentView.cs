/*
 * Provides a base content view for form controls that carry field settings, a string value,
 * triggers, control maps and actions, along with CustomViewExtend, which attaches a view's helper
 * collections to it and registers it by name. When an IContentView gets a parent, OnParentSet runs
 * SetCustomView, subscribes once to messages keyed by page id and field, and raises ParentSeted.
 * It then starts the ParentSet triggers and map updates. Work requested earlier through
 * OnParentSet(Action) or RunActions is queued on ParentSeted and runs when the parent arrives.
 * SetControlData records data on the containing page under the control name or field name.
 */
using ObdeTec.Controls;
using WelretraCommon;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace ObdeTec
{
    /// <summary>
    ///     可绑定的视图
    /// </summary>
    public class IContentView : ContentView, IControl, ITriggerList, ICustomView, IControlMap
    {
        #region 可绑定属性

        /// <summary>
        /// 可绑定属性-控件返回值
        /// </summary>
        public static readonly BindableProperty ValueProperty = Common.BindableProperty("Value", typeof(string), typeof(IContentView), false, null, BindingMode.TwoWay);

        /// <summary>
        /// 可绑定属性-控件绑定值，要结合特殊的条件进行绑定，一般不用
        /// </summary>
        public static readonly BindableProperty BingingValueProperty = Common.BindableProperty("BingingValue", typeof(string), typeof(IContentView), false, null, BindingMode.TwoWay);

        /// <summary>
        /// 可绑定属性-控件按纽事件
        /// </summary>
        public static readonly BindableProperty CommandProperty = Common.BindableProperty("Command", typeof(Command), typeof(IContentView), false, null, BindingMode.TwoWay);

        /// <summary>
        /// 可绑定属性-控件按纽事件参数
        /// </summary>
        public static readonly BindableProperty CommandParameterProperty = Common.BindableProperty("CommandParameter", typeof(object), typeof(IContentView), false, null, BindingMode.TwoWay);

        /// <summary>
        /// 可绑定属性-当前视图
        /// </summary>
        public static readonly BindableProperty CurrentViewProperty = BindableProperty.Create("CurrentView", typeof(object), typeof(IContentView), null, BindingMode.OneWayToSource, null, null, null, null, null);

        /// <summary>
        /// 可绑定属性-只读
        /// </summary>
        public static readonly BindableProperty IsReadOnlyProperty = Common.BindableProperty("IsReadOnly", typeof(bool), typeof(IContentView), false, null, BindingMode.TwoWay);

        #endregion 可绑定属性

        /// <summary>
        /// 是否已经触发OnParentSet
        /// </summary>
        public bool IsParentSeted;

        /// <summary>
        ///     可絶定的属性名称，ViewTableItem只能绑定Data属性，设置这个属性赋值时使用绑定属性处理赋值
        /// </summary>
        public string BingingValue
        {
            // BingingValue passes straight through to Value, so binding either one reads and
            // writes the same ValueProperty.
            get
            {
                return this.Value;
            }
            set
            {
                this.Value = value;
            }
        }

        /// <summary>
        /// 已触发OnParentSet
        /// </summary>
        public event EventHandler ParentSeted;

        /// <summary>
        /// 设置是否有变化
        /// </summary>
        public virtual Task ChangeBy() => Task.CompletedTask;

        /// <summary>
        /// 设置是否有变化
        /// </summary>
        /// <param name="enable"></param>
        public virtual void SetChangeBy(bool enable = true)
        {
        }

        /// <summary>
        /// This sets the same view state that the explicit IControl.IsEnabled reads and writes.
        /// </summary>
        public virtual void SetEnabled(bool isEnabled)
        {
            this.IsEnabled = isEnabled;
        }

        /// <summary>
        /// 事件
        /// </summary>
        public virtual Command Command
        {
            get
            {
                // Command is stored in CommandProperty, so it can be bound.
                return (Command)GetValue(CommandProperty);
            }
            set
            {
                SetValue(CommandProperty, value);
            }
        }

        /// <summary>
        /// 事件参数
        /// </summary>
        public virtual object CommandParameter { get; set; }

        /// <summary>
        /// The constructor that takes settings also points them back at this control through
        /// Control.
        /// </summary>
        public virtual FieldSettings Field { get; set; }

        /// <summary>
        /// 控件返回值
        /// </summary>
        public virtual string Value
        {
            get
            {
                // The stored value comes back as a string through ToString, or null when unset.
                return GetValue(ValueProperty)?.ToString();
            }
            set
            {
                SetValue(ValueProperty, value);
            }
        }

        /// <summary>
        ///     参数集合
        /// </summary>
        public Dictionary<string, string> Parameters { get; set; }

        /// <summary>
        /// 解析控件参数
        /// </summary>
        public string Parameter
        {
            set
            {
                // Parameter is write-only; each assignment replaces Parameters with the map
                // ControlCommon.CreateParameter builds from the text.
                this.Parameters = ControlCommon.CreateParameter(value);
            }
        }

        /// <summary>
        /// 控件名称
        /// </summary>
        public virtual string ControlName { get; set; }

        /// <summary>
        /// 控件只读，类型为bool，true为只读，false可编辑
        /// </summary>
        public virtual bool IsReadOnly { get; set; }

        /// <summary>
        /// 当前视图
        /// </summary>
        public object CurrentView
        {
            get { return GetValue(CurrentViewProperty); }
            // CurrentViewProperty is OneWayToSource, so this pushes the view out to a bound source
            // and never reads from it.
            set { SetValue(CurrentViewProperty, value); }
        }

        protected override void OnParentSet()
        {
            base.OnParentSet();
            // Removal from a parent also raises this; nothing runs then.
            if (this.Parent == null)
                return;
            this.SetCustomView();
            // The message subscription is added only on the first parent set, under
            // "<PageID>-<Field>", so page "p1" and field "qty" give "p1-qty".
            if (!this.IsParentSeted && this.Field != null)
                MyMessagingCenter.Subscribe(this, this.Field.PageID + "-" + this.Field.Field);
            this.IsParentSeted = true;
            // This fires on every parent set, after IsParentSeted becomes true; handlers queued by
            // OnParentSet(Action) and RunActions stay attached and run again on later parent sets.
            this.ParentSeted?.Invoke(this, null);
            //CommonEvent事件
            this.MyTriggers.RunTriggersAsync(TriggerType.ParentSet);
            //Map设置
            this.Maps.SetMapValueStateAsync(ControlMapState.ParentSet, this, this.Value, null);
        }

        /// <summary>
        ///     显示当前的页面时候
        /// </summary>
        public void OnParentSet(Action act)
        {
            if (act != null)
            {
                // The action runs at once if the parent is already set, otherwise it waits for
                // ParentSeted.
                if (this.IsParentSeted)
                    act();
                else
                    this.ParentSeted += (s, e) => { act(); };
            }
        }

        //方便绑定数据使用
        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
            // Each binding context change publishes this view again through CurrentView.
            this.CurrentView = this;
        }

        public virtual void RunActions(params object[] parameters)
        {
            // Before the parent is set, the call is deferred and replayed with the same parameters
            // through ParentSeted.
            if (!this.IsParentSeted)
            {
                this.ParentSeted += (s, e) => { this.RunActions(parameters); };
                return;
            }
            this.Actions.RunActions(this, parameters);
        }

        #region 属性定义

        /// <summary>
        /// Subclasses may replace Maps, while MyTriggers and Actions are fixed instances created
        /// with the view.
        /// </summary>
        public virtual ControlMapList Maps { get; protected set; } = new ControlMapList();
        public TriggerList MyTriggers { get; } = new TriggerList();
        public virtual ControlActionList Actions { get; } = new ControlActionList();

        #region 实现接口

        /// <summary>
        /// The explicit IControl.IsEnabled maps directly onto the base view's IsEnabled.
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


        /// <summary>
        /// 加载视图设置
        /// </summary>
        public IContentView() : base()
        {
        }

        public IContentView(FieldSettings fs) : this()
        {
            // Null settings leave Field unset; otherwise the settings get a back-reference to this
            // control.
            if (fs != null)
            {
                this.Field = fs;
                this.Field.Control = this;
            }
        }

        #endregion 属性定义

        #endregion 实现接口
    }

    public static class CustomViewExtend
    {
        #region 合并视图设置

        /// <summary>
        /// Only Views are handled. Each helper collection gets this view as Parent only when it has
        /// none, so a collection keeps its first owner; DataCollations is the exception and is
        /// reassigned on every call.
        /// </summary>
        public static void SetCustomView(this ICustomView customView)
        {
            var view = customView as View;
            if (view == null)
                return;
            //TriggerList
            if (view is ITriggerList t1 && t1.MyTriggers.Parent == null)
                t1.MyTriggers.Parent = view;
            //Maps
            if (view is IControlMap t)
            {
                var maps = t.Maps;
                if (maps.Parent == null)
                    maps.Parent = view;
            }
            //ApiCommands
            if (view is IApiCommand t2)
            {
                var cs = t2.ApiCommands;
                if (cs.Parent == null)
                    cs.Parent = view;
            }
            //ApiBuilder
            if (view is IApiSetting t3)
            {
                var a = t3.ApiBuilder;
                // A null ApiBuilder is skipped.
                if (a != null && a.Parent == null)
                    a.Parent = view;
            }
            //DataValue
            if (view is IDataCollation t4 && t4.DataCollations != null)
                t4.DataCollations.Parent = view;
            //处理消息类
            if (view is IMessage t5 && !t5.MessageName.IsNull())
                MyMessagingCenter.Subscribe(view, t5.MessageName, m =>
                {
                    // A received message first applies its own map to the view, then runs the
                    // view's maps in Message state with the message value and data.
                    m?.Map?.SetMapValue(view);
                    if (view is IControlMap cm)
                        cm.Maps?.SetMapValue(ControlMapState.Message, view, m?.Value, m?.Data);
                });

            //设置部件的相关服务
            Controls.Extend.SetObjectPropertys(view);
            // Name-based registration happens only when ControlName is set.
            var controlName = customView.ControlName;
            //判断是否存在
            if (!controlName.IsNull())
            {
                // Removing then adding keeps one handler after repeated calls; registerOnModel is a local
                // function, so the same delegate target is removed.
                view.BindingContextChanged -= registerOnModel;
                view.BindingContextChanged += registerOnModel;
                // The view registers with the current model right away and again on every later
                // context change.
                registerOnModel(null, null);
                // The page keeps one view per name, so a later view with the same name replaces
                // the earlier one.
                var page = view.ParentIContentPage();
                if (page != null)
                    page.CustomViews[controlName] = view;
            }
            void registerOnModel(object sender, EventArgs e)
            {
                // Only binding contexts that implement IModel get the view in their Views map.
                if (view.BindingContext is IModel m)
                    m.Views[controlName] = view;
            }
        }

        #endregion 合并视图设置

        /// <summary>
        /// 记录当前视图的数据
        /// </summary>
        /// <param name="customView"></param>
        /// <param name="data"></param>
        public static void SetControlData(this ICustomView customView, Dictionary<string, string> data)
        {
            // Data is recorded only for Elements inside a content page.
            var view = customView as Element;
            if (view == null)
                return;
            var page = view.ParentIContentPage();
            if (page == null)
                return;
            var name = customView.ControlName;
            // Without a ControlName, an IControl's field name is used; with neither, nothing is
            // stored.
            if (name.IsNull())
            {
                if (customView is IControl c)
                    name = c.Field?.Field;
            }
            if (name.IsNull())
                return;
            // An existing entry under the same name is replaced.
            page.ControlDatas[name] = data;
        }
    }
}
