/*
 * Hosts a tab strip whose pages come from the Items list, keeping a TabModel that the view binds
 * to. Each TabItem added to Items is wrapped in a TabItemModel, linked back to it and appended to
 * the model's items. The first item added becomes the current one. Value reads and selects the
 * current item by its Value string, and TabChanged reports the current item model when
 * OnTabChanged is called. A TabItem's Count reaches its model whichever of the two is set first.
 */
using ObdeTec.Models.Tab;
using WelretraCommon;
using System;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ObdeTec.Controls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Tab : IContentView
    {
        public DataTemplate TabTemplate
        {
            get { return Model.TabTemplate; }
            set { Model.TabTemplate = value; }
        }


        #region Value
        /// <summary>
        /// Вернуть / Указать значнение
        /// </summary>
        public override string Value
        {
            get
            {
                // Yields null while no item has been added.
                return Model.CurrentItem?.Value;
            }
            set
            {
                if (WelretraCommon.Extend.IsNull(value))
                    return;

                // The first item with an equal Value wins; if none matches, the current item stays
                // as it was.
                foreach (var item in Model.Items)
                {
                    if (item.Value == value)
                    {
                        Model.CurrentItem = item;
                        break;
                    }
                }
            }
        }
        #endregion


        /// <summary>
        /// Все элементы
        /// </summary>
        public MyList<TabItem> Items { get; set; } = new MyList<TabItem>();
        TabModel Model;

        public event EventHandler<TabItemModel> TabChanged;


        public Tab()
        {
            Init();
        }


        public Tab(FieldSettings field) : base(field)
        {
            Init();
        }


        protected virtual void Init()
        {
            Model = new TabModel(this);

            // Подписываемся на добавление новых элементов в список
            Items.OnItemAdded += Items_OnChildAdded;

            // Инициализируем из Xaml (если есть возможность), иначе из кода
            if (!this.LoadXamlView()) InitializeComponent();

            Content.BindingContext = Model;
        }


        void Items_OnChildAdded(object sender, WelretraCommon.ValueEventArgs<TabItem> e)
        {
            TabItemModel itemModel = new TabItemModel(Model)
            {
                TabItem = e.Value
            };

            // Page content is built from the item's Template; when there is no template or it does
            // not produce a View, the next step supplies an empty StackLayout.
            itemModel.Content ??= (e.Value.Template?.CreateContent()) as View;


            itemModel.Content ??= new StackLayout();

            // Assigning ItemModel pushes any Count already set, so a count given before adding
            // still shows.
            e.Value.ItemModel = itemModel;
            Model.Items.Add(itemModel);

            // Only the first added item is selected here; later additions leave the selection
            // alone.
            if (Model.CurrentItem == null)
                Model.CurrentItem = itemModel;
        }


        public virtual void OnTabChanged()
        {
            TabChanged?.Invoke(this, Model.CurrentItem);
        }


        protected override void OnParentSet()
        {
            base.OnParentSet();
            Model.Items.One()?.Tap();
        }
    }


    public class TabItem
    {
        TabItemModel Parent;


        public TabItemModel ItemModel
        {
            get
            {
                return Parent;
            }
            set
            {
                // Parent must be stored before SetCount, because ItemModel reads it back.
                Parent = value;
                if (Count.HasValue)
                {
                    ItemModel.SetCount(Count.Value);
                }
            }
        }


        /// <summary>
        /// Текст
        /// </summary>
        public string Text { get; set; }

        /// <summary>
        /// Значение
        /// </summary>
        public string Value { get; set; }

        /// <summary>
        /// Шаблон заголовка
        /// </summary>
        public DataTemplate Template { get; set; }

        /// <summary>
        /// Контент страницы
        /// </summary>
        public View Content { get; set; }

        #region Count
        /// <summary>
        /// Кол-во
        /// </summary>
        public int? Count
        {
            get { return countField; }

            set
            {
                countField = value;
                // A null Count is not pushed, so clearing it leaves the model's last count in
                // place.
                if (value.HasValue)
                    ItemModel?.SetCount(value.Value);
            }
        }
        int? countField;
        #endregion
    }
}
