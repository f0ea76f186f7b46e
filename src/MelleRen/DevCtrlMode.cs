/*
 * Device-control choices for the RTS line and CTS flow control, numbered 0 to 4.
 */
using System.Runtime.InteropServices;

namespace MelleRen
{
    [ComVisible(false)]
    public enum DevCtrlMode
    {
        DEVCTL_RTS_ENABLE,
        DEVCTL_RTS_FLOW_ON,
        DEVCTL_RTS_DISABLE,
        DEVCTL_CTS_FLOW_ON,
        DEVCTL_CTS_FLOW_OFF
    }
}
