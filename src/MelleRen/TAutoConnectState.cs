/*
 * Outcome of IDevice.AutoConnect: failed 0, try again 1, complete 2.
 */
namespace MelleRen
{
    public enum TAutoConnectState
    {
        AUTOCONNECT_FAILED = 0,
        AUTOCONNECT_TRYAGAIN = 1,
        AUTOCONNECT_COMPLETE = 2
    }
}
