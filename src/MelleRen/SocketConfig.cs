using System;
using System.Runtime.InteropServices;

namespace MelleRen
{
    [ComVisible(false)]
    public struct SocketConfig
    {
        /// <summary>
        /// SocketType only defines a TCP client.
        /// </summary>
        public SocketType   nType;		// Open mode TCP/UDP
        public UInt16       nPort;	    // Port number (remote/local)
        public string       strIpAddr;  // Remote (server) IP address
    }
}
