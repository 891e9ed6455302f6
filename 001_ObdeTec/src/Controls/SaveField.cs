/*
 * Adds a literal `Value` to `FieldSettings`, used by `SaveButton.GetButtonData`.
 */
namespace ObdeTec.Controls {
    public class SaveField : FieldSettings {
        public string Value { get; set; }
    }
}
