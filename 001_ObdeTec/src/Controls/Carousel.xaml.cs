/*
 * Shows images as a swipeable carousel, or as a single item view when the API returns one record,
 * filled either from an API list request or from a bound file value. Init runs from OnParentSet
 * while no binding context is set yet. It builds a CarouselModel, picks the "Carousel" or "Item"
 * template from the content's resources, and adds one CarouselItemModel per record. Setting Value
 * instead parses files and rebuilds the same model's items through Load. Each item loads its own
 * image asynchronously and removes itself from the shared Items collection if no image results,
 * while IntervalShow advances Model.Position on a timer as long as IsRun stays true.
 */
using ObdeTec.Views;
using WelretraCommon;
using WelretraCommon.Essentials;
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ObdeTec.Controls
{
    /// <summary>
    /// 轮播图
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Carousel : ContentView, IDataValue, IData, ITriggerList
    {

        #region 属性
        public string Api { get; set; }
        public string ImageField { get; set; }

        public DataTemplate ContentTemplate { get; set; }
        public string TemplateName { get; set; }
        public string NodeName { get; set; }

        /// <summary>
        /// 内容界面标题
        /// </summary>
        public string ContentTitle { get; set; }
        /// <summary>
        /// 内容界面ID
        /// </summary>
        public string ContentPageID { get; set; }
        /// <summary>
        /// 是否通过Id重新请求接口获取内容
        /// </summary>
        public bool IsContentReApi  { get; set; }

        /// <summary>
        /// Assigned at the start of Init and reached by every item through its Parent field; Load,
        /// IntervalShow and the item models all work on this one instance.
        /// </summary>
        public CarouselModel Model;

        /// <summary>
        /// 自动切换显示时间 小于等于2000 不自动切换
        /// </summary>
        public int Interval { get; set; }

        /// <summary>
        /// 绑定数据
        /// </summary>
        public bool IsBindData
        {
            // Setter only: true binds DataProperty through DataValueExtend, and false does
            // nothing.
            set
            {

                if (value)
                {
                    DataValueExtend.BindingDataValue(this, DataProperty);
                }
            }
        }


        public string Format { get; set; }


        /// <summary>
        /// True while the IntervalShow loop runs. It keeps a second loop from starting, and
        /// clearing it on page Disappearing ends the loop after its current delay.
        /// </summary>
        private bool IsRun;



        /// <summary>
        /// Item Height and the model's HeightRequest are both derived from this value.
        /// </summary>
        public double ImageHeight { get; set; } = 170;
        public Aspect Aspect { get; set; } = Aspect.Fill;

        public FieldSettings Field { get; set; }

        public string JavaScript { get; set; }

        public TriggerList MyTriggers { get; private set; } = new TriggerList();


        public Dictionary<string, string> Data { get; set; }

        #endregion

        public Carousel()
        {
            if (!XamlSettingsExtend.LoadXamlView(this)) { InitializeComponent(); }
        }

        private string _Value;
        public string Value
        {
            get
            {
                return _Value;
            }
            set
            {
                // Load is async void and returns at its first await, so IsVisible is set from the
                // raw value before the files are parsed; Model.Loaded later sets it again from the
                // item count.
                _Value = value;

                Load();
                IsVisible = !_Value.IsNull();
            }
        }

        /// <summary>
        /// 请求获取接口数据
        /// </summary>
        private async void Init()
        {
            try
            {

                // A fresh model is created on every Init, so items from an earlier model are not
                // carried over.
                Model = new CarouselModel() { Parent = this };

                // The await lets OnParentSet return before the parent page is looked up and the
                // data is requested.
                await System.Threading.Tasks.Task.Delay(10);

                if (Interval >= 2000)
                {
                    // Disappearing clears IsRun to stop the loop and Appearing calls IntervalShow
                    // again; the IsRun guard there keeps repeated Appearing events from starting a
                    // second loop.
                    var page = this.ParentContentPage();
                    if (page != null)
                    {
                        //页面隐藏时暂停
                        page.Disappearing += (s, e) =>
                        {
                            IsRun = false;
                        };

                        page.Appearing += (s, e) =>
                        {
                            IntervalShow();
                        };

                    }

                }



                // Items can already be filled here when Value was set during the delay, because
                // Load fills this same model. The single | evaluates every operand. Any true case
                // shows the carousel template and reloads from Value instead of calling the API.
                if (Api.IsNull() | ImageField.IsNull() | Model?.Items.Count > 0)
                {
                    var carousel = this.Content.Resources["Carousel"] as DataTemplate;
                    this.Content = carousel.CreateView();
                    Content.BindingContext = Model;
                    Load();
                    return;
                }



                // The API address is parsed by SignParse and then formatted with the parent page's
                // data.
                var api = WelretraCommon.Extend.SignParse(Api).Format(this.ParentContentPageData());
                var list = await Request.GetListAsync(api);

                // One record uses the "Item" template directly with the item as binding context,
                // so there is no swiping or timer. The item is still added to Model.Items so that
                // Loaded sees a count of 1.
                if (list.Count == 1)
                {
                    var content = this.Content.Resources["Item"] as DataTemplate;
                    var view = content.CreateView();
                    var item = new CarouselItemModel() { Parent = this, Data = list[0] };

                    view.BindingContext = item;
                    this.Content = view;
                    Model.Items.Add(item);

                }
                else
                {

                    // An empty list also lands here. The carousel gets no items, Loaded in finally
                    // hides the control, and IntervalShow returns because the count is below 2.
                    list.Each(d =>
                    {
                        Model.Items.Add(new CarouselItemModel() { Parent = this, Data = d });
                    });


                    var content = this.Content.Resources["Carousel"] as DataTemplate;

                    this.Content = content.CreateView();

                    Content.BindingContext = Model;

                    IntervalShow();
                }
            }
            catch (Exception ex)
            {
                Common.WriteError(ex);
            }
            finally
            {
                // Runs after the early return above and after a caught exception, so visibility
                // and the indicator flags are updated on every path.
                Model.Loaded();
            }


        }

        /// <summary>
        /// 处理绑定过来的值
        /// </summary>
        private async void Load()
        {
            try
            {
                if (Value.IsNull())
                {
                    return;
                }

                var file = await ApiFile.ParseAsync(Value);
                // Items are cleared first, so each new Value replaces the previous images. Each
                // File assignment starts that item's image load.
                Model.Items.Clear();

                file.Files.Each(f =>
                {
                    Model.Items.Add(new CarouselItemModel() { Parent = this, File = f });
                });

                IntervalShow();

                Model.Loaded();
            }
            catch (Exception ex)
            {
                Common.WriteError(ex);
            }
        }

        /// <summary>
        /// 按间隔时间自动切换
        /// </summary>
        private async void IntervalShow()
        {

            // Example: Interval 3000 with 3 items starts the loop, while Interval 2000, or any
            // interval with a single item, returns here.
            if (Interval <= 2000 || IsRun || Model.Items.Count < 2)
            {
                return;
            }

            try
            {
                IsRun = true;

                // When IsRun is cleared, the loop ends only after the pending delay elapses.
                while (IsRun)
                {
                    await System.Threading.Tasks.Task.Delay(Interval);

                    // Wraps around: at position 2 of 3 items, index becomes 3, which is >= 3, so
                    // it resets to 0.
                    var index = Model.Position + 1;
                    if (index >= Model.Items.Count)
                    {
                        index = 0;
                    }
                    Model.Position = index;

                    // Position is a plain property, so the bound view only moves after this
                    // explicit notification.
                    Model.OnPropertyChanged(nameof(Model.Position));
                }
            }
            catch (Exception ex)
            {
                Common.WriteError(ex);
            }
        }

        protected override void OnParentSet()
        {
            base.OnParentSet();

            // A binding context that is already set means Init has bound a model or an item, so
            // re-parenting does not request the data again.
            if (Content.BindingContext == null)
            {
                //加载列表数据
                Init();
            }

        }

        #region 绑定属性

        /// <summary>
        /// A changed value is forwarded to the Value property, whose setter runs Load and updates
        /// visibility.
        /// </summary>
        public static readonly BindableProperty ValueProperty =
         BindableProperty.Create("Value", typeof(string), typeof(Carousel), null, propertyChanged: (BindableObject b, object o, object n) =>
         {
             if (o != n)
             {
                 var control = b as Carousel;

                 control.SetProperty(nameof(control.Value), n);
             }
         });


        /// <summary>
        /// Any change to Data calls SetDataValue on the control with a null first argument and
        /// "Value" as the target name.
        /// </summary>
        public static readonly BindableProperty DataProperty =
        BindableProperty.Create("Data", typeof(Dictionary<string, string>), typeof(Carousel), propertyChanged: (BindableObject b, object o, object n) =>
        {
            var dataValue = b as IDataValue;
            if (b is IDataValue)
            {
                dataValue.SetDataValue(null, "Value");
            }
        });


        #endregion

        /// <summary>
        /// 首页滚动的容器
        /// </summary>
        public class CarouselModel : IModel
        {
            public Carousel Parent;

            public MyObservableCollection<CarouselItemModel> Items { get; set; } = new MyObservableCollection<CarouselItemModel>();

            /// <summary>
            /// 当前滚动滚动到的位置
            /// </summary>
            public int Position { get; set; }

            /// <summary>
            /// Adds 20 when there are two or more items, the case where Loaded shows the indicator.
            /// Example: 170 for one item, 190 for three.
            /// </summary>
            public double HeightRequest
            {
                get
                {
                    if (Items.Count <= 1)
                    {
                        return Parent.ImageHeight;
                    }
                    else
                    {
                        return Parent.ImageHeight + 20;
                    }
                }
            }

            public void Loaded()
            {
                Parent.IsVisible = Items.Count > 0;
                // Indicator and swiping are enabled only for more than one item.
                // AllPropertyChanged then notifies the bindings of these flags and of
                // HeightRequest.
                IsIndicatorVisible = IsSwipeEnabled = Items.Count > 1;
                this.AllPropertyChanged();
            }

            /// <summary>
            /// 显示指示点
            /// </summary>
            public bool IsIndicatorVisible { get; set; } = true;
            /// <summary>
            /// 支持手势滚动
            /// </summary>
            public bool IsSwipeEnabled { get; set; } = true;
        }


        /// <summary>
        /// 首页滚动的单项
        /// </summary>
        public class CarouselItemModel : IModel
        {
            public Carousel Parent;

            public double Height => Parent.ImageHeight;

            public Aspect Aspect => Parent.Aspect;

            /// <summary>
            /// Each read of Click creates a new Command wrapping Clicked.
            /// </summary>
            public Command Click => new Command(Clicked);


            private ApiFile _File;
            public ApiFile File
            {
                get
                {
                    return _File;
                }
                set
                {
                    _File = value;
                    // Setting File starts loading the image, and the File branch of LoadImage
                    // takes precedence over Data.
                    LoadImage();
                }
            }

            public override Dictionary<string, string> Data
            {
                get
                {
                    return base.Data;
                }
                set
                {
                    base.Data = value;
                    // Setting Data also starts LoadImage, which reads the image field from this
                    // dictionary when no File is set.
                    LoadImage();
                }
            }
            /// <summary>
            /// Shows a progress indicator and, when IsContentReApi is set, requests the record
            /// again by id from Parent.Api. It then navigates and runs the click triggers with the
            /// resulting data, and closes the progress on both the success and error paths.
            /// </summary>
            private async void Clicked()
            {
                MessageBox.OpenProgress(null, "Clicked");
                try
                {
                    Dictionary<string, string> data;

                    if (Parent.IsContentReApi)
                    {
                        data = await Request.GetDataByIdAsync<string>(Parent.Api, Data);
                    }
                    else
                    {
                        data = Data;
                    }

                    this.Navigation(data);
                    // Not awaited, so the progress closes without waiting for the triggers to
                    // finish.
                    Parent.MyTriggers.RunTriggersAsync(TriggerType.Click, new object[] { data });
                    MessageBox.CloseProgress("Clicked");
                }
                catch (Exception ex)
                {
                    MessageBox.CloseProgress("Clicked");
                    Common.WriteError(ex);
                }
            }

            /// <summary>
            /// Tries the targets in order: the page configured under ContentPageID, then
            /// TemplateName, then ContentTemplate. If none is set or resolves, nothing is pushed.
            /// </summary>
            private void Navigation(Dictionary<string, string> data)
            {



                try
                {


                    var Nav = Parent.Navigation;


                    // If the ID is set but the page settings return nothing, the code falls
                    // through to the template options below.
                    if (!Parent.ContentPageID.IsNull())
                    {
                        var page = Common.CurrentPro?.PageSettings.Get2(Parent.ContentPageID);

                        if (page != null)
                        {
                            Nav.PushAsync(page.GetPage(data));
                            return;
                        }



                    }



                    if (!Parent.TemplateName.IsNull())
                    {

                        var contentPage = new SimpleTemplatePage(Parent.TemplateName, Parent.NodeName, data);
                        if (!Parent.ContentTitle.IsNull())
                        {
                            contentPage.Title = Parent.ContentTitle;
                        }

                        Nav.PushAsync(contentPage);

                    }
                    else if (Parent.ContentTemplate != null)
                    {
                        var contentPage = new CommonPage() { Title = Parent.ContentTitle };
                        var stackLayout = new StackLayout();
                        BindableLayout.SetItemTemplate(stackLayout, Parent.ContentTemplate);
                        // The template is bound to one anonymous object whose Data property holds
                        // the record, so bindings inside it go through Data.
                        BindableLayout.SetItemsSource(stackLayout, new List<object>() { new { Data = data } });
                        contentPage.Content = stackLayout;

                        Nav.PushAsync(contentPage);

                    }






                }
                catch (Exception ex)
                {
                    Common.WriteError(ex);
                }


            }

            /// <summary>
            /// Yield lets the File or Data setter return before any work is done. Url stores the
            /// last address loaded, so a repeat of the same address returns early. If no image
            /// source is produced, the item removes itself from the shared list.
            /// </summary>
            public async void LoadImage()
            {
                try
                {
                    await System.Threading.Tasks.Task.Yield();

                    if (File == null)
                    {
                        var value = Data.Get(Parent.ImageField);


                        if (!value.IsNull())
                        {

                            var file = await ApiFile.ParseAsync(value);
                            if (file.IsSuccess)
                            {
                                // Returns before the removal check, because this address has
                                // already been processed.
                                if (Url == file.Url)
                                {
                                    return;
                                }
                                Url = file.Url;


                                var source = await FileManage.ParseImageSourceAsync(file.Url);

                                if (source != null)
                                {
                                    Image = source;
                                }

                            }

                        }

                    }
                    else
                    {

                        if (Url == File.Url)
                        {
                            return;
                        }
                        Url = File.Url;


                        var source = await FileManage.ParseImageSourceAsync(Url);

                        if (source != null)
                        {
                            Image = source;
                        }



                    }




                    // Also reached when the image field is empty or the file fails to parse, so
                    // such records drop out of the carousel.
                    if (Image == null)
                    {
                        Parent.Model.Items.Remove(this);
                    }
                }
                catch (Exception ex)
                {
                    Common.WriteLine(ex.ToString());

                }

            }


            /// <summary>
            /// Last image address loaded, compared on each LoadImage call to skip reloading the
            /// same image.
            /// </summary>
            private string Url;

        }
    }
}
