/*
 * Implements IComm by passing each call to a native library through P/Invoke, so connection state
 * and buffers live on the native side and the class holds no fields of its own. Open parses an
 * "IP,port,baud" string and opens the link. The Read and Write overloads move bytes between that
 * link and managed strings, byte arrays or raw memory pointers. BytesToRead reports how many bytes
 * are waiting, and ReadAll uses it to decide when to read and when to stop.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace MelleRen
{
    public class SocketClient : IComm
    {
        /// <summary>
        /// Every entry point uses the Cdecl convention. A native return of 1 means success for the
        /// open, close and connected calls, and any other value is treated as failure.
        /// </summary>
        [DllImport("JdkSdkFM204Digi.dll", CallingConvention = CallingConvention.Cdecl)]
        protected static extern int JdkSdkOpenConnectionCommand(string ipAddr, UInt32 nPort, UInt32 nBaud);

        [DllImport("JdkSdkFM204Digi.dll", CallingConvention = CallingConvention.Cdecl)]
        protected static extern int JdkSdkCloseConnectionCommand();

        [DllImport("JdkSdkFM204Digi.dll", CallingConvention = CallingConvention.Cdecl)]
        protected static extern int JdkSdkIsConnectedCommand(Int32 nTimeoutMsecs);

        [DllImport("JdkSdkFM204Digi.dll", CallingConvention = CallingConvention.Cdecl)]
        protected static extern Int64 JdkSdkCommGetDataAvailableCount();

        [DllImport("JdkSdkFM204Digi.dll", CallingConvention = CallingConvention.Cdecl)]
        protected static extern int JdkSdkCommRead(byte[] pInBuffer, int nBytesRequested, int nTimeoutMsec);

        [DllImport("JdkSdkFM204Digi.dll", CallingConvention = CallingConvention.Cdecl)]
        protected static extern int JdkSdkCommWriteStr(byte[] pszMessage);

        [DllImport("JdkSdkFM204Digi.dll", CallingConvention = CallingConvention.Cdecl)]
        protected static extern Int64 JdkSdkCommWrite(byte[] pOutBuffer, Int64 nBytesToWrite, Int64 nTimeoutMsec);
       
        [DllImport("JdkSdkFM204Digi.dll", CallingConvention = CallingConvention.Cdecl)]
        protected static extern int JdkSdkCommFlush(Int64 nTimeoutMsec);
       
        public SocketClient()
        { }

        //<param name="sParams">must be in IP,Port,Baud format</param>
        public bool Open(string sParams, ref string Results)
        {
            try
            {
                string IP = "";
                int Port = 0;
                int Baud = 0;
                
                // the parameter MUST be of this format:  "IP, port, baud"
                if (sParams == "")
                {
                    IP = "";
                    Port = 0;
                }
                else
                {
                    // The parameters must be in IP,port,baud format
                    string[] fields = sParams.Split( new Char[] { ',' } );
                    if (fields.Length > 2)
                    {
                        IP = fields[0];
                        Port = Convert.ToInt32( fields[1] );
                        Baud = Convert.ToInt32( fields[2] );
                    }
                }

                int ret = JdkSdkOpenConnectionCommand( IP, (UInt32)Port, (UInt32)Baud );
                
                if (ret == 1)
                    return true;
                else
                    return false;
            }
            catch
            {}
            return false;
        }

        public bool Close()
        {
            int ret = JdkSdkCloseConnectionCommand();
            
            if (ret == 1)
                return true;
            else
                return false;
        }

        public bool IsOpen()
        {
            // Each check may block for up to 2000 ms inside the native call.
            int bIsConnected = JdkSdkIsConnectedCommand(2000);

            if (bIsConnected == 1)
                return true;
            else
                return false;
        }

        /// <summary>
        /// Collects every byte that arrives as one burst. It returns the total byte count and
        /// leaves the text, converted to ASCII, in strData.
        /// </summary>
        public int ReadAll(ref string strData)
        {
            try
            {
                int nTimeout = 50;

                int nReadCount = 0;
                strData = "";

                // Polls every 10 ms for up to 50 rounds, about 500 ms. When bytes are already
                // waiting, the left test fails first and the countdown is not decremented, so
                // nTimeout stays 50.
                while ((BytesToRead() == 0) && (nTimeout-- > 0))
                {
                    Thread.Sleep(10);
                }

                // After the loop, nTimeout is -1 only if no data arrived before the budget ran
                // out.
                if (nTimeout >= 0)
                {
                    int nCnt = BytesToRead();
                    while (nCnt > 0)
                    {
                        byte[] szBuf = new byte[nCnt];
                        // Only the bytes the native read returns are converted.
                        int nRead = JdkSdkCommRead(szBuf, nCnt, 1000);
                        nReadCount += nRead;
                        string szReadBuf = CISCPProtocol.byteToAscii(ref szBuf, 0, nRead);
                        strData = strData + szReadBuf;

                        // The 25 ms pause lets the rest of a burst arrive before the count is
                        // checked again. The loop ends on the first check that finds nothing
                        // waiting.
                        Thread.Sleep(25);
                        nCnt = BytesToRead();
                    }
                }
                return nReadCount;
            }
            catch
            {
                return 0;
            }
        }



        //<param name="nReadTimeoutInMs">Timeout in millisecond</param>
        public int Read(ref string strData, int nOffset, int nCount, int nReadTimeoutInMs)
        {
            try
            {
                // nCount is the number of bytes requested. strData is left unchanged when the
                // native read returns 0 or less.
                byte[] szBuf = new byte[nCount];
                int nRetCount = JdkSdkCommRead(szBuf, nCount, nReadTimeoutInMs);
                if (nRetCount > 0)
                {
                    string szReadBuf = CISCPProtocol.byteToAscii(ref szBuf, 0, nRetCount);
                    if (nOffset == 0)
                    {
                        strData = szReadBuf;
                    }
                    else
                    {
                        // strData is cut to its first nOffset characters before appending, and an
                        // nOffset past its length throws. The catch then returns 0.
                        strData = strData.Substring(0, nOffset);
                        strData = strData + szReadBuf;
                    }
                }
                return nRetCount;
            }
            catch
            {
                return 0;
            }
        }

        //<param name="nReadTimeoutInMs">Timeout in millisecond</param>
        public int Read(ref byte[] nData, int nOffset, int nCount, int nReadTimeoutInMs)
        {
            try
            {
                // The bytes read are copied into nData starting at nOffset. If nData is too small,
                // the copy throws and the catch returns 0.
                byte[] szBuf = new byte[nCount];
                int nRetCount = JdkSdkCommRead(szBuf, nCount, nReadTimeoutInMs);
                if (nRetCount > 0)
                {
                    Array.Copy(szBuf, 0, nData, nOffset, nRetCount);
                }
                return nRetCount;
            }
            catch
            {
                return 0;
            }
        }

        //<param name="nReadTimeoutInMs">Timeout in millisecond</param>
        public int Read(IntPtr dataPtr, int nOffset, int nCount, int nReadTimeoutInMs)
        {
            try
            {
                // tempBuf is used only when nOffset is nonzero.
                byte[] tempBuf = new byte[nCount + nOffset];
                byte[] szBuf = new byte[nCount];
                int nRetCount = JdkSdkCommRead(szBuf, nCount, nReadTimeoutInMs);
                if (nRetCount > 0)
                {
                    if (nOffset == 0)
                    {
                        Marshal.Copy(szBuf, 0, dataPtr, nRetCount);                        
                    }
                    else
                    {
                        // The data passes through a temp buffer and lands nOffset bytes after
                        // dataPtr.
                        Array.Copy(szBuf, 0, tempBuf, nOffset, nRetCount);
                        Marshal.Copy(tempBuf, nOffset, dataPtr + nOffset, nRetCount);
                    }
                }
                return nRetCount;
            }
            catch
            {
                return 0;
            }
        }

        public void Write(string strData)
        {
            // The string goes through the native string-write entry. Unlike the counted writes,
            // that entry takes no length and no timeout.
            JdkSdkCommWriteStr(CHHPProtocol.ConvertStringToByteArray(strData, true));
        }

        public void Write(byte[] nData, int nOffset, int nCount)
        {
            // The native write always reads from the start of the array it receives. For a nonzero
            // offset, the slice nData[nOffset .. nOffset+nCount) is therefore first copied into a
            // new array.
            if (nOffset == 0)
            {
                // Each counted write gives the native layer up to 2000 ms. Its returned count is
                // not passed back to the caller.
                JdkSdkCommWrite(nData, nCount, 2000);
            }
            else
            {
                byte[] tempBuf = new byte[nCount];
                Array.Copy(nData, nOffset, tempBuf, 0, nCount);
                JdkSdkCommWrite(tempBuf, nCount, 2000);
            }
        }

        /// <summary>
        /// dataPtr is a raw memory address held as a 64-bit integer and wrapped in an IntPtr for
        /// the copy.
        /// </summary>
        public void Write(Int64 dataPtr, int nOffset, int nCount)
        {
            byte[] tempBuf = new byte[nCount + nOffset];
            // The copy from native memory starts at dataPtr plus nOffset. The bytes then sit at
            // tempBuf[nOffset].
            Marshal.Copy(new IntPtr( dataPtr ) + nOffset, tempBuf, nOffset, nCount);

            // Both branches send the same nCount bytes taken from dataPtr + nOffset. The nonzero
            // branch first moves them to index 0 of a new array.
            if (nOffset == 0)
            {
                JdkSdkCommWrite(tempBuf, nCount, 2000);
            }
            else
            {
                byte[] buf = new byte[nCount];
                Array.Copy(tempBuf, nOffset, buf, 0, nCount);
                JdkSdkCommWrite(buf, nCount, 2000);
            }
        }

        public int BytesToRead()
        {
            return (int)JdkSdkCommGetDataAvailableCount();
        }

        public bool SendICommCommand(ICommCommand command, ref string strResults)
        {
            return false;
        }

        /// <summary>
        /// The receive and transmit flushes both call the same native flush with a 50 ms timeout,
        /// because that call takes no direction argument.
        /// </summary>
        public void FlushRxBuffer()
        {
            JdkSdkCommFlush(50);
        }

        public void FlushTxBuffer()
        {
            JdkSdkCommFlush(50);
        }

        public void EnableRTSHandShake(bool bEnabled)
        { }

        public virtual event ICommEventHandler DataReceived;
    }
}
