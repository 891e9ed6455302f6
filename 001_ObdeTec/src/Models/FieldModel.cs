/*
 * Base bindable state for a form field, tied to a FieldSettings object. Assigning Field links the
 * settings back to this model and copies their IsAllowBlank, and changing IsAllowBlank writes back
 * to the settings. The title, visibility and required-mark flags notify only when their values
 * really change. ImageInfo pairs an ApiFile with the image source shown for it.
 */
namespace ObdeTec.Models
{
    using ObdeTec.Controls;
    using WelretraCommon;
    using Xamarin.Forms;

    public class FieldModel: IModel
    {
        private FieldSettings _Field;
        private bool _IsAllowBlank;
        public string TemplateName;

        public FieldSettings Field
        {
            set 
            { 
                // A null assignment is ignored and the previous settings stay.
                if (value == null)
                    return;

                _Field = value; 
                Field.Model = this;
                _IsAllowBlank = Field.IsAllowBlank;
            }
            get 
            { 
                // A default is created on first read through A.Common.CreateField(null). This path
                // bypasses the setter, so that object's Model isn't set and _IsAllowBlank isn't
                // copied from it.
                if (_Field == null)
                    _Field = A.Common.CreateField(null);
                return _Field;
            }
        }

        private bool _IsTitleVisible = true;
        public virtual bool IsTitleVisible 
        {
            get { return _IsTitleVisible; }
            set 
            {
                if (IsTitleVisible == value)
                    return;
                _IsTitleVisible = value;
                OnPropertyChanged();
            }
        }

        private bool _IsVisible = true;
        public virtual bool IsVisible
        {
            get { return _IsVisible; }
            set 
            {
                if (IsVisible == value)
                    return;
                _IsVisible = value;
                OnPropertyChanged();
            }
        }

        private bool? _IsSignVisible;
        public virtual bool IsSignVisible
        {
            // A value set explicitly wins. Otherwise the mark shows for a required field unless
            // its PageID is "Query", so a required field on a "Query" page shows no mark.
            get { return _IsSignVisible ?? !Field.IsAllowBlank && Field.PageID != "Query"; }
            set 
            {
                if (_IsSignVisible == value)
                    return;
                _IsSignVisible = value;
                OnPropertyChanged();
            }
        }
        
        private bool? orgSignVisible;
        public void SetSign(string sign)
        {
            // The visibility in effect at the first call is kept. A later null sign restores it,
            // while a non-null sign always shows the mark.
            if (orgSignVisible == null)
                orgSignVisible = IsSignVisible;

            this.Sign = sign;
            OnPropertyChanged(nameof(Sign));
            this.IsSignVisible = sign != null || orgSignVisible.Value;
        }

        public virtual bool IsAllowBlank  
        {
            get { return _IsAllowBlank; }
            set 
            { 
                if (IsAllowBlank == value)
                    return;
                _IsAllowBlank = value;
                Field.IsAllowBlank = value;
                // IsSignVisible is notified too, because its default comes from
                // Field.IsAllowBlank, which is updated just above.
                OnPropertyChanged(nameof(IsAllowBlank), nameof(IsSignVisible));
            }
        }

        public bool IsSimple { get; set; }

        private string _Title;
        public virtual string Title 
        { 
            get { return _Title; }
            set 
            { 
                _Title = value;
                // The title's visibility follows its text, so a title that IsNull hides it.
                IsTitleVisible = !Title.IsNull();     
                OnPropertyChanged();
            }
        }

        public virtual Color TitleTextColor { get; set; } = GlobalStyle.TextColor;
        public virtual double FontSize { get; set; } = GlobalStyle.FontSize;
        public virtual Color TextColor { get; set; } = GlobalStyle.TextColor;
        public virtual string Text { get; set; }
        public virtual string Value { get; set; }
        public virtual string Sign { get; set; }
        public virtual FontAttributes TitleFontAttributes { get; set; }

        private double? _TitleFontSize;
        public virtual double TitleFontSize 
        { 
            // Follows FontSize until a title size is set.
            get { return _TitleFontSize ?? FontSize; } 
            set 
            { 
                _TitleFontSize = value; 
                OnPropertyChanged(); 
            } 
        }

        public virtual FontAttributes FontAttributes { get; set; }

        public View Control { get; set; }
        
    }

    public class ImageInfo
    {
        public ApiFile File { get; set; }
        public ImageSource Source { get; set; }
    }
}
