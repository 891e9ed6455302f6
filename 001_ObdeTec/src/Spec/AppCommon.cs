/*
 * Overridable app hooks with minimal defaults: fields built from a data dictionary, programs built
 * from ids, no sign formatting and no JavaScript setup.
 */
using ObdeTec.Controls;
using ObdeTec.Models;
using WelretraCommon;
using System.Collections.Generic;

namespace ObdeTec.Spec
{
    public class AppCommon 
    {
        public virtual FieldSettings CreateField(Dictionary<string, string> data = null)
        {
            return new FieldSettings(data);
        }

        /// <summary>
        /// Returns null unless a subclass overrides it.
        /// </summary>
        public virtual string FormatSign(string sign, string field, Dictionary<string, string> data = null)
        {
            return null;
        }

        public virtual void JavaScriptInit(MyJavaScript mj)
        {
           
        }

        public virtual Models.Program CreateProgram(string proid = null, string pageid = null, string field = null)
        {
            return new Models.Program(proid) { PageID = pageid, Field = field };
        }
    }
}
