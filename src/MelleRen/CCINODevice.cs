/*
 * Wraps a native serial SDK as an IDevice. Connect turns a text of port, baud, parity, data bits
 * and stop bits into an RS232Config, copies it to unmanaged memory and opens a handle that the
 * other device calls then pass to the SDK. A 200 ms timer polls that handle for waiting bytes and,
 * when a DataReceived handler is attached, reads them and raises the event as text. One mutex is
 * held around most native calls that touch the port, including the polling read, so a poll does
 * not take bytes that belong to a command's response. Many interface members return fixed results
 * and never touch the device.
 */
using System;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;
using DraviLix;
using System.Threading;
using System.Management;
using System.ServiceProcess;
namespace MelleRen
{
    public class CCINODevice : IDevice
    {
        /// <summary>
        /// Native handle returned by JdkSdkIE1003Connect, where 0 means no link. Disconnect and
        /// Connect reset it to 0 first, and the polling callback does not read while it is 0.
        /// </summary>
        protected uint m_jdkSerialHandle;
        private TDeviceType mDeviceType;
        /// <summary>
        /// Shared by the timer callback and the device calls so that only one of them uses the
        /// handle at a time. Connect also holds it while the handle is replaced.
        /// </summary>
        private Mutex mDataReceivedMutex;
        /// <summary>
        /// Drives On_DataReceived. A System.Timers.Timer raises Elapsed on a thread-pool thread, so
        /// polls run beside the caller's thread, and the mutex orders them.
        /// </summary>
        protected System.Timers.Timer myTimer;

        /// <summary>
        /// The Connect entry point returns the new handle as a uint. Connect treats 0 as failure.
        /// </summary>
        [DllImport("IE1003SdkDll.dll", EntryPoint = "JdkSdkIE1003Connect", CallingConvention = CallingConvention.Cdecl)]
        protected static extern uint JdkSdkIE1003Connect(IntPtr pParams, uint nTimeoutMsecs);

        [DllImport("IE1003SdkDll.dll", EntryPoint = "JdkSdkIE1003Disconnect", CallingConvention = CallingConvention.Cdecl)]
        private static extern int JdkSdkIE1003Disconnect(uint nHandle);

        [DllImport("IE1003SdkDll.dll", EntryPoint = "JdkSdkIE1003SendCommand", CallingConvention = CallingConvention.Cdecl)]
        private static extern int JdkSdkIE1003SendCommand(uint nHandle, String pszCmd, int nTimeoutMsecs,
                                                                                    StringBuilder pszResponse,
                                                                                    int nMaxResponseLen,
                                                                                    out int pnResponseLen);

        [DllImport("IE1003SdkDll.dll", EntryPoint = "JdkSdkIE1003SendBytesToDevice", CallingConvention = CallingConvention.Cdecl)]
        private static extern int JdkSdkIE1003SendBytesToDevice(uint nHandle, byte[] pInput, int nByteCount, int nTimeoutMsecs);

        [DllImport("IE1003SdkDll.dll", EntryPoint = "JdkSdkIE1003TriggerOn", CallingConvention = CallingConvention.Cdecl)]
        private static extern int JdkSdkIE1003TriggerOn(uint nHandle);

        [DllImport("IE1003SdkDll.dll", EntryPoint = "JdkSdkIE1003TriggerOff", CallingConvention = CallingConvention.Cdecl)]
        private static extern int JdkSdkIE1003TriggerOff(uint nHandle);

        [DllImport("IE1003SdkDll.dll", EntryPoint = "JdkSdkIE1003IsConnected", CallingConvention = CallingConvention.Cdecl)]
        protected static extern int JdkSdkIE1003IsConnected(uint nHandle, int nTimeoutMsecs);

        /// <summary>
        /// Takes the command bytes with their length and a text to wait for. It fills the given
        /// response buffer up to its length and reports the number of bytes written through the out
        /// parameter.
        /// </summary>
        [DllImport("IE1003SdkDll.dll", EntryPoint = "JdkSdkIE1003SendDataAndWaitForResponse", CallingConvention = CallingConvention.Cdecl)]
        private static extern int JdkSdkIE1003SendDataAndWaitForResponse(uint nHandle, byte[] pszCmd, int nCommandLen,
                                                                                                String pszWaitResponse,
                                                                                                int nTimeoutMsecs,
                                                                                                byte[] pszResponse,
                                                                                                int nMaxResponseLen,
                                                                                                out int pnResponseLen);

