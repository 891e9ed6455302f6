/*
 * A Xamarin.Forms view that lists downloadable files and stays hidden until it has at least one.
 * Files come either from the string Value, parsed as one ApiFile, or from Data, which fetches a
 * list through the configured Api and parses each returned item. Both paths refill the shared
 * FilesModel, set visibility from the file count, raise a change for Files and pass the count to
 * Maps.SetMapValue.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ObdeTec.Controls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class FilesView : IContentView, IDataValue, IData, IApiSetting
    {
        public class FilesModel : IModel
        {
            public ObservableCollection<FileItemModel> Files { get; set; } = new ObservableCollection<FileItemModel>();

            string _Tag;
            public string Tag
            {
                get
                {
                    return _Tag;
                }

                set
                {
                    _Tag = value;
                    // IsTagVisible is derived from Tag, so both names are raised together.
                    OnPropertyChanged("Tag", "IsTagVisible");
                }
            }

            public bool IsTagVisible { get { return !Tag.IsNull(); } }
        }

        public class FileItemModel : IModel
        {
            public WelretraCommon.ApiFile File;

            public string Text { get; set; }

            /// <summary>
            /// Each read builds a new Command that opens the file's Url under its display text.
            /// </summary>
            public Command Click { get { return new Command(DownLoad); } }

            void DownLoad()
            {
                FileManage.OpenFile(File.Url, Text);
            }
        }

        FilesModel Model = new FilesModel();

        public FilesView()
        {
            // The view starts hidden and only becomes visible once files or a value arrive.
            IsVisible = false;
            InitializeComponent();
            Init();
        }

        void Init()
        {
            IsVisible = false;
            LoadXaml();
            // Binding is set after LoadXaml so that content swapped in from XamlView also gets the
            // model; when XamlView returns null the compiled content is kept.
            Content.BindingContext = Model;
        }

        void LoadXaml()
        {
            var view = Common.ControlXaml.XamlView(GetType().Name);
            if (view != null)
            {
                Content = view;
            }
        }

        async void SetValue()
        {
            try
            {
                if (Value.IsNull())
                {
                    return;
                }

                // Parsing happens before Clear, so a parse failure goes to the catch and leaves
                // the previous list and visibility untouched.
                var apiFile = await WelretraCommon.ApiFile.ParseAsync(Value, null);
                Model.Files.Clear();
                foreach (var file in apiFile.Files)
                {
                    Model.Files.Add(new FileItemModel { File = file, Text = file.FileName });
                }
                IsVisible = Model.Files.Count > 0;
                Model.OnPropertyChanged("Files");
                Maps.SetMapValue(this, Model.Files.Count.ToString());
            }
            catch (Exception e)
            {
                WelretraCommon.Essentials.Common.WriteError(e);
            }
        }


        async void SetDataValue(Dictionary<string, string> data)
        {
            try
            {
                // Without an Api nothing is fetched and the current list stays as it is.
                if (!this.GetApi().IsNull())
                {
                    // Clearing before the fetch means a failed request leaves an empty list while
                    // visibility keeps its earlier value.
                    Model.Files.Clear();
                    var result = await ApiSettingExtend.GetListAsync(this, data);
                    var fsp = Format.SignParse(true);
                    foreach (var item in result)
                    {
                        var apiFile = await WelretraCommon.ApiFile.ParseAsync(fsp.Format(item), null);

                        foreach (var file in apiFile.Files)
                        {
                            Model.Files.Add(new FileItemModel { File = file, Text = file.FileName });
                        }
                    }
                    IsVisible = Model.Files.Count > 0;
                    Model.OnPropertyChanged("Files");
                    Maps.SetMapValue(this, Model.Files.Count.ToString());
                }
            }
            catch (Exception e)
            {
                WelretraCommon.Essentials.Common.WriteError(e);
            }
        }

        public static readonly BindableProperty DataProperty = Common.BindableProperty("Data", typeof(Dictionary<string, string>), typeof(FilesView), false, null, BindingMode.OneWay);

        Dictionary<string, string> _Data;
        public override string Value
        {
            get
            {
                return base.Value;
            }
            set
            {
                base.Value = value;
                SetValue();
                // SetValue returns at its first await, so this line runs first; once parsing
                // finishes, SetValue resets visibility from the count, e.g. a value with zero
                // files ends hidden.
                IsVisible = !Value.IsNull();
            }
        }

        public string Tag { get { return Model.Tag; } set { Model.Tag = value; } }

        public string Format { get; set; }

        public string JavaScript { get; set; }

        public Dictionary<string, string> Data
        {
            get
            {
                return _Data;
            }
            set
            {
                _Data = value;
                // Every assignment starts a new fetch, even when the same dictionary is set again.
                SetDataValue(Data);
            }
        }

        /// <summary>
        /// Only true registers the binding; false does nothing and does not remove an earlier
        /// binding.
        /// </summary>
        public bool IsBindData { set { if (value) { this.BindingDataValue(DataProperty, SetDataValue); } } }
        public string Api { get; set; }
        public ApiBuilder ApiBuilder { get; set; }
    }
}
