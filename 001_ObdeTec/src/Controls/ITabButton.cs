/*
 * Tab button contract: a string click callback, ReadCount, and an int-valued LoadDatased event.
 */
using WelretraCommon;
using System;

namespace ObdeTec.Controls
{
    public interface ITabButton
    {
        Action<string> OnClicked { get; set; }
        void ReadCount();
        event EventHandler<ValueEventArgs<int>> LoadDatased;
    }
}