        [DllImport("IE1003SdkDll.dll", EntryPoint = "JdkSdkIE1003TriggerAndWait", CallingConvention = CallingConvention.Cdecl)]
        private static extern int JdkSdkIE1003TriggerAndWait(uint nHandle, byte[] pResultBuffer, int nBufferSize,
                                                                                            out int pnResultLen,
                                                                                            int nTimeoutMsecs);

        [DllImport("IE1003SdkDll.dll", EntryPoint = "JdkSdkIE1003GetImage", CallingConvention = CallingConvention.Cdecl)]
        private static extern int JdkSdkIE1003GetImage(uint nHandle, ref ImageInfo pImgInfo, IntPtr pResultBuffer,
                                                                                            int nBufferSize,
                                                                                            out int pnResultLen,
                                                                                            IntPtr pSetPosCB);

        [DllImport("IE1003SdkDll.dll", EntryPoint = "JdkSdkIE1003GetFirmwareVersion", CallingConvention = CallingConvention.Cdecl)]
        private static extern int JdkSdkIE1003GetFirmwareVersion(uint nHandle, String pszVersionBuffer,
                                                                                            int nBufferSize,
                                                                                            int nTimeoutMsecs);

        [DllImport("IE1003SdkDll.dll", EntryPoint = "JdkSdkIE1003LoadFirmware", CallingConvention = CallingConvention.Cdecl)]
        private static extern int JdkSdkIE1003LoadFirmware(uint nHandle, String pszFilename, Char chIsRom, IntPtr pSetPosCB);

        [DllImport("IE1003SdkDll.dll", EntryPoint = "JdkSdkIE1003LoadImage", CallingConvention = CallingConvention.Cdecl)]
        private static extern int JdkSdkIE1003LoadImage(uint nHandle, int nPictureId, byte[] pImageBuffer, uint nBufferSize, IntPtr pSetPosCB);

        [DllImport("IE1003SdkDll.dll", EntryPoint = "JdkCommOpen", CallingConvention = CallingConvention.Cdecl)]
        protected static extern uint JdkCommOpen(IntPtr pDriverInfo);

        [DllImport("IE1003SdkDll.dll", EntryPoint = "JdkCommClose", CallingConvention = CallingConvention.Cdecl)]
        private static extern byte JdkCommClose(uint nHandle);

        [DllImport("IE1003SdkDll.dll", EntryPoint = "JdkCommRead", CallingConvention = CallingConvention.Cdecl)]
        protected static extern uint JdkCommRead(uint nHandle, byte[] pInBuffer, uint nBytesRequested, uint nTimeoutMsec);

        [DllImport("IE1003SdkDll.dll", EntryPoint = "JdkCommWriteStr", CallingConvention = CallingConvention.Cdecl)]
        protected static extern byte JdkCommWriteStr(uint nHandle, String pszMessage);

        [DllImport("IE1003SdkDll.dll", EntryPoint = "JdkCommWrite", CallingConvention = CallingConvention.Cdecl)]
        protected static extern uint JdkCommWrite(uint nHandle, byte[] pOutBuffer, uint nBytesToWrite, uint nTimeoutMsec);

        [DllImport("IE1003SdkDll.dll", EntryPoint = "JdkCommGetDataAvailableCount", CallingConvention = CallingConvention.Cdecl)]
        protected static extern uint JdkCommGetDataAvailableCount(uint nHandle);

        [DllImport("IE1003SdkDll.dll", EntryPoint = "JdkCommFlush", CallingConvention = CallingConvention.Cdecl)]
        protected static extern Byte JdkCommFlush(uint nHandle, uint nTimeoutMsec);

        [DllImport("IE1003SdkDll.dll", EntryPoint = "JdkCommDevControl", CallingConvention = CallingConvention.Cdecl)]
        protected static extern uint JdkCommDevControl(uint nHandle, uint nCode, IntPtr pParam);

