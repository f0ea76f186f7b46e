/*
 * Contract for a byte-stream transport: open from a parameter string, read into strings, byte
 * arrays or raw pointers with an offset, count and per-call timeout in milliseconds, and write the
 * same kinds. It can also flush either direction and run line-control commands from ICommCommand.
 * Incoming data is announced through DataReceived with a string argument.
 */
using System;
using System.IO.Ports;
using System.Runtime;
using System.Runtime.InteropServices;

namespace MelleRen
{
    [ComVisible(false)]
    public delegate void ICommEventHandler(string strArgs);

    [Guid("73C6522D-2AAD-414f-3613-14E42705B3D9"), ComVisible(false)]
    public interface IComm
    {
    //
    // Public Methods
    //
        bool Open(string sParams, ref string Results);

        bool Close();

        bool IsOpen();

        int ReadAll(ref string strData);

        int Read(ref string strData, int nOffset, int nCount, int nReadTimeoutInMs);

        int Read(ref byte[] nData, int nOffset, int nCount, int nReadTimeoutInMs);

        int Read(IntPtr dataPtr, int nOffset, int nCount, int nReadTimeoutInMs);

        void Write(string strData);

        void Write(byte[] nData, int nOffset, int nCount);

        void Write(Int64 dataPtr, int nOffset, int nCount);

        int BytesToRead();

        bool SendICommCommand(ICommCommand command, ref string strResults);

        void FlushRxBuffer();

        void FlushTxBuffer();

        void EnableRTSHandShake(bool bEnabled);

        event ICommEventHandler DataReceived;
    }
}
