/*
 * Extends IDatas with a read-only Count and a Refresh method.
 */
namespace ObdeTec 
{
    public interface IDataList: IDatas
    {
        int Count { get; }
        void Refresh();
    }
}
