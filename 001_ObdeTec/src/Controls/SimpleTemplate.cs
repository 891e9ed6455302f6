/*
 * Stack layout that renders a XAML fragment taken from a named template document and binds it to a
 * string dictionary. Data falls back to the parent's binding context when unset, and assigning it
 * pushes the dictionary to the children. When the control gets a parent, it resolves the program
 * and template, merges the node's PageData into Data, and fills placeholders in the node's markup
 * from Data. It then parses that markup into a view and replaces the children with it, bound to a
 * TemplateModel. Controls created from field settings start instead with a view looked up through
 * those settings.
 */
using Newtonsoft.Json;
using WelretraCommon;
using WelretraCommon.Essentials;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Xml.Linq;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ObdeTec.Controls
{
    /// <summary>
    /// 模板
    /// </summary>
    public class SimpleTemplate : StackControl, IDataValue, IData, IDatas
    {
        private Dictionary<string, string> _Data;

        /// <summary>
        /// 当前数据
        /// </summary>
        public Dictionary<string, string> Data {
            get {
                if (_Data == null)
                {
                    // With no data of its own, the control takes the dictionary from the parent's
                    // IData binding context; without such a context the result is null.
                    if ((Parent?.BindingContext as IData) is IData parent)
                        return parent.Data;
                    else
                        return _Data;
                }
                else
                {
                    return _Data;
                }
            }
            set
            {
                _Data = value;
                SetDataValue();

                foreach (var item in Children)
                {
                    // This uses the Data getter, not value: assigning null while the parent's
                    // context holds data gives each child that parent dictionary. Each child gets
                    // its own new IModel.
                    item.BindingContext = new IModel() { Data = Data };
                }
            }
        }

        /// <summary>
        /// 列表
        /// </summary>
        public List<Dictionary<string, string>> Datas { get; set; } = new List<Dictionary<string, string>>();
        /// <summary>
        /// 模板名称
        /// </summary>
        public string XamlName;
        /// <summary>
        /// 当前控件模板所使用的节点名称
        /// </summary>
        public string NodeName;
        /// <summary>
        /// 当前控件模板
        /// </summary>
        public XamlSettings Xaml;
        /// <summary>
        /// 当前程序
        /// </summary>
        public ProgramSettings Pro;
        /// <summary>
        /// 格式化
        /// </summary>
        public string Format { get; set; }
        /// <summary>
        /// JavaScript回调方法
        /// </summary>
        public string JavaScript { get; set; }
        /// <summary>
        /// 是否绑定数据
        /// </summary>
        public bool IsBindData { set { if (value) this.BindingDataValue(DataProperty); } }
        /// <summary>
        /// 数据字段,用于前台绑定
        /// </summary>
        public TemplateModel Model = new TemplateModel();

        public SimpleTemplate()
        {
            Init();
        }
        /// <summary>
        /// 当前控件模板
        /// </summary>
        /// <param name="fs"></param>
        public SimpleTemplate(FieldSettings fs) : base(fs)
        {
            Init();
        }
        /// <summary>
        /// 指定数据和模板名称
        /// </summary>
        /// <param name="xamlName"></param>
        /// <param name="data"></param>
        public SimpleTemplate(string xamlName, Dictionary<string, string> data = null)
        {
            // Data is assigned before XamlName and Init is not called, so the markup comes only
            // from OnParentSet.
            Data = data;
            XamlName = xamlName;
        }

        /// <summary>
        /// 指定数据和自定义模板
        /// </summary>
        /// <param name="xamlName"></param>
        /// <param name="nodeName"></param>
        /// <param name="data"></param>
        public SimpleTemplate(string xamlName, string nodeName, Dictionary<string, string> data = null)
        {
            Data = data;
            XamlName = xamlName;
            NodeName = nodeName;
        }

        private void Init()
        {
            try
            {
                if (Field == null)
                    return;
                // Lookup order is the field's own view, then the template view named by Mode when
                // Mode is set, then the one named after the field; only the first hit is added.
                var xaml = Field.XamlView();
                if (xaml == null && !Field.Mode.IsNull())
                    xaml = Field.Parent.Xaml.XamlView(Field.Mode);
                if (xaml == null)
                    xaml = Field.Parent.Xaml.XamlView(Field.Field);
                if (xaml != null)
                    Children.Add(xaml);
            }
            catch (Exception ex)
            {
                ex.WriteError();
            }
        }

        /// <summary>
        /// 将数据绑定到UI控件
        /// </summary>
        public void SetDataValue()
        {
            DataValueExtend.SetDataValue(this, null, "Value", null);
        }

        /// <summary>
        /// 父控件初始化触发
        /// </summary>
        protected async override void OnParentSet()
        {
            base.OnParentSet();
            try
            {
                // This runs on every parent assignment and fills each unset piece: the program
                // from Common.CurrentPro and the template name from that program's XAML settings.
                if (Pro == null)
                    Pro = Common.CurrentPro;
                if (XamlName == null)
                    XamlName = Pro?.Xaml?.XamlName;

                // The template is reloaded only when its name differs from the one already loaded.
                if (Xaml?.XamlName != XamlName)
                    Xaml = await XamlSettings.CreateAsync(XamlName);

                // A template without a document is replaced by one named after the program ID,
                // unless that name was the one just tried.
                if (Xaml?.Doc == null && XamlName != Pro?.ProID)
                    Xaml = await XamlSettings.CreateAsync(Pro?.ProID);

                if (Xaml != null)
                {
                    // Without a node name, the Main element is used.
                    if (NodeName == null)
                        NodeName = "Main";
                    var nodeEle = Xaml.Root?.Element(NodeName);
                    var dataI = nodeEle?.Element("PageData");
                    if (dataI != null && !dataI.Value.IsNull())
                    {
                        // The PageData text is formatted with the current Data, turned into a
                        // dictionary and blended in. The assignment goes through the Data setter,
                        // so the existing children are rebound before they are replaced below.
                        var dataDict = StringFormat.Format(dataI.Value, Data).ToDictionary();
                        Data = Data.Blend(dataDict);
                    }
                    // This takes the first child node of the named element, or else of the root
                    // element picked by One(); when neither exists, xml stays null.
                    var xml = nodeEle?.FirstNode?.ToString() ?? Xaml.Root?.Elements().One()?.FirstNode?.ToString();
                    xml = StringFormat.Format2(xml, Data);
                    Model.Data = this.Data;
                    Model.Datas = this.Datas;
                    // Children are cleared only when parsing yields a view, so a failed parse
                    // keeps the previous content.
                    var xamls = AppExtend.XamlView(xml);
                    if (xamls != null)
                    {
                        Children.Clear();
                        xamls.BindingContext = Model;
                        Children.Add(xamls);
                    }
                }
            }
            catch (Exception ex)
            {
                // The method is async void, so faults after an await are also caught here rather
                // than reaching the caller.
                ex.WriteError();
            }
        }

        /// <summary>
        /// 数据绑定属性
        /// </summary>
        public static readonly BindableProperty DataProperty = BindableProperty.Create("Data", typeof(Dictionary<string, string>), typeof(SimpleTemplate), null, BindingMode.OneWay, propertyChanged: (b, o, n) =>
        {
            // No old/new comparison is made here, so every change re-runs the Data setter,
            // including SetDataValue and the rebinding of the children.
            WelretraCommon.Extend.SetProperty(b, "Data", n);
        });

        /// <summary>
        /// 模型元数据
        /// </summary>
        public class TemplateModel : IModel
        , IDatas, IQueryData
        {
            public List<Dictionary<string, string>> Datas { get; set; }
            public Dictionary<string, string> QueryData { get; set; }

            /// <summary>
            /// 导航命令
            /// </summary>
            public Command OpenUrlCommand
            {
                get
                {
                    // A new Command is built on each read. Non-string parameters are ignored, and
                    // the launch task is not awaited.
                    return new Command((o) =>
                    {
                        if (o is string url)
                        {
                            Launcher.OpenAsync(url);
                        }
                    });
                }
            }
        }
    }
}
