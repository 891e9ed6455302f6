/*
 * Builds a page title bar whose XAML content is bound to a TitleViewModel, which holds the title
 * text, an observable list of icon buttons and a right margin. Callers add buttons in two ways.
 * Item models come in through Query, IsHasBackButton and AddItem. Raw views come in through
 * AddView and SetRightToolButton and go straight into the MyToolBar grid. When the control gets a
 * parent, OnParentSet rebinds the content to the model and, once the hosting ContentPage exposes a
 * binding context, passes that context to the raw views. The IsRunning flag lets only one margin
 * calculation in TextCenter be pending at a time.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Microsoft.CSharp;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using WelretraCommon;
using ObdeTec.Controls;

namespace ObdeTec.Views
{
    /// <summary>
    /// 标题框
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MyTitleView : ContentView
    {
        /// <summary>
        /// 标题选项项集合
        /// </summary>
        public enum TitleViewItemType
        {
            Query = 0,   //查询图标
            Back = 1,    //返回图标
        }

        /// <summary>
        /// 加载状态，用于确保背景颜色 与 绑定数据顺序正确
        /// </summary>
        private bool IsRunning;
        /// <summary>
        /// 标题内容
        /// </summary>
        public string Text
        {
            get => Model.Text;
            set
            {
                // After the text is stored, the margin is recalculated because a new title can
                // change the content width.
                Model.SetProperty(nameof(Model.Text), value);
                TextCenter();
            }
        }
        /// <summary>
        /// 标题模型
        /// </summary>
        public TitleViewModel Model = new TitleViewModel();

        /// <summary>
        /// 子控件集合 项目
        /// </summary>
        public List<View> Items { get; } = new List<View>();

        /// <summary>
        /// 是否需要绑定模型才显示 布局视图
        /// </summary>
        public bool IsRequirModel { get; set; }

        /// <summary>
        /// 构造函数
        /// </summary>
        public MyTitleView()
        {
            Model.Parent = this;
            // When LoadXamlView reports a loaded layout, the toolbar grid must be looked up by
            // name, since InitializeComponent is skipped on that path.
            if (this.LoadXamlView("TitleView"))
                MyToolBar = Content.FindByName<Grid>(nameof(MyToolBar)); //添加子控件原生引用
            else
                this.InitializeComponent();
            // Both paths end with the content bound to Model, so bindings resolve against the
            // title model rather than an inherited context.
            this.Content.BindingContext = Model;
        }

        /// <summary>
        /// 查询按钮事件
        /// </summary>
        public Action Query
        {
            set
            {
                // When offline, no button is added and the assigned action is dropped.
                if (OffLine.IsOffLine) //如果离线就去掉图标
                    return;
                // Example: on a page whose PageID is "Query", the scan icon takes EndAndExpand and
                // the search icon End, so both sit together at the right; on other pages the
                // search icon alone takes EndAndExpand.
                var op = LayoutOptions.EndAndExpand;
                if (Common.CurrentPro?.PageID == "Query")
                {//如果当前窗口是查询 才添加扫描按钮
                    Model.Items.Add(new TitleViewItemModel()
                    {
                        Icon = "icon_scan",
                        Clicked = () => Scan_Clicked(),
                        HorizontalOptions = LayoutOptions.EndAndExpand
                    });
                    op = LayoutOptions.End;
                }
                Model.Items.Add(new TitleViewItemModel()
                {
                    Icon = "search",
                    Clicked = value,
                    HorizontalOptions = op
                });
                // Raised explicitly so bindings on the Items property itself refresh, beyond the
                // collection's own change notifications.
                Model.OnPropertyChanged(nameof(Model.Items));//手动更新
            }
        }

        /// <summary>
        /// 添加按钮事件
        /// </summary> 
        /// <param name="models">按钮项模型集合</param>
        public void AddItem(params TitleViewItemModel[] models) => models.Each((m) =>
        {
            // Unlike Query, no property change is raised here; the added model reaches the view
            // only through the ObservableCollection's notifications.
            Model.Items.Add(m);
        });

        /// <summary>
        /// 添加按钮事件
        /// </summary>
        /// <param name="views">菜单控件集合</param>
        public void AddView(params View[] views)
        {
            // Views are kept in Items so OnParentSet can later assign the hosting page's binding
            // context to them.
            Items.AddRange(views);
            views.Each((v) =>
            {
                MyToolBar.Children.Add(v);
            });
        }

        /// <summary>
        /// 显示返回按钮
        /// </summary>
        public bool IsHasBackButton
        {
            set
            {
                // Each assignment appends another back item whose click pops the current page from
                // the navigation stack.
                Model.Items.Add(new TitleViewItemModel()
                {
                    Icon = "app_back",
                    Clicked = () => { Navigation.PopAsync(); }
                });
                Model.OnPropertyChanged(nameof(Model.Items));//手动更新
            }
        }


        /// <summary>
        /// 扫描相关事件
        /// </summary>
        private void Scan_Clicked()
        {
            Common.GetBarcode(r =>
            {
                // A null scan result ends the handler without touching the page.
                if (r.IsNull())
                    return;
                Dictionary<string, string> pars;
                // The scanned text becomes parameters in one of three ways: it is read as a JSON
                // object, sent as an integer id through the QrcodeApi request, or split into
                // URL-style parameters on the QrcodeSign characters.
                if (r.IsJson())
                    pars = r.ToDictionary();
                else
                {
                    int id;
                    if (int.TryParse(r, out id))                                       //如果QRCODE编码为int整数
                        pars = A.Request.GetList(string.Format(Common.Xaml.Root.Element("QrcodeApi")?.Value, r)).One();        //只向后台请求
                    else
                    {
                        string sign = Common.Xaml.Root.Element("QrcodeSign")?.Value; //二维码的关键词
                        //获取url地址参数列表
                        pars = r.GetUrlDictionary(sign.IsNull() ? Array.Empty<char>() : sign.ToCharArray());
                    }
                }
                if (pars.IsNull())
                    return;
                // If no page is current, the parsed values are discarded.
                Common.CurrentPro?.SetValues(pars, false);
            }, null);
        }

        /// <summary>
        /// 根据 图标 添加按钮
        /// </summary>
        /// <param name="icon">资源图标</param>
        /// <param name="onClicked">点击事件</param>
        public View SetRightToolButton(string icon, Action onClicked)
        {
            CustomImage imgSearch = new CustomImage
            {//头部按钮-查询按钮
                Source = icon,
                Foreground = Color.White,
                HeightRequest = 30,
                WidthRequest = 30,
                BackgroundColor = Color.Transparent,
                HorizontalOptions = LayoutOptions.EndAndExpand,

            };
            // The callback is null-checked, so a button created with a null action is still added
            // but does nothing when tapped.
            imgSearch.Clicked(() =>
            {
                onClicked?.Invoke(); //调用点击事件
            });
            AddView(imgSearch);//添加按钮到右侧
            return imgSearch;
        }

        /// <summary>
        /// 继承，初始窗体
        /// </summary>
        protected override void OnParentSet()
        {
            //初始化 添加按钮
            base.OnParentSet();
            this.TextCenter(); //当路由新开窗口的时候重新计算边距
            // Clearing the control's own context stops the parent page's inherited context from
            // reaching the content, which is then rebound to Model.
            this.BindingContext = null;
            this.Content.BindingContext = Model;//需要重新赋值给内容区域
            object bc = null; //新的母版窗口上下文
            if (Items.Count > 0)
            {
                // Without IsRequirModel the views are shown at once; with it they are added only
                // after a context is found.
                if (!IsRequirModel)
                    Items.Each(i => MyToolBar.Children.Add(i)); //如果不用模型控制布局 则延迟显示   解决panel 动态修改panel子集合错误
                WelretraCommon.Essentials.Common.DelayCount(() =>
                {//延迟载入关联 外部模型
                    // The lambda returns true while no context has been found, and it prefers the
                    // page content's context over the page's own.
                    var parent = AppExtend.ParentContentPage(this);
                    if (parent != null)
                        bc = parent.Content?.BindingContext ?? parent.BindingContext; //最高母版窗口上下文
                    return bc == null;
                }, 30, 1000, () =>
                {
                    if (IsRequirModel)      //如果用模型控制布局 则需要先赋值 再画面添加到视图集合
                        Items.Each(i => MyToolBar.Children.Add(i));
                    // Every stored view then receives the found context.
                    Items.Each(i => i.BindingContext = bc);
                });
            }
        }

        /// <summary>
        /// 居中，调用之前先实现宽度
        /// </summary>
        private async void TextCenter()
        {
            if (IsRunning)
                return;
            IsRunning = true;
            // Width is negative before layout, so the calculation waits on DelayCount until both
            // the content and the main page report a width.
            await WelretraCommon.Essentials.Common.DelayCount(() => Content.Width < 0 || Application.Current.MainPage.Width < 0, 30, 100, null);
            var w = Content.Width; //当前 Grid 实际 宽度
            // Example: a main page 400 wide and content 300 wide give a right margin of 400 − 300
            // − 5 = 95.
            var width = Application.Current.MainPage.Width - w - 5;
            Model.Margin = new Thickness(0, 0, width, 0);  //计算整个移动设备尺寸  并前后对称
            Model.OnPropertyChanged(nameof(Model.Margin));
            IsRunning = false;
        }

        /// <summary>
        /// 标题模型
        /// </summary>
        public class TitleViewModel : IModel
        {
            public string Text { get; set; }
            public ObservableCollection<TitleViewItemModel> Items { get; set; } = new ObservableCollection<TitleViewItemModel>();
            public Thickness Margin { get; set; }
            /// <summary>
            /// Items whose ItemType is null never match the requested type.
            /// </summary>
            public TitleViewItemModel GetItem(TitleViewItemType it) => Items.Where(i => i.ItemType == it).One(); //找类型
            public MyTitleView Parent;
        }

        /// <summary>
        /// 标题项模型
        /// </summary>
        public class TitleViewItemModel : IModel
        {
            public bool IsVisible { get; set; } = true;
            public TitleViewItemType? ItemType;
            public ImageSource Icon { get; set; }
            public LayoutOptions HorizontalOptions { get; set; }
            public Action Clicked
            {
                // Write-only: each assignment replaces Command with a new Command that wraps the
                // action.
                set => Command = new Command(value);
            }
            public Thickness Margin { get; set; }
        }
    }
}
