/*
 * Pairs a source field with a target name; Target falls back to Field when it has not been set.
 */
namespace ObdeTec
{
    public class MapField
    {
        private string _Target;

        public string Field { get; set; }
        public string Target
        {
            get => _Target ?? Field;
            set => _Target = value;
        }
    }
}