        /// <summary>
        /// Not-set values for the current line settings. Within this class only
        /// m_strConnectionSettings is ever assigned, and only by a successful Connect.
        /// </summary>
        protected int m_nCurrentPort = -1;
        protected int m_nCurrentBaud = -1;
        protected char m_chCurrentParity = ' ';
        protected int m_nCurrentDataBits = -1;
        protected int m_nCurrentStopBits = -1;
        protected String m_strConnectionSettings = "";

        /// <summary>
        /// The timer is enabled here, so polling starts when the object is built. Each tick does
        /// nothing until a handle is open and a DataReceived handler is attached.
        /// </summary>
        public CCINODevice()
        {
            mDeviceType = TDeviceType.IE1003_Device;
            mDataReceivedMutex = new Mutex();

			myTimer=new System.Timers.Timer();
            myTimer.Elapsed+=new System.Timers.ElapsedEventHandler(On_DataReceived);
            // A 200 ms interval gives at most five polls a second. Data that arrives between ticks
            // is delivered together on the next tick.
            myTimer.Interval = 200;
            myTimer.Enabled = true;
        }

        /// <summary>
        /// Raised from the timer's thread pool thread while the mutex is held. Other device calls
        /// on other threads wait until the handler returns.
        /// </summary>
        public event MelleRenEventHandler DataReceived;

        /// <summary>
        /// Turn on and start timer for detecting data received.
        /// </summary>
        public bool EnableDataReceived(int enabled)
        {
            mDataReceivedMutex.WaitOne();
            try
            {
                if (enabled == 1)
                {
                    myTimer.Enabled = true;
                    myTimer.Start();
                }
                else
                {
                    myTimer.Enabled = false;
                    myTimer.Stop();
                }
            }
            catch (Exception)
            {
            }
            mDataReceivedMutex.ReleaseMutex();
            return true;
        }

        /// <summary>
        /// Callback from a Timer_Tick event.
        /// This code will process the data if the following:
        ///     1. There is data in the buffer and
        ///     2. A DataReceived() event is registered to receive the data.
        /// </summary>
        protected void On_DataReceived(Object sender, System.Timers.ElapsedEventArgs e)
        {
            // The mutex is taken before the handle is checked, so a handle that Disconnect is
            // closing is not read at the same moment.
            mDataReceivedMutex.WaitOne();
            try
            {
                // Without a subscriber nothing is read, and bytes stay in the SDK's receive queue
                // for ReadBytesFromDevice or BytesToRead to see.
                if (DataReceived != null && m_jdkSerialHandle != 0)
                {
                    String strMessage;

                    // Asks for the count first and then requests exactly that many bytes, so the
                    // buffer matches what was queued at this moment.
                    int nDataAvailable = (int)JdkCommGetDataAvailableCount(m_jdkSerialHandle);
                    if (nDataAvailable > 0)
                    {
                        byte[] pszResponse = new byte[nDataAvailable];
                        // The read may return fewer bytes than were asked for. That count, not the
                        // buffer length, is passed to the string conversion below.
                        int nResult = (int)JdkCommRead(m_jdkSerialHandle, pszResponse, (uint)nDataAvailable, 2000);
                        // Only the bytes read are converted. Non-printable bytes other than CR are
                        // rendered as hex text.
                        strMessage = MelleRenUtil.ByteArrayToString(pszResponse, nResult,
                            MelleRenUtil.BYTE_ARRAY_TO_STRING_FORMAT.ALL_NONPRINTABLE_TO_HEX_EXCEPT_CR);

                        // One event is raised per tick with everything read. A message split
                        // across two ticks arrives as two events.
                        DataReceived(strMessage);
                    }
                }
            }
            catch
            {
            }
            // Every exception is swallowed, so a failing read or handler only skips this tick, and
            // the mutex is still released here.
            mDataReceivedMutex.ReleaseMutex();

        }

