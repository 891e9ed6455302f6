/*
 * Subclass of StackLayoutBase that adds no members of its own.
 */
using WelretraCommon;
using WelretraCommon.Essentials;

namespace ObdeTec.Controls
{
    public class MyStackLayout : StackLayoutBase
    {
    }
}
