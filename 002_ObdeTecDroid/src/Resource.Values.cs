/*
 * Integer Android resource identifiers for one drawable and one string, grouped by resource kind.
 */
namespace ObdeTec.Droid
{
    public partial class Resource
    {
        public class Drawable
        {
            public const int welretra = 2131165554;
        }

        public class String
        {
            public const int channel_notification_id = 2131755040;
        }
    }
}
