/*
 * Provides a switch control whose string Value and checked state live in a nested model. Each
 * wrapper property writes to the model and raises its change notification. The model becomes the
 * binding context of the XAML content once the control has a parent, and its Click command toggles
 * the state.
 */
using System;
using WelretraCommon;
using Xamarin.Forms;
using System.Runtime.CompilerServices;
using Xamarin.Forms.Xaml;
using System.Collections.Concurrent;

namespace ObdeTec.Controls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class MySwitch : IContentView
	{
        /// <summary>
        /// The getter returns only "true" or "false". The setter lower-cases its input, so "Y", "1"
        /// and "TRUE" all check the switch; null or any other text unchecks it.
        /// </summary>
        public override string Value { get => Model.IsChecked ? "true":"false"; set
            {
                if (value.IsNull())
                {
                    Model.IsChecked = false;
                }
                else
                {
                    var v = value.ToLower();
                    if(v=="y" || v=="1" || v=="true")
                    {
                        Model.IsChecked = true;
                    }
                    else
                    {
                        Model.IsChecked = false;
                    }
                }
           
                    // Raises the notification after both branches, even when the state did not
                    // change.
                    Model.OnPropertyChanged(nameof(Model.IsChecked));
             

            } }
        public string Text { get => Model.Text; set { Model.Text = value; Model.OnPropertyChanged(nameof(Model.Text)); } }
        public bool IsChecked { get => Model.IsChecked; set { Model.IsChecked = value; Model.OnPropertyChanged(nameof(Model.IsChecked)); } }
        public Color OnColor { get => Model.OnColor; set { Model.OnColor = value; Model.OnPropertyChanged(nameof(Model.OnColor)); } }

		public MySwitchModel Model = new MySwitchModel();

		public MySwitch()
		{

			LoadXaml();
		}

        public MySwitch(FieldSettings fs) : base(fs)
        {
            LoadXaml();
        }

        private void LoadXaml()
        {
            InitializeComponent();

            // A view found by the type's name replaces the content built by InitializeComponent;
            // if none is found, that content stays.
            var topCont = Common.ControlXaml.XamlView(this.GetType().Name);//嘗試讀取面板所有的Xaml
            if (topCont != null)
            {
                Content = topCont;
            }
        }

        protected override void OnParentSet()
        {
            base.OnParentSet();
            // Binds the current Content to Model, which runs after LoadXaml may have replaced it.
            Content.BindingContext = Model;
        }
	}

    public partial class MySwitch
    {
        public class MySwitchModel : IModel
        {
            public bool IsChecked { get; set; }
            public string Text { get; set; }
            public Color OnColor { get; set; }

            public Command Click { get; set; }

            public MySwitch Parent;

            public MySwitchModel()
            {
                // Flips the state and notifies, so bound views update on each click.
                Click = new Command(() => {
                    IsChecked = !IsChecked;
                    OnPropertyChanged(nameof(IsChecked));
                });

            }
        }

    }
}
