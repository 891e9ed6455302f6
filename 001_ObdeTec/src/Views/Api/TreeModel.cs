using System;
using System.Collections.Generic;
using System.Linq;
using ObdeTec.Controls;
using WelretraCommon;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ObdeTec.Views.Api
{
    /// <summary>
    /// Builds the vertical tree of a TreeErectPage into Layout, one field level at a time: rows
    /// are grouped by Field's value, one node per value with the group's count; tapping a node
    /// opens its children, tapping the count opens the group. A Label field on the last level
    /// lists the rows as leaves that open their own record. The page's ItemXaml, when set, is the
    /// row view, formatted with the row's data.
    /// </summary>
    public class TreeModel
    {
        public bool IsTop;
        public TreeErectPage Page;
        public StackLayout Layout;
        public FieldSettings Field;
        public List<Dictionary<string, string>> Datas;

        public void List()
        {
            if (Field == null || Datas.IsNull()) return;
            try
            {
                var nf = Field.NextFieldSettings;
                if (nf != null || Field.ControlType != ControlType.Label)
                {
                    foreach (var group in Datas.GroupBy(d => d.Get(Field.Field) ?? string.Empty))
                    {
                        var rows = group.ToList();
                        var children = new StackLayout() { Padding = new Thickness(20, 0, 0, 0), IsVisible = false };
                        bool isListed = false;
                        AddItem(rows[0], rows, () =>
                        {
                            // Children are built on the first opening only.
                            if (!isListed)
                            {
                                isListed = true;
                                new TreeModel { Page = Page, Layout = children, Field = nf, Datas = rows }.List();
                            }
                            children.IsVisible = !children.IsVisible;
                        });
                        if (nf != null) Layout.Children.Add(children);
                    }
                }
                else
                    Datas.Each(d => AddItem(d, null, () => Page.OpenPage(d)));
            }
            catch (Exception e)
            {
                Common.WriteError(e);
            }
        }

        void AddItem(Dictionary<string, string> data, List<Dictionary<string, string>> group, Action act)
        {
            View view;
            if (!Page.ItemXaml.IsNull())
                view = new StackLayout().LoadFromXaml(StringFormat.Format(Page.ItemXaml, data));
            else
            {
                var text = Field.Format.IsNull() ? Field.GetText(data, data.Get(Field.Field)) : StringFormat.Format(Field.Format, data);
                if (Field.ControlType == ControlType.Label && text.IsNull()) text = "無內容";
                var label = new Label() { Text = text.Name(Field.DisplayField), HorizontalOptions = LayoutOptions.FillAndExpand, VerticalOptions = LayoutOptions.Center };
                if (Field.TryGetColor(0, out Color c)) label.TextColor = c;
                var row = new StackLayout() { Orientation = StackOrientation.Horizontal, Children = { label } };
                if (group != null && Field.Mode != "OnlyText")
                {
                    var num = new Label() { Text = group.Count.ToString(), VerticalOptions = LayoutOptions.Center };
                    if (Field.TryGetColor(1, out Color c2)) num.TextColor = c2;
                    num.GestureRecognizers.Add(new TapGestureRecognizer() { Command = new Command(() => Page.OpenPage(group)) });
                    row.Children.Add(num);
                }
                view = row;
            }
            view.GestureRecognizers.Add(new TapGestureRecognizer() { Command = new Command(act) });
            Layout.Children.Add(view);
        }
    }
}
