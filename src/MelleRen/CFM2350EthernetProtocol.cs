/*
 * Drives a device over a TCP socket through a native library. Connect parses an "address,port"
 * string, opens the socket and keeps the returned handle, which the command, trigger, image and
 * raw-read methods then pass to the library. A System.Timers.Timer fires every 50 ms, and
 * On_DataReceived moves any bytes waiting on the socket into the DataReceived event as ASCII text.
 * Most native exchanges run under one shared Mutex, so a timer poll cannot take bytes in the
 * middle of a command and its reply. Device settings are read and written as text commands through
 * SendCommand, and replies are parsed by splitting on ';', '.' and '!' and cutting off fixed-width
 * prefixes.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using System.Threading;
using System.Drawing;
using System.Timers;
using DraviLix;

namespace MelleRen
{
    /// <summary>
    /// Implements IDevice on top of the exported C functions declared below. All state lives in one
    /// socket handle, and a zero handle means no connection is open.
    /// </summary>
    public class CFM2350EthernetProtocol : EthernetIDevice, IDevice
    {
        //Inherrit the IDevice interface and provide the DLL wapper or protocol implementation
        //Each hardware device should be implemented in its own .CS or .VB file
        //Driver and DLL wrapper/declaration should be embedded in the .CS or .VB file
        #region Members
        private const String DLLNAME = "FM2350Ethernet.dll";
        /// <summary>
        /// Handle returned by JdkSdkFM2350Connect. It is 0 before Connect, after a failed connect
        /// and after Disconnect; the polling handler and SetupBarcodeWindow skip their work while
        /// it is 0.
        /// </summary>
        protected uint m_jdkSocketHandle = 0;
        /// <summary>
        /// Set only by ParseConnectionString, together with m_strCurrentIpAddr; -1 means no string
        /// has been parsed yet.
        /// </summary>
        protected int m_nCurrentPort = -1;
        protected String m_strCurrentIpAddr = "";
        /// <summary>
        /// Holds "address,port" as read back from the socket structure after a successful Connect,
        /// and is also returned to the caller as the result text.
        /// </summary>
        protected String m_strConnectionSettings = "";
        private TDeviceType mType;
        /// <summary>
        /// Serialises timer polling with command, trigger, image, flash and raw-read exchanges so
        /// that the two never read the same socket at once. A Mutex is owned by the thread that
        /// takes it and can be taken again by that thread.
        /// </summary>
        private Mutex mDataReceivedMutex;
        /// <summary>
        /// Polling timer whose Elapsed event runs On_DataReceived on a thread-pool thread.
        /// </summary>
        protected System.Timers.Timer myTimer;
        #endregion

        #region Protocol Declarations
        /// <summary>
        /// Fills deviceInfo with one record per device found. FindFirstDevice splits the records on
        /// '|' and the fields on '@'.
        /// </summary>
        [DllImport(DLLNAME, CallingConvention = CallingConvention.Cdecl, EntryPoint = "JdkSdkFM2350FindDevices_NoStruct")]
        private static extern int JdkSdkFM2350FindDevices_NoStruct(out int nNumDevices, StringBuilder deviceInfo);

        /// <summary>
        /// Takes a pointer to a marshalled SocketConfig and may write back into it; a return value
        /// of 0 means the connection failed.
        /// </summary>
        [DllImport(DLLNAME, CallingConvention = CallingConvention.Cdecl)]
        protected static extern UInt32 JdkSdkFM2350Connect(IntPtr pParams, UInt32 nTimeoutMsecs);

        [DllImport(DLLNAME, CallingConvention = CallingConvention.Cdecl)]
        private static extern int JdkSdkFM2350Disconnect(UInt32 nHandle);

        [DllImport(DLLNAME, CallingConvention = CallingConvention.Cdecl)]
        private static extern int JdkSdkFM2350SendCommand(UInt32 nHandle, String pszCmd, int nTimeoutMsecs,
                StringBuilder pszResponse, int nMaxResponseLen, out int pnResponseLen);

        [DllImport(DLLNAME, CallingConvention = CallingConvention.Cdecl)]
        private static extern int JdkSdkFM2350SendBytesToDevice(UInt32 nHandle, Byte[] pInput, int nByteCount, int nTimeoutMsecs); 

        [DllImport(DLLNAME, CallingConvention = CallingConvention.Cdecl)]
        private static extern int JdkSdkFM2350TriggerOn(UInt32 nHandle);

        [DllImport(DLLNAME, CallingConvention = CallingConvention.Cdecl)]
        private static extern int JdkSdkFM2350TriggerOff(UInt32 nHandle);

        [DllImport(DLLNAME, CallingConvention = CallingConvention.Cdecl)]
        protected static extern int JdkSdkFM2350IsConnected(UInt32 nHandle, int nTimeoutMsecs);

        [DllImport(DLLNAME, CallingConvention = CallingConvention.Cdecl)]
        private static extern int JdkSdkFM2350SendDataAndWaitForResponse(UInt32 nHandle, Byte[] pszCmd, String pszWaitResponse,
                int nTimeoutMsecs, Byte[] pszResponse, int nMaxResponseLen, out int pnResponseLen);

        [DllImport(DLLNAME, CallingConvention = CallingConvention.Cdecl)]
        private static extern int JdkSdkFM2350TriggerAndWait(UInt32 nHandle, Byte[] pResultBuffer, int nBufferSize,
			        out int pnResultLen, int nTimeoutMsecs);

        /// <summary>
        /// Writes the image into the caller's unmanaged buffer and reports progress through the
        /// pass-through pSetPosCB pointer.
        /// </summary>
        [DllImport(DLLNAME, CallingConvention = CallingConvention.Cdecl)]
        private static extern int JdkSdkFM2350GetImage(UInt32 nHandle, ref ImageInfo pImgInfo, IntPtr pResultBuffer,
                int nBufferSize, out int pnResultLen, IntPtr pSetPosCB);

        [DllImport(DLLNAME, CallingConvention = CallingConvention.Cdecl)]
        private static extern int JdkSdkFM2350GetFirmwareVersion(UInt32 nHandle, String pszVersionBuffer, int nBufferSize, int nTimeoutMsecs);

        [DllImport(DLLNAME, CallingConvention = CallingConvention.Cdecl)]
        private static extern int JdkSdkFM2350LoadFirmware(UInt32 nHandle, String pszFilename, Char chIsRom, IntPtr pSetPosCB);

        [DllImport(DLLNAME, CallingConvention = CallingConvention.Cdecl)]
        private static extern int JdkSdkFM2350LoadImage(UInt32 nHandle, int nPictureId, [MarshalAs(UnmanagedType.LPArray)] byte[] pImageBuffer,
                UInt32 nBufferSize, IntPtr pSetPosCB);

        [DllImport(DLLNAME, CallingConvention = CallingConvention.Cdecl)]
        protected static extern UInt32 JdkCommOpen(IntPtr pDriverInfo);

        [DllImport(DLLNAME, CallingConvention = CallingConvention.Cdecl)]
        private static extern byte JdkCommClose(UInt32 nHandle);

        /// <summary>
        /// Returns the number of bytes actually placed in pInBuffer, which can be fewer than
        /// requested when the timeout runs out.
        /// </summary>
        [DllImport(DLLNAME, CallingConvention = CallingConvention.Cdecl)]
        protected static extern UInt32 JdkCommRead(UInt32 hCommHandle, byte[] pInBuffer, UInt32 nBytesRequested, UInt32 nTimeoutMsec);

        [DllImport(DLLNAME, CallingConvention = CallingConvention.Cdecl)]
        protected static extern UInt32 JdkCommGetDataAvailableCount(UInt32 hCommHandle);

        [DllImport(DLLNAME, CallingConvention = CallingConvention.Cdecl)]
        protected static extern byte JdkCommFlush(UInt32 hCommHandle, UInt32 TimeoutMsec);
        #endregion

        public event MelleRenEventHandler DataReceived;
        /// <summary>
        /// Starts polling when enabled is exactly 1 and stops it for any other value. The timer is
        /// switched under the mutex so that the change does not land in the middle of a poll.
        /// Always returns true, even if the timer call throws.
        /// </summary>
        public bool EnableDataReceived(int enabled)
        {
            mDataReceivedMutex.WaitOne(); // lock...
            try
            {      
                if(enabled == 1)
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
            catch
            {}
            mDataReceivedMutex.ReleaseMutex();
            return true;
        }

        /// <summary>
        /// Timer callback that passes unsolicited socket data to subscribers. It does nothing when
        /// no handler is attached or no socket is open.
        /// </summary>
        protected void On_DataReceived(object sender, ElapsedEventArgs e)
        {
            mDataReceivedMutex.WaitOne(); // lock...
            try
            {
                if (DataReceived != null)
                {                   
                    if (m_jdkSocketHandle > 0)
                    {
                        String strData;
                        // Asks how many bytes are waiting and then reads at most that many with a
                        // 200 ms timeout. The string is built from the count actually read, so a
                        // short read gives a shorter string rather than trailing zero bytes.
                        int bytecount = (int)JdkCommGetDataAvailableCount(m_jdkSocketHandle);
                        if ( bytecount > 0 )
                        {
                            ASCIIEncoding ascii = new ASCIIEncoding();
                            Byte[] receivedBytes = new Byte[bytecount];
                            bytecount = (int)JdkCommRead(m_jdkSocketHandle, receivedBytes, (UInt32)bytecount, 200);
                            strData = ascii.GetString(receivedBytes, 0, bytecount);
                            DataReceived(strData);
                        }
                    }
                }
            }
            catch
            {}
            // Exceptions from the native read or from the handler are swallowed, so a fault in a
            // poll never escapes onto the timer thread.
            mDataReceivedMutex.ReleaseMutex();
        }

        /// <summary>
        /// The timer is enabled here, before any connection exists. Polls that run before Connect
        /// return at once because the handle is still 0.
        /// </summary>
        public CFM2350EthernetProtocol(TDeviceType deviceType)
        {
            mType = deviceType;
            mDataReceivedMutex = new Mutex();
            myTimer = new System.Timers.Timer();
            myTimer.Elapsed += new ElapsedEventHandler(this.On_DataReceived);
            myTimer.Interval = 50;
            myTimer.Enabled = true;
        }

        /// <summary>
        /// Opens a TCP client socket. strParams must split into exactly two tokens after commas are
        /// turned into spaces, so "host,23" gives the address "HOST" (upper-cased) and port 23.
        /// "host, 23" gives three tokens and is rejected. A port that is not a number or exceeds
        /// 65535 makes Convert.ToUInt16 throw, and the outer catch returns "Exception:" plus the
        /// message.
        /// </summary>
        public bool Connect(String strParams, ref String strResults)
        {
            String[] args;

            try
            {
                // Closes any previous socket first so that its handle is not lost. The result text
                // from Disconnect is overwritten later on every path.
                Disconnect(ref strResults);
                strParams = strParams.Replace(',', ' ');
                strParams = strParams.ToUpper();
                args = strParams.Split(' ');

                if (args.Length != 2)
                {
                    strResults = "Invalid Connections Paramaters";
                    return false;
                }

                SocketConfig sockConfig = new SocketConfig();
                sockConfig.nType = SocketType.TCP_CLIENT;
                sockConfig.strIpAddr = args[0];
                sockConfig.nPort = Convert.ToUInt16(args[1]);

                // The native call needs the structure in unmanaged memory. This block is freed on
                // both the success path and the zero-handle path.
                IntPtr ptrSockParams = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(SocketConfig)));
                Marshal.StructureToPtr(sockConfig, ptrSockParams, false);

                m_jdkSocketHandle = 0;

                // lock it until command finish
                mDataReceivedMutex.WaitOne(); // lock...
                try
                {
                    m_jdkSocketHandle = JdkSdkFM2350Connect(ptrSockParams, 5000);
                    // Reads the structure back after the call, so the settings string reflects the
                    // values held in the native structure.
                    sockConfig = (SocketConfig)Marshal.PtrToStructure(ptrSockParams, typeof(SocketConfig));
                }
                catch (Exception ex)
                {
                    strResults = ex.Message;
                }
                mDataReceivedMutex.ReleaseMutex();

                // A handle of 0 means the connect failed, and the result text is overwritten with
                // "handle null". The HGlobal block allocated above is freed on this path too.
                if (m_jdkSocketHandle == 0)
                {
                    Marshal.FreeHGlobal(ptrSockParams);
                    strResults = "handle null";
                    return false;
                }

                m_strConnectionSettings = sockConfig.strIpAddr + "," + sockConfig.nPort;
                Marshal.FreeHGlobal(ptrSockParams);
                strResults = m_strConnectionSettings;
                // Restarts polling, which Disconnect stopped at the start of this method.
                myTimer.Start();
                return true;
            }
            catch(Exception e)
            {
                strResults = "Exception:" + e.Message;
                return false;
            } 
        }

        /// <summary>
        /// Calls the native disconnect even when no handle is held. The handle is cleared and
        /// polling stops whatever the result, and the method returns true only when the library
        /// reports 1. The socket is closed under the mutex, so a polling read on it finishes first.
        /// </summary>
        public bool Disconnect(ref String Results)
        {
            int success;

            mDataReceivedMutex.WaitOne(); // lock...
            try
            {
                success = JdkSdkFM2350Disconnect(m_jdkSocketHandle);
                m_jdkSocketHandle = 0;
            }
            finally
            {
                mDataReceivedMutex.ReleaseMutex();
            }
            myTimer.Stop();
            if (success != 1)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns the device count reported by the library and leaves the raw record text in
        /// deviceInfo. The native return code is ignored.
        /// </summary>
        public int FindDevices(StringBuilder deviceInfo)
        {
            int numDevices;
            JdkSdkFM2350FindDevices_NoStruct(out numDevices, deviceInfo);                
            return numDevices;
        }

        /// <summary>
        /// Uses the same comma-to-space, two-token rule as Connect, but only stores the address and
        /// port in fields and opens nothing. Any parse error returns false.
        /// </summary>
        protected Boolean ParseConnectionString(String sParams)
        {
            String[] args;
            try
            {
                sParams = sParams.Replace(',', ' ');
                sParams = sParams.ToUpper();
                args = sParams.Split(' ');
                if (args.Length != 2)
                {
                    return false;
                }
                m_strCurrentIpAddr = args[0];
                m_nCurrentPort = Convert.ToUInt16(args[1]);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Takes the first '|'-separated record from the discovery text and reads its '@'-separated
        /// fields as address, MAC and port, in that order. A record with fewer than three fields,
        /// or no devices found, returns false and leaves the ref values unchanged.
        /// </summary>
        public bool FindFirstDevice(ref String strIP, ref String strMac, ref String strPort)
        {
            StringBuilder strResults = new StringBuilder(MelleRenUtil.DEVICE_RESPONSE_BUFFER_LEN);
            bool bSuccess = false;
            int numDevices;
            char[] trDevicesToken = { '|' };
            char[] trDeviceInfoToken = { '@' };
            string[] arrDevices;
            string[] arrDeviceInfo;

            try
            {
                numDevices = FindDevices(strResults);

                if (numDevices > 0)
                {
                    arrDevices= strResults.ToString().Split(trDevicesToken);
                    arrDeviceInfo = arrDevices[0].Split(trDeviceInfoToken);
                    
                    if(arrDeviceInfo.Length >= 3)
                     {
                        strIP = arrDeviceInfo[0];
                        strPort = arrDeviceInfo[2];
                        strMac = arrDeviceInfo[1];
                        bSuccess = true;
                    }
                }
            }
            catch
            {}
            return bSuccess;
        }

        /// <summary>
        /// Discovers devices and connects to the first one as "address,port". Any failure in
        /// discovery or connection gives AUTOCONNECT_FAILED; sResults holds Connect's text when
        /// Connect was reached.
        /// </summary>
        public TAutoConnectState AutoConnect(String sParams, ref String sResults)
        {
            try
            {
                String ip = "";
                String mac = "";
                String port = "";

                if (FindFirstDevice(ref ip, ref mac, ref port))
                {
                    String ConnectionParams = ip + "," + port;
                    if (Connect(ConnectionParams, ref sResults))
                        return TAutoConnectState.AUTOCONNECT_COMPLETE;
                }
            }
            catch (Exception e){ sResults = e.Message; }
            return TAutoConnectState.AUTOCONNECT_FAILED;
        }

        public Boolean GetVersion(ref String sResults)
        {
            try
            {
                // When the caller passes "vision" in sResults, the method clears it and reports
                // success without contacting the device.
                if(sResults == "vision")
                {
                    sResults = "";
                    return true;
                }

                // On success sResults holds the raw reply to "REV_WA?"; on failure the reply text
                // follows the "Get Device Version Failed:" prefix.
                if (SendCommand("REV_WA?", 1000, ref sResults))
                {                   
                    return true;
                }
                else
                {
                    sResults = "Get Device Version Failed:" + sResults;
                    return false;
                }
            }
            catch(Exception e) 
            {
                sResults = "Get Device Version Exception:" + e.Message;
                return false; 
            }
        }

        public TDeviceType GetDeviceType()
        {
            return mType;
        }

        /// <summary>
        /// Calls the library without taking the mutex and succeeds only when it returns 1.
        /// UnTrigger follows the same rule.
        /// </summary>
        public bool Trigger()
        {
            if (JdkSdkFM2350TriggerOn(m_jdkSocketHandle) == 1)
            {
                return true;
            }
            return false;
        }
        
        /// <summary>
        /// Triggers the device and waits up to lTimeout ms for a result under the mutex, so a poll
        /// cannot take the result bytes. strResults is changed only when a non-empty result arrives
        /// or an exception occurs, and the method returns true whenever the library returns 1, even
        /// with no data.
        /// </summary>
        public bool TriggerAndWait(UInt64 lTimeout, ref string strResults)
        {
            try
            {
                int nSuccess = 0;
                bool bSuccess = false;
                int nRespLen = 0;
                Byte[] strResponse = new Byte[MelleRenUtil.DEVICE_RESPONSE_BUFFER_LEN];
                ASCIIEncoding ascii = new ASCIIEncoding();

                mDataReceivedMutex.WaitOne();

                try
                {
                    // With no open socket the native call is skipped and the method returns false
                    // with strResults unchanged.
                    if (m_jdkSocketHandle != 0)
                    {
                        nSuccess = JdkSdkFM2350TriggerAndWait(m_jdkSocketHandle, strResponse, strResponse.Length, out nRespLen, (int)lTimeout);
                        if (nSuccess == 1)
                        {
                            if (nRespLen > 0)
                            {
                                strResults = ascii.GetString(strResponse, 0, nRespLen);
                            }
                            bSuccess = true;
                        }
                    }
                }
                catch (Exception e)
                {
                    strResults = e.Message;
                }
                mDataReceivedMutex.ReleaseMutex();
                return bSuccess;
            }
            catch
            {
                return false;
            }
        }

        public bool UnTrigger()
        {
            if (JdkSdkFM2350TriggerOff(m_jdkSocketHandle) == 1)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Sends a text command and waits nTimeoutInMs for its reply, under the mutex. Success
        /// means the library returned 1, and sResults receives the reply text either way. Other
        /// methods in this class build on it, so its rules on timeout and reply length apply to
        /// them too.
        /// </summary>
        public bool SendCommand(String sCommand, int nTimeoutInMs, ref String sResults)
        {
            int nSuccess;
            StringBuilder strResponse = new StringBuilder(MelleRenUtil.DEVICE_RESPONSE_BUFFER_LEN);
            int nRespLen = 0;
            nSuccess = 0;
            mDataReceivedMutex.WaitOne(); // lock...
            try
            {
                nSuccess = JdkSdkFM2350SendCommand(m_jdkSocketHandle, sCommand, nTimeoutInMs,strResponse,strResponse.Capacity, out nRespLen);
            }
            catch (Exception e)
            {
                sResults = e.Message;
            }
            mDataReceivedMutex.ReleaseMutex();
            // This assignment overwrites any exception message set above. nRespLen is still 0 if
            // the call threw.
            sResults = strResponse.ToString(0, Math.Min(nRespLen, strResponse.Length));
            if (nSuccess != 1)
                return false;
            return true;
        }

        /// <summary>
        /// Two modes chosen by the timeout. A positive timeout sends the bytes and waits for a
        /// reply that the library matches against "\r\n#", and success means at least one reply
        /// byte arrived, whatever the native return code. A zero or negative timeout only sends,
        /// without the mutex, and succeeds when the library returns a positive value.
        /// </summary>
        public bool SendBytesToDevice(String sCommand, int nTimeoutInMs, ref String sResults)
        {
            int nSuccess, nRespLen;
            Byte[] strResponse = new Byte[MelleRenUtil.DEVICE_RESPONSE_BUFFER_LEN];
            ASCIIEncoding ascii = new ASCIIEncoding();
            // convert to byte string to avoid encoding issue
            Byte[] commandBytes = CHHPProtocol.ConvertStringToByteArray(sCommand, true);
            
            if (nTimeoutInMs > 0)
            {
                nSuccess = 0;
                nRespLen = 0;
                mDataReceivedMutex.WaitOne(); // lock...
                try
                {
                    nSuccess = JdkSdkFM2350SendDataAndWaitForResponse(m_jdkSocketHandle, commandBytes,
                         "\r\n#", nTimeoutInMs, strResponse, strResponse.Length, out nRespLen);
                }
                catch (Exception e)
                {
                    sResults = e.Message;
                }
                mDataReceivedMutex.ReleaseMutex();
                if (nRespLen > 0)
                {
                    sResults = ascii.GetString(strResponse, 0, nRespLen);
                    return true;
                }
                else
                {
                    return false;
                }
            }
            else
            {
                nSuccess = JdkSdkFM2350SendBytesToDevice(m_jdkSocketHandle, commandBytes, commandBytes.Length, nTimeoutInMs);
                if (nSuccess <= 0)
                    return false;
                return true;
            }        
        }

        /// <summary>
        /// Loads a firmware file through the library under the mutex and returns true only when the
        /// library returns 1. If pSetRange is given, it is called once with (0, 100) before loading
        /// starts, and pSetPos is passed through for progress.
        /// </summary>
        public bool FlashDevice(String strPort, String sFilename, bool isRom, ref String sResults, IntPtr pSetRange, IntPtr pSetPos)
        {
            try
            {
                 Boolean bSuccess = false;
                 int nSuccess;
             
                 // The ROM flag sent to the library is always '.' here, whatever isRom holds.
                 char chIsRom = '.';
		
		         SetRange SetRangeDelegate = null; 
                 if (!pSetRange.Equals(System.IntPtr.Zero)) 
                 {
                    SetRangeDelegate = (SetRange)Marshal.GetDelegateForFunctionPointer(
                       pSetRange, typeof(SetRange));
                    SetRangeDelegate(0, 100);
                 }
		
		        nSuccess = 0;
	
                mDataReceivedMutex.WaitOne(); // lock...
                try
                {
                    nSuccess = JdkSdkFM2350LoadFirmware(m_jdkSocketHandle, sFilename, chIsRom,pSetPos);
                }
                catch (Exception e)
                {
                    sResults = e.Message;
                }
                mDataReceivedMutex.ReleaseMutex();

	            if (nSuccess == 1)
                {
	                sResults = "Flashing Succeeded.";
			        bSuccess = true;
	            }
                else
                {
                    sResults = "Flashing Failed";
                }
		        return bSuccess;
	      }
	      catch(Exception e)
	      {
		        sResults = "Exception: " + e.Message;
		        return false;
	        }
        }

        /// <summary>
        /// Returns false without contacting the device.
        /// </summary>
        public Boolean LoadSecurityFirmware(String strPort, String sFilename, ref String sResults, IntPtr pSetRangeCB, IntPtr pSetPosCB)
        {
            return false; 
        }

        /// <summary>
        /// Sends "?" with a 5000 ms timeout and puts a line break after every ';' in the reply, so
        /// each setting shows on its own line.
        /// </summary>
        public Boolean GetAllSettings(ref String strResults)
        {
            try
            {
                if (SendCommand("?", 5000, ref strResults))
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
            catch (Exception e)
            {
                strResults = "Get Settings Exception:" + e.Message;
                return false;
            }
        }

        /// <summary>
        /// Returns the library revision string from CMelleRenRevision without any device traffic.
        /// </summary>
        public bool GetMelleRenRevision(ref String strRevision)
        {
            strRevision = CMelleRenRevision.GetRevision();
            return true;
        }

        /// <summary>
        /// Returns false without contacting the device.
        /// </summary>
        public Boolean LoadCustomDefaultCmd(String strCmd, IntPtr pSetRangeCB, IntPtr pSetPosCB)
        {
            return false;
        }        

        /// <summary>
        /// Takes a picture with mode 2 and exposure 1000 and no light, fetches it as a bitmap and
        /// checks it with MelleRenUtil.IsBadImage. Each step runs only if the previous one
        /// succeeded. When a prefix is given, the bitmap is saved as prefix + ".bmp" even if it was
        /// judged bad. Exceptions return whatever result was reached so far.
        /// </summary>
        public bool VerifyHistogram(String pszFileNamePrefix)
        {
            bool bSuccess = false;
            try
            {
                Image pBmp = null;
                bSuccess = TakePicture(2,1000, false);
                if(bSuccess)
                {
                    bSuccess = GetImage(ref pBmp,TImageType.BITMAP, false, -1, System.IntPtr.Zero, System.IntPtr.Zero);
                    if(bSuccess)
                    {
                        bSuccess = !MelleRenUtil.IsBadImage((Bitmap)pBmp, pszFileNamePrefix);

                        if(pszFileNamePrefix != "")
                        {
                            pBmp.Save(pszFileNamePrefix + ".bmp");
                        }
                    }
                }
                return bSuccess;
            }
            catch
            {
                return bSuccess;
            }
        }
        /// <summary>
        /// Reads up to nCount bytes into unmanaged memory at nData after the first nOffset bytes,
        /// and returns the count actually read. The buffer at nData must hold at least nOffset +
        /// nCount bytes.
        /// </summary>
        public int ReadBytesFromDevice(IntPtr nData, int nOffset, int nCount, int nReadTimeoutInMs)
        {
            int nRead = 0;
            try
            {
                Byte[] readTmp = new Byte[nCount];

                mDataReceivedMutex.WaitOne(); // lock...
                try
                {                
                    if (nOffset == 0)
                    {
                        nRead = (int)JdkCommRead(m_jdkSocketHandle, readTmp, (UInt32)nCount, (UInt32)nReadTimeoutInMs);
                        // With no offset, all nCount bytes of the temporary buffer are copied, so
                        // any positions past nRead are written as zeros.
                        Marshal.Copy(readTmp, 0, nData, nCount);
                    }
                    else
                    {
                        Byte[] dataTmp = new Byte[nCount + nOffset];
                        // With an offset, the existing prefix is copied out and written back
                        // together with the new bytes. For example nOffset 4, nCount 10 and nRead
                        // 6 keep bytes 0-3, place the new bytes at 4-9, write zeros at 10-13 and
                        // copy 14 bytes in all. When nRead is 0 the caller's memory is left
                        // untouched.
                        Marshal.Copy(nData, dataTmp, 0, nOffset);
                        nRead = (int)JdkCommRead(m_jdkSocketHandle, readTmp, (UInt32)nCount, (UInt32)nReadTimeoutInMs);
                        if (nRead > 0)
                        {
                            Array.Copy(readTmp, 0, dataTmp, nOffset, nRead);
                            Marshal.Copy(dataTmp, 0, nData, nOffset + nCount);                        
                        }
                    }
                }
                catch (Exception)
                { }
                mDataReceivedMutex.ReleaseMutex();
                return nRead;
            }
            catch
            {
                return nRead;
            }
        }

        /// <summary>
        /// Returns the library's count of waiting bytes without taking the mutex, so a timer poll
        /// running at the same time may already have consumed them.
        /// </summary>
        public int BytesToRead()
        {
            return (int)JdkCommGetDataAvailableCount(m_jdkSocketHandle);
        }

        /// <summary>
        /// Asks the library to discard pending input, with a 300 ms timeout, without taking the
        /// mutex.
        /// </summary>
        public void FlushBuffer()
        {
            JdkCommFlush(m_jdkSocketHandle, 300);
        }

        #region Implementing the IImager interface

        /// <summary>
        /// Returns the index of the first character '0' through '9', or -1 when there is none or
        /// the string is empty.
        /// </summary>
        private Int32 FindFirstDigit(String strData)
        {
            for (Int32 i = 0; i < strData.Length; i++)
            {
                String sCh;
                Char ch;
                sCh = strData.Substring(i, 1);
                ch = Convert.ToChar(sCh);
                if (ch >= '0' && ch <= '9')
                {
                   return i;
                }
            }
            return -1;
        }

        //
        //IMAGER
        //
        public bool GetImageSize(ref int width, ref int height)
        {
            try
            {
                String sResults = "";
                String strNumber;
                bool bSuccess = false;

                // Each reply is cut by dropping its first six and last two characters; a
                // 12-character reply leaves the four characters at indices 6 to 9 to be parsed. A
                // reply shorter than eight characters or with non-digits throws, and the catch
                // returns false. Height is queried only after width parses.
                if (SendCommand("IMGMXX?", 2000, ref sResults))
                {
                    strNumber = sResults.Substring(6, sResults.Length - 8);
                    width = Convert.ToInt32(strNumber);
                    sResults = "";
                    if (SendCommand("IMGMXY?", 2000, ref sResults))
                    {
                        strNumber = sResults.Substring(6, sResults.Length - 8);
                        height = Convert.ToInt32(strNumber);
                        bSuccess = true;
                    }
                }
                return bSuccess;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Window numbers 1 to 4 are accepted. Because the handle is unsigned, the "&lt;= 0" test
        /// only rejects a handle of 0. The four ROI values go to MelleRenUtil.JDKROI2String in
        /// left, top, width, height order.
        /// </summary>
        public Boolean SetupBarcodeWindow(int nWindow, int nLeft, int nTop, int nWidth, int nHeight)
        {
            if (nWindow > 4 || nWindow <= 0)
            {
                return false;
            }

            if (m_jdkSocketHandle <= 0)
            {
                return false;
            }

            Int32[] iRoi = new Int32[4];
            String strResults = "";
            iRoi[0] = nLeft;
            iRoi[1] = nTop;
            iRoi[2] = nWidth;
            iRoi[3] = nHeight;
            String szCommand;
            szCommand = "BARWN" + Convert.ToString(nWindow) + " " + MelleRenUtil.JDKROI2String(iRoi, true);
            return SendCommand(szCommand, 2000, ref strResults); 
        }

        /// <summary>
        /// Validates the requested window against the image size, then sends two commands. The
        /// first resets the exposure window to the full image; with a 640x480 image it sends
        /// "EXPRGT639;EXPBOT479;EXPLFT0;EXPTOP0". The second selects window nExpWin and sets its
        /// edges. Each command ends in "!" when bRam is true and "." otherwise. A failed size query
        /// or an edge outside 0..width or 0..height returns false before anything is sent.
        /// </summary>
        public bool SetupExposureWindow(int nExpWin, int nLeft, int nTop, int nRight, int nBottom, bool bRam)
        {
            try
            {
                bool bcmdSucc = false;
                String strResults = "";
                String strTmp;
                String strKeepInRam;
                int nImageWidth;
                int nImageHeight;

                if (bRam == true)
                    strKeepInRam = "!";
                else
                    strKeepInRam = ".";

                nImageWidth = 0;
                nImageHeight = 0;
                if (!GetImageSize(ref nImageWidth, ref nImageHeight))
                    return false;
                // nRight may equal nImageWidth and nBottom may equal nImageHeight, which is one
                // past the largest value the reset command uses.
                if ((nLeft < 0) || (nTop < 0) || (nRight > nImageWidth) ||
                        (nBottom > nImageHeight))
                    return false;

                strTmp = "EXPRGT" + (nImageWidth - 1) + ";";
                strTmp += "EXPBOT" + (nImageHeight - 1) + ";";
                strTmp += "EXPLFT0;EXPTOP0" + strKeepInRam;
                bcmdSucc = SendCommand(strTmp, 2000, ref strResults);
                if (!bcmdSucc)
                    return false;

                strTmp = "EXPUSR" + nExpWin + ";EXPLFT" + nLeft + ";EXPTOP" + nTop +
                         ";EXPRGT" + nRight + ";EXPBOT" + nBottom + strKeepInRam;
                bcmdSucc = SendCommand(strTmp, 2000, ref strResults);
                if (!bcmdSucc)
                    return false;

                return bcmdSucc;
            }
            catch
            {
                return false;
            }
        }

        public Boolean SendTubeLibraryToImager(ref Int32[] pROIRect, Int32 nTotalTubeNum, ref Int32[][] pTubeFeatures, String[] TubeName, Int32 nHighExposureValue, Int32 nLowExposureValue, Int32 nTolerancePixel)  
        {
            return false;
        }

        /// <summary>
        /// Sends two setup commands; the second is sent only if the first succeeds, because
        /// &amp;&amp; short-circuits.
        /// </summary>
        public bool InitializeCamera()
        {
            bool bSuccess = false;
            String sResults = "";
            if(SendCommand("IMGVGA0.", 2000, ref sResults) && SendCommand("IMGWNR751.", 2000, ref sResults))
                bSuccess = true;
            return bSuccess;
        }

        /// <summary>
        /// Builds "IMGSNP&lt;mode&gt;P&lt;exp&gt;E", adds "1L" when bLight is true, and ends with
        /// "."; for example (2, 1000, false) gives "IMGSNP2P1000E.". The reply is discarded and
        /// only SendCommand's success is returned.
        /// </summary>
        public bool TakePicture(int nMode, int nExpNumber, bool bLight)
        {
            bool bSuccess = false;
            String sResults;
            String strCommand;
            try
            {
                strCommand = "IMGSNP" + nMode + "P" + nExpNumber + "E";
                if (bLight == true)
                    strCommand = strCommand + "1L";
                strCommand = strCommand + ".";

                sResults = "";
                bSuccess = SendCommand(strCommand, 2000, ref sResults);
                return bSuccess;
            }
            catch
            {
                return bSuccess;
            }
        }

        /// <summary>
        /// Returns false without contacting the device.
        /// </summary>
        public Boolean LoadImage(Byte[] nImageData, int nInputBuffer, TImageType imageType, bool bLowExposure, ref String sResults, IntPtr pSetRange, IntPtr pSetPos)
        {
            return false;
        }

        /// <summary>
        /// Returns false with nNumberRead set to 0, without contacting the device.
        /// </summary>
        public Boolean GetImage(IntPtr nImageData, int nInputBuffer, out int nNumberRead, TImageType imageType, bool bIsInverted, int nPictureID, ref String sResults, IntPtr pSetRange, IntPtr pSetPos)
        {
            nNumberRead = 0;
            return false;
        }

        /// <summary>
        /// Returns false without contacting the device.
        /// </summary>
        public Boolean GetImage(ref Image bmData, TImageType imageType, bool bIsInverted, int nPictureID, IntPtr pSetRange, IntPtr pSetPos)
        {
            return false;
        }

        /// <summary>
        /// Fetches an image into the caller's unmanaged buffer under the mutex. sResults is
        /// appended to rather than replaced: the native return code is added, then "Get image
        /// successfully" when it is 1, so input "" gives "1Get image successfully". If pSetRange is
        /// given, it is called once with (0, 100) before the transfer.
        /// </summary>
        public Boolean GetImage(IntPtr nImageData, int nInputBuffer, out int nNumberRead, ref ImageInfo pImageInfo, ref String sResults, IntPtr pSetRange, IntPtr pSetPos)
        {
            Boolean bSuccess = false;
            nNumberRead = 0;
            try
            {
                SetRange SetRangeDelegate = null; 
                if (!pSetRange.Equals(System.IntPtr.Zero)) 
                {
                SetRangeDelegate = (SetRange)Marshal.GetDelegateForFunctionPointer(
                   pSetRange, typeof(SetRange));
                   SetRangeDelegate(0, 100);
                }
                int ret = 0; 
                mDataReceivedMutex.WaitOne(); // lock...
                try
                {
                    ret = JdkSdkFM2350GetImage(m_jdkSocketHandle, ref pImageInfo, nImageData, nInputBuffer, out nNumberRead, pSetPos);
                }
                catch (Exception e)
                {
                    sResults = e.Message;
                }
                mDataReceivedMutex.ReleaseMutex();
                sResults = sResults + ret;
                if (ret == 1)
                {
                    bSuccess = true;
                    sResults = sResults + "Get image successfully";
                }
            }
            catch(Exception e)
            {
                sResults = sResults + e.Message;
            }
            return bSuccess;
        }

        /// <summary>
        /// Converts a pixel rectangle to percent of the image size with integer division. With a
        /// width of 640, nLeft 320 becomes 50, and values below 1% round down to 0. Decode mode 1
        /// selects window 3 and any other mode window 0. The window is first reset to the full
        /// 0-100 range and then set to the converted edges, ending with "!" or "." as in the other
        /// setters.
        /// </summary>
        public Boolean SetupBarcodeWindow(int nDecMode, int nLeft, int nTop, int nRight, int nBottom, bool bRam)
        {
            try
            {
                Boolean bSuccess = false;
                String strResults = "";
                String szCommand;
                String strTmp;
                String strKeepInRam;
                int imageWidthPx;
                int imageHeightPx;
                String[] strToken;
                int i;
                if (nDecMode == 1)
                    i = 3;
                else
                    i = 0;

                if (bRam == true)
                    strKeepInRam = "!";
                else
                    strKeepInRam = ".";

                bSuccess = SendCommand("IMGMXX?;IMGMXY?.", 1000, ref strResults);
                if (bSuccess)
                {
                    // Each token loses six leading characters and one trailing character before
                    // parsing. The first two tokens are read as width and height, and a short or
                    // non-numeric token throws, which the catch turns into false.
                    strToken = strResults.Split(';', '.', '!');
                    strTmp = strToken[0].Substring(6, strToken[0].Length - 1 - 6);
                    imageWidthPx = Convert.ToInt32(strTmp);
                    strTmp = strToken[1].Substring(6, strToken[1].Length - 1 - 6);
                    imageHeightPx = Convert.ToInt32(strTmp);
                    // An image size of 0 would throw here; the exception is caught and the method
                    // returns false.
                    nTop = (nTop * 100) / imageHeightPx;
                    nLeft = (nLeft * 100) / imageWidthPx;
                    nRight = (nRight * 100) / imageWidthPx;
                    nBottom = (nBottom * 100) / imageHeightPx;

                    szCommand = "DECWIN" + i + ";DECLFT0;DECRGT100;DECTOP0;DECBOT100" + strKeepInRam;
                    bSuccess = SendCommand(szCommand, 1000, ref strResults);
                    if (bSuccess)
                    {
                        szCommand = "DECLFT" + nLeft + ";DECTOP" + nTop + ";DECRGT" + nRight +
                                    ";DECBOT" + nBottom + strKeepInRam;
                        bSuccess = SendCommand(szCommand, 1000, ref strResults);
                    }
                }
                return bSuccess;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Queries the decode window and the image size in one command and reads the seven tokens
        /// in the order they were asked for: mode, left, right, top, bottom, width, height. The
        /// edges come back as percentages and are scaled back to pixels by integer division, so 50%
        /// of a 640-pixel width gives 320. A round trip through SetupBarcodeWindow can lose up to
        /// one percent step of precision.
        /// </summary>
        public bool GetBarcodeWindow(ref int nDecMode, ref int nLeft, ref int nTop, ref int nRight, ref int nBottom, bool bRam)
        {
            try
            {
                bool bSuccess = false;
                String sResults = "";
                String strKeepInRam;
                String szCommand;
                if (bRam == true)
                    strKeepInRam = "!";
                else
                    strKeepInRam = ".";

                szCommand = "DECWIN?;DECLFT?;DECRGT?;DECTOP?;DECBOT?;IMGMXX?;IMGMXY?" + strKeepInRam;
                bSuccess = SendCommand(szCommand, 2000, ref sResults);
                if (bSuccess)
                {
                    String[] strToken = sResults.Split(';', '.', '!');
                    String strTmp;

                    strTmp = strToken[0].Substring(6, strToken[0].Length - 1 - 6);
                    nDecMode = Convert.ToInt32(strTmp);
                    strTmp = strToken[1].Substring(6, strToken[1].Length - 1 - 6);
                    nLeft = Convert.ToInt32(strTmp);
                    strTmp = strToken[2].Substring(6, strToken[2].Length - 1 - 6);
                    nRight = Convert.ToInt32(strTmp);
                    strTmp = strToken[3].Substring(6, strToken[3].Length - 1 - 6);
                    nTop = Convert.ToInt32(strTmp);
                    strTmp = strToken[4].Substring(6, strToken[4].Length - 1 - 6);
                    nBottom = Convert.ToInt32(strTmp);

                    strTmp = strToken[5].Substring(6, strToken[5].Length - 1 - 6);
                    int nWidth = Convert.ToInt32(strTmp);
                    strTmp = strToken[6].Substring(6, strToken[6].Length - 1 - 6);
                    int nHeight = Convert.ToInt32(strTmp);
                  
                    nTop = (((nTop * nHeight) / 100) );
                    nBottom = (((nBottom * nHeight) / 100) );
                    nLeft = (((nLeft * nWidth) / 100) );
                    nRight = (((nRight * nWidth) / 100) );
                }
                return bSuccess;
            }
            catch
            {
                 return false;
            }
        }

        /// <summary>
        /// Reads the exposure window edges and user window number, in the order queried, using the
        /// same six-prefix and one-suffix trimming as the other getters. The values are returned as
        /// the device reports them, without scaling. Any parse failure returns false, possibly
        /// after some ref values have already been set.
        /// </summary>
        public Boolean GetExposureWindow(ref int nExpWin, ref int nLeft, ref int nTop, ref int nRight, ref int nBottom, bool bRam)
        {
            try
            {
                Boolean bSuccess = false;
                String sResults = "";
                String szCommand;
                String strKeepInRam;
                if (bRam == true)
                    strKeepInRam = "!";
                else
                    strKeepInRam = ".";

                szCommand = "EXPLFT?;EXPRGT?;EXPTOP?;EXPBOT?;EXPUSR?" + strKeepInRam;
                bSuccess = SendCommand(szCommand, 2000, ref sResults);
                if (bSuccess)
                {
                    String[] strToken = sResults.Split(';', '.', '!');
                    String strTmp;
                    strTmp = strToken[0].Substring(6, strToken[0].Length - 1 - 6);
                    nLeft = Convert.ToInt32(strTmp);
                    strTmp = strToken[1].Substring(6, strToken[1].Length - 1 - 6);
                    nRight = Convert.ToInt32(strTmp);
                    strTmp = strToken[2].Substring(6, strToken[2].Length - 1 - 6);
                    nTop = Convert.ToInt32(strTmp);
                    strTmp = strToken[3].Substring(6, strToken[3].Length - 1 - 6);
                    nBottom = Convert.ToInt32(strTmp);
                    strTmp = strToken[4].Substring(6, strToken[4].Length - 1 - 6);
                    nExpWin = Convert.ToInt32(strTmp);
                }
                return bSuccess;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Builds one command in which each value is followed by its letter: scene 1, width 100 and
        /// height 50 start as "SCEWIN1N100W50H...", and the command ends with "Y.". bEnabled is not
        /// part of the command. Returns SendCommand's success, or false on an exception.
        /// </summary>
        public Boolean SetupScenarioWindows(int nSceneID, int nWinWidth, int nWinHeight, int nLeft, int nTop, int nRows, int nColumns, int nSpaceX, int nSpaceY, bool bEnabled)
        {
            bool bSuccess = false;
            try
            {
                String szCommand, sResults = "";
                szCommand = "SCEWIN" + nSceneID +
                               "N" + nWinWidth +
                               "W" + nWinHeight +
                               "H" + nLeft +
                               "L" + nTop +
                               "T" + nRows +
                               "R" + nColumns +
                               "C" + nSpaceX +
                               "X" + nSpaceY +
                               "Y" + ".";
                bSuccess = SendCommand(szCommand, 2000, ref sResults);
            }
            catch
            {
            }
            return bSuccess;
        }

        /// <summary>
        /// Returns the raw "SCEWIN?" reply in strSceneWindows without parsing it, using a 3000 ms
        /// timeout.
        /// </summary>
        public Boolean GetScenarioWindows(ref String strSceneWindows)
        {
            bool bSuccess = false;
            try
            { 
                bSuccess = SendCommand("SCEWIN?", 3000, ref strSceneWindows);
            }
            catch
            {
            }
            return bSuccess;
        }

        /// <summary>
        /// Returns false without contacting the device.
        /// </summary>
        public bool IntermecIscpSetBaudRate(int nBaudRate)
        {
            return false;
        }
        #endregion
    }
}
