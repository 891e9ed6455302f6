/*
 * Reports the outcome of one ControlMap operation, and as a list the outcome of several.
 */
namespace ObdeTec.Models
{
    using ObdeTec.Controls;
    using WelretraCommon;
    using System.Collections.Generic;
    using System.Linq;
    using Xamarin.Forms;

    public class ControlMapResult
    {
        private bool? _Success;
        public ControlMap Map;

        public bool Success
        {
            // An ApiDatas result decides first, then a value set explicitly; with neither, the
            // result counts as a success.
            get { return ApiDatas?.IsSuccess ?? _Success ?? true; }
            set { _Success = value; }
        }

        public ApiDatas ApiDatas { get; set; }

        public string ErrorMessage
        {
            // A message set explicitly wins over the one from ApiDatas.
            get { return _ErrorMessage ?? ApiDatas?.ErrorMsg; }
            set { _ErrorMessage = value; }
        }
        private string _ErrorMessage;        
    }

    public class ControlMapResultList: List<ControlMapResult>
    {
        public List<ControlMap> Maps { get{ return this.Select(r=>r.Map).ToList(); } }
        public bool Success 
        { 
            // Returns false at the first failed result; an empty list counts as a success.
            get 
            { 
                foreach(var r in this)
                {
                    if (!r.Success)
                        return false;
                }
                return true;
            } 
        }
    }
}
