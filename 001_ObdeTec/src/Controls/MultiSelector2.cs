/*
 * A button that opens a table page for the field named by NextField, passing the parent form's
 * current values. When that page submits, it writes column totals into other fields of the parent
 * form. If the page settings carry ApiUrl2, it also queues a one-time after-save handler that
 * posts each selected row. Submit stores the rows and page settings in Datas and
 * SelectorPageSetting, and Updatas later reads them, so Submit has to run before the handler
 * fires.
 */
using ObdeTec.Views;
using WelretraCommon;
using Rg.Plugins.Popup.Extensions;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using static ObdeTec.A;

namespace ObdeTec.Controls
{
    public class MultiSelector2 : Button, IControl
    {
        /// <summary>
        /// The change callback forwards the new value through SetProperty only when it differs from
        /// the old one.
        /// </summary>
        public static readonly BindableProperty ValueProperty = BindableProperty.Create("Value", typeof(string), typeof(MultiSelector2), null, defaultBindingMode: BindingMode.TwoWay, propertyChanged: (b, o, n) => { if (o != n) b.SetProperty("Value", n); });
        private List<Dictionary<string, string>> Datas;
        /// <summary>
        /// Once Updatas has posted the rows, later calls return true without posting again, so one
        /// control instance posts its rows at most once.
        /// </summary>
        private bool IsUpdated = false;
        private PageSettings SelectorPageSetting;
        public void SetBindingValue(string field = null)
        {
            this.SetBindingValue(ValueProperty, field);
        }
        public MultiSelector2(FieldSettings fs)
        {
            this.Field = fs;
            this.Text = fs.Name;
            this.BackgroundColor = GlobalStyle.MainColor;
            this.TextColor = Color.White;
            this.Clicked += MultiSelector2_Clicked;
        }
        private void MultiSelector2_Clicked(object sender, EventArgs e)
        {
            // A click does nothing unless NextField names a page the parent form holds settings
            // for.
            if (Field.NextField.IsNull() || !Field.Parent.PageSettings.ContainsKey(Field.NextField))
                return;
            var field_values = Field.Parent.GetFormDatas(Field.PageID);
            var table_page = new TablePage(Field.NextField, field_values);
            table_page.OnSubmit = (r) =>
            {
                Submit(table_page.PageSetting, r);
            };
            Navigation.PushAsync(table_page);
        }

        private void Submit(PageSettings p, List<Dictionary<string, string>> r)
        {
            // Kept so that Updatas can read ApiUrl2 and the rows after the parent form saves.
            SelectorPageSetting = p;
            Datas = r;
            var updatefields = new Dictionary<string, string>();
            foreach (var f in p.Fields.Values)
            {
                // Only fields marked Sum that have a target NextField are totalled; for example,
                // row values "2.5", "x" and "4" give "6.5", because values that fail to parse are
                // skipped.
                if (f.Event == MobileEvent.Sum && !f.NextField.IsNull())
                {
                    double totalamt = 0;
                    foreach (var d in Datas)
                    {
                        if (double.TryParse(d.GetValue(f.Field), out var amt))
                            totalamt += amt;
                    }
                    // Totals are keyed by target field, so two sum fields that share a NextField
                    // leave only the later total.
                    updatefields[f.NextField] = totalamt.ToString();
                }
            }
            if (!updatefields.IsNull())
            {
                Field.Parent.SetValues(updatefields, Field.PageID, false);
            }
            if (!p.ApiUrl2.IsNull())
            {
                // The posting waits for the parent form's AfterSave event, so the rows are
                // combined with the saved data rather than sent at selection time.
                Field.Parent.Event.AddEvent(EventType.AfterSave, new ProEvents.ProEventData { IsSingle = true, Delegate = Updatas });
            }
        }

        public FieldSettings Field { get; set; }

        public string Value { get; set; }

        private bool Updatas(ApiDatas ad)
        {
            if (IsUpdated)
                return true;
            var url = SelectorPageSetting.ApiUrl2;
            // The URL is split at its first "?": the part before it is the endpoint, and the query
            // text, parsed by SignParse, is the template.
            var i = url.IndexOf("?");
            var baseApi = url.Substring(0, i); // base api
            var tmpls = url.Substring(i + 1).SignParse();
            foreach (var data in Datas)
            {
                // Each selected row is blended with the saved data, the result fills the template,
                // and one POST is sent per row.
                var vs = ad.Data.Blend(data);
                var values = StringFormat.Format(tmpls, vs).GetUrlDictionary();
                Request.PostAsync<string>(baseApi, values);
            }
            IsUpdated = true;
            return true;
        }

        /// <summary>
        /// No dependent-field behaviour; ChangeBy completes at once and SetChangeBy does nothing.
        /// </summary>
        public Task ChangeBy()
        {
            return Task.CompletedTask;
        }

        public void SetChangeBy(bool enable = true)
        {
        }

        public void SetEnabled(bool isEnabled)
        {
            this.IsEnabled = isEnabled;
        }

        bool IControl.IsEnabled { get => this.IsEnabled; set => this.IsEnabled = value; }
    }
}
