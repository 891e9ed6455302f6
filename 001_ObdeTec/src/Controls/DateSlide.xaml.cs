/*
 * A date input view that holds its date in a DateSlideModel and exposes it as a DateTime or as a
 * yyyy/MM/dd string. With field settings, on each QueryPage message it copies the date from the
 * field's control when that control is another date value.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ObdeTec.Controls
{
 [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DateSlide : IContentView, IDateValue
    {
        private DateSlideModel Model;
        public Action<DateTime> OnChanged;
        public override string Value
        {
            get
            {
                return Model.Date.ToString("yyyy/MM/dd");
            }
            set
            {
                // Text that does not parse is ignored, so the previous date stays.
                if (DateTime.TryParse(value, out DateTime dt))
                {
                    Model.Date = dt;
                }
            }
        }
        public DateTime Date
        {
            set
            {
                Model.Date = value;
            }
            get
            {
                return Model.Date;
            }
        }
        public DateSlide()
        {
            Init();
        }
        public DateSlide(FieldSettings field) : base(field)
        {
            Init();
        }
        private void Init()
        {
            // The model is either a new instance bound to Content or the compiled XAML's Model
            // resource.
            if(XamlSettingsExtend.LoadXamlView(this, null, null))
            {
                Model = new DateSlideModel();
                Content.BindingContext =  Model;
            }
            else
            {
                InitializeComponent();
                Model = Resources["Model"] as DateSlideModel;
            }
            // This is set after both branches, so either model gets its parent.
            Model.Parent = this;
            if (Field != null)
            {
                MyMessagingCenter.Subscribe(this, "QueryPage", (MessagingCenterModel m) =>
                {
                    // This skips when this view is itself the field's control, so only another
                    // date view's value is copied.
                    if (m.Result is Views.Api.QueryPage&& Field.Control != this )
                    {
                        if (Field.Control is IDateValue dv)
                        {
                            Model.Date = dv.Date;
                        }
                    }
                });
            }
        }
    }
}
