/*
 * Builds list-row DataTemplates from field settings. CreateItemTemplate's factory takes a row
 * layout from the page XAML or builds a default one, then adds one bound view per visible field.
 * It also hooks a one-time check that adds tap and background bindings from the row's binding
 * context. SetItemTemplate attaches such a template to a bindable layout from a page's fields, and
 * BuildItemTemplateContent creates a single row bound to data parsed from a dictionary.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using WelretraCommon;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace ObdeTec.Controls
{
    public class MyTemplate
    {
        public static void SetItemTemplate(BindableObject b,PageSettings p)
        {
            // Does nothing when the settings, their Fields or the target is null.
            if (p?.Fields == null)
                return;
            if (b == null)
                return;
            var dt = CreateItemTemplate(p.Fields.Values, p);
            BindableLayout.SetItemTemplate(b, dt);
        }
        public static DataTemplate CreateItemTemplate(IEnumerable<FieldSettings> fields,PageSettings p=null)
        {
            // The factory runs on every CreateContent call, so each row gets its own views and its
            // own groups dictionary.
            return new DataTemplate(() =>
            {
                // Looks up a row layout by name, with "Badge" appended when the page has a badge;
                // when none is found the row is built in code below.
                var row =Common.PageXaml.XamlView("ListRow"+ (p?.HasBadge ?? false ? "Badge" : string.Empty)) as Layout<View>;
                Layout<View> layout;
                // When the XAML row is used, fields go into its child named Layout instead of a
                // code-built layout.
                if(row!=null)
                    layout = row.FindByName("Layout") as Layout<View>;
                else
                {
                    // Default layout: fields stack in this padded layout, placed in cell (0,0) of
                    // a 2x2 grid with a right icon in column 1 and a 1-unit gray separator across
                    // row 1.
                    layout = new StackLayout() { Padding = 5,HorizontalOptions=LayoutOptions.FillAndExpand };
                    if (p?.HasBadge ?? false)
                    {
                        // With a badge the row is an AbsoluteLayout, so badges can sit over the
                        // grid.
                        row = new AbsoluteLayout() { HorizontalOptions=LayoutOptions.FillAndExpand};
                    }
                    else
                        row = new StackLayout() { HorizontalOptions = LayoutOptions.FillAndExpand };
                    var gd = new Grid()
                    {
                        ColumnDefinitions =
                        {
                            new ColumnDefinition() { Width = GridLength.Star },
                            new ColumnDefinition() { Width = GridLength.Auto },
                        },
                        RowDefinitions =
                        {
                            new RowDefinition() { Height = GridLength.Star },
                            new RowDefinition() { Height = GridLength.Auto },
                        }
                    };
                    gd.Children.Add(layout);
                    var img = new CustomImage()
                    {
                        Foreground = Color.Gray,
                        Source = "right",
                        VerticalOptions = LayoutOptions.CenterAndExpand,
                        HorizontalOptions = LayoutOptions.EndAndExpand,
                        WidthRequest = 30,
                        HeightRequest = 30
                    };
                    // Visibility follows IsRightIconVisible on the row's binding context.
                    img.SetBinding(VisualElement.IsVisibleProperty, "IsRightIconVisible");
                    Grid.SetColumn(img, 1);
                    gd.Children.Add(img);
                    var bo = new BoxView() { Color = Color.Gray, HeightRequest = 1, HorizontalOptions = LayoutOptions.FillAndExpand };
                    Grid.SetRow(bo, 1);
                    Grid.SetColumnSpan(bo, 2);
                    gd.Children.Add(bo);
                    row.Children.Add(gd);
                    // Proportional bounds (0,0,1,1) make the grid fill the whole AbsoluteLayout.
                    if (p?.HasBadge ?? false)
                    {
                        AbsoluteLayout.SetLayoutFlags(gd, AbsoluteLayoutFlags.All);
                        AbsoluteLayout.SetLayoutBounds(gd, new Rectangle(0,0,1,1));
                    }
                }
                var groups = new Dictionary<string, Grid>();
                fields.Each(fs =>
                {
                    // Hidden fields get no view at all.
                    if (!fs.IsVisible) return;
                    View item;
                    switch (fs.ControlType)
                    {
                        case ControlType.Tag:
                            item = new Tag(fs);
                            // Bindings index the context's Data by field name; with a Format set,
                            // the tag reads the preformatted key, so field Price binds
                            // Data[Price_format].
                            if (!fs.Format.IsNull())
                                item.SetBinding(Tag.TextProperty, $"Data[{fs.Field}_format]");
                            break;
                        case ControlType.Image:
                            item = new ImageLayout(fs);
                            item.SetBinding(ImageLayout.ValueProperty, $"Data[{fs.Field}]");
                            break;
                        case ControlType.Badge:
                            var badge = new Badge(fs);
                            badge.SetBinding(IContentView.ValueProperty, $"Data[{fs.Field}]");
                            badge.SetBinding(Badge.DataProperty, $"Data");
                            // Badges go on the row, not the field layout, and the layout's left
                            // padding becomes 10. With a Margin, its Left and Top act as a
                            // proportional position and the badge's requested size as its size.
                            row.Children.Add(badge);
                            layout.Padding = new Thickness(10, 5, 5, 5);
                            if (fs.Margin.HasValue)
                            {
                                AbsoluteLayout.SetLayoutFlags(badge, AbsoluteLayoutFlags.PositionProportional);
                                var mg = fs.Margin.Value;
                                AbsoluteLayout.SetLayoutBounds(badge, new Rectangle(mg.Left, mg.Top, badge.WidthRequest, badge.HeightRequest));
                            }
                            // Returning here skips the shared Margin, Padding and group steps
                            // below for badges.
                            return;
                        case ControlType.Template:
                            item = new SimpleTemplate(fs);
                            item.SetBinding(SimpleTemplate.DataProperty, $"Data");
                            break;
                        default:
                            // Any other control type becomes a label: Mode Frame gives a
                            // FrameLabel, anything else a MyLabel. Both receive the whole Data,
                            // and ColorValue is bound to the field's value only when ColorFormat
                            // is set.
                            if (fs.Mode == "Frame")
                            {
                                item = new FrameLabel(fs);
                                item.SetBinding(FrameLabel.DataProperty, "Data");
                                if (!fs.ColorFormat.IsNull())
                                    item.SetBinding(FrameLabel.ColorValueProperty, $"Data[{fs.Field}]");
                            }
                            else
                            {
                                item = new MyLabel(fs);
                                item.SetBinding(LabelControl.DataProperty, $"Data");
                                if (!fs.ColorFormat.IsNull())
                                    item.SetBinding(LabelControl.ColorValueProperty, $"Data[{fs.Field}]");
                            }
                            break;
                    }
                    if (fs.Margin.HasValue)
                        item.Margin = fs.Margin.Value;
                    // Padding applies only to views that are layouts.
                    if (fs.Padding.HasValue)
                        if (item is Layout l)
                            l.Padding = fs.Padding.Value;
                    // Fields that share a Group go through AddGroupView with this row's groups
                    // dictionary.
                    if (fs.Group.IsNull())
                        layout.AddView(item);
                    else
                        layout.AddGroupView(groups, fs, item);
                });

                // Declared as null first so the handler can refer to itself and unsubscribe.
                EventHandler onBindingContextChanged = null;
                onBindingContextChanged = (s, e) =>
                {
                    var bind = row.BindingContext;
                    // A null context leaves the handler attached, so the checks run on the first
                    // non-null context only.
                    if (bind == null) return;
                    System.Type type = bind.GetType();
                    //使用非匿名物件并設置Click添加Gesture
                    if (type.GetProperty("Click") != null)
                    {
                        var tapper = new TapGestureRecognizer();
                        tapper.SetBinding(TapGestureRecognizer.CommandProperty, "Click");
                        row.GestureRecognizers.Add(tapper);
                    }
                    if (type.GetProperty("BackgroundColor") != null)
                    {
                        row.SetBinding(VisualElement.BackgroundColorProperty, "BackgroundColor");
                    }
                    row.BindingContextChanged -= onBindingContextChanged;
                };
                row.BindingContextChanged += onBindingContextChanged;
                return row;
            });
        }
        public static View BuildItemTemplateContent(IEnumerable<FieldSettings> fields, Dictionary<string,string> data)
        {
            // No page settings are passed, so the badge variant is never chosen here.
            var template = CreateItemTemplate(fields);
            if(template.CreateContent() is View v)
            {
                // Data is parsed from the dictionary with the same fields, so Data[field] bindings
                // resolve against it.
                v.BindingContext= new IModel() { Data = AppExtend.ParseData(data, fields) };
                return v;
            }
            return null;
        }
    }
}
