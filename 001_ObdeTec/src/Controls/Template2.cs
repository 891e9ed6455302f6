/*
 * Fills Content from the field's settings, either by instantiating the field's DataTemplate or by
 * asking the parent's Xaml for a view named by the field, falling back to its mode.
 */
using WelretraCommon.Essentials;
using System;
using Xamarin.Forms;
namespace ObdeTec.Controls
{
    public class Template2 : IContentView
    {
        /// <summary>
        /// Builds no content; only the settings constructor runs Init.
        /// </summary>
        public Template2()
        { 
        }

        public Template2(FieldSettings fs) : base(fs)
        {
            Init();
        }

        private void Init()
        {
            LoadXaml();
        }
        private void LoadXaml()
        {
            try
            {
                if (Field!= null)
                {
                    if (Field.DataTemplate != null)
                    {
                        var view = Field.DataTemplate.CreateView();
                        if (view != null)
                        {
                            // The created view is searched for an IControl, which is given this
                            // wrapper's Field.
                            var control = view.FindView<IControl>();
                            if (control != null) control.Field = Field;
                            Content = view;
                        }
                    }    
                    else
                    {
                        var _Datas = this.ParentContentPageData();
                        var _Xaml = Field.Parent.Xaml;
                        var view = _Xaml.XamlView(Field.Field, _Datas, false, false);
                        // When no view matches Field.Field, Field.Mode is tried as the key.
                        if (view == null) view = _Xaml.XamlView(Field.Mode, _Datas, false, false);
                        if (view != null) Content = view;
                    }    
                }    
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed, so Content stays as it was.
                ex.WriteError();
            }    
        }    
    }
}
