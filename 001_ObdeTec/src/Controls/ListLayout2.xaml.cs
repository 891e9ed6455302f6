namespace ObdeTec.Controls
{
    public partial class ListLayout2
    {
    }
}
