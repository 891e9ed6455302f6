/*
 * Sort direction: None as the default zero value, then Asc and Desc.
 */
namespace ObdeTec
{
    public enum DataOrderBy
    {
        None,
        Asc,
        Desc,
    }
}
