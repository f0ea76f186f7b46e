/*
 * Wraps the native serial library FM204SdkSerial.dll so that callers can open a COM link to an
 * imaging reader, send text commands, trigger it, read and load images, flash firmware and load
 * custom-default commands. All of these share one native handle, m_jdkSerialHandle, which is 0
 * until Connect succeeds and is cleared by Disconnect. A single Mutex, mDataReceivedMutex, is held
 * around most native calls on that handle. The main holder besides command calls is a 200 ms timer
 * that polls for unsolicited bytes and raises DataReceived. AutoConnect tries one port setting per
 * call and keeps its place in fields. Most command helpers end in SendCommand(string, int, ref
 * string), which counts only a native return of 1 as success.
 */
namespace MelleRen
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.InteropServices;
    using System.Text;
    using System.Timers;
    using System.IO;
    using System.Drawing;
    using System.Runtime.CompilerServices;
    using System.IO.Ports;
    using System.Resources; 
    using System.Threading;
    using DraviLix;

    [ClassInterface(ClassInterfaceType.None), Guid("846B4138-34E9-3ad9-8F71-1FB15E0C2CF2"), ComSourceInterfaces(typeof(IMelleRenEvent))]
    public partial class CHHPProtocol : IDevice
    {
        // Fields
        private const string FM204_SDK_DLL = @"FM204SdkSerial.dll";
        /// <summary>
        /// Listed fastest first, and AutoConnect steps its baud index upward from 0, so 921600 is
        /// the first rate tried and 9600 the last; nMaxBauds in AutoConnect is the length of this
        /// array, 8.
        /// </summary>
        protected string[] mBaudRates = new string[] { "921600", "460800", "230400", "115200", "57600", "38400", "19200", "9600" };
        /// <summary>
        /// Equals the number of entries in mBaudRates.
        /// </summary>
        protected const int TYPICAL_BAUD_MAX = 8;
        /// <summary>
        /// Equals the number of entries in mBaudRates from 921600 down to 115200.
        /// </summary>
        protected const int HIGH_BAUD_MAX = 4;
        /// <summary>
        /// Each text here matches a case in Connect's parity switch, so every string AutoConnect
        /// builds parses without a parity error.
        /// </summary>
        protected string[] mParity = new string[] { "NONE", "ODD", "EVEN", "MARK", "SPACE" };
        /// <summary>
        /// Index 0 is tried first, so AutoConnect starts with 8 data bits and moves to 7 only after
        /// every baud rate has failed.
        /// </summary>
        protected int[] mDataBits = new int[] { 8, 7 };
        /// <summary>
        /// Index 0 is tried first, so 1 stop bit is tried before 2.
        /// </summary>
        protected int[] mStopBits = new int[] { 1, 2 };
        /// <summary>
        /// These current-setting fields keep their -1 or blank starting values until
        /// ParseConnectionString fills them, which happens only after a successful AutoConnect; a
        /// plain Connect does not update them.
        /// </summary>
        protected int m_nCurrentPort = -1;
        protected int m_nCurrentBaud = -1;
        protected char m_chCurrentParity = ' ';
        protected int m_nCurrentDataBits = -1;
        protected int m_nCurrentStopBits = -1;
        /// <summary>
        /// A value of 0 means not connected: DeviceConnected, Disconnect and the timer callback all
        /// test this, and Connect stores 0 whenever the native connect fails.
        /// </summary>
        protected uint m_jdkSerialHandle;
        /// <summary>
        /// Holds the upper-case, space-separated parameter text from the last successful Connect,
        /// such as "COM3 115200 NONE 8 1".
        /// </summary>
        protected string m_strConnectionSettings = "";
        /// <summary>
        /// Set once by the constructor; the image readers use it to choose the progress range they
        /// report for a JPEG download.
        /// </summary>
        private TDeviceType mType;

        // Events
        public event MelleRenEventHandler DataReceived;

        // Methods
        [DllImport("FM204SdkSerial.dll", CallingConvention = CallingConvention.Cdecl)]
        protected static extern uint JdkSdkFM204Connect(IntPtr pParams, uint nTimeoutMsecs);
        /// <summary>
        /// Callers treat a return of 1 as a clean disconnect.
        /// </summary>
        [DllImport("FM204SdkSerial.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int JdkSdkFM204Disconnect(uint nHandle);
        /// <summary>
        /// Fills pszResponse with up to nMaxResponseLen bytes and reports the used length through
        /// pnResponseLen. SendCommand reads the response for any nonzero return but counts only 1
        /// as success.
        /// </summary>
        [DllImport("FM204SdkSerial.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int JdkSdkFM204SendCommand(uint nHandle, string pszCmd, int nTimeoutMsecs, byte[] pszResponse, int nMaxResponseLen, out int pnResponseLen);
        /// <summary>
        /// Writes raw bytes without waiting for a reply; callers treat a result of 0 or less as
        /// failure.
        /// </summary>
        [DllImport("FM204SdkSerial.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int JdkSdkFM204SendBytesToDevice(uint nHandle, byte[] pInput, int nByteCount, int nTimeoutMsecs);
        [DllImport("FM204SdkSerial.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int JdkSdkFM204TriggerOn(uint nHandle);
        [DllImport("FM204SdkSerial.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int JdkSdkFM204TriggerOff(uint nHandle);
        /// <summary>
        /// TriggerAndWait triggers only when this returns 1 within the given timeout.
        /// </summary>
        [DllImport("FM204SdkSerial.dll", CallingConvention = CallingConvention.Cdecl)] 
        protected static extern int JdkSdkFM204IsConnected(uint nHandle, int nTimeoutMsecs);
        /// <summary>
        /// Sends the bytes, then collects the reply until the pszWaitResponse text is seen or the
        /// timeout passes.
        /// </summary>
        [DllImport("FM204SdkSerial.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int JdkSdkFM204SendDataAndWaitForResponse(uint nHandle, byte[] pszCmd, [MarshalAs(UnmanagedType.LPStr)]string pszWaitResponse, int nTimeoutMsecs, byte[] pszResponse, int nMaxResponseLen, out int pnResponseLen);
        [DllImport("FM204SdkSerial.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int JdkSdkFM204TriggerAndWait(uint nHandle, byte[] pResultBuffer, int nBufferSize, out int pnResultLen, int nTimeoutMsecs);
        /// <summary>
        /// Fills the ImageInfo by reference and writes the image into the caller's unmanaged
        /// buffer, reporting the byte count. The last pointer is handed to the library as its
        /// progress-position callback.
        /// </summary>
        [DllImport("FM204SdkSerial.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int JdkSdkFM204GetImage(uint nHandle, ref ImageInfo pImgInfo, IntPtr pResultBuffer, int nBufferSize, out int pnResultLen, IntPtr pSetPosCB);
        [DllImport("FM204SdkSerial.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int JdkSdkFM204GetFirmwareVersion(uint nHandle, [MarshalAs(UnmanagedType.LPStr)]string pszVersionBuffer, int nBufferSize, int nTimeoutMsecs);
        /// <summary>
        /// chIsRom receives '.' or '!' from FlashDevice; a return of 1 counts as success.
        /// </summary>
        [DllImport("FM204SdkSerial.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int JdkSdkFM204LoadFirmware(uint nHandle, string pszFilename, char chIsRom, IntPtr pSetPosCB);
        /// <summary>
        /// LoadImage passes a null command string and counts a return of 1 as success.
        /// </summary>
        [DllImport("FM204SdkSerial.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int JdkSdkFM204LoadImage(uint nHandle, int nPictureId, string strCmd, byte[] pImageBuffer, uint nBufferSize, IntPtr pSetPosCB);

        /// <summary>
        /// The JdkComm functions below work on the same handle at the byte level, without the
        /// command framing used above.
        /// </summary>
        [DllImport("FM204SdkSerial.dll", CallingConvention = CallingConvention.Cdecl)]
        protected static extern uint JdkCommOpen(IntPtr pDriverInfo);
        [DllImport("FM204SdkSerial.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern byte JdkCommClose(uint nHandle);
        /// <summary>
        /// Returns the number of bytes actually read within the timeout.
        /// </summary>
        [DllImport("FM204SdkSerial.dll", CallingConvention = CallingConvention.Cdecl)]
        protected static extern uint JdkCommRead(uint nHandle, byte[] pInBuffer, uint nBytesRequested, uint nTimeoutMsec);
        [DllImport("FM204SdkSerial.dll", CallingConvention = CallingConvention.Cdecl)]
        protected static extern byte JdkCommWriteStr(uint nHandle, string pszMessage);
        [DllImport("FM204SdkSerial.dll", CallingConvention = CallingConvention.Cdecl)]
        protected static extern uint JdkCommWrite(uint nHandle, byte[] pOutBuffer, uint nBytesToWrite, uint nTimeoutMsec);
        [DllImport("FM204SdkSerial.dll", CallingConvention = CallingConvention.Cdecl)]
        protected static extern uint JdkCommGetDataAvailableCount(uint nHandle);
        [DllImport("FM204SdkSerial.dll", CallingConvention = CallingConvention.Cdecl)]
        protected static extern byte JdkCommFlush(uint nHandle, uint nTimeoutMsec);
        /// <summary>
        /// SetRtsValue calls this with a control code and a zero parameter pointer.
        /// </summary>
        [DllImport("FM204SdkSerial.dll", CallingConvention = CallingConvention.Cdecl)]
        protected static extern uint JdkCommDevControl(uint nHandle, uint nCode, IntPtr pParam);

        /// <summary>
        /// These indices persist between AutoConnect calls. Each call tries the combination they
        /// select, then advances them like an odometer.
        /// </summary>
        protected int mAutoConnectPortIdx;
        protected int mAutoConnectParityIdx;
        protected int mAutoConnectBaudIdx;
        protected int mAutoConnectDataIdx;
        protected int mAutoConnectStopIdx;
        /// <summary>
        /// Guards most native calls on the shared handle. This keeps the timer thread from pulling
        /// bytes off the link in the middle of a command's request and reply.
        /// </summary>
        protected Mutex mDataReceivedMutex;
        /// <summary>
        /// A System.Timers.Timer raises Elapsed on thread-pool threads, so On_DataReceived runs at
        /// the same time as caller threads; the mutex above is what orders them.
        /// </summary>
        protected System.Timers.Timer myTimer;

        /// <summary>
        /// Sizes in bytes; for example TEN_K is 10 × 1024 and FIVE_HUNDRED_K is 500 × 1024.
        /// </summary>
        private enum SerialPortBufSize
        {
            TEN_K = 10240,
            TWENTY_K = 20480,
            TWO_K = 2048,
            FIVE_K = 5120,
            FIVE_HUNDRED_K = 512000
        }

        // Constructor
        public CHHPProtocol(TDeviceType deviceType)
        {
            mType = deviceType;

            // Created without an owner, so the first WaitOne from any thread acquires it at once.
            mDataReceivedMutex = new Mutex();

            // Starting all indices at 0 makes the first AutoConnect attempt use the first port,
            // 921600 baud, NONE parity, 8 data bits and 1 stop bit.
            mAutoConnectPortIdx = 0;
            mAutoConnectParityIdx = 0;
            mAutoConnectDataIdx = 0;
            mAutoConnectBaudIdx = 0;
            mAutoConnectStopIdx = 0;

            // The timer is enabled here, before any connection exists. Its ticks do nothing while
            // the handle is 0 or nobody subscribes to DataReceived.
            myTimer = new System.Timers.Timer();
            myTimer.Elapsed += new ElapsedEventHandler(On_DataReceived);
            // A 200 ms interval means unsolicited data can sit in the driver queue for up to about
            // 200 ms before the event fires.
            myTimer.Interval = 200;
            myTimer.Enabled = true;

            mAutoConnectBaudIdx = 0;
        }

        // Methods

        public bool EnableDataReceived(int enabled)
        {
            // Taking the mutex makes enabling or disabling wait until any running command or poll
            // has finished.
            mDataReceivedMutex.WaitOne();
            try
            {
                // Only 1 enables polling; any other value, including 0 or 2, stops it.
                if (enabled == 1)
                {
                    this.myTimer.Enabled = true;
                    this.myTimer.Start();
                }
                else
                {
                    this.myTimer.Enabled = false;
                    this.myTimer.Stop();
                }
            }
            catch (Exception)
            {
            }
            this.mDataReceivedMutex.ReleaseMutex();
            // The result is true even if changing the timer threw, because the exception is
            // swallowed above.
            return true;
        }

        /// <summary>
        /// Each tick drains whatever the driver has buffered and hands it to DataReceived as text,
        /// with non-printable bytes shown as hex except CR. Exceptions are swallowed so that one
        /// bad read does not stop later ticks.
        /// </summary>
        protected void On_DataReceived(object sender, ElapsedEventArgs e)
        {
            this.mDataReceivedMutex.WaitOne();
            try
            {
                // Without a subscriber the bytes stay in the driver queue, where a later command
                // or ReadBytesFromDevice can still see them.
                if ((DataReceived != null) && (m_jdkSerialHandle != 0))
                {
                    // A count of 0 or less means nothing is waiting, and the tick ends without
                    // reading.
                    int nSize = (int)JdkCommGetDataAvailableCount(m_jdkSerialHandle);
                    if (nSize > 0)
                    {
                        byte[] sData = new byte[nSize];
                        // Asks for exactly the counted bytes with a 2000 ms timeout; the returned
                        // count is not checked, and the whole nSize-byte array goes on to the
                        // conversion.
                        JdkCommRead(m_jdkSerialHandle, sData, (uint)nSize, 2000);
                        string strData = MelleRenUtil.ByteArrayToString(sData, nSize, MelleRenUtil.BYTE_ARRAY_TO_STRING_FORMAT.ALL_NONPRINTABLE_TO_HEX_EXCEPT_CR);
                        // The handler runs on the timer thread while the mutex is held, so
                        // commands from other threads wait until it returns.
                        DataReceived(strData);
                    }
                }
            }
            catch
            {
            }
            // Placed after the catch so that the mutex is released even when a read or the handler
            // throws.
            this.mDataReceivedMutex.ReleaseMutex();
        }


        /// <summary>
        /// Open a COM port connection
        /// </summary>
        /// <param name="strParams">Connection information to use when opening the COM port: COMx,baud,parity(char),datadits,stopbits</param>
        /// <param name="strResults">Storage for status information.</param>
        /// <returns>
        /// True if successful.
        /// </returns>
        public virtual bool Connect(string strParams, ref string strResults)
        {
            // Any exception in parsing or marshalling lands in the outer catch. The caller then
            // gets "Exception:" plus the message and a false result.
            try
            {
                // Closes any existing link first. If that close fails, Connect returns false
                // without opening a new one; when there is no handle, Disconnect returns true and
                // Connect proceeds.
                if (this.Disconnect(ref strResults) == false)
                {
                    return false;
                }

                // The connect timeout is 3000 ms, raised to 6000 ms for rates of 9600 or less.
                uint nTimeout = 3000;
                bool bParseError = false;

                // Commas become spaces before the split on single spaces. "com3,115200,none,8,1"
                // becomes "COM3 115200 NONE 8 1", which gives five parts. "COM3, 115200,..." gives
                // an empty part and too many pieces.
                strParams = strParams.Replace(',', ' ');
                strParams = strParams.ToUpper();
                string[] sParamSplit = strParams.Split(' ');
                // Exactly five fields are needed: port, baud, parity, data bits and stop bits, in
                // that order.
                if (sParamSplit.Length != 5)
                {
                    strResults = "Invalid Connections Paramaters";
                    return false;
                }

                RS232Config cfg = new RS232Config();
                // The receive queue of 320000 bytes is far larger than the transmit queue of 1000,
                // which suits large image transfers coming from the device.
                cfg.nRxQue = 320000;
                cfg.nTxQue = 1000;
                // Substring(3) drops the first three characters, so "COM12" gives port 12. A name
                // with fewer than three characters, or a non-numeric rest, throws into the outer
                // catch.
                cfg.nPort = Convert.ToUInt32(sParamSplit[0].Substring(3));
                cfg.nBaudRate = Convert.ToUInt32(sParamSplit[1]);
                if (cfg.nBaudRate <= 9600)
                {
                    nTimeout = 6000;
                }


                // Unknown parity text sets bParseError.
                switch (sParamSplit[2])
                {
                    case "NONE":
                        cfg.nParity = ParityType.Parity_NONE;
                        break;

                    case "ODD":
                        cfg.nParity = ParityType.Parity_ODD;
                        break;

                    case "EVEN":
                        cfg.nParity = ParityType.Parity_EVEN;
                        break;

                    case "MARK":
                        cfg.nParity = ParityType.Parity_MARK;
                        break;

                    case "SPACE":
                        cfg.nParity = ParityType.Parity_SPACE;
                        break;

                    default:
                        bParseError = true;
                        break;
                }
                // These conversions run before the parity error is reported. A non-numeric
                // data-bit or stop-bit field therefore yields the "Exception:" message, even when
                // the parity is also wrong.
                cfg.nDataBits = Convert.ToUInt32(sParamSplit[3]);
                cfg.nStopBits = Convert.ToUInt32(sParamSplit[4]);
                if (bParseError == true)
                {
                    strResults = "Parsing error";
                    return false;
                }
                // CTS flow control is turned off and RTS is left enabled.
                cfg.bCtsFlow = 0;
                cfg.nRtsMode = RTSMode.RTSMODE_ENABLE;

                // The settings struct is copied to unmanaged memory for the native call and freed
                // just after it, whether the connect worked or not.
                IntPtr pParams = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(RS232Config)));
                Marshal.StructureToPtr(cfg, pParams, false);

                // Zeroing the handle first means that an exception from the native connect leaves
                // 0, so the check below reports failure.
                this.m_jdkSerialHandle = 0;
                this.mDataReceivedMutex.WaitOne();
                try
                {
                    this.m_jdkSerialHandle = JdkSdkFM204Connect(pParams, nTimeout);
                }
                catch (Exception ex)
                {
                    strResults = ex.Message;
                }
                this.mDataReceivedMutex.ReleaseMutex();
                Marshal.FreeHGlobal(pParams);
                // A zero handle replaces any exception text in strResults with "handle null".
                if (this.m_jdkSerialHandle == 0)
                {
                    strResults = "handle null";
                    return false;
                }
                this.m_strConnectionSettings = strParams;
                strResults = "Opened:" + strParams;
                // Restarts polling, which Disconnect stops.
                myTimer.Start();
                return true;
            }
            catch (Exception ex)
            {
                strResults = "Exception:" + ex.Message;
                return false;
            }
        }
        



        /// <summary>
        /// Disconnect from the COM port.
        /// </summary>
        /// <param name="Results">Status of the operation.</param>
        /// <returns>
        /// True if successful.
        /// </returns>
        public virtual bool Disconnect(ref string Results)
        {
            // With no open handle there is nothing to close. The method returns true and leaves
            // Results unchanged.
            if (this.m_jdkSerialHandle != 0)
            {
                // Holding the mutex keeps a timer tick from reading the handle while it closes.
                this.mDataReceivedMutex.WaitOne();
                try
                {
                    // The handle is cleared and the timer stopped whatever the native call
                    // returns. After a failed close the object still counts as disconnected,
                    // though the method returns false.
                    int nRet = JdkSdkFM204Disconnect(this.m_jdkSerialHandle);
                    this.m_jdkSerialHandle = 0;
                    myTimer.Stop();

                    return ((nRet == 1) ? true : false);
                }
                catch (Exception ex)
                {
                    Results = ex.Message;
                    return false;
                }
                finally
                {
                    // Runs after the return value has been computed, so the mutex is released on
                    // both the normal and the exception paths.
                    this.mDataReceivedMutex.ReleaseMutex();
                }
            }
            else
            {
                return true;
            }
        }

        /// <summary>
        /// Automatically connect to the device by using a collection of different COM port settings. It will try all
        /// combinations until it returns TAutoConnectState.AUTOCONNECT_COMPLETE or
        /// TAutoConnectState.AUTOCONNECT_FAILED. TAutoConnectState.AUTOCONNECT_COMPLETE indicates the connection
        /// was successful while TAutoConnectState.AUTOCONNECT_FAILED indicates the automatic connection process has been 
        /// exhausted.
        /// </summary>
        /// <param name="sParams">Connection information: COMx,baud,parity(char),datadits,stopbits</param>
        /// <param name="sResults">Returned status information.</param>
        /// <returns>
        /// TAutoConnectState.AUTOCONNECT_COMPLETE when successful. TAutoConnectState.AUTOCONNECT_TRYAGAIN if
        /// this method should be called another time to try another connection paramater. TAutoConnectState.AUTOCONNECT_FAILED
        /// if the auto connect process has been exhausted.
        /// </returns>
        public virtual TAutoConnectState AutoConnect(string sParams, ref string sResults)
        {
            // Each call makes one Connect attempt. The baud index changes fastest, then data bits,
            // parity, stop bits and finally port. With two ports that makes 8 × 2 × 5 × 2 × 2 =
            // 320 attempts before AUTOCONNECT_FAILED. After that every index is back at 0, ready
            // for a new sweep.
            string sTempParams = "";
            int nMaxBauds = this.mBaudRates.Length;

            try
            {
                // Here sParams lists candidate port names, for example "COM1,COM3", which splits
                // into two ports; the other settings come from the arrays.
                sParams = sParams.Replace(',', ' ');
                sParams = sParams.ToUpper();
                string[] splitParams = sParams.Split(' ');
                {
                    try
                    {
                        // With all indices at 0 and ports "COM1,COM3", this builds
                        // "COM1,921600,NONE,8,1".
                        sTempParams = splitParams[mAutoConnectPortIdx] + "," + mBaudRates[mAutoConnectBaudIdx] + "," + mParity[mAutoConnectParityIdx] + "," + mDataBits[mAutoConnectDataIdx].ToString() + "," + mStopBits[mAutoConnectStopIdx];
                        if (this.Connect(sTempParams, ref sResults) == true)
                        {
                            // On success the current-setting fields are filled. The indices are
                            // left as they are, so a later call starts from the combination that
                            // worked.
                            ParseConnectionString(sTempParams);
                            return TAutoConnectState.AUTOCONNECT_COMPLETE;
                        }
                        else if (mAutoConnectBaudIdx < (nMaxBauds - 1)) // not done baud yet
                        {
                            mAutoConnectBaudIdx++;
                            return TAutoConnectState.AUTOCONNECT_TRYAGAIN;
                        }
                        else
                        {
                            // When the baud list is exhausted it wraps to 0, and control falls
                            // through to advance the next index, like a carry in an odometer.
                            mAutoConnectBaudIdx = 0;
                        }

                        if (mAutoConnectDataIdx < (mDataBits.Length - 1))	// not done data bits yet
                        {
                            mAutoConnectDataIdx++;
                            return TAutoConnectState.AUTOCONNECT_TRYAGAIN;
                        }
                        else
                        {
                            // The data-bit index wraps and the carry moves on to parity.
                            mAutoConnectDataIdx = 0;
                        }

                        if (mAutoConnectParityIdx < (mParity.Length - 1))
                        {
                            mAutoConnectParityIdx++;
                            return TAutoConnectState.AUTOCONNECT_TRYAGAIN;
                        }
                        else
                        {
                            // The parity index wraps and the carry moves on to stop bits.
                            mAutoConnectParityIdx = 0;
                        }

                        if (mAutoConnectStopIdx < (mStopBits.Length - 1))
                        {
                            mAutoConnectStopIdx++;
                            return TAutoConnectState.AUTOCONNECT_TRYAGAIN;
                        }
                        else
                        {
                            // The stop-bit index wraps and the carry moves on to the port list.
                            mAutoConnectStopIdx = 0;
                        }

                        // The port index changes slowest, so every setting combination is tried on
                        // one port before the next port.
                        if (mAutoConnectPortIdx < (splitParams.Length - 1))
                        {
                            mAutoConnectPortIdx++;
                            return TAutoConnectState.AUTOCONNECT_TRYAGAIN;
                        }
                        else
                        {
                            mAutoConnectPortIdx = 0;
                        }

                        // Reached only after every combination has failed; all five indices are
                        // now 0.
                        return TAutoConnectState.AUTOCONNECT_FAILED;
                    }
                    catch (Exception ex)
                    {
                        // An exception inside the attempt, such as a saved port index past the
                        // given ports, ends up at the TRYAGAIN return below, from the first port.
                        sParams = ex.Message;
                        // The message is written into the local sParams, not sResults; the caller
                        // sees only the "AutoConnect Failed" text below.
                        mAutoConnectPortIdx = 0;
                    }
                }
            }
            catch (Exception ex2)
            {
                // Reached when the parameter text itself cannot be handled, for example a null
                // string.
                sResults = "Device AutoConnect Exception For: " + sParams + "\r\n" + ex2.Message;
                return TAutoConnectState.AUTOCONNECT_FAILED;
            }

            // Reached only through the inner catch, which resets the port index and asks the
            // caller to try again.
            sResults = "AutoConnect Failed";
            return TAutoConnectState.AUTOCONNECT_TRYAGAIN;
        }

        /// <summary>
        /// Get the version of the connected device.
        /// </summary>
        /// <param name="sResults">[OUT] Device version.</param>
        /// <returns>True if the command was successful, false if not.</returns>
        public bool GetVersion(ref string sResults)
        {
            // The incoming sResults chooses which query is sent, and is then overwritten with the
            // reply. Passing "simple" sends "REV_WA?!", passing "vision" sends "REVVCS", and
            // anything else sends "REV?!".
            try
            {
                string tmpCommand;

                if (sResults == "simple")
                    tmpCommand = "REV_WA?!";
                else if (sResults == "vision")
                    tmpCommand = "REVVCS";
                else
                    tmpCommand = "REV?!";

                if (SendCommand(tmpCommand, ref sResults))
                {
                    return true;
                }
                else
                {
                    // The device text, or an exception message from SendCommand, is kept after the
                    // prefix so the caller can see why the query failed.
                    sResults = "Get Device Version Failed:" + sResults;
                    return false;
                }
            }
            catch (Exception ex)
            {
                sResults = "Get Device Version Exception:" + ex.Message;
                return false;
            }
        }





        /// <summary>
        /// Get the type id of the device.
        /// </summary>
        public TDeviceType GetDeviceType()
        {
            return (mType);
        }




        /// <summary>
        /// Take a picture.
        /// </summary>
        /// <returns></returns>
        public bool Trigger()
        {
            try
            {
                bool bRet = false;
                this.mDataReceivedMutex.WaitOne();
                try
                {
                    // The native return value is not examined. The method reports true whenever
                    // the call does not throw.
                    JdkSdkFM204TriggerOn(m_jdkSerialHandle);
                    bRet = true;
                }
                catch (Exception)
                {
                }

                this.mDataReceivedMutex.ReleaseMutex();
                return bRet;
            }
            catch (Exception)
            {
                return false;
            }
        }


        /// <summary>
        /// Trigger the device and wait for the device to decode something.
        /// </summary>
        /// <param name="lTimeout">Amount of time to wait in milliseconds.</param>
        /// <param name="strResults">Returned status information.</param>
        /// <returns></returns>
        public bool TriggerAndWait(ulong lTimeout, ref string strResults)
        {
            try
            {
                // The reply buffer has the shared fixed size from MelleRenUtil. Any decoded data
                // beyond it cannot be returned.
                byte[] sResults = new byte[MelleRenUtil.DEVICE_RESPONSE_BUFFER_LEN];
                int nResultSize = 0;
                bool bRet = false;

                this.mDataReceivedMutex.WaitOne();
                try
                {
                    // The link is checked with a 2000 ms timeout before triggering. If the device
                    // does not answer, the method returns false and leaves strResults unchanged.
                    if (JdkSdkFM204IsConnected(m_jdkSerialHandle, 2000) == 1)
                    {
                        JdkSdkFM204TriggerAndWait(m_jdkSerialHandle, sResults, sResults.Length, out nResultSize, (int)lTimeout);
                        // Text is decoded only when bytes came back. The method still returns true
                        // on a timeout with no data, in which case strResults keeps its earlier
                        // value.
                        if (nResultSize > 0)
                        {
                            ASCIIEncoding ascii = new ASCIIEncoding();
                            strResults = ascii.GetString(sResults, 0, nResultSize);
                        }
                        bRet = true;
                    }
                    else
                    {
                        bRet = false;
                    }
                }
                catch (Exception ex)
                {
                    strResults = ex.Message;
                }
                
                this.mDataReceivedMutex.ReleaseMutex();
                return bRet;
            }
            catch (Exception)
            {
                return false;
            }
        }


        /// <summary>
        /// Releases the trigger by sending a command to the device.
        /// </summary>
        /// <returns>True if successful.</returns>
        public bool UnTrigger()
        {
            try
            {
                // The result of the native call is not checked. Success means only that no
                // exception was thrown.
                JdkSdkFM204TriggerOff(m_jdkSerialHandle);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Send a command to the device.
        /// </summary>
        /// <param name="sCommand">String to send to the device. Refer to the documentation provided with the device for the syntax.</param>
        /// <param name="sResults">String from the device.</param>
        /// <returns>
        /// True if successful.
        /// </returns>
        public bool SendCommand(string sCommand, ref string sResults)
        {
            try
            {
                // Uses a 2000 ms reply timeout.
                return SendCommand(sCommand, 2000, ref sResults);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Most command helpers in this class come through here. The mutex holds the timer off
        /// while the command and its reply share the link.
        /// </summary>
        public bool SendCommand(string sCommand, int nTimeoutInMs, ref string sResults)
        {
            try
            {
                int nResultLen;
                int nRet;

                byte[] sResponse = new byte[MelleRenUtil.DEVICE_RESPONSE_BUFFER_LEN];

                this.mDataReceivedMutex.WaitOne();
                try
                {
                    nRet = JdkSdkFM204SendCommand(m_jdkSerialHandle,
                                    sCommand,
                                    nTimeoutInMs,
                                    sResponse,
                                    sResponse.Length,
                                    out nResultLen);
                    // Any nonzero return means a reply was written. Only the first nResultLen
                    // bytes are converted, with NUL bytes replaced.
                    if (nRet != 0)
                    {
                        sResults = MelleRenUtil.ByteArrayToString(sResponse, nResultLen, MelleRenUtil.BYTE_ARRAY_TO_STRING_FORMAT.ONLY_REPLACE_NUL);
                    }
                    else
                    {
                        sResults = "";
                    }
                }
                catch (Exception ex)
                {
                    nRet = 0;
                    sResults = ex.Message;
                }
                this.mDataReceivedMutex.ReleaseMutex();
                // Only exactly 1 counts as success. Another nonzero code leaves the reply text in
                // sResults and still returns false.
                return ((nRet == 1) ? true : false);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Send a raw command to the device. Un-like SendCommand(), this method does not wait for a response.
        /// This method should only be used when a particular command will cause the device to be disconnected.
        /// Sample command arguments: "ESCAPE" to "\\x1b", "ESCAPE E" to "\\x1bE", "ESCAPE Ctrl-Y(1 character)-R(1 character)" to ""\\x1bY@R", and "A B C" to "ABC"
        /// </summary>
        /// <param name="sCommand">[IN] Command to send</param>
        /// <param name="sResults">[OUT] Response string</param>
        /// <returns></returns>
        public bool SendRawCommand(string sCommand, ref string sResults)
        {
            // The decoded bytes include a trailing 0. For example, "\x1bE" is sent as the three
            // bytes 0x1B 0x45 0x00. The timeout is 500 ms, and sResults is not set.
            byte[] sSendData = CHHPProtocol.ConvertStringToByteArray(sCommand, true);
            int nRet = JdkSdkFM204SendBytesToDevice(this.m_jdkSerialHandle, sSendData, sSendData.Length, 500);
            if (nRet <= 0)
            {
                return false;
            }
            return true;
        }



        /// <summary>
        /// With a positive timeout, the bytes are sent and the reply is collected until the text
        /// "\r\n#" arrives or the time runs out. With zero or a negative timeout, the bytes are
        /// only written, as in SendRawCommand.
        /// </summary>
        public bool SendBytesToDevice(string sCommand, int nTimeoutInMs, ref string sResults)
        {
            int nReturnCode;
            int nResultLen;

            byte[] sResponse = new byte[MelleRenUtil.DEVICE_RESPONSE_BUFFER_LEN];

            ASCIIEncoding ascii = new ASCIIEncoding();
            // The command is decoded from escape text and ends with a trailing 0 byte, as in
            // SendRawCommand.
            byte[] byteArray = CHHPProtocol.ConvertStringToByteArray(sCommand, true);
            if (nTimeoutInMs > 0)
            {
                nReturnCode = 0;
                this.mDataReceivedMutex.WaitOne();
                try
                {
                    nReturnCode = JdkSdkFM204SendDataAndWaitForResponse(m_jdkSerialHandle,
                                                                   byteArray,
                                                                   "\r\n#",
                                                                   nTimeoutInMs,
                                                                   sResponse,
                                                                   sResponse.Length,
                                                                   out nResultLen);
                }
                catch (Exception ex)
                {
                    // The out length must be set on this path, and 0 makes the method return
                    // false.
                    nResultLen = 0;
                    sResults = ex.Message;
                }

                this.mDataReceivedMutex.ReleaseMutex();
                // Success is judged by whether any reply bytes came back, not by the native return
                // code. The reply is decoded as ASCII.
                if (nResultLen > 0)
                {
                    sResults = ascii.GetString(sResponse, 0, nResultLen);
                    return true;
                }
                return false;
            }
            
            int nRet = JdkSdkFM204SendBytesToDevice(m_jdkSerialHandle, byteArray, byteArray.Length, 500); //Not waiting for a response
            if (nRet <= 0)
                return false;
            return true;
        }





        public virtual bool FlashDevice(string strPort, string sFilename, bool isRom, ref string sResults, IntPtr pSetRange, IntPtr pSetPos)
        {
            try
            {

                bool bRet = false;
                int nRet = 0;

                // isRom true passes '.' to the loader, and false passes '!'.
                char romCh = '.';
                if (false == isRom)
                {
                    romCh = '!';
                }

                SetRange delSetRange = null;
                if(false == pSetRange.Equals(IntPtr.Zero))
                {
                    delSetRange = (SetRange)Marshal.GetDelegateForFunctionPointer(pSetRange, typeof(SetRange));
                    // The progress range is set to 0–100 before loading. The native loader then
                    // reports positions through the pSetPos pointer it is given.
                    delSetRange(0, 100);
                }

                this.mDataReceivedMutex.WaitOne();
                nRet = 0;
                try
                {
                    nRet = JdkSdkFM204LoadFirmware(this.m_jdkSerialHandle, sFilename, romCh, pSetPos);
                }
                catch (Exception ex)
                {
                    sResults = ex.Message;
                }
                this.mDataReceivedMutex.ReleaseMutex();
                
                // Any exception message stored above is replaced by "Flash failed" when the load
                // did not return 1.
                if (nRet == 1)
                {
                    sResults = "Flash succeed";
                    bRet = true;
                }else 
                {
                    sResults = "Flash failed";
                }
                return bRet;
            }
            catch (Exception ex)
            {
                sResults = "Exception: "+ex.Message;
                return false;
            }
        }

        public virtual bool LoadSecurityFirmware(string strPort, string sFilename, ref string sResults, IntPtr pSetRangeCB, IntPtr pSetPosCB)
        {
            try
            {
                bool bRet = false;
                // The firmware is flashed with isRom false, so the loader receives '!'.
                bRet = FlashDevice(strPort, sFilename, false, ref sResults, pSetRangeCB, pSetPosCB);
                if (bRet == true)
                {
                    string intBreak = "\\x16d\\x0d.";
                    bRet = false;
                    // A timeout of -1 takes the write-only path of SendBytesToDevice, so no reply
                    // is awaited.
                    SendBytesToDevice(intBreak, -1, ref sResults);
                    // A fixed 10 s pause, then a poll of DeviceConnected every 300 ms for up to
                    // another 10 s. The method returns true at the first success and false once
                    // that window ends, so the whole call can take about 20 s.
                    Thread.Sleep(10000);
                    int nCurrTicks = System.Environment.TickCount;
                    do
                    {
                        if (DeviceConnected())
                        {
                            return true;
                        }
                        Thread.Sleep(300);
                    }
                    while (System.Environment.TickCount - nCurrTicks < 10000); // ten second wait
                }
                return bRet;
            }
            catch (Exception ex) 
            {
                sResults = sResults + "LoadSecurityFirmware Exception: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Sends "?!" with a 5000 ms timeout, longer than the usual 2000 ms, for a reply that lists
        /// all settings.
        /// </summary>
        public bool GetAllSettings(ref string strResults)
        {
            try
            {
                //Get all parameters.
                if (SendCommand("?!", 5000, ref strResults) == true)
                {
                    // A line break is added after each ';', so "A1;B2." becomes "A1;\r\nB2." with
                    // one setting per line.
                    strResults = strResults.Replace(";", ";\r\n");
                    return true;
                }
                strResults = "Get Settings Failed:" + strResults;
                return false;
            }
            catch (Exception ex)
            {
                strResults = "Get Settings Exception:" + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Get Image from MelleRen
        /// </summary>
        /// <param name="imageType"> [IN] Bitmap or Jpeg</param>
        /// <param name="bIsInverted">[IN] Invert Image </param>
        /// <param name="nPictureID"> [IN]. Integer picture number. 
        ///                                  -1 to read current image(saved by TIGSNP0)
        ///                                  -2 to acquire new image
        ///                                  0 to read a low exposure image from ROM
        ///                                  1 to read a high exposure image from ROM
        ///                                  2 to read a low exposure bitmap from ROM
        ///                                  3 to read a high exposure bitmap from ROM </param>
        /// <returns></returns>
        public bool GetImage(ref System.Drawing.Image bmData, TImageType imageType, bool bIsInverted, int nPictureID, IntPtr pSetRange, IntPtr pSetPos)
        {
            // Starting at IntPtr.Zero lets the catch call FreeHGlobal even when the allocation
            // never happened; FreeHGlobal does nothing for IntPtr.Zero.
            IntPtr pData = IntPtr.Zero;
            try
            {
                bool bRet = false;
                int nNumberRead = 0;
                string sResults = "";

                // The 1,440,000-byte buffer is the upper limit for an image read; larger images
                // cannot be returned here. It is freed after decoding, or in the catch when an
                // exception skips past this point.
                pData = Marshal.AllocHGlobal(1440000);
                // Reads into the unmanaged buffer through the overload that takes a picture ID;
                // pSetRange and pSetPos pass straight through.
                bRet = GetImage(pData, 1440000, out nNumberRead, imageType, bIsInverted, nPictureID, ref sResults, pSetRange, pSetPos);
                if (bRet == true)
                {
                    // Only the bytes actually read are copied out, so the stream holds just the
                    // encoded image.
                    byte[] imageData = new byte[nNumberRead];
                    Marshal.Copy(pData, imageData, 0, nNumberRead);
                    Stream stream = new MemoryStream(imageData, 0, nNumberRead);
                    // The stream is left open, which Image.FromStream needs for the whole life of
                    // the returned image.
                    bmData = Image.FromStream(stream);
                }
                Marshal.FreeHGlobal(pData);

                return bRet;
            }
            catch
            {
                Marshal.FreeHGlobal(pData);
                return false;
            }
        }


        

        /// <summary>
        /// Get Image from MelleRen
        /// </summary>
        /// <param name="nImageData">[OUT] IntPtr Image data </param>
        /// <param name="nInputBuffer"> [IN]. Size of input buffer </param>
        /// <param name="nNumberRead"> [OUT]. Number of byte read </param>
        /// <param name="imageType"> [IN]. Type of Image </param>
        /// <param name="bIsInverted">[IN] Invert Image </param>
        /// <param name="nPictureID"> [IN] . Integer picture number. 
        ///                                  -1 to read current image(saved by TIGSNP0)
        ///                                  -2 to acquire new image
        ///                                  0 to read a low exposure image from ROM
        ///                                  1 to read a high exposure image from ROM
        ///                                  2 to read a low exposure bitmap from ROM
        ///                                  3 to read a high exposure bitmap from ROM </param>
        /// <param name="sResults"></param>
        /// <returns></returns>
        public bool GetImage(IntPtr nImageData, int nInputBuffer, out int nNumberRead, TImageType imageType, bool bIsInverted, int nPictureID, ref string sResults, IntPtr pSetRange, IntPtr pSetPos)
        {
            // Builds an ImageInfo request from the picture ID and format, sets the progress range,
            // and then runs the native image read under the mutex.
            try
            {
                ImageInfo pImageInfo = new ImageInfo();
                bool bRet = false;
                nNumberRead = 0;

                pImageInfo.bAcquireImage = 0;
                // nImageID starts at 0 and is changed by the switch below. bAcquireImage stays 0
                // for every picture ID.
                pImageInfo.nImageID =0;
                if (bIsInverted == true)
                    pImageInfo.bInvert = 0x01;
                else
                    pImageInfo.bInvert = 0;
                // The switch maps the picture ID. -2 sets bColor 1 and nImageID -1. 2 sets bColor
                // 1 with nImageID 0, and 3 sets bColor 1 with nImageID 1. Every other value, such
                // as -1, 0 or 1, is passed through unchanged with bColor left at its default.
                switch (nPictureID)
                {
                    case -2:
                        pImageInfo.bColor = 1;
                        pImageInfo.nImageID = -1;
                        break;

                    case 2:
                        pImageInfo.bColor = 1;
                        pImageInfo.nImageID = 0;
                        break;

                    case 3:
                        pImageInfo.bColor = 1;
                        pImageInfo.nImageID = 1;
                        break;
                    default:
                        pImageInfo.nImageID = nPictureID;
                        break;
                }
                SetRange delSetRange = null;
                if (false == pSetRange.Equals(IntPtr.Zero))
                {
                    delSetRange = (SetRange)Marshal.GetDelegateForFunctionPointer(pSetRange, typeof(SetRange));
                }

                // Bitmap reads use a progress range of 0–100. JPEG reads use 0–20 on
                // HHP_IT5385Device and 0–5 otherwise. Any other image type returns false before
                // the device is touched.
                if (imageType == TImageType.BITMAP)
                {
                    pImageInfo.nFormat = ImageFormat.JDK_BITMAP;

                    if (null != delSetRange)
                    {
                        delSetRange(0, 100);
                    }
                }
                else if (imageType == TImageType.JPEG)
                {
                    pImageInfo.nFormat = ImageFormat.JDK_JPEG;
                    // JPEG reads always ask for quality 75.
                    pImageInfo.nJpegQuality = 75;

                    if (null != delSetRange)
                    {
                        if (mType == TDeviceType.HHP_IT5385Device)
                        {
                            delSetRange(0, 20);
                        }
                        else
                        {
                            delSetRange(0, 5);
                        }
                    }
                }
                else
                {
                    return bRet;
                }
                
                this.mDataReceivedMutex.WaitOne();
                int nRet = 0;
                try
                {
                    nRet = JdkSdkFM204GetImage(m_jdkSerialHandle,
                                           ref pImageInfo,
                                           nImageData,
                                           nInputBuffer,
                                           out nNumberRead,
                                           pSetPos);
                }
                catch (Exception ex)
                {
                    sResults = ex.Message;
                }
                
                this.mDataReceivedMutex.ReleaseMutex();
                // The native code is appended to sResults. A success reads like "1Get image
                // successfully", and a failure ends in "0" or another code.
                sResults = sResults + nRet;
                if (nRet == 1)
                {
                    bRet = true;
                    sResults= sResults + "Get image successfully";
                }
                return bRet;
            }
            catch (Exception ex)
            {
                // A -1 byte count tells the caller that an exception occurred, as opposed to a
                // read of zero bytes.
                nNumberRead = -1;
                sResults = sResults + ex.Message;
                return false;
            }
        }

        

        /// <summary>
        /// Check if device is connected by comparing the COM port handle with 0
        /// </summary>
        /// <returns>True if connected.</returns>
        protected bool DeviceConnected()
        {
            // Only the handle is tested; no traffic is sent to the device.
            return (m_jdkSerialHandle != 0);
        }

        /// <summary>
        /// Sends control code 0 for true and 2 for false through JdkCommDevControl with a zero
        /// parameter pointer. The native result is not returned.
        /// </summary>
        public void SetRtsValue(bool bValue)
        {
            IntPtr pParam = new IntPtr(0);
            if (bValue == true)
            {
                JdkCommDevControl(m_jdkSerialHandle, 0u, pParam);
            }
            else
            {
                JdkCommDevControl(m_jdkSerialHandle, 2u, pParam);
            }
        }

        /// <summary>
        /// Replaces every character from 0 to 31 with its bracketed ASCII name and copies all
        /// others unchanged. For example, "OK\r\n" becomes "OK[CR][LF]".
        /// </summary>
        private string ExpandControlCharacters(string strInput)
        {
            char[] strArray = new char[strInput.Length];
            string strOutput = "";

            strInput.ToCharArray().CopyTo(strArray, 0);

            for (int i = 0; i < strInput.Length; i++)
            {
                switch (strArray[i])
                {
                    case '\0':
                        strOutput += "[NUL]";
                        break;
                    case (char)(1):
                        strOutput += "[SOH]";
                        break;
                    case (char)(2):
                        strOutput += "[STX]";
                        break;
                    case (char)(3):
                        strOutput += "[ETX]";
                        break;
                    case (char)(4):
                        strOutput += "[EOT]";
                        break;
                    case (char)(5):
                        strOutput += "[ENQ]";
                        break;
                    case (char)(6):
                        strOutput += "[ACK]";
                        break;
                    case (char)(7):
                        strOutput += "[BEL]";
                        break;
                    case '\b':
                        strOutput += "[BS]";
                        break;
                    case '\t':
                        strOutput += "[HT]";
                        break;
                    case '\n':
                        strOutput += "[LF]";
                        break;
                    case '\v':
                        strOutput += "[VT]";
                        break;
                    case '\f':
                        strOutput += "[FF]";
                        break;
                    case '\r':
                        strOutput += "[CR]";
                        break;
                    case (char)(14):
                        strOutput += "[SO]";
                        break;
                    case (char)(15):
                        strOutput += "[SI]";
                        break;
                    case (char)(16):
                        strOutput += "[DLE]";
                        break;

                    case (char)(17):
                        strOutput += "[DC1]";
                        break;

                    case (char)(18):
                        strOutput += "[DC2]";
                        break;

                    case (char)(19):
                        strOutput += "[DC3]";
                        break;

                    case (char)(20):
                        strOutput += "[DC4]";
                        break;

                    case (char)(21):
                        strOutput += "[NAK]";
                        break;

                    case (char)(22):
                        strOutput += "[SYN]";
                        break;

                    case (char)(23):
                        strOutput += "[ETB]";
                        break;

                    case (char)(24):
                        strOutput += "[CAN]";
                        break;

                    case (char)(25):
                        strOutput += "[EM]";
                        break;

                    case (char)(26):
                        strOutput += "[SUB]";
                        break;

                    case (char)(27):
                        strOutput += "[ESC]";
                        break;

                    case (char)(28):
                        strOutput += "[FS]";
                        break;

                    case (char)(29):
                        strOutput += "[GS]";
                        break;

                    case (char)(30):
                        strOutput += "[RS]";
                        break;

                    case (char)(31):
                        strOutput += "[US]";
                        break;

                    default:
                        strOutput += strArray[i].ToString();
                        break;
                }

            }
            return strOutput;
        }
        /// <summary>
        /// Reads the text as hexadecimal, case-insensitively, weighting the character i places from
        /// the right by 16 to the power i. "1B" gives 11 + 16 = 27. A non-hex character adds
        /// nothing but still takes a place, so "G1" gives 1.
        /// </summary>
        public static int AsciiToInteger(string strInput)
        {
            int nRet = 0;
            strInput = strInput.ToUpper();
            for (int i = 0; i < strInput.Length; i++)
            {
                // Walking from the last character gives the rightmost digit weight 1, the next 16,
                // and so on.
                switch (Convert.ToChar(strInput.Substring(strInput.Length - 1 - i, 1)))
                {
                    case '0':
                        break;

                    case '1':
                        nRet += (int)Math.Pow(16.0, (double)i);
                        break;

                    case '2':
                        nRet += (int)Math.Pow(16.0, (double)i) * 2;
                        break;

                    case '3':
                        nRet += (int)Math.Pow(16.0, (double)i) * 3;
                        break;

                    case '4':
                        nRet += (int)Math.Pow(16.0, (double)i) * 4;
                        break;

                    case '5':
                        nRet += (int)Math.Pow(16.0, (double)i) * 5;
                        break;

                    case '6':
                        nRet += (int)Math.Pow(16.0, (double)i) * 6;
                        break;

                    case '7':
                        nRet += (int)Math.Pow(16.0, (double)i) * 7;
                        break;

                    case '8':
                        nRet += (int)Math.Pow(16.0, (double)i) * 8;
                        break;

                    case '9':
                        nRet += (int)Math.Pow(16.0, (double)i) * 9;
                        break;

                    case 'A':
                        nRet += (int)Math.Pow(16.0, (double)i) * 10;
                        break;

                    case 'B':
                        nRet += (int)Math.Pow(16.0, (double)i) * 11;
                        break;

                    case 'C':
                        nRet += (int)Math.Pow(16.0, (double)i) * 12;
                        break;

                    case 'D':
                        nRet += (int)Math.Pow(16.0, (double)i) * 13;
                        break;

                    case 'E':
                        nRet += (int)Math.Pow(16.0, (double)i) * 14;
                        break;

                    case 'F':
                        nRet += (int)Math.Pow(16.0, (double)i) * 15;
                        break;
                }
            }
            return nRet;
        }

        /// <summary>
        /// Turns escape text into bytes: "\x" plus two hex digits becomes one byte, and so does "\"
        /// plus two hex digits. So "\x1bE" gives 0x1B 0x45. Other characters are truncated to their
        /// low byte. The array holds the decoded bytes, and a 0 after them when bNulTerminate is
        /// set.
        /// </summary>
        public static byte[] ConvertStringToByteArray(string strInput, bool bNulTerminate = false)
        {
            int i=0;
            // Sized for the worst case, where every character becomes one byte, plus the optional
            // terminator; it is shrunk after decoding.
            byte[] cmdBytes = new byte[strInput.Length + (bNulTerminate ? 1 :0)]; 
            try
            {
                for (int j = 0; j < strInput.Length; j++)
                {
                      // The "\x" form needs both hex digits present (j + 3 < Length) and consumes
                      // four characters; j moves by 3 here and the loop adds 1. In "\x1bE", j goes
                      // from 0 to 4, and 'E' becomes 0x45.
                      if((j+3<strInput.Length) && strInput.Substring(j,2).Equals(@"\x"))
                      {
                         cmdBytes[i++] = (byte)CHHPProtocol.AsciiToInteger(strInput.Substring(j+2, 2));
                         j = j+3;
                      }
                      else if((j + 2 < strInput.Length) && strInput.Substring(j, 1).Equals(@"\"))
                      {
                          // A backslash followed by two characters consumes three, so "\1b" also
                          // gives 27.
                          cmdBytes[i++] = (byte)CHHPProtocol.AsciiToInteger(strInput.Substring(j + 1, 2));
                          j = j + 2;
                      }
                      else
                      {
                          cmdBytes[i++] = (byte)Convert.ToChar(strInput.Substring(j, 1));
                      }
                }
                // Trims the array to the i decoded bytes, plus one slot when a terminator is
                // wanted.
                Array.Resize(ref cmdBytes, i + (bNulTerminate ? 1 : 0));
                if (bNulTerminate)
                {
                    // The terminator lands right after the decoded data.
                    cmdBytes[i] = 0;
                }
            }
            catch
            {
            }
            return cmdBytes;
        }


        /// <summary>
        /// Uses the same normalization as Connect and records the chosen settings.
        /// "COM3,115200,NONE,8,1" gives port 3, baud 115200, parity 'N', 8 data bits and 1 stop
        /// bit.
        /// </summary>
        protected bool ParseConnectionString(string sParams)
        {
            try
            {
                sParams = sParams.Replace(',', ' ');
                sParams = sParams.ToUpper();
                string[] sParamsSplit = sParams.Split(' ');
                if (sParamsSplit.Length != 5)
                {
                    return false;
                }

                // Remove(0, 3) drops "COM". A failed conversion returns false, but fields assigned
                // before the failure keep their new values.
                m_nCurrentPort = Convert.ToInt32(sParamsSplit[0].Remove(0, 3));
                m_nCurrentBaud = Convert.ToInt32(sParamsSplit[1]);
                // Only the first letter of the parity word is stored, such as 'N', 'O', 'E', 'M'
                // or 'S'.
                m_chCurrentParity = sParamsSplit[2][0];
                m_nCurrentDataBits = Convert.ToInt32(sParamsSplit[3]);
                m_nCurrentStopBits = Convert.ToInt32(sParamsSplit[4]);
                return true;
            }
            catch
            {
                return false;
            }
        }

        // Methods
        public bool GetMelleRenRevision(ref string strRevision)
        {
            strRevision = CMelleRenRevision.GetRevision();
            return true;
        }


        /// <summary>
        /// Sends "DDCPRV1!" with a 2000 ms timeout, then "DEFOVR." with 5000 ms. The second command
        /// gets one retry, and success on either try counts.
        /// </summary>
        protected bool EnterCustomDefaultMode()
        {
            bool bRet = false;
            try
            {
                string sResults = "";
                if (SendCommand("DDCPRV1!", 2000, ref sResults))
                {
                    if (SendCommand("DEFOVR.", 5000, ref sResults))
                        bRet = true;
                    else if (SendCommand("DEFOVR.", 5000, ref sResults))
                        bRet = true;

                }
                return bRet;
            }
            catch
            {
                return bRet;
            }
        }


		/// <summary>
		/// Normalizes the command's ending before sending it. A trailing '.' or '!' is dropped, '@'
		/// is added unless already there, and '.' ends the command. "ABC1!" becomes "ABC1@.", and
		/// "ABC@" becomes "ABC@.". The timeout is 5000 ms.
		/// </summary>
		protected bool SendPrvCmd(string cmd)
		{
			bool bRet = false;
			try
			{
				string	sResults = "";
				if (cmd.EndsWith(".") || cmd.EndsWith("!"))
				{
					cmd = cmd.Remove(cmd.Length-1, 1);
				}
				if (!cmd.EndsWith("@"))
				{
					cmd += "@";
				}
				cmd += ".";

				if (SendCommand(cmd, 5000, ref sResults))
				{
					bRet = true;
				}
				return bRet;
			}
			catch
			{
				return bRet;
			}
		}

        /// <summary>
        /// strCmd is a comma-separated list, and fewer than two entries returns false at once.
        /// Progress runs over n + 4 steps: 2 for entering custom-default mode, 1 per command and 2
        /// for leaving. With three commands the reported positions are 0, 2, 3, 4, 5 and 7 of 7.
        /// </summary>
        public virtual bool LoadCustomDefaultCmd(string strCmd, IntPtr pSetRangeCB, IntPtr pSetPosCB)
        {
            try
            {
                bool bRet = false;

                string[] strArrary = strCmd.Split(',');
                if (strArrary.Length < 2)
                {
                    return bRet;
                }

                int nPos = 0;
                SetRange delSetRange = null;
                SetPos delSetPos = null;

                // Progress is reported only when both callback pointers are nonzero; with only one
                // of them, neither is used.
                if (false == pSetRangeCB.Equals(IntPtr.Zero) && false == pSetPosCB.Equals(IntPtr.Zero))
                {
                    delSetRange = (SetRange)Marshal.GetDelegateForFunctionPointer(pSetRangeCB, typeof(SetRange));
                    delSetRange(0, (strArrary.Length+4));

                    delSetPos = (SetPos)Marshal.GetDelegateForFunctionPointer(pSetPosCB, typeof(SetPos));
                    delSetPos(nPos);
                }


				// If entering custom-default mode fails, the method returns false without sending
				// the exit commands.
				if (EnterCustomDefaultMode())
				{
                    
                    nPos += 2;
                    if (null != delSetPos)
                    {
                        delSetPos(nPos);
                    }


					for (int i = 0; i < strArrary.Length; i++)
					{
                        nPos++;
						// A failed command returns false straight away, after leaving
						// custom-default mode.
						if (!SendPrvCmd(strArrary[i]))
						{
							ExitCustomDefaultMode();
							return bRet;
						}
                        if (null != delSetPos)
                        {
                            delSetPos(nPos);
                        }

					}
					
					// The result of leaving custom-default mode becomes the method's result, even
					// though every command above succeeded.
					bRet = ExitCustomDefaultMode();

                    nPos += 2;
                    if (null != delSetPos)
                    {
                        delSetPos(nPos);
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
        /// Builds the snapshot command from its parts. "IMGSNP" plus the mode plus "P" comes first.
        /// "{count}E" is added only in mode 2, "1L" when bLight is set, and a final '.'. (2, 1000,
        /// false) gives "IMGSNP2P1000E.", and (1, 5, true) gives "IMGSNP1P1L.".
        /// </summary>
        public bool TakePicture(int nMode, int nExpNumber, bool bLight)
        {
            bool bRet = false;
            try
            {
                string	sResults = "";
                string	sCmd =  "IMGSNP" + nMode + "P";
                if (2 == nMode)	// Manual exposure
                {
                    sCmd += nExpNumber + "E";
                }
                if (bLight)
                {
                    sCmd += "1L";
                }
                sCmd += ".";
                bRet = SendCommand(sCmd, 2000, ref sResults);
                return bRet;
            }
            catch
            {
                return bRet;
            }
        }


        /// <summary>
        /// Sends "DDCPRV0!" with a 2000 ms timeout and then "DEFALT." with 5000 ms. It returns true
        /// only when both succeed; the second command is not sent if the first fails.
        /// </summary>
        protected bool ExitCustomDefaultMode()
        {
            bool bRet = false;
            try
            {
                string	sResults = "";
				if (SendCommand("DDCPRV0!", 2000, ref sResults))
				{
					if (SendCommand("DEFALT.", 5000, ref sResults))							// restore factory defaults
					{
						bRet = true;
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
        /// Take a still image and check if the image is valid image.
        /// </summary>
        /// <param name="pszFileNamePrefix"></param>
        /// <returns>true for Good Picture</returns>
        public bool VerifyHistogram(string pszFileNamePrefix)
        {
            // Takes a mode-2 snapshot with exposure 1000 and no light. It then reads the current
            // image (-1) as a bitmap with no progress callbacks and returns the negation of
            // MelleRenUtil.IsBadImage.
            bool bGoodPicture = false;
            try
            {
                Image bmVerify = null;
                
                bGoodPicture = this.TakePicture(2, 1000,false);
                if (bGoodPicture == true)
                {
                    bGoodPicture = GetImage(ref bmVerify, TImageType.BITMAP, false, -1, IntPtr.Zero, IntPtr.Zero);
                    if (bGoodPicture == true)
                    {
                        bGoodPicture = !MelleRenUtil.IsBadImage((Bitmap)bmVerify, pszFileNamePrefix);
                        // The image is saved as a .bmp only for a non-empty prefix. If the save
                        // throws, the catch still returns the histogram result already stored in
                        // bGoodPicture.
                        if (pszFileNamePrefix != "")
                        {
                            bmVerify.Save(pszFileNamePrefix + ".bmp");
                        }
                    }
                }
                
                return bGoodPicture;
            }
            catch
            {
                return bGoodPicture;
            }
        }

        /// <summary>
        /// Reads up to nCount bytes into the caller's unmanaged buffer, placing them nOffset bytes
        /// in, and returns the count read, or 0 on an exception.
        /// </summary>
        public int ReadBytesFromDevice(IntPtr nData, int nOffset, int nCount, int nReadTimeoutInMs)
        {
            int nRead = 0;
            try
            {
                byte[] sReadBuf = new byte[nCount];
                this.mDataReceivedMutex.WaitOne();
                try
                {
                    if (nOffset == 0)
                    {
                        nRead = (int)JdkCommRead(this.m_jdkSerialHandle, sReadBuf, (uint)nCount, (uint)nReadTimeoutInMs);
                        // With no offset, all nCount bytes of the temporary buffer are copied to
                        // the caller's buffer. Bytes past nRead are zeros from the fresh array.
                        Marshal.Copy(sReadBuf, 0, nData, nCount);
                    }
                    else
                    {
                        // With an offset, the existing first nOffset bytes are copied out and
                        // written back unchanged, with the new bytes after them. For offset 10,
                        // count 5 and 3 bytes read, bytes 0–9 keep their values, 10–12 are new and
                        // 13–14 become 0. When nothing is read, the caller's buffer is not
                        // written.
                        byte[] sWholeBuf = new byte[nCount + nOffset];
                        Marshal.Copy(nData, sWholeBuf, 0, nOffset);
                        nRead = (int)JdkCommRead(this.m_jdkSerialHandle, sReadBuf, (uint)nCount, (uint)nReadTimeoutInMs);
                        if (nRead > 0)
                        {
                            Array.Copy(sReadBuf, 0, sWholeBuf, nOffset, nRead);
                            Marshal.Copy(sWholeBuf, 0, nData, nOffset + nCount);
                        }
                    }

                    
                }
                catch (Exception)
                {
                    nRead = 0;
                }
                this.mDataReceivedMutex.ReleaseMutex();
                return nRead;
            }
            catch
            {
                return nRead;
            }
        }

        public int BytesToRead()
        {
            // Reports how many bytes the driver has queued, without reading them.
            return (int)(JdkCommGetDataAvailableCount(m_jdkSerialHandle));
        }

        public void FlushBuffer()
        {
            // Flushes the driver buffers with a 300 ms timeout; the native result is not returned.
            JdkCommFlush(m_jdkSerialHandle, 300);
        }



    }
}