        /// <summary>
        /// Example: "com18,9600,none,8,1" becomes "COM18 9600 NONE 8 1" after commas are replaced
        /// and the text is upper-cased. That gives five parts: port 18 from the text after "COM",
        /// 9600 baud (so a 6000 ms connect timeout), no parity, 8 data bits and 1 stop bit. A wrong
        /// part count or an unknown parity gives a named message. A failed number conversion
        /// reaches the outer catch and returns "Exception:" plus its message.
        /// </summary>
        public bool Connect(String strParams, ref String strResults)
        {
            try
            {
                // Connect fails before parsing when Disconnect returns false. As the comment in
                // Disconnect notes, that depends on the native result even when no link was open.
                if (!Disconnect(ref strResults))
                {
                    return false;
                }

                uint nTimeout = 3000;
                bool bParsingError = false;

                ////FB=COM18 9600 NONE 8 1
                strParams = strParams.Replace(',', ' ');
                strParams = strParams.ToUpper();
                // Split makes an empty part for each doubled separator. For example, "COM18, 9600"
                // has a comma followed by a space, which gives an extra part and fails the
                // five-part check.
                String[] strParts = strParams.Split(' ');
                if (strParts.Length != 5)
                {
                    strResults = "Invalid Connections Paramaters";	// App Expects this response
                    return false;
                }
                RS232Config config = new RS232Config();

                // The receive queue is sized for large incoming transfers, and the transmit queue
                // is sized for short commands.
                config.nRxQue = 320000;		        // 5/20/13 updated for big image
                config.nTxQue = 1000;				// Any send data should be small so return quickly

                // Port number
                config.nPort = Convert.ToUInt32(strParts[0].Substring(3));	// Get port number as integer
                // Baud rate
                config.nBaudRate = Convert.ToUInt32(strParts[1]);		// Convert baud rate into the int
                // At 9600 baud or slower the connect wait is doubled from 3000 ms to 6000 ms.
                if (config.nBaudRate <= 9600)
                {
                    nTimeout = 6000;
                }
                // Parity
                switch (strParts[2])
                {
                    case "EVEN": config.nParity = ParityType.Parity_EVEN; break;
                    case "MARK": config.nParity = ParityType.Parity_MARK; break;
                    case "NONE": config.nParity = ParityType.Parity_NONE; break;
                    case "ODD": config.nParity = ParityType.Parity_ODD; break;
                    case "SPACE": config.nParity = ParityType.Parity_SPACE; break;
                    // An unknown parity only sets a flag. The data and stop bits are still
                    // converted, so a bad number there throws first and is reported as an
                    // exception rather than "Parsing error".
                    default: bParsingError = true; break;
                }
                // Data bits
                config.nDataBits = Convert.ToUInt32(strParts[3]);		// Convert data bits into the int
                // Stop bits
                config.nStopBits = Convert.ToUInt32(strParts[4]);		// Convert stop bit into the int

                // Check for parsing error 
                if (bParsingError)
                {
                    strResults = "Parsing error";
                    return false;
                }

                // Now write tghe serial port paramters from config for the SDK parameters
                config.bCtsFlow = 0;
                config.nRtsMode = RTSMode.RTSMODE_ENABLE;   // for setting RTS always ON

                // The config is copied to unmanaged memory for the native call. The block is freed
                // after the attempt whether or not the connect succeeded, but an exception thrown
                // before FreeHGlobal skips the free.
                IntPtr configPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(RS232Config)));
                Marshal.StructureToPtr(config, configPtr, false);

                m_jdkSerialHandle = 0;
                // Held while the handle changes so that a timer tick never reads with a half-set
                // handle.
                mDataReceivedMutex.WaitOne();
                try
                {
                    m_jdkSerialHandle = JdkSdkIE1003Connect(configPtr, nTimeout);
                }
                catch (Exception e)
                {
                    // This exception text does not survive, because the handle stays 0 and the
                    // check below replaces it with "handle null".
                    strResults = e.Message;
                }
                mDataReceivedMutex.ReleaseMutex();

                // Free memory 
                Marshal.FreeHGlobal(configPtr);

