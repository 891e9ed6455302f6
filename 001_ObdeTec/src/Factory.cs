/*
 * Creates settings objects: a field built from an optional row, whose control is replaced only
 * when one is passed, and a new program settings instance.
 */
using ObdeTec.Controls;
using System.Collections.Generic;

namespace ObdeTec
{
    public class Factory
    {
        public static FieldSettings CreateField(Dictionary<string, string> row = null, IControl Control = null)
        {
            var obj = A.Common.CreateField(row);           
            if (Control != null) obj.Control = Control;
            return obj;
        }
        public static ProgramSettings CreateProgram()
        {
            return new ProgramSettings();
        }
    }
}
