/*
 * Builds a fixed row of star labels at construction. A tap on a star writes that star's number
 * into Value, and any Value change recolours the stars through Refresh.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;

namespace ObdeTec.Controls
{
    /// <summary>
    /// A row of stars; Value is the number of stars lit. The field's MaxLength sets the star count
    /// (5 by default) and its Height the star size.
    /// </summary>
    public class Rating : IContentView
    {
        private List<Label> _Stars = new List<Label>();

        /// <summary>
        /// Raised when the user taps a star.
        /// </summary>
        public event EventHandler ValueChanged;

        public override string Value
        {
            get => base.Value;
            set
            {
                base.Value = value;
                Refresh();
            }
        }

        /// <summary>
        /// Resizes every existing star, overriding the size taken from the field's Height at build
        /// time.
        /// </summary>
        public static readonly BindableProperty ItemSizeProperty = BindableProperty.Create(nameof(ItemSize), typeof(double), typeof(Rating), 20d,
            propertyChanged: (b, o, n) => ((Rating)b)._Stars.ForEach(s => s.FontSize = (double)n));

        /// <summary>
        /// The star size.
        /// </summary>
        public double ItemSize { get => (double)GetValue(ItemSizeProperty); set => SetValue(ItemSizeProperty, value); }

        public Rating()
        {
            Init();
        }

        public Rating(FieldSettings fs) : base(fs)
        {
            Init();
        }

        void Init()
        {
            var layout = new StackLayout() { Orientation = StackOrientation.Horizontal, Spacing = 2 };
            // The count is fixed when built; without a field, as with the parameterless
            // constructor, there are 5 stars.
            int count = Field?.MaxLength > 0 ? Field.MaxLength : 5;
            for (int i = 1; i <= count; i++)
            {
                // Each star keeps its own number, so a tap on the third star sets Value to "3".
                var n = i.ToString();
                var star = new Label() { Text = "★", FontSize = Field?.Height > 0 ? Field.Height : 20, VerticalOptions = LayoutOptions.Center };
                star.GestureRecognizers.Add(new TapGestureRecognizer() { Command = new Command(() => Select(n)) });
                _Stars.Add(star);
                layout.Children.Add(star);
            }
            Content = layout;
            Refresh();
        }

        void Select(string n)
        {
            // A disabled or read-only rating ignores taps, and ValueChanged is not raised.
            if (!IsEnabled || IsReadOnly) return;
            Value = n;
            ValueChanged?.Invoke(this, EventArgs.Empty);
            Field?.ChangeByDatas(false);
        }

        void Refresh()
        {
            // Text that is not a number leaves v at 0 and lights no stars; "2.5" lights the first
            // three, since 0, 1 and 2 are all below 2.5.
            double.TryParse(base.Value, out var v);
            for (int i = 0; i < _Stars.Count; i++)
                _Stars[i].TextColor = i < v ? GlobalStyle.MainColor : Color.LightGray;
        }
    }
}
