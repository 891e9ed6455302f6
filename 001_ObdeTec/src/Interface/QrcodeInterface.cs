/*
 * Opens a QR code reader and passes a string to the result callback.
 */
using System;

namespace ObdeTec.Interface
{
    public interface QrcodeInterface
    {
        void OpenQrcode(Action<string> result);
    }
}
