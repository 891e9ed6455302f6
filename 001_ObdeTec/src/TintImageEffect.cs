/*
 * Routing effect that carries a tint color fixed at construction. Platform code registered as
 * "ObdeTec.TintImageEffect" resolves it and can read TintColor.
 */
using WelretraCommon;
using Xamarin.Forms;

namespace ObdeTec
{
    public class TintImageEffect : RoutingEffect
    {
        public Color TintColor { get; private set; }

        public static readonly BindableProperty CommandProperty = BindableProperty.CreateAttached("TintColor", typeof(Color), typeof(TintImageEffect), null);

        public TintImageEffect(Color color) : base("ObdeTec.TintImageEffect")
        {
            TintColor = color;
        }
    }
}
