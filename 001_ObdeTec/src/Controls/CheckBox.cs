/*
 * Keeps the inner Forms check box, the text label and the bindable IsChecked in step. A change
 * from the box, a text tap or code goes into IsChecked, and its change handler does the rest: it
 * sets the inner box, stores the "true"/"false" string in ValueProperty, raises Changed, runs the
 * actions and command, then tells the field its data changed.
 */
using System;
using WelretraCommon;
using Xamarin.Forms;

namespace ObdeTec.Controls
{
    /// <summary>
    /// A check box with an optional text; Value is "true" or "false". Tapping the text toggles it too. A change runs
    /// its Actions with the new state and then its Command (IContentView's control event).
    /// </summary>
    public class CheckBox : IContentView
    {
        /// <summary>
        /// TwoWay by default, so a binding on IsChecked gets user changes written back to its
        /// source.
        /// </summary>
        public static readonly BindableProperty IsCheckedProperty = BindableProperty.Create(nameof(IsChecked), typeof(bool), typeof(CheckBox), false, BindingMode.TwoWay,
            propertyChanged: (b, o, n) => ((CheckBox)b).OnCheckedChanged((bool)n));

        private Xamarin.Forms.CheckBox _Box = new Xamarin.Forms.CheckBox() { VerticalOptions = LayoutOptions.Center };
        private Label _Label = new Label() { VerticalOptions = LayoutOptions.Center, IsVisible = false };

        /// <summary>
        /// Raised on every change; ValueObj holds the bool.
        /// </summary>
        public event EventHandler<ValueEventArgs> Changed;

        public bool IsChecked
        {
            get => (bool)GetValue(IsCheckedProperty);
            set => SetValue(IsCheckedProperty, value);
        }

        public string Text
        {
            get => _Label.Text;
            set
            {
                _Label.Text = value;
                // An empty text hides the label, so only the box shows.
                _Label.IsVisible = !value.IsNull();
            }
        }

        public Thickness TextMargin { get => _Label.Margin; set => _Label.Margin = value; }

        public override string Value
        {
            get => IsChecked ? "true" : "false";
            // "1" or any case of "true" checks the box; anything else, including null or "yes",
            // clears it.
            set => IsChecked = value == "1" || (bool.TryParse(value, out var b) && b);
        }

        public CheckBox()
        {
            Init();
        }

        public CheckBox(FieldSettings fs) : base(fs)
        {
            Init();
            Text = fs?.Name;
        }

        void Init()
        {
            // There is no loop: OnCheckedChanged sets _Box.IsChecked to the same value, and an
            // unchanged bindable value raises no further change.
            _Box.CheckedChanged += (s, e) => IsChecked = e.Value;
            // A tap on the text of a disabled control does nothing.
            _Label.GestureRecognizers.Add(new TapGestureRecognizer() { Command = new Command(() => { if (IsEnabled) IsChecked = !IsChecked; }) });
            Content = new StackLayout() { Orientation = StackOrientation.Horizontal, Spacing = 0, Children = { _Box, _Label } };
        }

        void OnCheckedChanged(bool value)
        {
            _Box.IsChecked = value;
            // Stores the string form too, so bindings to Value see the new state.
            SetValue(ValueProperty, Value);
            Changed?.Invoke(this, new ValueEventArgs() { Value = Value, ValueObj = value });
            RunActions(value);
            Command?.Execute(CommandParameter ?? this);
            Field?.ChangeByDatas(false);
        }
    }
}
