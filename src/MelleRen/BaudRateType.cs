/*
 * Serial baud rates ordered fastest to slowest, 921600 down to 9600; the last member counts the
 * eight rates.
 */
using System.Runtime.InteropServices;

namespace MelleRen
{
    [ComVisible(false)]
    public enum BaudRateType
    {
        Baud_921600,
        Baud_460800,
        Baud_230400,
        Baud_115200,
        Baud_57600,
        Baud_38400,
        Baud_19200,
        Baud_9600,
        NUM_BAUD_RATES
    }
}