                // Check if connection is valid
                if (m_jdkSerialHandle == 0)
                {
                    strResults = "handle null";
                    return false;
                }
                else
                {
                    // Connection was found
                    this.m_strConnectionSettings = strParams;
                    // On success the normalized upper-case settings are both stored and echoed.
                    // The timer is restarted because Disconnect stopped it.
                    strResults = "Opened:" + strParams;
                    myTimer.Start();
                    return true;
                }

            }
            catch (Exception e)
            {
                strResults = "Exception:" + e.Message;
                return false;
            }
        }
        public bool Disconnect(ref String Results)
        {
            // The disconnect is called even when the handle is already 0. Only a native result of
            // 1 counts as success, so a first Connect with no earlier link depends on what the SDK
            // returns for handle 0. The handle is closed under the mutex, so a polling read on it
            // finishes first.
            int result;
            mDataReceivedMutex.WaitOne();
            try
            {
                result = JdkSdkIE1003Disconnect(m_jdkSerialHandle);
                m_jdkSerialHandle = 0;
            }
            finally
            {
                mDataReceivedMutex.ReleaseMutex();
            }
            // The timer stops after the mutex is released, so a tick already waiting on the mutex
            // may still run once and then skip because the handle is 0.
            myTimer.Stop();

            if (result != 1)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// These members return fixed failure values and do no device I/O.
        /// </summary>
        public TAutoConnectState AutoConnect(String sParams, ref String sResults)
        {
            return TAutoConnectState.AUTOCONNECT_FAILED;
        }

        public bool GetVersion(ref String sResults)
        {
            sResults = "NA";
            return false;
        }

        public TDeviceType GetDeviceType()
        {
            return mDeviceType;
        }

        /// <summary>
        /// Trigger returns true only when the SDK reports the link connected within 2000 ms. The
        /// result of TriggerOn is not checked, so true means a trigger was sent, not that the
        /// device accepted it.
        /// </summary>
        public bool Trigger()
        {
            try
            {
                bool result = false;
                mDataReceivedMutex.WaitOne();
                try
                {
                    if (JdkSdkIE1003IsConnected(m_jdkSerialHandle, 2000) == 1)
                    {
                        JdkSdkIE1003TriggerOn(m_jdkSerialHandle);
                        result = true;
                    }
                    else
                        result = false;
                }
                catch (Exception)
                {
                }
                mDataReceivedMutex.ReleaseMutex();
                return result;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// UnTrigger takes no mutex and does no connection check. It returns true unless the call
        /// throws, and it ignores the native result.
        /// </summary>
        public bool UnTrigger()
        {
            try
            {
                JdkSdkIE1003TriggerOff(m_jdkSerialHandle);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// The result buffer has DEVICE_RESPONSE_BUFFER_LEN bytes. strResults keeps its earlier
        /// value when no bytes come back, so callers should rely on the return value.
        /// </summary>
        public bool TriggerAndWait(ulong lTimeout, ref String strResults)
        {
            try
            {
                byte[] bResult = new byte[MelleRenUtil.DEVICE_RESPONSE_BUFFER_LEN];
                int iLen;
                bool result = false;
                mDataReceivedMutex.WaitOne();
                try
                {
                    if (JdkSdkIE1003IsConnected(m_jdkSerialHandle, 2000) == 1)
                    {
                        // The timeout is narrowed from ulong to int. The result is ASCII-decoded
                        // only when bytes came back, and the call returns true only when the
                        // native call reports 1.
                        int nRet = JdkSdkIE1003TriggerAndWait(m_jdkSerialHandle, bResult, bResult.Length, out iLen,
                                                                        (int)lTimeout);

                        if (iLen > 0)
                        {
                            System.Text.ASCIIEncoding asciiEncoding = new System.Text.ASCIIEncoding();
                            strResults = asciiEncoding.GetString(bResult, 0, iLen);
                        }
                        result = (nRet == 1);
                    }
                    else
                        result = false;
                }
                catch (Exception)
                {
                }
                // If an exception was caught inside, result still holds false and is returned
                // after the mutex is released.
                mDataReceivedMutex.ReleaseMutex();
                return result;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Sends through SendBytesToDevice with the same arguments.
        /// </summary>
        public bool SendCommand(String sCommand, int nTimeoutInMs, ref String sResults)
        {
            return SendBytesToDevice(sCommand, nTimeoutInMs, ref sResults);
        }

        /// <summary>
        /// With a positive timeout the command is sent under the mutex, and the call waits until
        /// the device replies with "\r\n#&gt;" or the timeout ends. With zero or a negative timeout
        /// it only sends, with a fixed 500 ms limit, takes no mutex and reads no reply.
        /// </summary>
        public bool SendBytesToDevice(String bCommand, int nTimeoutInMs, ref String sResults)
        {
            int nResult;
            int nResponseLen;
            byte[] response = new byte[MelleRenUtil.DEVICE_RESPONSE_BUFFER_LEN];
            System.Text.ASCIIEncoding asciiEncoding = new System.Text.ASCIIEncoding();

            // The command text goes through CHHPProtocol's converter before sending, so the bytes
            // on the line are whatever that converter produces.
            byte[] bByteArray = CHHPProtocol.ConvertStringToByteArray(bCommand, true);
            if (nTimeoutInMs > 0)
            {
                nResult = 0;
                nResponseLen = 0;
                mDataReceivedMutex.WaitOne();
                try
                {
                    nResult = JdkSdkIE1003SendDataAndWaitForResponse(m_jdkSerialHandle, bByteArray, bByteArray.Length, "\r\n#>", nTimeoutInMs, response,
                                                            response.Length, out nResponseLen);
                }
                catch (Exception e)
                {
                    sResults = e.Message;
                }
                mDataReceivedMutex.ReleaseMutex();

                // Success is judged only by whether any response bytes came back. nResult is not
                // checked, so a reply that arrives after a native error code still counts as
                // success.
                if (nResponseLen > 0)
                {
                    sResults = asciiEncoding.GetString(response, 0, nResponseLen);
                    return true;
                }
                return false;
            }
            else
            {
                nResult = JdkSdkIE1003SendBytesToDevice(m_jdkSerialHandle, bByteArray, bByteArray.Length, 500);

                // Without a reply wait, any positive native result counts as sent.
                if (nResult <= 0)
                    return false;
                return true;
            }
        }

        /// <summary>
        /// This overload and those below it that return false or fixed text do no device I/O. Out
        /// parameters are set only so the methods compile.
        /// </summary>
        public bool GetImage(ref System.Drawing.Image bmData, TImageType imageType,
                                                    bool bIsInverted, int nPictureID, IntPtr pSetRange, IntPtr pSetPos)
        {
            return false;
        }

        public bool GetImage(IntPtr nImageData, int nInputBuffer, out int nNumberRead, TImageType imageType,
                                                    bool bIsInverted, int nPictureID, ref String sResults, IntPtr pSetRange, IntPtr pSetPos)
        {
            nNumberRead = 0;
            return false;
        }

        public bool FlashDevice(String strPort, String sFilename, bool isRom,
                                                ref String sResults, IntPtr pSetRangeCB, IntPtr pSetPosCB)
        {
            return false;
        }

        public bool LoadSecurityFirmware(String strPort, String sFilename, ref String sResults, IntPtr pSetRangeCB, IntPtr pSetPosCB)
        {
            return false;
        }

        public bool GetAllSettings(ref String strResults)
        {
            strResults = "NA";
            return false;
        }

        public bool LoadCustomDefaultCmd(String strCmd, IntPtr pSetRangeCB, IntPtr pSetPosCB)
        {
            return false;
        }

        /// <summary>
        /// The revision text comes from CMelleRenRevision, and this call always reports success.
        /// </summary>
        public bool GetMelleRenRevision(ref String strRevision)
        {
            strRevision = CMelleRenRevision.GetRevision();
            return true;
        }
        #region Virtual Functions. implemented over WIN32/CE IO Port API

        public bool VerifyHistogram(String pszFileName)
        {
            return false;
        }


        /// <summary>
        /// Reads up to nCount bytes into the unmanaged buffer at nOffset and returns how many were
        /// read, which is 0 on any exception. The buffer must hold nOffset + nCount bytes, because
        /// that many can be written back.
        /// </summary>
        public int ReadBytesFromDevice(IntPtr nData, int nOffset, int nCount, int nReadTimeoutInMs)
        {
            int nNumberRead = 0;

            try
            {
                byte[] readBytes = new byte[nCount];
                nNumberRead = 0;
                mDataReceivedMutex.WaitOne();
                try
                {
                    if (nOffset == 0)
                    {
                        // At offset 0 all nCount bytes are copied out even after a short read.
                        // Bytes past the read count are zeros from the new array.
                        nNumberRead = (int)JdkCommRead(m_jdkSerialHandle, readBytes, (uint)nCount, (UInt32)nReadTimeoutInMs);
                        Marshal.Copy(readBytes, 0, nData, nCount);
                    }
                    else
                    {
                        // we want to append..
                        byte[] existingBytes = new byte[nCount + nOffset];

                        // Example: with offset 10, count 5 and 3 bytes read, the first 10 bytes
                        // are copied out, positions 10 to 12 get the new data, positions 13 and 14
                        // stay zero, and all 15 bytes are written back.
                        Marshal.Copy(nData, existingBytes, 0, nOffset);

                        nNumberRead = (int)JdkCommRead(m_jdkSerialHandle, readBytes, (uint)nCount, (UInt32)nReadTimeoutInMs);
                        // If nothing is read on this path, the caller's buffer is left as it was.
                        if (nNumberRead > 0)
                        {
                            Array.Copy(readBytes, 0, existingBytes, nOffset, nNumberRead);
                            Marshal.Copy(existingBytes, 0, nData, (nOffset + nCount));
                        }

                    }
                }
                catch (Exception)
                {
                }

                mDataReceivedMutex.ReleaseMutex();
                return nNumberRead;
            }
            catch
            {
                return nNumberRead;
            }
        }

        /// <summary>
        /// Reads the SDK's queued-byte count with no mutex, so a timer tick can consume those bytes
        /// right after this returns.
        /// </summary>
        public int BytesToRead()
        {
            return (int)JdkCommGetDataAvailableCount(m_jdkSerialHandle);
        }

        /// <summary>
        /// The flush waits up to 300 ms. Its result is ignored, and it takes no mutex.
        /// </summary>
        public void FlushBuffer()
        {
            JdkCommFlush(m_jdkSerialHandle, 300);
        }
        #endregion
        public bool GetImageSize(ref int width, ref int height)
        {
            return false;
        }

        public bool SetupBarcodeWindow(int nWindow, int nLeft, int nTop, int nWidth, int nHeight)
        {
            return false;
        }

        public bool SetupExposureWindow(int nExpWin, int nLeft, int nTop, int nRight, int nBottom, bool bRam)
        {
            return false;
        }

        public bool SendTubeLibraryToImager(ref int[] pROIRect, int nTotalTubeNum,
                                                               ref int[][] pTubeFeatures, String[] TubeName,
                                                                int nHighExposureValue, int nLowExposureValue, int nTolerancePixel)
        {
            return false;
        }

        public bool InitializeCamera()
        {
            return false;
        }

        public bool TakePicture(int nMode, int nExpNumber, bool bLight)
        {
            return false;
        }

        public bool LoadImage(byte[] nImageData, int nInputBuffer, TImageType imageType, bool bLowExposure, ref String sResults, IntPtr pSetRange, IntPtr pSetPos)
        {
            return false;
        }

        public bool GetImage(IntPtr nImageData, int nInputBuffer, out int nNumberRead, ref ImageInfo pImageInfo, ref String sResults, IntPtr pSetRange, IntPtr pSetPos)
        {
            nNumberRead = 0;
            return false;
        }

        public bool GetImage(IntPtr nImageData, int nInputBuffer, out int nNumberRead, TImageType imageType, String strShipCommand, ref String sResults, IntPtr pSetRange, IntPtr pSetPos)
        {
            nNumberRead = 0;
            return false;
        }

        /// <summary>
        /// Unlike the five-argument SetupBarcodeWindow overload, which returns false, this one
        /// reports success without any device I/O.
        /// </summary>
        public bool SetupBarcodeWindow(int nDecMode, int nLeft, int nTop, int nRight, int nBottom, bool bRam)
        {
            return true; // fake the command for Device_20
        }

        public bool GetBarcodeWindow(ref int nDecMode, ref int nLeft, ref int nTop, ref int nRight, ref int nBottom, bool bRam)
        {
            return false;
        }

        public bool GetExposureWindow(ref int nExpWin, ref int nLeft, ref int nTop, ref int nRight, ref int nBottom, bool bRam)
        {
            return false;
        }

        public bool SetupScenarioWindows(int nSceneID, int nWinWidth, int nWinHeight, int nLeft, int nTop, int nRows, int nColumns, int nSpaceX, int nSpaceY, bool bEnabled)
        {
            return false;
        }

        public bool GetScenarioWindows(ref String strSceneWindows)
        {
            return false;
        }

        public bool IntermecIscpSetBaudRate(int nBaudRate)
        {
            return false;
        }
    }
}
