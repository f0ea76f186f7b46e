using System.Runtime.InteropServices;

namespace MelleRen
{
    [ComVisible(false)]
    public enum RTSMode
    {
        /// <summary>
        /// Selects how RTS behaves during a session.
        /// </summary>
        RTSMODE_ENABLE,		// RTS held on during LM/HDW session
        RTSMODE_HANDSHAKE,		// RTS toggles for hdw handshake
        RTSMODE_DISABLE			// RTS held off during LM/HDW session
    }
}
