/*
 * A wrapping flex control shows one toggle button per data row for multiple selection. Rows come
 * from the field's Datas or are loaded asynchronously. Each button shows the row's DisplayField
 * and is keyed by its ValueField. Value is the selected keys joined by commas, and setting it
 * splits the string and restyles every button.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using WelretraCommon;
using Xamarin.Forms;

namespace ObdeTec.Controls
{
    public class iMultiButtons : FlexControl
    {
        /// <summary>
        /// Example: setting "A,C" selects the buttons keyed A and C, and reading back gives "A,C".
        /// Keys with no button stay in Values, and null clears the selection.
        /// </summary>
        public override string Value { get => string.Join(",", Values); set { Values.Clear(); if (value != null) Values = new List<string>(value.Split(',')); foreach (var key in Buttons.Keys) SetButtonStyle(Buttons[key], Values.Contains(key)); } }

        public Dictionary<string, Button> Buttons = new Dictionary<string, Button>();
        public List<string> Values = new List<string>();

        public iMultiButtons(FieldSettings fs)
        {
            Wrap = FlexWrap.Wrap;
            Field = fs;
            Init();
        }

        /// <summary>
        /// Init is async void, so buttons built from loaded data can appear after the constructor
        /// returns.
        /// </summary>
        private async void Init()
        {
            var datas = (!Field.Datas.IsNull()) ? Field.Datas : await GetDatas();
            BindDatas(datas);
        }

        private void BindDatas(List<Dictionary<string, string>> ds)
        {
            if (ds.IsNull()) return;
            try
            {
                foreach (var d in ds)
                {
                    Button btn = new Button() { Text = d.Get(Field.DisplayField), CornerRadius = 15, Margin = new Thickness(5, 5, 0, 0) };
                    btn.HeightRequest = 40;
                    btn.Clicked += (s, e) => { Clicked(btn, d); };
                    SetButtonStyle(btn, false);
                    Children.Add(btn);
                    // Rows sharing a ValueField key all show, but Buttons keeps only the last one
                    // for Value styling.
                    Buttons[d.Get(Field.ValueField)] = btn;
                }
            }
            catch (Exception ex)
            {
                ex.WriteError();
            }
        }

        private async Task<List<Dictionary<string, string>>> GetDatas()
        {
            return await Field.CreateDatasAsync();
        }

        /// <summary>
        /// A tap toggles the row's key in Values and restyles only that button.
        /// </summary>
        private void Clicked(Button btn, Dictionary<string, string> d)
        {
            var key = d[Field.ValueField];
            if (Values.Contains(key))
            {
                SetButtonStyle(btn, false);
                Values.Remove(key);
            }
            else {
                SetButtonStyle(btn, true);
                Values.Add(key);
            }
        }

        /// <summary>
        /// A selected button uses the main color with no border, and an unselected one is white
        /// with a black border of width 1.
        /// </summary>
        private void SetButtonStyle(Button btn, bool isSelected)
        {
            if (isSelected)
            {
                btn.BackgroundColor = GlobalStyle.MainColor;
                btn.TextColor = GlobalStyle.ButtonTextColor;
                btn.BorderWidth = 0;
            }
            else {
                btn.BackgroundColor = Color.White;
                btn.TextColor = Color.Black;
                btn.BorderColor = Color.Black;
                btn.BorderWidth = 1;
            }
        }

    }
}
