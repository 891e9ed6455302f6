namespace ObdeTec.Controls
{
    /// <summary>
    /// The rating control of a form field.
    /// </summary>
    public class RatingView : Rating
    {
        public RatingView(FieldSettings fs) : base(fs)
        {
        }
    }
}
