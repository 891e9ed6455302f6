/*
 * Two image source kinds, Noraml as the default zero value, and Stream.
 */
namespace ObdeTec.Controls
{
    public enum ImageSourceType
    {
        Noraml,
        Stream
    }
}
