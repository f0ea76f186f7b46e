using System.Runtime.InteropServices;

namespace MelleRen
{
    /// <summary>
    /// Carries device data as a string to event subscribers.
    /// </summary>
    [ComVisible(false)]
    public delegate void MelleRenEventHandler(string strArgs);
}
