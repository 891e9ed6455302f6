/*
 * Image control that gets its picture from a string Value. Setting Value stores it in a two-way
 * bindable property and resolves it through an image request, keeping the returned ApiFile so a
 * click can open it. If no source results and empty display is on, EmptySource or the named image
 * "nopic" is shown instead. Base64 input is decoded directly, and Data and IsBindData hook the
 * control into dictionary data binding. When placed in a parent, it applies custom view settings
 * and registers itself with its FieldSettings.
 */
using ObdeTec.Models;
using WelretraCommon;
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using Xamarin.Essentials;

using System.Threading.Tasks;
using WelretraCommon.Essentials;
namespace ObdeTec.Controls
{
    public class MyImage : Image, IControl, IDataValue, ICustomView
    {
        public static readonly BindableProperty ValueProperty = BindableProperty.Create("Value", typeof(string), typeof(MyImage), null, BindingMode.TwoWay,propertyChanged: (b, o, n) =>
        {
            // This runs only when the value actually changes, and passes the new value to the
            // Value property by name through SetProperty.
            if (o!= n)
            {
                WelretraCommon.Extend.SetProperty(b, nameof(Value), n);
            }
        });

        public static readonly BindableProperty Base64Property = Common.BindableProperty(nameof(Base64), typeof(string), typeof(MyImage));

        public static readonly BindableProperty DataProperty = Common.BindableProperty(nameof(Data), typeof(Dictionary<string,string>), typeof(MyImage));

        public string Path = null;
        public string FieldName
        {
            set
            {
                Field.Field = value;
            }
        }
        private Dictionary<string,string> _Data = null;

        public ApiFile File = null;
        public string Base64
        {
            get
            {
                return null;
            }
            set
            {
                var source = FileManage.ImageSourceFromBase64(value);
                // Only a successful decode replaces Source, so an undecodable string leaves the
                // current image in place.
                if(source != null)
                {
                    Source = source;
                }
            }
        }
        public ImageSourceType SourceType { set; get; }

        public virtual string Value
        {
            get
            {
                return GetValue(ValueProperty)?.ToString();
            }
            set
            {
                SetValue(ValueProperty, value);
                // SetSource is not awaited, so Source and File update only after the request
                // returns.
                SetSource();
            }
        }
        public FieldSettings Field { get; set; } = Factory.CreateField();
        public string Format { set; get; }
        public string JavaScript { set; get; }

        public Dictionary<string, string> Data
        {
            set
            {
                _Data = value;
                // Each new dictionary is applied to the Value property through SetDataValue.
                DataValueExtend.SetDataValue(this, null, nameof(Value));
            }
            get
            {
                return _Data;
            }
        }

        public bool IsBindData
        {
            set
            {
                if (value)
                {
                    DataValueExtend.BindingDataValue(this, DataProperty);
                }

            }
        }

        public bool IsShowEmtpy
        {
            get; set;
        }

        public string EmptySource
        {
            get; set;
        }

        public string ControlName
        {
            get;set;
        }

        public bool IsOpen { set
            {
                // The assigned value is not read. Any assignment attaches a click handler that
                // opens whatever File holds at click time, which is the one set by the latest
                // SetSource request.
                AppExtend.Clicked(this, () =>
                {
                    FileManage.OpenFile(File, Navigation);
                });
            }
        }

        public string Api { get; set; }
        public ApiBuilder ApiBuilder { get; set; }

        public virtual async void SetSource(string value = null)
        {
            if(value == null )
            {
                value = Value;
            }
            if (!WelretraCommon.Extend.IsNull(value))
            {
                // The request receives the data of the containing content page. Its File is stored
                // even when no Source comes back.
                var image = await A.Request.GetImageAsync(value, AppExtend.ParentContentPageData(this));
                File = image.File;
                if (image.Source != null)
                {
                    Source = image.Source;
                    // Loaded fires only when the request produced a source.
                    Loaded?.Invoke(this, null);
                }
            }
            // The fallback tests Source itself, so an image still shown from an earlier call
            // suppresses it.
            if (Source == null && IsShowEmtpy)
            {
                var empty = EmptySource;
                if (!WelretraCommon.Extend.IsNull(empty))
                {
                    // A string over 30 characters that does not start with http in any letter case
                    // is treated as Base64. For example, a 40-character encoded string is decoded,
                    // while a short name or any http or https URL is converted by Xamarin.Forms'
                    // implicit string conversion.
                    if (empty.Length > 30 && !empty.ToLower().StartsWith("http"))
                    {
                        var source = FileManage.ImageSourceFromBase64(empty);
                        if (source != null)
                        {
                            Source = source;
                        }
                    }
                    else
                    {
                        Source = empty;
                    }
                }
                else
                {
                    Source = "nopic";
                }
            }
        }

        protected override void OnParentSet()
        {
            base.OnParentSet();
            CustomViewExtend.SetCustomView(this);
            // Only an unclaimed FieldSettings is linked, so a field already tied to another
            // control keeps it.
            if (Field != null && Field.Control == null)
            {
                Field.Control = this;
            }
        }
        public event EventHandler Loaded;
        public MyImage()
        {
        }
        public MyImage(FieldSettings fs)
        {
            Field = fs;
        }

        public Task ChangeBy()
        {
            return Task.CompletedTask;
        }

        public void SetBindingValue(string field = null)
        {
            AppExtend.SetBindingValue(this, ValueProperty, field);
        }

        public void SetChangeBy(bool enable = true)
        {
        }

        public void SetEnabled(bool isEnabled)
        {
            IsEnabled = isEnabled;
        }

        /// <summary>
        /// The explicit interface member forwards to the inherited IsEnabled.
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
    }
}
