/*
 * Paging state: page index, page size and an end-of-pages flag.
 */
namespace ObdeTec
{
    public interface IPaging
    {
        int PageIndex { get; set; }
        int PageSize { get; set; }
        bool IsEndPage { get; set; }
    }
}
