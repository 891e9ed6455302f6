/*
 * Builds an expandable list control from rows of string dictionaries. When the control gets a
 * parent it fills Items with one AccordionModel per row, taking rows from Datas, then an Api
 * source, then the current page's rows, then the parent page's data, in that order of preference.
 * Each AccordionModel holds a back-reference to the Accordion and reads its templates, FieldName
 * and ExpandMode from it. Expanding a model picks its body template on first expansion and, in
 * single-expand mode, collapses the other entries of Items. AccordionItemModel supplies the header
 * row and looks up its title among Templates by the row's code.
 */
using WelretraCommon;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ObdeTec.Controls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Accordion : IContentView
    {
        public bool IsFirstExpand { get; set; } = false;
        public bool IsImportPageData { get; set; } = false;
        public ApiDataSource Api { get; set; }
        public ExpandMode ExpandMode { get; set; } = ExpandMode.One;
        /// <summary>
        /// String form of ExpandMode for markup; a value that does not parse as an ExpandMode name
        /// is ignored and the current mode stays.
        /// </summary>
        public string Mode
        {
            get => ExpandMode.ToString();
            set {
                if (Enum.TryParse(value, out ExpandMode result))
                {
                    ExpandMode = result;
                }
            }
        }

        public DataTemplate HeadTemplate { get; set; }
        public DataTemplate Template { get; set; }
        public new IconDirection IconDirection { get; set; }
        /// <summary>
        /// Siblings reach this collection through Parent.Items, which is how the single-expand rule
        /// collapses the other rows.
        /// </summary>
        public ObservableCollection<AccordionModel> Items = new ObservableCollection<AccordionModel>();
        public List<MyDataTemplate> Templates { get; set; } = new List<MyDataTemplate>();
        public List<Dictionary<string, string>> Datas { get; set; }
        public string FieldName { get; set; }
        public Accordion()
        {
            InitializeComponent();
        }
        /// <summary>
        /// The source fallback runs only when Datas was not set beforehand. Each row starts
        /// expanded when Value is non-null and equals that row's FieldName entry.
        /// </summary>
        async Task LoadDatas()
        {
            if (Datas.IsNull())
            {
                if (Api != null)
                {
                    Datas = await Api.GetDatasAsync();
                }
                else if (Common.PageInfo.CurrentPage2?.Datas.Count > 0)
                {
                    Datas = Common.PageInfo.CurrentPage2.Datas.ToList();
                }
                else
                {
                    Datas = new List<Dictionary<string, string>>() { this.ParentContentPageData() };
                }
            }
            // Covers an Api source that returns null, so the insert and loop below always have a
            // list.
            if (Datas == null) Datas = new List<Dictionary<string, string>>();
            if (IsImportPageData)
            {
                // The parent page's data goes in front of rows from any source, so it becomes
                // Items[0].
                Datas.Insert(0, this.ParentContentPageData());
            }
            Datas = Datas.MakeUpLevel();
            Datas.Each(d =>
            {
                Items.Add(new AccordionModel(this) { Data = d, IsExpanded = Value != null && d.Get(FieldName) == Value });
            });
        }

        /// <summary>
        /// A null parent does nothing, and re-attaching keeps the existing Items because LoadDatas
        /// runs only while Items is empty.
        /// </summary>
        protected override async void OnParentSet()
        {
            base.OnParentSet();
            if (this.Parent == null)
                return;
            if (Items.Count == 0)
            {
                await LoadDatas();
            }
            // The markup binds to ItemsSource on this anonymous object.
            BindingContext = new
            {
                ItemsSource = Items
            };
            if (IsFirstExpand && Items.Count > 0)
            {
                // Expanding the first row after a 100 ms wait; with ExpandMode.One this also
                // collapses any row that LoadDatas expanded from Value.
                await Task.Delay(100);
                Items[0].IsExpanded = true;
            }
        }
    }
    public class AccordionModel : IModel
    {
        public Accordion Parent;
        public DataTemplate HeadTemplate => Parent.HeadTemplate;
        ObservableCollection<AccordionItemModel> _HeadSource;
        /// <summary>
        /// Created on first read as a one-element collection whose header item shares this row's
        /// Data.
        /// </summary>
        public ObservableCollection<AccordionItemModel> HeadSource
        {
            get
            {
                if (_HeadSource == null)
                {
                    _HeadSource = new ObservableCollection<AccordionItemModel>();
                    _HeadSource.Add(new AccordionItemModel(Parent) { Data = Data });
                }
                return _HeadSource;
            }
        }
        public DataTemplate ItemTemplate { get; set; }
        public ObservableCollection<IModel> ItemSource { get; set; } = new ObservableCollection<IModel>();
        public AccordionModel(Accordion p)
        {
            Parent = p;
            Click = new Xamarin.Forms.Command(() =>
            {
                this.IsExpanded = !this.IsExpanded;
            });
        }
        public ImageSource Icon => IsExpanded ? "chevron_down" : "chevron_up";
        public Rectangle IconDirection
        {
            get
            {
                return Parent.IconDirection == Controls.IconDirection.Left ? new Rectangle(0.05, 0, 50, 50) : new Rectangle(0.95, 0, 50, 50);
            }
        }
        public Xamarin.Forms.Command Click { get; set; }
        /// <summary>
        /// Set once the body has been built, so later expansions reuse ItemTemplate and ItemSource.
        /// </summary>
        public bool IsItemInited;
        private bool _IsExpanded;
        public bool IsExpanded
        {
            get => _IsExpanded;
            set
            {
                _IsExpanded = value;
                OnPropertyChanged(new string[] { "IsExpanded", "Icon" });
                // With no Templates the body uses Template, and with exactly one it uses that
                // template whatever the code. With several it matches the row's FieldName value,
                // or the FieldName + "_id" value when the first is JSON, against each Code. For
                // example, codes "A" and "B" with a row value "B" pick the second; no match gives
                // an empty StackLayout.
                if (IsExpanded && !IsItemInited)
                {
                    var count = Parent.Templates.Count;
                    if (count == 0)
                    {
                        ItemTemplate = Parent.Template;
                    }
                    else if (count == 1)
                    {
                        ItemTemplate = Parent.Templates[0].DataTemplate;
                    }
                    else
                    {
                        foreach (var t in Parent.Templates)
                        {
                            var code = Data.Get(Parent.FieldName);
                            if (code.IsJson())
                            {
                                code = Data.Get(Parent.FieldName + "_id");
                            }
                            if (code == t.Code)
                            {
                                ItemTemplate = t.DataTemplate;
                                break;
                            }
                        }
                        if (ItemTemplate == null)
                        {
                            ItemTemplate = new DataTemplate(() =>
                            {
                                return new StackLayout();
                            });
                        }
                    }
                    // The body holds a single item carrying the same row data as the header.
                    ItemSource.Add(new IModel() { Data = Data });
                    IsItemInited = true;
                    OnPropertyChanged(new string[] { "ItemTemplate", "ItemSource" });
                }
                // Runs on every expansion, not just the first. Siblings are set to false, so their
                // setters skip this block and do not recurse.
                if (IsExpanded && Parent.ExpandMode == ExpandMode.One)
                {
                    Parent.Items.Each(i =>
                    {
                        if (i != this)
                            i.IsExpanded = false;
                    });
                }
            }
        }
    }
    public class AccordionItemModel : IModel
    {
        public Accordion Parent;
        public AccordionItemModel(Accordion p)
        {
            Parent = p;
        }
        public string Title
        {
            get
            {
                // The row code is resolved the same way as for template selection. Null is
                // returned when FieldName is empty, Templates is empty or no title is found.
                if (!Parent.FieldName.IsNull() && Parent.Templates.Count > 0)
                {
                    var code = Data.Get(Parent.FieldName);
                    if (code.IsJson())
                    {
                        code = Data.Get(Parent.FieldName + "_id");
                    }
                    var title = Parent.Templates.Where(w => w.Code == code).One()?.Title;
                    if (!title.IsNull())
                        return title;
                }
                return null;
            }
        }
    }
}
