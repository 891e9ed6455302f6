using System;
using WelretraCommon;

namespace ObdeTec.Controls
{
    /// <summary>
    /// The server reply of a form submit; Datas is null when nothing was sent.
    /// </summary>
    public class ApiEventArgs : EventArgs
    {
        public ApiDatas Datas { get; set; }
    }
}
