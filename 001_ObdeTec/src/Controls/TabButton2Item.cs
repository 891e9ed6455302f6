/*
 * Models one selectable tab entry inside a TabButton2 group. Its Click command marks the entry
 * selected and clears its siblings through the IsSelected setter. It then notifies the owning
 * control by callback, by field triggers and by a messaging-center broadcast. ReadCount queries
 * the owning program's form data with this tab's Value put in for the field and a size of 1. When
 * the control counts, it appends the resulting total to the original text.
 */
using System.Threading.Tasks;
using Xamarin.Forms;

namespace ObdeTec.Controls;

public class TabButton2Item : IModel
{
    public TabButton2.TabButton2Model? Parent;
    public string? OrgText;
    public string? Text
    {
        get => _Text;
        set
        {
            _Text=value;
            // OrgText keeps the first non-null text assigned, so ReadCount always builds from the
            // bare label: "Open" becomes "Open-3", and a later call still starts from "Open".
            OrgText ??= value;
        }
    }
    public string? Value { get; set; }
    public string? Query { get; set; }
    public Color BackgroundColor { get; set; }

    public Color TextColor { get; set; } = GlobalStyle.LabelColor;
    public Command Click
    {
        get
        {
            return new Command(() =>
            {
                // Clicking the tab that is already selected returns early, so no callback, trigger
                // or message fires twice.
                if (Parent!.SelectedItem==this)
                {
                    return;
                }

                var ctl = Parent!.Parent;
                ctl!.IsClicked = true;
                IsSelected = !IsSelected;
                Parent.SelectedItem = this;
                ctl.OnClicked?.Invoke(Value);
                ctl.Field?.Triggers.RunTriggersAsync(TriggerType.Changed, Parent.SelectedData);
                MyMessagingCenter.Send((ctl.Field?.Field ?? ctl.ControlName)+"Changed", new MessagingCenterModel { Value = Value, Data = Parent.SelectedData });
            });
        }
    }
    /// <summary>
    /// Gives -1 when the item has no Parent.
    /// </summary>
    public int Index=> Parent?.Items.IndexOf(this)??-1;
    private string? _Text;
    private bool _IsSelected;
    public bool IsSelected
    {
        get => _IsSelected;
        set
        {
            _IsSelected=value;
            if (IsSelected)
            {
                BackgroundColor=GlobalStyle.MainColor;
                TextColor=Color.White;
                // Siblings are set to false, which takes the else branch, so the recursion never
                // goes deeper than one level.
                Parent!.Items.Each(i =>
                {
                    if (i!=this)
                    {
                        i.IsSelected=false;
                    }

                });
            }
            else
            {
                BackgroundColor=Color.Transparent;
                TextColor=GlobalStyle.LabelColor;
            }

            // Both color properties are raised together so bound views redraw with the new
            // selection state.
            OnPropertyChanged(nameof(BackgroundColor), nameof(TextColor));
        }
    }
    public async Task ReadCount()
    {
        var field = Parent!.Parent!.Field!;
        var program = field.Parent;
        var inputs = program!.GetFormDatas(PageIDType.Query);
        inputs = new(inputs)
        {
            [field.Field!] = Value!,
            ["size"] = "1",
        };
        var result = await A.Request.QueryDatasAsync(program, AppExtend.ParentIContentPage(Parent.Parent!)?.PageID, inputs, false);
        if (result.IsSuccess && Parent.Parent.IsCount)
        {
            var cc = result.TotalElements;
            // The page size caps the count only when it is above 1 and below the total. With
            // PageSize 20 and TotalElements 57 the count is 20, while PageSize 1 keeps 57.
            if (result.PageSize>1 && result.PageSize<result.TotalElements)
            {
                cc=result.PageSize;
            }
            Text=string.Format("{0}-{1}", OrgText, cc);
        }
        // Raised even when the query fails, so bindings refresh regardless.
        OnPropertyChanged(nameof(Text));
    }
}
