/*
 * Pairs a settable Api string with its settable ApiBuilder.
 */
using ObdeTec.Controls;

namespace ObdeTec
{
    public interface IApiSetting
    {
        string Api { get; set; }
        ApiBuilder ApiBuilder { get; set; }
    }
}
