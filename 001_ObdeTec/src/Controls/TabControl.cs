/*
 * Lays out tab views in a grid and tracks which one is selected, restyling each item's bound model
 * when the selection changes. Each non-BoxView view added to Tabs gets a TabControlItemModel as
 * its binding context and a tap gesture that calls ItemSelected. BoxViews are placed in the grid
 * but stay unselectable. A selection runs Click triggers and updates mapped controls with the
 * chosen index. The first item is selected once the control gets a parent.
 */
using System.Collections.Generic;
using Xamarin.Forms;

namespace ObdeTec.Controls;

public class TabControl : GridBase
{
    public MyList<View> Tabs { get; set; } = new();
    public int SelectedIndex { get; set; } = -1;
    public Color ItemBackgroundColor { get; set; }
    public Color ItemBorderColor { get; set; }
    public Color ItemTextColor { get; set; } = GlobalStyle.TextColor;
    public Color SelectedBackgroundColor { get; set; }
    public Color SelectedBorderColor { get; set; }
    public Color SelectedTextColor { get; set; }
    public List<TabControlItemModel> Items = new();
    public ControlMapList Maps { get; private set; } = new();
    public TabControl()
    {
        Tabs.OnItemAdded += Tabs_OnChildAdded;
    }

    private void Tabs_OnChildAdded(object? sender, ValueEventArgs<View?> e)
    {
        // With a negative AutoArrange each tab gets a new auto-width column at the current column
        // count, so tabs line up left to right; the third tab lands in column 2.
        if (AutoArrange<0)
        {
            SetColumn(e.Value, ColumnDefinitions.Count);
            ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        }
        Children.Add(e.Value!);
        // BoxViews are added to the grid but get no model or tap handler, so they never count as
        // items.
        if (e.Value is BoxView)
        {
            return;
        }
        var d = new TabControlItemModel(this);
        e.Value!.BindingContext=d;
        Items.Add(d);
        e.Value.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(ItemSelected), CommandParameter = d });
    }
    void ItemSelected(object? o)
    {
        var model = o as TabControlItemModel;
        // The index counts only item models, so with tabs [A, BoxView, B], tapping B gives
        // SelectedIndex 1.
        SelectedIndex=Items.IndexOf(model!);
        foreach (var item in Items)
        {
            if (item==model)
            {
                item.BackgroundColor=SelectedBackgroundColor;
                item.BorderColor=SelectedBorderColor;
                item.TextColor=SelectedTextColor;
            }
            else
            {
                item.BackgroundColor=ItemBackgroundColor;
                item.BorderColor=ItemBorderColor;
                item.TextColor=ItemTextColor;
            }
            // The properties are set directly, so the change is announced explicitly for the
            // bindings to pick up.
            item.OnPropertyChanged(nameof(item.BackgroundColor), nameof(item.BorderColor), nameof(item.TextColor));
        }
        // The same string index is passed to the triggers and used as the map value.
        var inputs = new Dictionary<string, string>() { { "index", SelectedIndex.ToString() } };
        _ = MyTriggers.RunTriggersAsync(TriggerType.Click, inputs);
        Maps.SetMapValue(this, SelectedIndex.ToString(), inputs);
    }
    protected override void OnParentSet()
    {
        base.OnParentSet();
        // Selects the first tab once the control is attached, which applies the selected and
        // unselected colors to every item.
        if (Items.Count>0)
        {
            ItemSelected(Items[0]);
        }
    }
}
/// <summary>
/// Binding context for one tab view; its colors are written by TabControl.ItemSelected.
/// </summary>
public class TabControlItemModel(TabControl parent) : IModel
{
    public bool IsSelected;
    public TabControl Parent = parent;
    public Color BackgroundColor { get; set; }

    public Color BorderColor { get; set; }

    public Color TextColor { get; set; }
}
