/*
 * Drives a networked imaging device through a native SDK library: connecting by host and port or
 * by discovery, exchanging text commands, triggering, moving images and firmware, and reading or
 * writing decode and exposure windows. One socket handle is shared by every call: Connect sets it,
 * Disconnect clears it, and a 50 ms timer polls for unsolicited data and raises DataReceived while
 * it is nonzero. One mutex serializes that poll with most native exchanges, so a poll cannot take
 * bytes that belong to a command's reply. Most settings go out as text commands through
 * SendCommand, and its replies feed parsers such as GetImageSize. The image size it caches then
 * sizes the image buffers and the progress ranges in the image methods.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Drawing;
using System.Runtime.InteropServices;
using System.IO;
using DraviLix;
namespace MelleRen
{
    /// <summary>
    /// Implements the device interfaces over the native Ethernet SDK. Nearly every public method
    /// returns false on failure and reports its reason through a ref string instead of throwing,
    /// though SendTubeLibraryToImager has no catch of its own.
    /// </summary>
    public class CJADAKMVPSecureEthernet : EthernetIDevice, IDevice
    {
        /// <summary>
        /// Every import below binds to this one library, which P/Invoke loads on the first call
        /// into it rather than when the class is constructed.
        /// </summary>
        private const string DLLNAME = "MVPSdkSecureSocket.dll";

        #region dll import
        [DllImport(DLLNAME, CallingConvention = CallingConvention.Cdecl)]
        private static extern int JdkSdkMVPFindDevices(out int nNumDevices, StringBuilder deviceInfo);

        [DllImport(DLLNAME, CallingConvention = CallingConvention.Cdecl)]
        protected static extern uint JdkSdkMVPConnect(IntPtr pParams, uint nTimeoutMsecs);

        [DllImport(DLLNAME, CallingConvention = CallingConvention.Cdecl)]
        private static extern int JdkSdkMVPDisconnect(uint nHandle);

        [DllImport(DLLNAME, CallingConvention = CallingConvention.Cdecl)]
        private static extern int JdkSdkMVPSendCommand(uint nHandle, byte[] pszCmd, int nTimeoutMsecs, byte[] pszResponse, int nMaxResponseLen, out int pnResponseLen);

        [DllImport(DLLNAME, CallingConvention = CallingConvention.Cdecl)]
        private static extern int JdkSdkMVPSendBytesToDevice(uint nHandle, byte[] pInput, int nByteCount, int nTimeoutMsecs);

        [DllImport(DLLNAME, CallingConvention = CallingConvention.Cdecl)]
        private static extern int JdkSdkMVPTriggerOn(uint nHandle);

        [DllImport(DLLNAME, CallingConvention = CallingConvention.Cdecl)]
        private static extern int JdkSdkMVPTriggerOff(uint nHandle);

        [DllImport(DLLNAME, CallingConvention = CallingConvention.Cdecl)]
        protected static extern int JdkSdkMVPIsConnected(uint nHandle, int nTimeoutMsecs);

        [DllImport(DLLNAME, CallingConvention = CallingConvention.Cdecl)]
        private static extern int JdkSdkMVPSendDataAndWaitForResponse(uint nHandle, byte[] pszCmd, string pszWaitResponse, int nTimeoutMsecs, byte[] pszResponse, int nMaxResponseLen, out int pnResponseLen);

        [DllImport(DLLNAME, CallingConvention = CallingConvention.Cdecl)]
        private static extern int JdkSdkMVPTriggerAndWait(UInt32 nHandle, byte[] pResultBuffer, int nBufferSize, out int pnResultLen, Int32 nTimeoutMsecs);

        [DllImport(DLLNAME, CallingConvention = CallingConvention.Cdecl)]
        private static extern int JdkSdkMVPGetImage(uint nHandle, ref ImageInfo pImgInfo, IntPtr pResultBuffer, int nBufferSize, out int pnResultLen, IntPtr pSetPosCB);

        [DllImport(DLLNAME, CallingConvention = CallingConvention.Cdecl)]
        private static extern int JdkSdkMVPGetFirmwareVersion(uint nHandle, string pszVersionBuffer, int nBufferSize, int nTimeoutMsecs);

        [DllImport(DLLNAME, CallingConvention = CallingConvention.Cdecl)]
        private static extern int JdkSdkMVPLoadFirmware( uint nHandle, string pszFilename, Char chIsRom, IntPtr pSetPosCB);

        [DllImport(DLLNAME, CallingConvention = CallingConvention.Cdecl)]
        private static extern int JdkSdkMVPLoadImage(uint nHandle, int nPictureId, string strCmd, byte[] pImageBuffer, uint nBufferSize, IntPtr pSetPosCB);

        [DllImport(DLLNAME, CallingConvention = CallingConvention.Cdecl)]
        protected static extern uint JdkCommOpenEthernet(IntPtr pDriverInfo);

        [DllImport(DLLNAME, CallingConvention = CallingConvention.Cdecl)]
        private static extern byte JdkCommCloseEthernet(uint nHandle);

        [DllImport(DLLNAME, CallingConvention = CallingConvention.Cdecl)]
        protected static extern uint JdkCommReadEthernet(uint nHandle, byte[] pInBuffer, uint nBytesRequested, uint nTimeoutMsec);

        [DllImport(DLLNAME, CallingConvention = CallingConvention.Cdecl)]
        protected static extern uint JdkCommGetDataAvailableCountEthernet(uint nHandle);

        [DllImport(DLLNAME, CallingConvention = CallingConvention.Cdecl)]
        protected static extern byte JdkCommFlushEthernet(uint nHandle, uint nTimeoutMsec);

        [DllImport(DLLNAME, CallingConvention = CallingConvention.Cdecl)]
        protected static extern uint JdkSdkMVPGetAvailableData(uint nHandle, byte[] pInBuffer, uint nBytesRequested);

        [DllImport(DLLNAME, CallingConvention = CallingConvention.Cdecl)]
        protected static extern int JdkSdkMVPProcess();

        #endregion


        /// <summary>
        /// 0 means not connected. The poll, TriggerAndWait, GetImageSize and SetupBarcodeWindow
        /// skip the device when it is 0; the other methods pass it to the native side as is.
        /// </summary>
        protected System.UInt32 m_jdkSocketHandle;
        /// <summary>
        /// Written only by ParseConnectionString; -1 and the empty string mean no string has been
        /// parsed yet.
        /// </summary>
        protected Int32 m_nCurrentPort = -1;
        protected string m_strCurrentIpAddr = "";
        /// <summary>
        /// Holds "host,port" built from the config block read back after the last successful
        /// Connect.
        /// </summary>
        protected string m_strConnectionSettings = "";
        
        private TDeviceType mType;
        /// <summary>
        /// A Mutex is owned by a thread, so each method releases it on the same thread that took
        /// it. The timer handler takes and releases it within a single tick.
        /// </summary>
        private System.Threading.Mutex mDataReceivedMutex;
        /// <summary>
        /// System.Timers.Timer raises Elapsed on thread-pool threads, so ticks can overlap each
        /// other and other calls; the mutex puts them in order.
        /// </summary>
        protected System.Timers.Timer myTimer;
        /// <summary>
        /// Cached sensor size in pixels; -1 means unknown. Filled lazily by GetImageSize and read
        /// by the image and window methods.
        /// </summary>
        private int nImageWidth;
        private int nImageHeight;

        public CJADAKMVPSecureEthernet(TDeviceType deviceType)
        {
            mType = deviceType;
            mDataReceivedMutex = new System.Threading.Mutex();
            myTimer = new System.Timers.Timer();
            // The timer runs from construction on, but each tick does nothing until a DataReceived
            // handler is attached and a connection exists.
            myTimer.Elapsed += new System.Timers.ElapsedEventHandler(On_DataReceived);
            myTimer.Interval = 50;
            myTimer.Enabled = true;
            nImageWidth = -1;
            nImageHeight = -1;
        }

        private MelleRenEventHandler mDataReceivedHandler;
        /// <summary>
        /// The custom accessors attach and detach handlers without a lock. If another thread swaps
        /// the delegate between the read and the write, CompareExchange returns the newer value,
        /// and the loop combines again from that value.
        /// </summary>
        public event MelleRenEventHandler DataReceived
        {
            add
            {
                MelleRenEventHandler xchg;
                MelleRenEventHandler handler = this.mDataReceivedHandler;
                do
                {
                    xchg = handler;
                    // CompareExchange stores the combined delegate only if the field still equals
                    // xchg. It always returns the value it found, which the while test compares
                    // with xchg.
                    handler = System.Threading.Interlocked.CompareExchange<MelleRenEventHandler>(ref this.mDataReceivedHandler, (MelleRenEventHandler)Delegate.Combine(xchg, value), handler);
                }
                while (handler != xchg);
            }
            remove
            {
                MelleRenEventHandler xchg;
                MelleRenEventHandler handler = this.mDataReceivedHandler;
                do
                {
                    xchg = handler;
                    handler = System.Threading.Interlocked.CompareExchange<MelleRenEventHandler>(ref this.mDataReceivedHandler, (MelleRenEventHandler)Delegate.Remove(xchg, value), handler);
                }
                while (handler != xchg);
            }
        }

        /// <summary>
        /// Only 1 enables polling; any other value stops it. Timer errors are swallowed and the
        /// result is always true.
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
        /// On each tick, and only when a handler is attached and the handle is nonzero, runs the
        /// native process step and drains up to 1000 bytes. It then hands them to the handler as
        /// ASCII text, where ASCIIEncoding turns each byte above 127 into '?'.
        /// </summary>
        protected void On_DataReceived(object sender, System.Timers.ElapsedEventArgs e)
        {
            mDataReceivedMutex.WaitOne();
            try
            {
                if ( mDataReceivedHandler != null )
                {
                    if (this.m_jdkSocketHandle != 0)
                    {
                        string strData;
                        // The 1000-byte buffer matches the request count at the read; bytes beyond
                        // that are left for the next tick.
                        byte[] byRetBuffer = new byte[1000];
                        int nBytesRead = 0;
                        JdkSdkMVPProcess();
                        nBytesRead = (int)JdkSdkMVPGetAvailableData(m_jdkSocketHandle, byRetBuffer, 1000);
                        if (nBytesRead > 0)
                        {
                            System.Text.ASCIIEncoding ascii = new System.Text.ASCIIEncoding();
                            strData = ascii.GetString(byRetBuffer, 0, nBytesRead);
                            // The handler runs on the timer thread while the mutex is held, so
                            // other calls on this object wait until it returns. Any exception it
                            // throws is swallowed by the catch below.
                            mDataReceivedHandler(strData);
                        }
                    }
                }
            }
            catch
            { 
            }

            mDataReceivedMutex.ReleaseMutex();
        }

        /// <summary>
        /// Expects exactly two tokens, host and port, separated by one comma or one space;
        /// "HOST,23" splits into ["HOST","23"]. "HOST, 23" turns into "HOST  23", which yields an
        /// empty middle token and is rejected.
        /// </summary>
        public bool Connect(String strParams, ref String strResults)
        {
            try
            {
                // A connect is attempted only after Disconnect reports success, so a native
                // disconnect result other than 1 blocks any new connection.
                if (false == Disconnect(ref strResults))
                {
                    return false;
                }
                strParams = strParams.Replace(',', ' ');
                strParams = strParams.ToUpper();

                string[] words = strParams.Split(' ');

                if (words.Length != 2)
                {
                    strResults = "Invalid Connections Paramaters";
                    return false;
                }
                SocketConfig Conn;
                Conn = new SocketConfig();
                Conn.nType = SocketType.TCP_CLIENT;
                Conn.strIpAddr = words[0];
                // Convert.ToUInt16 throws on a non-numeric port or one above 65535, and the outer
                // catch turns that into an "Exception:" result.
                Conn.nPort = Convert.ToUInt16(words[1]);

                // The config is copied to unmanaged memory for the native call and read back
                // afterwards, so the settings string is built from the block as it stands after
                // connecting.
                IntPtr pUnmanagedParams = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(SocketConfig)));
                Marshal.StructureToPtr(Conn, pUnmanagedParams, false);

                // Clearing the handle before taking the mutex makes any poll that runs during the
                // connect skip the device.
                m_jdkSocketHandle = 0;
                mDataReceivedMutex.WaitOne();

                try
                {
                    m_jdkSocketHandle = JdkSdkMVPConnect(pUnmanagedParams, 5000);
                    Conn = (SocketConfig)Marshal.PtrToStructure(pUnmanagedParams, typeof(SocketConfig));
                }
                catch (System.Exception ex)
                {
                    strResults = ex.Message;
                }
                mDataReceivedMutex.ReleaseMutex();
                // The block is freed only after the read-back above, since PtrToStructure reads
                // from it.
                Marshal.FreeHGlobal(pUnmanagedParams);

                // A handle still at 0 also covers a native exception. In that case the exception
                // text saved in the catch is replaced by "handle null".
                if (m_jdkSocketHandle == 0)
                {
                    strResults = "handle null";
                    return false;
                }

                m_strConnectionSettings = Conn.strIpAddr + "," + Conn.nPort;

                strResults = m_strConnectionSettings;
                // The poll restarts only after a handle is in place.
                myTimer.Start();

                return true;
            }
            catch(System.Exception ex)
            {
                strResults = "Exception:" + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// The handle is always cleared and polling always stopped, even when the native disconnect
        /// reports failure. Only a native result of 1 counts as success. The handle is closed under
        /// the mutex, so a poll never uses it while it closes.
        /// </summary>
        public bool Disconnect(ref String Results)
        {
            mDataReceivedMutex.WaitOne();
            try
            {
                // Runs even when the handle is already 0, as when Connect runs for the first time;
                // the native result alone then decides the return value.
                int nRet = JdkSdkMVPDisconnect(m_jdkSocketHandle);
                m_jdkSocketHandle = 0;
                myTimer.Stop();
                if (nRet != 1)
                    return false;
                return true;
            }
            finally
            {
                mDataReceivedMutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// Returns the count from the out parameter and ignores the native status code; deviceInfo
        /// receives the raw list.
        /// </summary>
        public int FindDevices(StringBuilder deviceInfo)
        {
            int nDevices = 0;
            int nValue = JdkSdkMVPFindDevices(out nDevices, deviceInfo);
            return nDevices;
        }

        /// <summary>
        /// Uses the same tokenizing rules as Connect but only stores the host and port in the m_
        /// fields. A bad port throws inside Convert and is turned into false.
        /// </summary>
        protected bool ParseConnectionString(string sParams)
        {
            try
            {
                sParams = sParams.Replace(',', ' ');
                sParams = sParams.ToUpper();
                string[] words = sParams.Split(' ');
                if (words.Length != 2)
                {
                    return false;
                }
                m_strCurrentIpAddr = words[0];
                m_nCurrentPort = Convert.ToUInt16(words[1]);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Parses only the first record of the list: records are split on '|' and fields on '@' as
        /// host@mac@port. For "A@B@23|C@D@24" the result is strIP "A", strMac "B", strPort "23".
        /// </summary>
        public bool FindFirstDevice(ref string strIP, ref string strMac, ref string strPort)
        {
            // 4096 characters is the capacity handed to the native side for the whole list.
            StringBuilder deviceInfo = new StringBuilder(4096);
            bool bRet = false;
            try
            {
                char[] nTokenField = { '|' };
                char[] nTokenSubField = { '@' };
                int nDevices = 0;
                int nValue = JdkSdkMVPFindDevices(out nDevices, deviceInfo);
                if (nDevices > 0)
                {
                    string[] strTokens = deviceInfo.ToString().Split(nTokenField);
                    string[] strSubTokens = strTokens[0].Split(nTokenSubField);
                    // With fewer than three fields the refs stay as passed and the method returns
                    // false.
                    if (strSubTokens.Length >= 3)
                    {
                        strIP = strSubTokens[0];
                        strPort = strSubTokens[2];
                        strMac = strSubTokens[1];
                        bRet = true;
                    }

                }
            }
            catch
            {

            }
            return bRet;
        }

        /// <summary>
        /// sParams is not used; the address comes from the first discovered device. If Connect
        /// fails, its message is left in sResults.
        /// </summary>
        public TAutoConnectState AutoConnect(String sParams, ref String sResults)
        {
            try
            {
                string strIP = "";
                string strMac = "";
                string strPort = "";

                if (FindFirstDevice(ref strIP, ref strMac, ref strPort))
                {
                    string strFinalParams;
                    // Rebuilt as "host,port" so that Connect's two-token parsing accepts it.
                    strFinalParams = strIP + "," + strPort;
                    if (this.Connect(strFinalParams, ref sResults))
                    {
                        return TAutoConnectState.AUTOCONNECT_COMPLETE;
                    }

                }
            }
            catch (Exception ex)
            {
                sResults = ex.Message;
            }

            return TAutoConnectState.AUTOCONNECT_FAILED;
        }

        public bool GetVersion(ref string sResults)
        {
            try
            {
                // An input of exactly "vision" short-circuits to success with an empty result and
                // no device traffic.
                if (sResults == "vision")
                {
                    sResults = "";
                    return true;
                }
                if (SendCommand("REVSOFT", 3000, ref sResults) == true)
                {
                    return true;
                }
                else
                {
                    sResults = "Get Device Version Failed:" + sResults;
                    return false;
                }
            }
            catch (System.Exception ex)
            {
                sResults = "Get Device Version Exception:" + ex.Message;
                return false;
            }
        }

        public TDeviceType GetDeviceType()
        {
            return mType;
        }

        /// <summary>
        /// Takes no mutex and checks no handle; true only when the native call returns 1. UnTrigger
        /// follows the same rule.
        /// </summary>
        public bool Trigger()
        {
            if (JdkSdkMVPTriggerOn(m_jdkSocketHandle) == 1)
            {
                return true;
            }
            return false;
        }

        public bool TriggerAndWait(ulong lTimeout, ref string strResults)
        {
            try
            {
                int pnResultLen = 0;
                byte[] pResultBuffer = new byte[DraviLix.MelleRenUtil.DEVICE_RESPONSE_BUFFER_LEN];


                // The unchecked cast keeps only the low 32 bits, so 4294967296 becomes 0 and
                // 4294967295 becomes -1.
                Int32 nTimeoutMsecs = (Int32)lTimeout;

                System.Text.ASCIIEncoding ascii = new System.Text.ASCIIEncoding();


                mDataReceivedMutex.WaitOne();
                try
                {
                    // With no connection the method returns false without a native call.
                    if (m_jdkSocketHandle != 0)
                    {
                        int nRet = JdkSdkMVPTriggerAndWait(m_jdkSocketHandle, pResultBuffer, pResultBuffer.Length, out pnResultLen, nTimeoutMsecs);
                        if (nRet == 1)
                        {
                            // A zero-length result leaves strResults exactly as the caller passed
                            // it.
                            if (pnResultLen > 0)
                            {
                                strResults = ascii.GetString(pResultBuffer, 0, pnResultLen);
                            }
                            // The mutex is released here before the early return; the release
                            // below serves the failure and exception paths.
                            mDataReceivedMutex.ReleaseMutex();
                            return true;
                        }
                    }
                }
                catch (Exception ex)
                {
                    strResults = ex.Message;
                }
                mDataReceivedMutex.ReleaseMutex();
                return false;

            }
            catch
            {
                return false;
            }
        }

        public bool UnTrigger()
        {
            if (JdkSdkMVPTriggerOff(m_jdkSocketHandle) == 1)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Takes no handle check, so it reaches the native side even when disconnected. A nonzero
        /// native result fills sResults from the response, but only 1 returns true: a result of 2
        /// fills the text and still returns false.
        /// </summary>
        public bool SendCommand(String sCommand, int nTimeoutInMs, ref String sResults)
        {
            int nReceived;
            int nRet;
            byte[] pResponseBuffer = new byte[DraviLix.MelleRenUtil.DEVICE_RESPONSE_BUFFER_LEN];

            mDataReceivedMutex.WaitOne();
            try
            {
                // The command string is converted by CHHPProtocol before sending, and the reply is
                // written into the DEVICE_RESPONSE_BUFFER_LEN buffer.
                nRet = JdkSdkMVPSendCommand(m_jdkSocketHandle, CHHPProtocol.ConvertStringToByteArray(sCommand, true), nTimeoutInMs, pResponseBuffer, pResponseBuffer.Length, out nReceived);
                if (nRet != 0)
                {
                    sResults = DraviLix.MelleRenUtil.ByteArrayToString(pResponseBuffer, nReceived, DraviLix.MelleRenUtil.BYTE_ARRAY_TO_STRING_FORMAT.ONLY_REPLACE_NUL);
                }
                else
                {
                    sResults = "";
                }
            }
            catch (Exception ex)
            {
                // An exception is forced to count as failure and its message becomes the result.
                nRet = 0;
                sResults = ex.Message;
            }
            mDataReceivedMutex.ReleaseMutex();
            if (nRet != 1)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// A positive timeout sends under the mutex and waits for a reply ending in "\r\n#";
        /// success means at least one reply byte, whatever the native status. A timeout of 0 or
        /// less sends without waiting or locking, succeeds when the native count is positive, and
        /// leaves sResults untouched.
        /// </summary>
        public bool SendBytesToDevice(String sCommand, int nTimeoutInMs, ref String sResults)
        {
            int nReceived;
            int nRet;
            byte[] pResponseBuffer = new byte[DraviLix.MelleRenUtil.DEVICE_RESPONSE_BUFFER_LEN];

            System.Text.ASCIIEncoding ascii = new System.Text.ASCIIEncoding();
            byte[] TxByteArray;
            TxByteArray = CHHPProtocol.ConvertStringToByteArray(sCommand, true);
            if (nTimeoutInMs > 0)
            {
                nRet = 0;
                mDataReceivedMutex.WaitOne();
                try
                {
                    nRet = JdkSdkMVPSendDataAndWaitForResponse(m_jdkSocketHandle, TxByteArray, "\r\n#", nTimeoutInMs, pResponseBuffer, pResponseBuffer.Length, out nReceived);
                }
                catch (Exception ex)
                {
                    // nReceived must be set on this path because the out argument is not assigned
                    // when the call throws; 0 sends the method down its failure branch.
                    nReceived = 0;
                    sResults = ex.Message;
                }
                mDataReceivedMutex.ReleaseMutex();
                if (nReceived > 0)
                {
                    sResults = ascii.GetString(pResponseBuffer, 0, nReceived);
                    return true;
                }
                else
                {
                    return false;
                }
            }
            else
            {
                nRet = JdkSdkMVPSendBytesToDevice(m_jdkSocketHandle, TxByteArray, TxByteArray.Length, nTimeoutInMs);
                if (nRet <= 0)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// strPort is not used. A non-null pSetRange is called once with the range 0 to 100, and
        /// pSetPos goes to the native loader for progress updates.
        /// </summary>
        public bool FlashDevice(string strPort, String sFilename, bool isRom, ref String sResults, IntPtr pSetRange, IntPtr pSetPos)
        {
            try
            {
                bool bRet = false;
                int nRet = 0;
                // The firmware target is sent as a single character chosen by isRom.
                char chIsRom = isRom ? '!' : '.'; // "." for RAM, and "!" for ROM
                SetRange pfnSetRange = null;

                if (!(pSetRange.Equals(IntPtr.Zero)))
                {
                    pfnSetRange = (SetRange)Marshal.GetDelegateForFunctionPointer(pSetRange, typeof(SetRange));
                    pfnSetRange(0, 100);
                }
                mDataReceivedMutex.WaitOne();
                nRet = 0;
                try
                {
                    nRet = JdkSdkMVPLoadFirmware(m_jdkSocketHandle, sFilename, chIsRom, pSetPos);
                }
                catch (Exception ex)
                {
                    sResults = ex.Message;
                }

                mDataReceivedMutex.ReleaseMutex();
                if (nRet == 1)
                {
                    // After a successful load the connection is dropped whatever Disconnect
                    // returns, and its message is then overwritten by the fixed success text.
                    Disconnect(ref sResults);
                    sResults = "Flash succeed. Please wait 30 seconds to reconnect";
                    bRet = true;
                }
                else
                {
                    sResults = "Flash failed";
                }
                return bRet;
            }
            catch (Exception ex)
            {
                sResults = "Exception: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Always returns false without contacting the device.
        /// </summary>
        public bool LoadSecurityFirmware(string strPort, String sFilename, ref String sResults, IntPtr pSetRangeCB, IntPtr pSetPosCB)
        {
            return false;
        }

        public bool GetAllSettings(ref String strResults)
        {
            try
            {
                // HELP returns all settings in one reply; putting a line break after each ';'
                // turns it into one setting per line.
                if (SendCommand("HELP", 5000, ref strResults))
                {
                    strResults = strResults.Replace(";", ";\r\n");
                    return true;
                }
                else
                {
                    strResults = "Get Settings Failed:" + strResults;
                    return false;
                }
            }
            catch (System.Exception ex)
            {
                strResults = "Get Settings Exception:" + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// The buffer holds width times height plus 10240 bytes, or three bytes per pixel plus
        /// 10240 for 24bpp. At 640x480 that is 317440 bytes, or 931840 for 24bpp. If the size query
        /// leaves both values at -1, the product is 1 and the buffer is 10241 bytes.
        /// </summary>
        public bool GetImage(ref Image bmData, TImageType imageType, bool bIsInverted, int nPictureID, IntPtr pSetRange, IntPtr pSetPos)
        {
            IntPtr pUnmanagedInputData = new IntPtr(0);
            try
            {
                bool bRet = false;

                int nNumBytesRead = 0;
                string sResults = "";


                // Queries the device only on first use; after that the cached size is reused.
                if (nImageWidth < 0 || nImageHeight < 0)
                {
                    GetImageSize(ref nImageWidth, ref nImageHeight);
                }

                int nInputBuffer = nImageWidth * nImageHeight + 10240;
                if (imageType == TImageType.BITMAP24bpp)
                {
                    nInputBuffer = nImageWidth * nImageHeight * 3 + 1024 * 10;
                }
                pUnmanagedInputData = Marshal.AllocHGlobal(nInputBuffer);

                // The unmanaged buffer is owned here and freed below whether or not the download
                // succeeds, and by the catch when the bytes do not decode.
                bRet = this.GetImage(pUnmanagedInputData, nInputBuffer, out nNumBytesRead, imageType, bIsInverted, nPictureID, ref sResults, pSetRange, pSetPos);

                if (bRet == true)
                {
                    byte[] byInputData = new byte[nNumBytesRead];
                    Marshal.Copy(pUnmanagedInputData, byInputData, 0, nNumBytesRead);
                    MemoryStream stream = new MemoryStream(byInputData, 0, nNumBytesRead);
                    // The MemoryStream is not disposed, since Image.FromStream needs its stream
                    // kept open for the image's lifetime.
                    bmData = Image.FromStream(stream);
                }
                Marshal.FreeHGlobal(pUnmanagedInputData);
                return bRet;
            }
            catch
            {
                Marshal.FreeHGlobal(pUnmanagedInputData);
                return false;
            }
        }

        /// <summary>
        /// nPictureID 1 sends image ID 1 in the mode set by bXmodem; 2 sets that mode with image ID
        /// -1; any other value clears bXmodem and keeps ID -1. Only BITMAP and JPEG are requested.
        /// Any other type returns false before the mutex is taken or the device is called.
        /// </summary>
        public bool GetImage(IntPtr nImageData, int nInputBuffer, out int nNumberRead, TImageType imageType, bool bIsInverted, int nPictureID, ref string sResults, IntPtr pSetRange, IntPtr pSetPos)
        {
            try
            {
                bool bRet = false;
                int nRet = 0;
                nNumberRead = 0;
                ImageInfo imgInfo = new ImageInfo();

                imgInfo.bAcquireImage = 0;

                if (bIsInverted == true)
                {
                    imgInfo.bInvert = 1;
                }
                else
                {
                    imgInfo.bInvert = 0;
                }

                imgInfo.bXmodem = 0;
                imgInfo.nImageID = -1;

                if (nPictureID < 2 && nPictureID > 0)
                {
                    imgInfo.nImageID = nPictureID;
                    imgInfo.bXmodem = 1;
                }
                else if (nPictureID == 2)
                {
                    imgInfo.bXmodem = 1;
                }

                SetRange pfnSetRange = null;
                if (!(pSetRange.Equals(IntPtr.Zero)))
                {
                    pfnSetRange = (SetRange)Marshal.GetDelegateForFunctionPointer(pSetRange, typeof(SetRange));
                    // Progress is first set to 0..100, and JPEG then narrows it to 0..20.
                    pfnSetRange(0, 100);
                }
                if (imageType == TImageType.BITMAP)
                {
                    imgInfo.nFormat = ImageFormat.JDK_BITMAP;
                }
                else if (imageType == TImageType.JPEG)
                {
                    imgInfo.nFormat = ImageFormat.JDK_JPEG;
                    if (pfnSetRange != null)
                    {
                        pfnSetRange(0, 20);
                    }
                }
                else
                {
                    return false;
                }

                mDataReceivedMutex.WaitOne();
                nNumberRead = 0;
                try
                {
                    nRet = JdkSdkMVPGetImage(m_jdkSocketHandle, ref imgInfo, nImageData, nInputBuffer, out nNumberRead, pSetPos);
                     
                }
                catch (System.Exception ex)
                {
                    sResults = ex.Message;
                }
                mDataReceivedMutex.ReleaseMutex();

                // The native code is appended to whatever sResults held, so a success after an
                // empty start reads "1Get image successfully". A native exception gives its
                // message followed by "0".
                sResults += nRet;
                if (nRet == 1)
                {
                    bRet = true;
                    sResults += "Get image successfully";
                }
                return bRet;
            }
            catch (System.Exception ex)
            {
                nNumberRead = -1;
                sResults += ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Reports this library's own revision without device traffic.
        /// </summary>
        public bool GetMelleRenRevision(ref string strRevision)
        {
            strRevision = CMelleRenRevision.GetRevision();
            return true;
        }

        /// <summary>
        /// Always returns false without contacting the device.
        /// </summary>
        public bool LoadCustomDefaultCmd(string strCmd, IntPtr pSetRangeCB, IntPtr pSetPosCB)
        {
            return false;
        }

        /// <summary>
        /// Takes a mode-2 snapshot with exposure 1000 and no light, then downloads it as a bitmap
        /// with picture ID -1. It passes when MelleRenUtil.IsBadImage reports false. A non-empty
        /// prefix saves the image as prefix plus ".bmp" whatever the check found. An exception
        /// returns the bRet value reached so far.
        /// </summary>
        public bool VerifyHistogram(string pszFileNamePrefix)
        {
            bool bRet = false;
            try
            {
                Image img = null;

                bRet = TakePicture(2, 1000, false);
                if (bRet == true)
                {
                    bRet = GetImage(ref img, TImageType.BITMAP, false, -1, IntPtr.Zero, IntPtr.Zero);
                    if (bRet)
                    {
                        bRet = !MelleRenUtil.IsBadImage((Bitmap)img, pszFileNamePrefix);
                        if (pszFileNamePrefix != "")
                        {
                            img.Save(pszFileNamePrefix + ".bmp");
                        }
                    }
                }
                return bRet;
            }
            catch
            {
                return bRet;
            }
        }

        /// <summary>
        /// With offset 0 all nCount bytes of the read buffer are copied to nData. With an offset,
        /// the first nOffset bytes at nData are kept, the new bytes follow them, and nOffset+nCount
        /// bytes are written back. For offset 4, count 10 and 6 bytes read, positions 0-3 are kept,
        /// 4-9 get data and 10-13 become zero. The caller's buffer must hold nOffset+nCount bytes.
        /// </summary>
        public int ReadBytesFromDevice(IntPtr nData, int nOffset, int nCount, int nReadTimeoutInMs)
        {
            int nNumberRead = 0;

            try
            {
                byte[] byInputData = new byte[nCount];

                mDataReceivedMutex.WaitOne();
                try
                {
                    if (nOffset == 0)
                    {
                        nNumberRead = (int)JdkCommReadEthernet(m_jdkSocketHandle, byInputData, (uint)nCount, (uint)nReadTimeoutInMs);
                        Marshal.Copy(byInputData, 0, nData, nCount);
                    }
                    else
                    {
                        byte[] byOutputData = new byte[nCount + nOffset];
                        Marshal.Copy(nData, byOutputData, 0, nOffset);
                        nNumberRead = (int)JdkCommReadEthernet(m_jdkSocketHandle, byInputData, (uint)nCount, (uint)nReadTimeoutInMs);
                        // A read of 0 bytes with an offset leaves the caller's buffer untouched.
                        if (nNumberRead > 0)
                        {
                            System.Array.Copy(byInputData, 0, byOutputData, nOffset, nNumberRead);
                            Marshal.Copy(byOutputData, 0, nData, nOffset + nCount);
                        }
                    }
                }
                catch (Exception)
                {
                    nNumberRead = 0;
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
        /// Takes no mutex, so a poll tick may drain the bytes counted here before the caller reads
        /// them.
        /// </summary>
        public int BytesToRead()
        {
            return (int)JdkCommGetDataAvailableCountEthernet(m_jdkSocketHandle);
        }

        public void FlushBuffer()
        {
            // Waits up to 300 ms; the native result is discarded.
            JdkCommFlushEthernet(m_jdkSocketHandle, 300);
        }

        /// <summary>
        /// Returns the index of the first ASCII digit, or -1 when there is none; "X640" gives 1.
        /// </summary>
        private int FindFirstDigit(string strData)
        {
            for (int i = 0; i < strData.Length; i++)
            {
                string strChar = strData.Substring(i, 1);
                char c = System.Convert.ToChar(strChar);
                if (c >= '0' && c <= '9')
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Queries IMGMAXX and then IMGMAXY, taking everything from the first digit to the end of
        /// each reply; "X640" parses as 640. Convert.ToInt32 accepts trailing whitespace, but any
        /// other trailing text throws, and the method returns false without updating the cache. The
        /// result is true only once the height has been parsed, though the width may already have
        /// changed.
        /// </summary>
        public bool GetImageSize(ref int width, ref int height)
        {
            try
            {
                string sResults = "";
                string strValue;
                bool bRet = false;
                if (m_jdkSocketHandle != 0)
                {

                    if (SendCommand("IMGMAXX", 2000, ref sResults))
                    {
                        int nStart = FindFirstDigit(sResults);
                        int nLength;
                        // nStart > 0 means the reply needs at least one character before the
                        // digits. A reply that starts with a digit is not parsed.
                        if (nStart > 0)
                        {
                            nLength = sResults.Length;
                            strValue = sResults.Substring(nStart, nLength - nStart);
                            width = System.Convert.ToInt32(strValue);
                        }
                        sResults = "";
                        if (SendCommand("IMGMAXY", 2000, ref sResults))
                        {
                            nStart = FindFirstDigit(sResults);
                            if (nStart > 0)
                            {
                                nLength = sResults.Length;
                                strValue = sResults.Substring(nStart, nLength - nStart);
                                height = System.Convert.ToInt32(strValue);
                                bRet = true;
                            }
                        }
                    }
                }
                // The refs are copied into the cache whatever happened. Callers that pass the
                // cache fields keep their old values when parsing fails, but an outside caller's
                // starting values become the cached size.
                nImageWidth    = width;
                nImageHeight   = height;
                return bRet;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Accepts windows 1 to 4 only and needs a live handle. Window 3 sends "BARWN3 " followed
        /// by the rectangle text from JDKROI2String.
        /// </summary>
        public bool SetupBarcodeWindow(int nWindow, int nLeft, int nTop, int nWidth, int nHeight)
        {
            if (nWindow <= 0 || nWindow > 4)
            {
                return false;
            }

            if (m_jdkSocketHandle == 0)
                return false;

            int[] nRect = new int[4];
            string sResults = "";
            nRect[0] = nLeft;
            nRect[1] = nTop;
            nRect[2] = nWidth;
            nRect[3] = nHeight;

            string cmd = "BARWN" + System.Convert.ToString(nWindow) + " " + DraviLix.MelleRenUtil.JDKROI2String(nRect, true);
            return SendCommand(cmd, 2000, ref sResults);
        }

        /// <summary>
        /// The exposure-window index goes first with EXPROIE, and nothing else is sent if it fails.
        /// When the size is known and the region fits inside the image, the region is first reset
        /// to the full frame. The requested one is then sent as origin plus size, so left 10 and
        /// right 110 become EXPROIW 100. A region outside the image returns the EXPROIE result
        /// without sending the region.
        /// </summary>
        public bool SetupExposureWindow(int nExpWin, int nLeft, int nTop, int nRight, int nBottom, bool bRam)
        {
            try
            {
                bool bRet = false;
                string sResults = "";
                string strCmd;
                string strRam;
                if (bRam)
                {
                    strRam = "!";
                }
                else
                {
                    strRam = ".";
                }
                strCmd = "EXPROIE " + nExpWin + strRam;
                bRet = SendCommand(strCmd, 2000, ref sResults);
                if (bRet == true)
                {
                    if (nImageWidth < 0 || nImageHeight < 0)
                    {
                        GetImageSize(ref nImageWidth, ref nImageHeight);
                    }
                    if (nImageWidth > 0 || nImageHeight > 0)
                    {
                        if (nLeft >= 0 && nTop >= 0 && nRight <= (nImageWidth) && nBottom <= (nImageHeight))
                        {
                            // The full-frame reset uses width-1 and height-1 as the size, and its
                            // command results are ignored.
                            strCmd = "EXPROIX 0" + strRam;
                            SendCommand(strCmd, 2000, ref sResults);
                            int nAdjustSize = nImageWidth - 1;
                            strCmd = "EXPROIW " + nAdjustSize + strRam;
                            SendCommand(strCmd, 2000, ref sResults);
                            strCmd = "EXPROIY 0" + strRam;
                            SendCommand(strCmd, 2000, ref sResults);
                            nAdjustSize = nImageHeight - 1;
                            strCmd = "EXPROIH " + nAdjustSize + strRam;
                            SendCommand(strCmd, 2000, ref sResults);
                        }
                        else
                        {
                            return bRet;
                        }
                    }
                    // Each step runs only if the one before succeeded, in the order X, W, Y, H.
                    // GetExposureWindow reads them back in the order X, Y, W, H.
                    strCmd = "EXPROIX " + nLeft + strRam;
                    bRet = SendCommand(strCmd, 2000, ref sResults);
                    if (bRet == true)
                    {
                        int width = nRight - nLeft;
                        strCmd = "EXPROIW " + width + strRam;
                        bRet = SendCommand(strCmd, 2000, ref sResults);
                        if (bRet == true)
                        {
                            strCmd = "EXPROIY " + nTop + strRam;
                            bRet = SendCommand(strCmd, 2000, ref sResults);
                            if (bRet == true)
                            {
                                int height = nBottom - nTop;
                                strCmd = "EXPROIH " + height + strRam;
                                bRet = SendCommand(strCmd, 2000, ref sResults);
                            }
                        }
                    }
                }
                return bRet;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Uploads settings in a fixed order: ROI, high exposure, low exposure, tolerance, then a
        /// feature and a name command per tube, and last the tube count. Each step runs only after
        /// the one before succeeds. There is no catch, so arrays shorter than nTotalTubeNum throw
        /// to the caller.
        /// </summary>
        public bool SendTubeLibraryToImager(ref int[] pROIRect, int nTotalTubeNum, ref int[][] pTubeFeatures, string [] TubeName, int nHighExposureValue, int nLowExposureValue, int nTolerancePixel)
        {
            bool bRet = false;
            string sCommand;
            string sResults = "";
            if (nTotalTubeNum != 0)
            {
                sCommand = "JTIROI" + " " + DraviLix.MelleRenUtil.JDKROI2String(pROIRect, true);
                bRet = SendCommand(sCommand, 2000, ref sResults);
                if (bRet == true)
                {
                    sCommand = "JTIHEO " + nHighExposureValue;
                    bRet = SendCommand(sCommand, 2000, ref sResults);
                    if (bRet == true)
                    {
                        sCommand = "JTILEO " + nLowExposureValue;
                        bRet = SendCommand(sCommand, 2000, ref sResults);
                        if (bRet == true)
                        {
                            sCommand = "JTITOL " + nTolerancePixel;
                            bRet = SendCommand(sCommand, 2000, ref sResults);
                            if (bRet == true)
                            {
                                for (int i = 0; i < nTotalTubeNum; i++)
                                {
                                    // The index is written as two digits, so tube 7 is "07" and
                                    // tube 12 is "12" for indices 0 to 99.
                                    int nHighDigit = i / 10;
                                    int nLowDigit = i % 10;

                                    sCommand = "JTIF" + Convert.ToString(nHighDigit) + Convert.ToString(nLowDigit) + " " + DraviLix.MelleRenUtil.JDKFeatures2String(pTubeFeatures[i]);
                                    bRet = SendCommand(sCommand, 2000, ref sResults);
                                    if (bRet == false)
                                    {
                                        break;
                                    }
                                    sCommand = "JTIN" + Convert.ToString(nHighDigit) + Convert.ToString(nLowDigit) + " " + TubeName[i];
                                    bRet = SendCommand(sCommand, 2000, ref sResults);
                                    if (bRet == false)
                                    {
                                        break;
                                    }
                                }
                                if (bRet == true)
                                {
                                    sCommand = "JTINUM " + nTotalTubeNum;
                                    bRet = SendCommand(sCommand, 2000, ref sResults);
                                    return bRet;
                                }
                            }
                        }
                    }
                }
            }
            // Reached when the count is 0 or any step fails. It resets the count to zero and
            // returns that command's result, not the result of the failed step.
            sCommand = "JTINUM 0.";
            bRet = SendCommand(sCommand, 2000, ref sResults);
            return bRet;
        }

        /// <summary>
        /// Always returns true; no device setup is needed here.
        /// </summary>
        public bool InitializeCamera()
        {
            return true;
        }

        /// <summary>
        /// Mode 2 saves the exposure mode, sets mode 0, snaps with exposure nExpNumber and light on
        /// or off, then restores the saved mode if it was parsed. Any other mode sends "IMGSNAP
        /// P=1" and ignores nExpNumber and bLight. Only the snapshot command's result is returned.
        /// </summary>
        public bool TakePicture(int nMode, int nExpNumber, bool bLight)
        {
            bool bRet = false;
             try
             {
                string sReceived = "";
                string sCommand;
                int nSavedExpMode = -1;
                if (nMode == 2)
                {
                    SendCommand("EXPMODE%", 2000, ref sReceived);
                    if (sReceived.Contains("#"))
                    {
                        int nStart;
                        int nEnd;
                        // The saved mode is the text between the first '#' and the first '\r', so
                        // "#3\r\n" gives 3. A reply with no '\r' after the '#' makes Substring
                        // throw, and the method returns false before any snapshot.
                        nStart = sReceived.IndexOf('#') + 1;
                        nEnd = sReceived.IndexOf('\r');
                        sCommand = sReceived.Substring(nStart, (nEnd - nStart));
                        nSavedExpMode = System.Convert.ToInt32(sCommand);
                    }
                    SendCommand("EXPMODE 0!", 2000, ref sReceived);
                    if (bLight)
                    {
                        sCommand = "IMGSNAP P=2 E=" + nExpNumber.ToString() + " L=1";
                    }
                   else
                    {
                        sCommand = "IMGSNAP P=2 E=" + nExpNumber.ToString() + " L=0";
                    }

                    bRet = SendCommand(sCommand, 2000, ref sReceived);
                    if (nSavedExpMode >= 0)
                    {
                        sCommand = "EXPMODE " + nSavedExpMode + "!";
                        SendCommand(sCommand, 2000, ref sReceived);
                    }

                }
                else
                {
                    sCommand = "IMGSNAP P=1";
                    bRet = SendCommand(sCommand, 1000, ref sReceived);
                }
                return bRet;
             }
            catch
             {
                return bRet;
             }
        }

        /// <summary>
        /// Picks the picture slot from type and exposure: BITMAP uses 2 for low exposure and 3
        /// otherwise, and any other type uses 0 for low and 1 otherwise. sResults ends up holding
        /// only the fixed success or failure text, so a native exception's message does not
        /// survive.
        /// </summary>
        public bool LoadImage(byte[] nImageData, int nInputBuffer, TImageType imageType, bool bLowExposure, ref String sResults, IntPtr pSetRange, IntPtr pSetPos)
        {
            bool bRet = false;
            try
            {
                int nPicId;
                SetRange pfnSetRange = null;

                if (!(pSetRange.Equals(IntPtr.Zero)))
                {
                    pfnSetRange = (SetRange)Marshal.GetDelegateForFunctionPointer(pSetRange, typeof(SetRange));
                    pfnSetRange(0, 100);
                }

                if (imageType == TImageType.BITMAP)
                {
                    if (bLowExposure == true)
                    {
                        nPicId = 2;
                    }
                    else
                    {
                        nPicId = 3;
                    }
                }
                else
                {
                    if (bLowExposure == true)
                    {
                        nPicId = 0;
                    }
                    else
                    {
                        nPicId = 1;
                    }
                }

                int nRet = 0;
                mDataReceivedMutex.WaitOne();
                try
                {
                    nRet = JdkSdkMVPLoadImage(m_jdkSocketHandle, nPicId, null, nImageData, (uint)nInputBuffer, pSetPos);
                }
                catch (Exception ex)
                {
                    sResults = ex.Message;
                }
                mDataReceivedMutex.ReleaseMutex();

                if (nRet == 1)
                {
                    bRet = true;
                    sResults = "Load image successfully";
                }
                else
                {
                    sResults = "Load image fails";
                }

                return bRet;
            }
            catch
            {
                sResults = "Exception";
                return bRet;
            }
        }

        /// <summary>
        /// The caller builds the ImageInfo, and it is passed by reference, so the native call's
        /// writes land in the caller's copy. Progress is first set to 0..50. For bitmaps it is then
        /// reset to the image's share of the buffer in percent: 640x480 into 317440 bytes gives
        /// 30720000/317440, which is 96.
        /// </summary>
        public bool GetImage(IntPtr nImageData, int nInputBuffer, out int nNumberRead, ref ImageInfo pImageInfo, ref string sResults, IntPtr pSetRange, IntPtr pSetPos)
        {
            bool bRet = false;
            int nRet = 0;
            nNumberRead = 0;
            int nInputBufferPercentage = 100; // Gets complete image by default 
            try
            {
                SetRange pfnSetRange = null;

                if (!(pSetRange.Equals(IntPtr.Zero)))
                {
                    pfnSetRange = (SetRange)Marshal.GetDelegateForFunctionPointer(pSetRange, typeof(SetRange));
                    pfnSetRange(0, 50);
                }
                if (pImageInfo.nFormat == ImageFormat.JDK_BITMAP)
                {
                    if (nImageWidth < 0 || nImageHeight < 0)
                    {
                        GetImageSize(ref nImageWidth, ref nImageHeight);
                    }
                    if (nImageWidth > 0 && nImageHeight > 0)
                    {
                        nInputBufferPercentage = ((nImageWidth * nImageHeight) * 100) / nInputBuffer;
                    }
                    else
                    {
                        nInputBufferPercentage = 100;
                    }
                    if (pfnSetRange != null)
                    {
                        pfnSetRange(0, nInputBufferPercentage);
                    }
                }

                mDataReceivedMutex.WaitOne();
                nNumberRead = 0;
                try
                {
                    nRet = JdkSdkMVPGetImage(m_jdkSocketHandle, ref pImageInfo, nImageData, nInputBuffer, out nNumberRead, pSetPos);
                }
                catch (System.Exception ex)
                {
                    sResults = ex.Message;
                }
                mDataReceivedMutex.ReleaseMutex();

                sResults += nRet;
                if (nRet == 1)
                {
                    bRet = true;
                    sResults += "Get image successfully";
                }
            }
            catch (System.Exception ex)
            {
                // On an exception nNumberRead keeps the value it had when the exception was
                // thrown, and the method returns false.
                sResults += ex.Message;
            }
            return bRet;
        }

        /// <summary>
        /// Asks for the image through a caller-supplied ship command instead of the fixed fields.
        /// JPEG requests quality 75 with progress 0..50, and bitmaps get a progress range computed
        /// from the cached size as in the overload above. The bitmap branch leaves nFormat at
        /// whatever new ImageInfo() holds.
        /// </summary>
        public bool GetImage(IntPtr nImageData, int nInputBuffer, out int nNumberRead, TImageType imageType, string strShipCommand, ref string sResults, IntPtr pSetRange, IntPtr pSetPos)
        {
            try
            {
                bool bRet = false;
                int nRet = 0;
                int nInputBufferPercentage = 100; // Gets complete image by default 
                nNumberRead = 0;
                ImageInfo imgInfo = new ImageInfo();
                imgInfo.bAcquireImage = 0;
                SetRange pfnSetRange = null;

                if (!(pSetRange.Equals(IntPtr.Zero)))
                {
                    pfnSetRange = (SetRange)Marshal.GetDelegateForFunctionPointer(pSetRange, typeof(SetRange));
                }
                if (imageType == TImageType.BITMAP)
                {
                    if (nImageWidth < 0 || nImageHeight < 0)
                    {
                        GetImageSize(ref nImageWidth, ref nImageHeight);
                    }
                    if (nImageWidth > 0 && nImageHeight > 0)
                    {
                        nInputBufferPercentage = ((nImageWidth * nImageHeight) * 100) / nInputBuffer;
                    }
                    else
                    {
                        nInputBufferPercentage = 100;
                    }
                    if (pfnSetRange != null)
                    {
                        pfnSetRange(0, nInputBufferPercentage);
                    }
                }
                else if (imageType == TImageType.JPEG)
                {
                    imgInfo.nFormat = ImageFormat.JDK_JPEG;
                    imgInfo.nJpegQuality = 75;
                    if (pfnSetRange != null)
                    {
                        pfnSetRange(0, 50);
                    }
                }
                else
                {
                    return false;
                }

                imgInfo.bUseShipCommand = 1;
                // The command bytes from CHHPProtocol are turned back into text with
                // Encoding.Default so they fit the struct's string field.
                imgInfo.strImageShipCommand = Encoding.Default.GetString(CHHPProtocol.ConvertStringToByteArray(strShipCommand, true));

                mDataReceivedMutex.WaitOne();
                nNumberRead = 0;
                try
                {
                    nRet = JdkSdkMVPGetImage(m_jdkSocketHandle, ref imgInfo, nImageData, nInputBuffer, out nNumberRead, pSetPos);
                }
                catch (System.Exception ex)
                {
                    sResults = ex.Message;
                }
                mDataReceivedMutex.ReleaseMutex();

                sResults += nRet;
                if (nRet == 1)
                {
                    bRet = true;
                    sResults += "Get image successfully";
                }
                return bRet;
            }
            catch (System.Exception ex)
            {
                nNumberRead = -1;
                sResults += ex.Message;
                return false;
            }
        }

        /// <summary>
        /// The decode mode goes first with WINDECE. When the size is known, the window is reset to
        /// the full image using the width and height themselves, with results ignored. The
        /// requested edges then follow in the order left, right, top, bottom, stopping at the first
        /// failure. Unlike SetupExposureWindow, this method does no bounds check.
        /// </summary>
        public bool SetupBarcodeWindow(int nDecMode, int nLeft, int nTop, int nRight, int nBottom, bool bRam)
        {
            try
            {
                bool bRet = false;
                string sResults = "";
                string strCmd;
                string strRam;

                if (bRam)
                {
                    strRam = "!";
                }
                else
                {
                    strRam = ".";
                }

                strCmd = "WINDECE " + nDecMode + strRam;
                bRet = SendCommand(strCmd, 2000, ref sResults);
                if (bRet == true)
                {
                    if (nImageWidth < 0 || nImageHeight < 0)
                    {
                        GetImageSize(ref nImageWidth, ref nImageHeight);
                    }

                    if (nImageWidth > 0 || nImageHeight > 0)
                    {
                        strCmd = "WINDECL 0" + strRam;
                        SendCommand(strCmd, 2000, ref sResults);
                        strCmd = "WINDECR " + nImageWidth + strRam;
                        SendCommand(strCmd, 2000, ref sResults);
                        strCmd = "WINDECT 0" + strRam;
                        SendCommand(strCmd, 2000, ref sResults);
                        strCmd = "WINDECB " + nImageHeight + strRam;
                        SendCommand(strCmd, 2000, ref sResults);
                    }
                    strCmd = "WINDECL " + nLeft + strRam;
                    bRet = SendCommand(strCmd, 2000, ref sResults);

                    if (bRet == true)
                    {
                        strCmd = "WINDECR " + nRight + strRam;
                        bRet = SendCommand(strCmd, 2000, ref sResults);
                        if (bRet == true)
                        {
                            strCmd = "WINDECT " + nTop + strRam;
                            bRet = SendCommand(strCmd, 2000, ref sResults);
                            if (bRet == true)
                            {
                                strCmd = "WINDECB " + nBottom + strRam;
                                bRet = SendCommand(strCmd, 2000, ref sResults);
                            }
                        }
                    }
                }
                return bRet;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// bRam chooses the "%" or "?" query suffix. Each reply must be a whole integer for
        /// Convert.ToInt32, or the method returns false. Any refs already filled by then stay
        /// changed.
        /// </summary>
        public bool GetBarcodeWindow(ref int nDecMode, ref int nLeft, ref int nTop, ref int nRight, ref int nBottom, bool bRam)
        {
            try
            {
                bool bRet = false;
                string sResults = "";
                string strCmd;
                string strRam;

                if (bRam)
                {
                    strRam = "%";
                }
                else
                {
                    strRam = "?";
                }

                strCmd = "WINDECE" + strRam;
                bRet = SendCommand(strCmd, 1000, ref sResults);
                if (bRet == true)
                {
                    nDecMode = System.Convert.ToInt32(sResults);
                    strCmd = "WINDECL" + strRam;
                    bRet = SendCommand(strCmd, 1000, ref sResults);

                    if (bRet == true)
                    {
                        nLeft = System.Convert.ToInt32(sResults);
                        strCmd = "WINDECR" + strRam;
                        bRet = SendCommand(strCmd, 1000, ref sResults);
                        if (bRet == true)
                        {
                            nRight = System.Convert.ToInt32(sResults);
                            strCmd = "WINDECT" + strRam;
                            bRet = SendCommand(strCmd, 1000, ref sResults);
                            if (bRet == true)
                            {
                                nTop = System.Convert.ToInt32(sResults);
                                strCmd = "WINDECB" + strRam;
                                bRet = SendCommand(strCmd, 1000, ref sResults);
                                if (bRet == true)
                                {
                                    nBottom = System.Convert.ToInt32(sResults);
                                }
                            }
                        }
                    }
                }
                return bRet;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The device stores origin and size, so right and bottom are rebuilt as X+W and Y+H; X 10
        /// with W 100 gives right 110. This reverses the subtraction in SetupExposureWindow.
        /// </summary>
        public bool GetExposureWindow(ref int nExpWin, ref int nLeft, ref int nTop, ref int nRight, ref int nBottom, bool bRam)
        {
            try
            {
                bool bRet = false;
                string sResults = "";
                string strCmd;
                string strRam;

                if (bRam)
                {
                    strRam = "%";
                }
                else
                {
                    strRam = "?";
                }

                strCmd = "EXPROIE" + strRam;
                bRet = SendCommand(strCmd, 1000, ref sResults);
                if (bRet == true)
                {
                    nExpWin = System.Convert.ToInt32(sResults);

                    strCmd = "EXPROIX" + strRam;
                    bRet = SendCommand(strCmd, 1000, ref sResults);

                    if (bRet == true)
                    {
                        nLeft = System.Convert.ToInt32(sResults);

                        strCmd = "EXPROIY" + strRam;
                        bRet = SendCommand(strCmd, 1000, ref sResults);

                        if (bRet == true)
                        {
                            nTop = System.Convert.ToInt32(sResults);

                            strCmd = "EXPROIW" + strRam;
                            bRet = SendCommand(strCmd, 1000, ref sResults);

                            if (bRet == true)
                            {
                                nRight = System.Convert.ToInt32(sResults) + nLeft;

                                strCmd = "EXPROIH" + strRam;
                                bRet = SendCommand(strCmd, 1000, ref sResults);
                                if (bRet == true)
                                {
                                    nBottom = System.Convert.ToInt32(sResults) + nTop;
                                }
                            }
                        }
                    }
                }
                return bRet;
            }
            catch
            {
                return false;
            }
        }

        public bool SetupScenarioWindows(int nSceneID, int nWinWidth, int nWinHeight, int nLeft, int nTop, int nRows, int nColumns, int nSpaceX, int nSpaceY, bool bEnabled)
        {
            bool bRet = false;
            string sCommand;
            string sResults = "";
            string sEnable = "0";
            if (bEnabled == true)
                sEnable = "1";
            try
            {
                // Builds one command in which each value carries a letter tag. Scene 1 with a
                // 100x50 window at 10,20, 2 rows, 3 columns, spacing 5 and 6, enabled, gives
                // "SCENWIN 1N 100W 50H 10L 20T 2R 3C 5X 6Y 1E.".
                sCommand = "SCENWIN " + nSceneID + "N " + nWinWidth + "W " + nWinHeight +
                           "H " + nLeft + "L " + nTop + "T " + nRows + "R " + nColumns +
                           "C " + nSpaceX + "X " + nSpaceY + "Y " + sEnable + "E.";
                bRet = SendCommand(sCommand, 2000, ref sResults);
            }
            catch
            { }
            return bRet;
        }

        public bool GetScenarioWindows(ref string strSceneWindows)
        {
            bool bRet = false;
            try
            {
                // The positive timeout sends the raw text and waits for the "\r\n#" terminator.
                // The result is true when any reply byte arrives.
                bRet = SendBytesToDevice("#SCENWIN ?\r", 3000, ref strSceneWindows);
            }
            catch
            { }
            return bRet;
        }
        /// <summary>
        /// Always returns false; no command is sent.
        /// </summary>
        public bool IntermecIscpSetBaudRate(int nBaudRate)
        {
            return false;
        }

    }
}
