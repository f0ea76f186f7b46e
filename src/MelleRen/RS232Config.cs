/*
 * Serial link description: port number, baud rate, data and stop bits, parity, receive and
 * transmit queue sizes, RTS mode, and a CTS flow flag held as an unsigned int.
 */
using System;
using System.Runtime.InteropServices;

namespace MelleRen
{
    [ComVisible(false)]
    public struct RS232Config
    {
        public UInt32           nPort;
        public UInt32           nBaudRate;
        public UInt32           nDataBits;
        public UInt32           nStopBits;
        public ParityType       nParity;
        public UInt32           nRxQue;
        public UInt32           nTxQue;        
        public RTSMode          nRtsMode;
        public UInt32           bCtsFlow;
    }
}
