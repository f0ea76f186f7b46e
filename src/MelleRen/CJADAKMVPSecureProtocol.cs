/*
 * Drives a serial-connected imaging device through cdecl P/Invoke calls into
 * MVPSdkSecureSerial.dll. It opens and closes the link from a five-part port, baud, parity,
 * data-bits and stop-bits string, sends text commands, triggers reads, and moves images and
 * firmware to and from the device. A 200 ms System.Timers.Timer polls the SDK for unsolicited data
 * and raises DataReceived with it while a handle is open and a handler is subscribed. The shared
 * state is m_jdkSerialHandle: Connect or ConnectToDevice set it, the Disconnect pair clears it,
 * and most calls that use it hold mDataReceivedMutex so that a poll and a command never overlap.
 * AutoConnect and AutoBaud keep their index fields between calls, so callers repeat them while
 * they answer TRYAGAIN.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Runtime.InteropServices;
using System.Drawing;
using System.Timers;
using DraviLix;

namespace MelleRen
{
    public class CJADAKMVPSecureProtocol : IDevice
    {
        /// <summary>
        /// Sizes in bytes, each written as a multiple of 1024; for example, FIVE_K is 5 * 1024 =
        /// 5120 and FIVE_HUNDRED_K is 512000.
        /// </summary>
        private enum SerialPortBufSize
        {
            TWO_K = 2 * 1024,
            FIVE_K = 5 * 1024,
            TEN_K = 10 * 1024,
            TWENTY_K = 20 * 1024,
            FIVE_HUNDRED_K = 500 * 1024
        }

        /// <summary>
        /// Every import below binds to this library by the exact EntryPoint name with the Cdecl
        /// convention, so a renamed export or a different calling convention fails when the method
        /// is first called, not at load time.
        /// </summary>
        private const string DLLNAME = "MVPSdkSecureSerial.dll";
        protected const int TYPICAL_BAUD_MAX = 8;
        protected const int HIGH_BAUD_MAX = 4;

        #region JDK Connection  API

        /// <summary>
        /// Takes a pointer to an RS232Config that Connect marshals into unmanaged memory, plus a
        /// timeout in milliseconds. Connect treats a returned handle of 0 as a failed open.
        /// </summary>
        [DllImport(DLLNAME, EntryPoint = "JdkSdkMVPConnect", CallingConvention = CallingConvention.Cdecl)]
        protected static extern uint JdkSdkMVPConnect(IntPtr pParams, uint nTimeoutMsecs);
        [DllImport(DLLNAME, EntryPoint = "JdkSdkMVPDisconnect", CallingConvention = CallingConvention.Cdecl)]
        private static extern int JdkSdkMVPDisconnect(UInt32 nHandle);
        /// <summary>
        /// The response buffer is allocated by the caller and pnResponseLen reports how many bytes
        /// were written into it. SendCommand reports success only when the return value is 1.
        /// </summary>
        [DllImport(DLLNAME, EntryPoint = "JdkSdkMVPSendCommand", CallingConvention = CallingConvention.Cdecl)]
        private static extern int JdkSdkMVPSendCommand(UInt32 nHandle, Byte[] pszCmd, int nTimeoutMsecs, Byte[] pszResponse, int nMaxResponseLen, out int pnResponseLen);
        [DllImport(DLLNAME, EntryPoint = "JdkSdkMVPSendBytesToDevice", CallingConvention = CallingConvention.Cdecl)]
        private static extern int JdkSdkMVPSendBytesToDevice(UInt32 nHandle, Byte[] pInput, int nByteCount, int nTimeoutMsecs);
        [DllImport(DLLNAME, EntryPoint = "JdkSdkMVPTriggerOn", CallingConvention = CallingConvention.Cdecl)]
        private static extern int JdkSdkMVPTriggerOn(UInt32 nHandle);
        [DllImport(DLLNAME, EntryPoint = "JdkSdkMVPTriggerOff", CallingConvention = CallingConvention.Cdecl)]
        private static extern int JdkSdkMVPTriggerOff(UInt32 nHandle);
        [DllImport(DLLNAME, EntryPoint = "JdkSdkMVPIsConnected", CallingConvention = CallingConvention.Cdecl)]
        protected static extern int JdkSdkMVPIsConnected(UInt32 nHandle, int nTimeoutMsecs);
        /// <summary>
        /// SendBytesToDevice passes "\r\n#" as pszWaitResponse and judges success by the returned
        /// byte count rather than by this return value.
        /// </summary>
        [DllImport(DLLNAME, EntryPoint = "JdkSdkMVPSendDataAndWaitForResponse", CallingConvention = CallingConvention.Cdecl)]
        private static extern int JdkSdkMVPSendDataAndWaitForResponse(UInt32 nHandle, Byte[] pszCmd, string pszWaitResponse, int nTimeoutMsecs, Byte[] pszResponse, int nMaxResponseLen, out int pnResponseLen);
        [DllImport(DLLNAME, EntryPoint = "JdkSdkMVPTriggerAndWait", CallingConvention = CallingConvention.Cdecl)]
        private static extern int JdkSdkMVPTriggerAndWait(UInt32 nHandle, Byte[] pResultBuffer, int nBufferSize, out int pnResultLen, int nTimeoutMsecs);
        /// <summary>
        /// pResultBuffer is unmanaged memory owned by the caller and nBufferSize is its capacity.
        /// pSetPosCB is forwarded unchanged from the public GetImage overloads.
        /// </summary>
        [DllImport(DLLNAME, EntryPoint = "JdkSdkMVPGetImage", CallingConvention = CallingConvention.Cdecl)]
        private static extern int JdkSdkMVPGetImage(UInt32 nHandle, ref ImageInfo pImgInfo, IntPtr pResultBuffer, int nBufferSize, out int pnResultLen, IntPtr pSetPosCB);
        [DllImport(DLLNAME, EntryPoint = "JdkSdkMVPGetFirmwareVersion", CallingConvention = CallingConvention.Cdecl)]
        private static extern int JdkSdkMVPGetFirmwareVersion(UInt32 nHandle, string pszVersionBuffer, int nBufferSize, int nTimeoutMsecs);
        [DllImport(DLLNAME, EntryPoint = "JdkSdkMVPLoadFirmware", CallingConvention = CallingConvention.Cdecl)]
        protected static extern int JdkSdkMVPLoadFirmware(UInt32 nHandle, String pszFilename, Char chIsRom, IntPtr pSetPosCB);
        [DllImport(DLLNAME, EntryPoint = "JdkSdkMVPLoadImage", CallingConvention = CallingConvention.Cdecl)]
        private static extern int JdkSdkMVPLoadImage(UInt32 nHandle, Int32 nPictureId, String strCmd, Byte[] pImageBuffer, UInt32 nBufferSize, IntPtr pSetPosCB);
        /// <summary>
        /// Opens the port directly from an RS232Config pointer. ConnectToDevice uses this and
        /// DisconnectFromDevice closes it with JdkCommCloseSerial, whereas Connect and Disconnect
        /// use the MVP connect and disconnect pair.
        /// </summary>
        [DllImport(DLLNAME, EntryPoint = "JdkCommOpenSerial", CallingConvention = CallingConvention.Cdecl)]
        protected static extern UInt32 JdkCommOpenSerial(IntPtr pDriverInfo);
        [DllImport(DLLNAME, EntryPoint = "JdkCommCloseSerial", CallingConvention = CallingConvention.Cdecl)]
        private static extern Byte JdkCommCloseSerial(UInt32 nHandle);
        /// <summary>
        /// Returns the number of bytes placed in pInBuffer. ReadBytesFromDevice casts it to int as
        /// its result.
        /// </summary>
        [DllImport(DLLNAME, EntryPoint = "JdkCommReadSerial", CallingConvention = CallingConvention.Cdecl)]
        protected static extern UInt32 JdkCommReadSerial(UInt32 nHandle, Byte[] pInBuffer, UInt32 nBytesRequested, UInt32 nTimeoutMsec);
        /// <summary>
        /// The poll calls this right after JdkSdkMVPProcess and passes 1000 as nBytesRequested,
        /// matching its own buffer size.
        /// </summary>
        [DllImport(DLLNAME, EntryPoint = "JdkSdkMVPGetAvailableData", CallingConvention = CallingConvention.Cdecl)]
        protected static extern UInt32 JdkSdkMVPGetAvailableData(UInt32 nHandle, Byte[] pInBuffer, UInt32 nBytesRequested);
        [DllImport(DLLNAME, EntryPoint = "JdkSdkMVPProcess", CallingConvention = CallingConvention.Cdecl)]
        protected static extern int JdkSdkMVPProcess();
        [DllImport(DLLNAME, EntryPoint = "JdkCommGetDataAvailableCountSerial", CallingConvention = CallingConvention.Cdecl)]
        protected static extern UInt32 JdkCommGetDataAvailableCountSerial(UInt32 nHandle);
        [DllImport(DLLNAME, EntryPoint = "JdkCommFlushSerial", CallingConvention = CallingConvention.Cdecl)]
        protected static extern Byte JdkCommFlushSerial(UInt32 nHandle, UInt32 nTimeoutMsec);

        #endregion JDK Connection API

        /// <summary>
        /// Set once by the constructor and returned unchanged by GetDeviceType.
        /// </summary>
        private TDeviceType mType;

        /// <summary>
        /// Ordered fastest first, so AutoConnect and AutoBaud start at 921600 with index 0 and end
        /// at 9600 with index 7.
        /// </summary>
        protected string[] mBaudRates = { "921600", "460800", "230400", "115200", "57600", "38400", "19200", "9600" };
        /// <summary>
        /// These spellings must match the case labels in Connect and ConnectToDevice, because
        /// AutoConnect builds its connection strings from them.
        /// </summary>
        protected string[] mParity = { "NONE", "ODD", "EVEN", "MARK", "SPACE" };
        protected int[] mDataBits = { 8, 7 };
        protected int[] mStopBits = { 1, 2 };
        /// <summary>
        /// A value of 0 means no open link. The poll skips its work while the handle is 0, and both
        /// Disconnect methods reset it to 0.
        /// </summary>
        protected uint m_jdkSerialHandle;
        /// <summary>
        /// These stay at -1 (or a space for parity) until ParseConnectionString succeeds, which in
        /// this class happens only after an AutoConnect or AutoBaud call connects.
        /// </summary>
        protected int m_nCurrentPort = -1;
        protected int m_nCurrentBaud = -1;
        protected Char m_chCurrentParity = ' ';
        protected int m_nCurrentDataBits = -1;
        protected int m_nCurrentStopBits = -1;
        /// <summary>
        /// Holds the normalised form of the last string that opened the link, for example "COM3
        /// 115200 NONE 8 1" after commas are replaced and letters are uppercased.
        /// </summary>
        protected string m_strConnectionSettings = "";

        /// <summary>
        /// Serialises the timer poll against commands, image transfers, firmware loads and the open
        /// and close calls, so that only one thread drives the SDK handle at a time.
        /// </summary>
        private Mutex mDataReceivedMutex;
        /// <summary>
        /// Backing delegate for DataReceived, changed only through the compare-and-swap loops in
        /// the event accessors.
        /// </summary>
        private MelleRenEventHandler mDataReceivedHandler;

        /// <summary>
        /// These are cursors into strPorts, mParity, mBaudRates, mDataBits and mStopBits. They
        /// persist between AutoConnect calls. AutoBaud shares mAutoConnectBaudIdx with AutoConnect.
        /// </summary>
        protected Int32 mAutoConnectPortIdx;
        protected Int32 mAutoConnectParityIdx;
        protected Int32 mAutoConnectBaudIdx;
        protected Int32 mAutoConnectDataIdx;
        protected Int32 mAutoConnectStopIdx;
        /// <summary>
        /// Its Elapsed event runs On_DataReceived on a thread-pool thread, so a tick can run at the
        /// same time as calls made from the caller's thread.
        /// </summary>
        protected System.Timers.Timer myTimer;

        /// <summary>
        /// The sensor size cache: -1 means it has not been fetched yet. GetImage and the window
        /// setup methods call GetImageSize to fill it the first time they need it.
        /// </summary>
        private int nImageWidth;
        private int nImageHeight;
        /// <summary>
        /// Sets all auto-connect indices to 0 and starts the poll timer right away. Ticks do
        /// nothing until a handle is open and a handler is attached.
        /// </summary>
        public CJADAKMVPSecureProtocol(TDeviceType deviceType)
        {
            mType = deviceType;

            #region Device Data Received

            mDataReceivedMutex = new Mutex();
            mAutoConnectPortIdx = 0;
            mAutoConnectParityIdx = 0;
            mAutoConnectDataIdx = 0;
            mAutoConnectBaudIdx = 0;
            mAutoConnectStopIdx = 0;

            myTimer = new System.Timers.Timer();
            myTimer.Elapsed += new ElapsedEventHandler(On_DataReceived);
            // Set the Interval to 200 milliseconds.
            myTimer.Interval = 200;
            // Enabling the timer starts it here, before any connection exists. On_DataReceived
            // guards on the handle, so these early ticks return without calling the SDK.
            myTimer.Enabled = true;

            #endregion Device Data Received
            nImageWidth = -1;
            nImageHeight = -1;

            mAutoConnectBaudIdx = 0;
        }

        #region Device Data Received
        // Define event handler.
        public event MelleRenEventHandler DataReceived
        {
            // Lock-free add: read the current delegate, build the combined one, and publish it
            // with CompareExchange only if no other thread replaced the field meanwhile. If one
            // did, the loop retries from the value that CompareExchange returned.
            add
            {
                MelleRenEventHandler handler = mDataReceivedHandler;
                MelleRenEventHandler xchg;
                do
                {
                    xchg = handler;
                    MelleRenEventHandler newval = (MelleRenEventHandler)Delegate.Combine(xchg, value);
                    handler = Interlocked.CompareExchange(ref this.mDataReceivedHandler, newval, xchg);
                } while (handler != xchg);
            }
            // Same retry pattern as add. Delegate.Remove returns the list unchanged when value is
            // not in it, so removing an absent handler succeeds without error.
            remove
            {
                MelleRenEventHandler handler = mDataReceivedHandler;
                MelleRenEventHandler xchg;
                do
                {
                    xchg = handler;
                    MelleRenEventHandler newval = (MelleRenEventHandler)Delegate.Remove(xchg, value);
                    handler = Interlocked.CompareExchange(ref this.mDataReceivedHandler, newval, xchg);
                } while (handler != xchg);
            }
        }

        /// <summary>
        /// An argument of 1 starts polling and any other value stops it. Taking the mutex means the
        /// switch happens between ticks rather than in the middle of a read. The method returns
        /// true in every case, including when the timer throws.
        /// </summary>
        public bool EnableDataReceived(int enabled)
        {
            mDataReceivedMutex.WaitOne();
            try
            {
                if (enabled == 1)
                {
                    // Activate the timer mechanism.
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
        /// Timer callback. While holding the mutex it drains whatever the SDK has buffered and
        /// hands it to the subscribers as a string. Exceptions, including those thrown by a
        /// handler, are swallowed so that the mutex is still released after the catch.
        /// </summary>
        protected void On_DataReceived(object sender, ElapsedEventArgs e)
        {
            mDataReceivedMutex.WaitOne();
            try
            {
                if (mDataReceivedHandler != null && m_jdkSerialHandle != 0)
                {
                    int nBytesRead = 0;
                    string strData = "";
                    // At most 1000 bytes are delivered per tick. A larger backlog stays in the SDK
                    // buffer and is picked up by later ticks, 200 ms apart.
                    Byte[] pszResponse = new Byte[1000];

                    // Each tick pumps the SDK once with JdkSdkMVPProcess and then asks it for up
                    // to 1000 buffered bytes.
                    do
                    {
                        JdkSdkMVPProcess();
                        nBytesRead = (int)JdkSdkMVPGetAvailableData(m_jdkSerialHandle,
                                                                    pszResponse,
                                                                    1000);
                    } while (nBytesRead <= 0 && nBytesRead > 0);

                    // When nothing is waiting the handler is not called, so subscribers only ever
                    // receive strings built from at least one byte.
                    if (nBytesRead > 0)
                    {
                        strData = MelleRenUtil.ByteArrayToString(pszResponse, nBytesRead, MelleRenUtil.BYTE_ARRAY_TO_STRING_FORMAT.ALL_NONPRINTABLE_TO_HEX_EXCEPT_CR);
                        // The handler runs on the timer thread while the mutex is held. Because a
                        // Mutex can be entered again by the thread that owns it, a handler that
                        // calls SendCommand on this same thread does not block itself.
                        mDataReceivedHandler.Invoke(strData);
                    }
                }
            }
            catch
            {
            }
            mDataReceivedMutex.ReleaseMutex();
        }
        #endregion Device Data Received

        /// <summary>
        /// Opens the link through JdkSdkMVPConnect. It first closes any existing link, then parses
        /// the five-part string into an RS232Config, marshals it, connects with a 500 ms timeout,
        /// and restarts polling. strResults carries either the error text or "Opened:" followed by
        /// the normalised parameters.
        /// </summary>
        public virtual bool Connect(string strParams, ref string strResults)
        {
            bool bError;
            string[] strPieces;
            RS232Config pSerialConfig;
            IntPtr pDriverInfo;

            try
            {
                //Close current connection if we have one
                if (!Disconnect(ref strResults))
                {
                    return false;
                }
                bError = false;
                //Parse Params
                strParams = strParams.Replace(',', ' ');
                strParams = strParams.ToUpper();
                strPieces = strParams.Split(' ');

                // Exactly five pieces are needed: port, baud, parity, data bits and stop bits. Any
                // other count returns before any conversion is tried.
                if (strPieces.Length != 5)
                {
                    strResults = "Invalid Connections Paramaters";
                    return false;
                }
                pSerialConfig = new RS232Config();
                //load defaults
                pSerialConfig.nRxQue = 32000;
                pSerialConfig.nTxQue = 1000;
                // The first three characters are skipped, so "COM12" gives port 12. A piece of
                // exactly three characters gives an empty string, which Convert rejects with an
                // exception, and a shorter piece throws in Substring; either way the outer catch
                // reports "Exception:".
                pSerialConfig.nPort = Convert.ToUInt32(strPieces[0].Substring(3));
                pSerialConfig.nBaudRate = Convert.ToUInt32(strPieces[1]);
                switch (strPieces[2])
                {
                    case "EVEN":
                        pSerialConfig.nParity = ParityType.Parity_EVEN;
                        break;
                    case "MARK":
                        pSerialConfig.nParity = ParityType.Parity_MARK;
                        break;
                    case "NONE":
                        pSerialConfig.nParity = ParityType.Parity_NONE;
                        break;
                    case "ODD":
                        pSerialConfig.nParity = ParityType.Parity_ODD;
                        break;
                    case "SPACE":
                        pSerialConfig.nParity = ParityType.Parity_SPACE;
                        break;
                    default:
                        // Data bits and stop bits are still converted first, so a bad number
                        // there throws before the parity error is reported.
                        bError = true;
                        break;
                }
                pSerialConfig.nDataBits = Convert.ToUInt32(strPieces[3]);
                pSerialConfig.nStopBits = Convert.ToUInt32(strPieces[4]);

                if (bError)
                {
                    strResults = "Parsing error";
                    return false;
                }
                pSerialConfig.bCtsFlow = 0;
                pSerialConfig.nRtsMode = RTSMode.RTSMODE_ENABLE;

                //Create Driver layer
                pDriverInfo = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(RS232Config)));
                Marshal.StructureToPtr(pSerialConfig, pDriverInfo, false);
                //Open the serial port
                m_jdkSerialHandle = 0;
                
                // The connect runs under the mutex so that a timer tick cannot read a handle that
                // is only half set up.
                mDataReceivedMutex.WaitOne();
                try
                {
                    m_jdkSerialHandle = JdkSdkMVPConnect(pDriverInfo, 500);
                }
                catch (System.Exception e)
                {
                    strResults = e.Message;
                }
                mDataReceivedMutex.ReleaseMutex();
                
                Marshal.FreeHGlobal(pDriverInfo);
                if (m_jdkSerialHandle == 0)
                {
                    strResults = "handle null";
                    return false;
                }
                //Parse Params
                m_strConnectionSettings = strParams;
                strResults = "Opened:" + strParams;

                // Must start timer after connect successful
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
        /// Closes the MVP link under the mutex, clears the handle and stops polling. It returns
        /// true only when the SDK answers 1. Connect calls this first, so a false result here also
        /// makes Connect fail before it parses anything.
        /// </summary>
        public virtual bool Disconnect(ref string Results)
        {
            // Held so a poll never reads from the handle while it closes.
            mDataReceivedMutex.WaitOne();
            try
            {
                int nRetval;

                nRetval = JdkSdkMVPDisconnect(m_jdkSerialHandle);
                m_jdkSerialHandle = 0;

                // Must stop timer after disconnect
                myTimer.Stop();

                // Results is written only when an exception occurs. On a normal false return the
                // caller's string is left as it was.
                return (nRetval == 1 ? true : false);
            }
            catch (Exception ex)
            {
                Results = ex.Message;
                return false;
            }
            finally
            {
                mDataReceivedMutex.ReleaseMutex();
            }
        }

        //Parses the connection the current group (port, baud, parity) into the current member variables
        //Returns false if the string is invalid
        protected bool ParseConnectionString(string sParams)
        {
            // Both Remove(0, 3) on the port and [0] on the parity piece can throw on short input.
            // The catch turns that into false, and fields assigned before the failure keep their
            // new values.
            string[] strPieces;

            try
            {
                sParams = sParams.Replace(',', ' ');
                sParams = sParams.ToUpper();

                strPieces = sParams.Split(' ');
                if (strPieces.Length != 5)
                {
                    return false;
                }

                // "COM3" becomes 3. The baud, data-bits and stop-bits pieces must be plain
                // integers or Convert throws.
                m_nCurrentPort = Convert.ToInt32(strPieces[0].Remove(0, 3));
                m_nCurrentBaud = Convert.ToInt32(strPieces[1]);
                // Only the first letter of the parity is kept, so "NONE" is stored as 'N' and
                // "MARK" as 'M'.
                m_chCurrentParity = strPieces[2][0];
                m_nCurrentDataBits = Convert.ToInt32(strPieces[3]);
                m_nCurrentStopBits = Convert.ToInt32(strPieces[4]);

                return true;
            }
            catch
            {
                return false;
            }
        }

        //AutoConnect Algorithim
        //Will Try All com ports * baud rates * data bits * parities * stop bits, one combination per call
        //Parameter sParam If has comma seperator will expect sParam to be comma seperated list of
        //   connections parameters to try. This is used for a subset connection string of just
        //   the ports
        public virtual TAutoConnectState AutoConnect(string sParams, ref string sResults)
        {
            // Each call tries one combination and then advances the indices like an odometer: baud
            // changes fastest, then data bits, parity and stop bits, and the port changes last.
            // With 8 bauds, 2 data-bit counts, 5 parities and 2 stop-bit counts, that is 160 tries
            // per port before the next port.
            string strAutoConnect;
            // Taken from the array length (8 entries) and used as the upper bound of the baud
            // index.
            int baud_max = mBaudRates.Length;
            string[] strPorts;

            try
            {
                // The port list uses the same normalisation as Connect. For example, "COM1,COM4"
                // becomes the two entries COM1 and COM4 and is indexed by mAutoConnectPortIdx.
                sParams = sParams.Replace(',', ' ');
                sParams = sParams.ToUpper();
                strPorts = sParams.Split(' ');

                try
                {
                    //Try to connect with current settings
                    strAutoConnect = strPorts[mAutoConnectPortIdx] + "," + mBaudRates[mAutoConnectBaudIdx] + "," + mParity[mAutoConnectParityIdx]
                        + "," + mDataBits[mAutoConnectDataIdx].ToString() + "," + mStopBits[mAutoConnectStopIdx];

                    // The combination is tried before any index moves, so the last combination is
                    // tested on the same call that then reports FAILED.
                    if (this.Connect(strAutoConnect, ref sResults))
                    {
                        // On success the indices are left where they are, so a later AutoConnect
                        // call starts by retrying the combination that worked.
                        ParseConnectionString(strAutoConnect);
                        return TAutoConnectState.AUTOCONNECT_COMPLETE;
                    }

                    //if we have another baud try it
                    if (mAutoConnectBaudIdx < baud_max - 1)
                    {
                        // Example: at baud index 3 (115200) a failure moves to index 4 (57600) and
                        // asks the caller to call again. Once index 7 (9600) fails, the baud index
                        // drops to 0 and the data-bits index moves instead.
                        mAutoConnectBaudIdx++;
                        return TAutoConnectState.AUTOCONNECT_TRYAGAIN;
                    }

                    //Connect failed with this baud, reset baud to beginning
                    mAutoConnectBaudIdx = 0;

                    //if we have another data bit try it
                    if (mAutoConnectDataIdx < mDataBits.Length - 1)
                    {
                        // Data bits wrap from 7 back to 8, then parity moves. Each parity is
                        // therefore tried with all 16 baud and data-bit pairs.
                        mAutoConnectDataIdx++;
                        return TAutoConnectState.AUTOCONNECT_TRYAGAIN;
                    }

                    //Connect failed with this data, reset data to beginning
                    mAutoConnectDataIdx = 0;

                    //if we have another parity try it
                    if (mAutoConnectParityIdx < mParity.Length - 1)
                    {
                        mAutoConnectParityIdx++;//Rotate parity once and start baud over
                        return TAutoConnectState.AUTOCONNECT_TRYAGAIN;
                    }

                    //Connect failed with this parity, reset parity to beginning
                    mAutoConnectParityIdx = 0;

                    //if we have another stop bit try it
                    if (mAutoConnectStopIdx < mStopBits.Length - 1)
                    {
                        // Stop bits move only after all 80 baud, data-bit and parity combinations
                        // have failed for the current stop bit.
                        mAutoConnectStopIdx++;
                        return TAutoConnectState.AUTOCONNECT_TRYAGAIN;
                    }

                    //Fail, we have tested all data bits, stop bits, baud rates and parities for this port
                    mAutoConnectStopIdx = 0;

                    //if we have another port try it
                    if (mAutoConnectPortIdx < strPorts.Length - 1)
                    {
                        // A new port starts with every other index already reset to 0, so the
                        // first try on it is 921600, NONE, 8, 1.
                        mAutoConnectPortIdx++;
                        return TAutoConnectState.AUTOCONNECT_TRYAGAIN;
                    }
                    // After the last port the cursor wraps to 0, so a call after FAILED starts the
                    // whole scan again from the first port.
                    mAutoConnectPortIdx = 0;
                    return TAutoConnectState.AUTOCONNECT_FAILED;
                }
                catch (Exception e)
                {
                    // An inner exception, such as a port index beyond the list, sets every index
                    // back to zero, so the next call starts the scan afresh. The method then falls
                    // through and reports TRYAGAIN with "AutoConnect Failed".
                    mAutoConnectPortIdx = mAutoConnectBaudIdx = mAutoConnectDataIdx = mAutoConnectParityIdx = mAutoConnectStopIdx = 0;
                    sParams = e.Message;
                }
            }
            catch (Exception ex)
            {
                sResults = "Device AutoConnect Exception For: " + sParams + "\r\n" + ex.Message;
                return TAutoConnectState.AUTOCONNECT_FAILED;
            }
            sResults = "AutoConnect Failed";
            return TAutoConnectState.AUTOCONNECT_TRYAGAIN;
        }

        //This is an autobaud routine only. Will try all baud rates on the first com port.
        public TAutoConnectState AutoBaud(string sParams, ref string sResults)
        {
            // Tries only baud rates, on the first listed port with parity NONE, 8 data bits and 1
            // stop bit. It uses the shared baud index, so calls to AutoConnect in between move its
            // position.
            string strAutoConnect = "";

            int baud_max = mBaudRates.Length;
            string[] strPorts;
            try
            {
                sParams = sParams.Replace(',', ' ');
                sParams = sParams.ToUpper();
                strPorts = sParams.Split(' ');

                //Try to connect with current settings
                strAutoConnect = strPorts[0] + "," + mBaudRates[mAutoConnectBaudIdx] + "," + mParity[0]
                    + "," + mDataBits[0].ToString() + "," + mStopBits[0];

                // A successful connect returns COMPLETE with the index unchanged. A failure moves
                // one step through the eight rates, and FAILED comes back after 9600 has been
                // tried, with the index reset to 0.
                if (this.Connect(strAutoConnect, ref sResults))
                {
                    ParseConnectionString(strAutoConnect);
                    return TAutoConnectState.AUTOCONNECT_COMPLETE;
                }

                //if we have another baud try it
                if (mAutoConnectBaudIdx < baud_max - 1)
                {
                    mAutoConnectBaudIdx++;
                    return TAutoConnectState.AUTOCONNECT_TRYAGAIN;
                }

                //Connect failed with this baud, reset baud to beginning
                mAutoConnectBaudIdx = 0;

                //Fail
                sResults = "AutoConnect Failed";
                return TAutoConnectState.AUTOCONNECT_FAILED;
            }
            catch (Exception ex)
            {
                sResults = "Device AutoConnect Exception For: " + sParams + "\r\n" + ex.Message;
                return TAutoConnectState.AUTOCONNECT_FAILED;
            }
        }

        /// <summary>
        /// sResults is read as input before it is overwritten: "vision" selects REVVCS and any
        /// other value selects REVSOFT. The device reply is then returned in sResults with a 2000
        /// ms timeout.
        /// </summary>
        public virtual bool GetVersion(ref string sResults)
        {
            try
            {
                string strCommand;

                if (sResults == "vision")
                {
                    strCommand = "REVVCS";
                }
                else
                {
                    strCommand = "REVSOFT";
                }
                if (this.SendCommand(strCommand, 2000, ref sResults))
                {
                    return true;
                }
                // The text from SendCommand is kept after the prefix, so the caller sees whatever
                // partial reply or exception message it produced.
                sResults = "Get Device Version Failed:" + sResults;
                return false;
            }
            catch (Exception ex)
            {
                sResults = "Get Device Version Exception:" + ex.Message;

                return false;
            }
        }
        public TDeviceType GetDeviceType()
        {
            return (mType);
        }

        /// <summary>
        /// Returns as soon as the trigger is asserted, without waiting for a result. Success means
        /// the SDK returned exactly 1. UnTrigger releases the trigger.
        /// </summary>
        public bool Trigger()
        {
            int nRetval;

            nRetval = JdkSdkMVPTriggerOn(m_jdkSerialHandle);
            if (nRetval == 1)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Triggers and blocks for a result under the mutex, checking the link first with a 3000 ms
        /// timeout. lTimeout is cast to int before it is passed on. The reply bytes are decoded as
        /// ASCII.
        /// </summary>
        public bool TriggerAndWait(UInt64 lTimeout, ref string strResults)
        {
            try
            {
                int nTriggerRetVal;
                int nBytesRead = 0;
                Byte[] pszResponse = new Byte[MelleRenUtil.DEVICE_RESPONSE_BUFFER_LEN];
                ASCIIEncoding encoding = new ASCIIEncoding();

                mDataReceivedMutex.WaitOne();
                try
                {
                    // When the connection check fails, or the trigger call returns anything but 1,
                    // control falls through to the single release below and the method returns
                    // false.
                    if (JdkSdkMVPIsConnected(m_jdkSerialHandle,3000)==1)
                    {
                        nTriggerRetVal = JdkSdkMVPTriggerAndWait(m_jdkSerialHandle, pszResponse, pszResponse.Length, out nBytesRead, (int)lTimeout);
                        if (nTriggerRetVal == 1)
                        {
                            // A successful trigger that read 0 bytes still returns true, and
                            // strResults keeps whatever the caller passed in.
                            if (nBytesRead > 0)
                            {
                                strResults = encoding.GetString(pszResponse, 0, nBytesRead);
                            }
                            // This path releases the mutex itself before returning, so the shared
                            // release below is reached only on the failure and exception paths and
                            // is never run twice.
                            mDataReceivedMutex.ReleaseMutex();
                            return true;
                        }
                    }
                }
                catch (System.Exception e)
                {
                    strResults = e.Message;
                }
                mDataReceivedMutex.ReleaseMutex();
                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Counterpart to Trigger. It returns true only when the SDK answers 1.
        /// </summary>
        public bool UnTrigger()
        {
            int nRetval;

            nRetval = JdkSdkMVPTriggerOff(m_jdkSerialHandle);
            if (nRetval == 1)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Sends one text command and waits for its reply under the mutex. The reply buffer is
        /// MelleRenUtil.DEVICE_RESPONSE_BUFFER_LEN bytes. Most configuration and query methods in
        /// this class are built on this call.
        /// </summary>
        public virtual bool SendCommand(string sCommand, Int32 nTimeoutInMs, ref string sResults)
        {
            int nNumberRead;
            int nResult;
            Byte[] pszResponse = new Byte[MelleRenUtil.DEVICE_RESPONSE_BUFFER_LEN];
            mDataReceivedMutex.WaitOne();
            try
            {
                nResult = JdkSdkMVPSendCommand(m_jdkSerialHandle, CHHPProtocol.ConvertStringToByteArray(sCommand, true),
                                                        nTimeoutInMs,
                                                        pszResponse,
                                                        pszResponse.Length,
                                                        out nNumberRead);

                // Any nonzero result decodes the reply, but only 1 counts as success. For example,
                // a result of 2 fills sResults and still returns false.
                if (nResult != 0)
                {
                    sResults = MelleRenUtil.ByteArrayToString(pszResponse, nNumberRead, MelleRenUtil.BYTE_ARRAY_TO_STRING_FORMAT.ONLY_REPLACE_NUL);
                }
                else
                {
                    sResults = "";
                }
            }
            catch (Exception e)
            {
                // Forcing 0 makes an exception return false, with the exception text left in
                // sResults.
                nResult = 0;
                sResults = e.Message;
            }
            mDataReceivedMutex.ReleaseMutex();
            return (nResult == 1 ? true : false);
        }

        /// <summary>
        /// With a positive timeout it sends the bytes and waits for a reply ending in "\r\n#",
        /// under the mutex. With a timeout of 0 or less it only sends, outside the mutex, and
        /// leaves sResults untouched.
        /// </summary>
        public bool SendBytesToDevice(String sCommand, Int32 nTimeoutInMs, ref string sResults)
        {
            int nResult;
            int nNumberRead;
            Byte[] pszResponse = new Byte[MelleRenUtil.DEVICE_RESPONSE_BUFFER_LEN];
            ASCIIEncoding encoding = new ASCIIEncoding();
            Byte[] commandBuffer = CHHPProtocol.ConvertStringToByteArray(sCommand, true);

            if (nTimeoutInMs > 0)
            {
                nResult = 0;
                mDataReceivedMutex.WaitOne();
                try
                {
                    // nResult is not checked afterwards; success here is decided only by whether
                    // any reply bytes arrived.
                    nResult = JdkSdkMVPSendDataAndWaitForResponse(m_jdkSerialHandle, commandBuffer, "\r\n#", nTimeoutInMs, pszResponse, pszResponse.Length, out nNumberRead);
                }
                catch (System.Exception e)
                {
                    nNumberRead = 0;
                    sResults = e.Message;
                }
                mDataReceivedMutex.ReleaseMutex();
                // Any reply of one byte or more counts as success and is decoded as ASCII. When 0
                // bytes arrive, false is returned and sResults is not changed.
                if (nNumberRead > 0)
                {
                    sResults = encoding.GetString(pszResponse, 0, nNumberRead);
                    return true;
                }
                return false;
            }
            else
            {
                // Fire-and-forget path: a positive SDK result means the bytes were sent, and no
                // reply is read.
                nResult = JdkSdkMVPSendBytesToDevice(m_jdkSerialHandle, commandBuffer, commandBuffer.Length, nTimeoutInMs);
                if (nResult <= 0)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Loads a firmware file into the device. The optional range callback is set to 0..100, and
        /// progress positions go straight to the SDK through pSetPos. After a successful load the
        /// calling thread sleeps for 10 seconds before returning true.
        /// </summary>
        public virtual bool FlashDevice(string strPort, String sFilename, bool isRom, ref string sResults, IntPtr pSetRange, IntPtr pSetPos)
        {
            try
            {
                bool bRetval = false;
                int nResult = 0;
                // The single character passed to the SDK selects the load target.
                char chIsRom = isRom ? '!' : '.'; // "." for RAM, and "!" for ROM
                SetRange setRange = null;
                // A zero pointer means no range callback, and marshalling is skipped. A nonzero
                // pointer must point to a function whose signature matches SetRange.
                if (!pSetRange.Equals(IntPtr.Zero))
                {
                    setRange = (SetRange)Marshal.GetDelegateForFunctionPointer(pSetRange, typeof(SetRange));
                    setRange.Invoke(0, 100);
                }
                // The load runs under the mutex, so polling and other commands wait until it
                // finishes.
                mDataReceivedMutex.WaitOne();
                nResult = 0;
                try
                {
                    nResult = JdkSdkMVPLoadFirmware(m_jdkSerialHandle, sFilename, chIsRom, pSetPos);
                }
                catch (System.Exception e)
                {
                    sResults = e.Message;
                }
                mDataReceivedMutex.ReleaseMutex();

                if (nResult == 1)
                {
                    sResults = "Flash succeed";
                    // This blocks the caller for 10 seconds on every successful flash.
                    Thread.Sleep(10000);
                    bRetval = true;
                }
                else
                {
                    sResults = "Flash failed";
                }
                return bRetval;
            }
            catch (System.Exception e)
            {
                sResults = "Exception: " + e.Message;
                return false;
            }
        }

        /// <summary>
        /// Returns false and does nothing with its arguments.
        /// </summary>
        public bool LoadSecurityFirmware(string strPort, string sFilename, ref string sResults, IntPtr pSetRangeCB, IntPtr pSetPosCB)
        {
            return false;
        }

        /// <summary>
        /// Sends HELP with a 50-second timeout and breaks the reply after each ';' onto its own
        /// line for display.
        /// </summary>
        public virtual bool GetAllSettings(ref string strResults)
        {
            try
            {
                if (this.SendCommand("HELP", 50000, ref strResults))
                {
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

        //The data is returned in image
        public virtual bool GetImage(ref Image bmData, TImageType imageType, bool bIsInverted, Int32 nPictureID, IntPtr pSetRange, IntPtr pSetPos)
        {
            // Fetches an image into a temporary unmanaged buffer through the TImageType overload
            // and decodes the bytes with Image.FromStream. bmData is assigned only on success.
            IntPtr nResultBuffer = new IntPtr();
            try
            {
                bool bSuccess = false;
                int nNumBytesRead = 0;
                string errmsg = "";
                // The sensor size is looked up once and cached. If the lookup fails the fields can
                // stay at -1, which affects the buffer size below.
                if (nImageWidth < 0 || nImageHeight < 0)
                {
                    GetImageSize(ref nImageWidth, ref nImageHeight);
                }
                // Example: 640 x 480 gives 307200 + 102400 = 409600 bytes. With the size still at
                // -1 x -1 the product is 1, so the buffer is 102401 bytes.
                int nResultBufferLen = nImageWidth * nImageHeight + 1024 * 100;
                if (imageType == TImageType.BITMAP24bpp)
                {
                    // Three bytes per pixel: 640 x 480 x 3 + 102400 = 1024000 bytes. The overload
                    // called next accepts only BITMAP and JPEG, however, and returns false for any
                    // other type.
                    nResultBufferLen = nImageWidth * nImageHeight * 3 + 1024 * 100;
                }
                nResultBuffer = Marshal.AllocHGlobal(nResultBufferLen);
                bSuccess = GetImage(nResultBuffer, nResultBufferLen, out nNumBytesRead, imageType, bIsInverted, nPictureID, ref errmsg, pSetRange, pSetPos);
                if (bSuccess == true)
                {
                    byte[] imageDataBuffer = new byte[nNumBytesRead];
                    Marshal.Copy(nResultBuffer, imageDataBuffer, 0, nNumBytesRead);
                    // Only the bytes actually read are wrapped, so any slack at the end of the
                    // buffer is never handed to the decoder.
                    System.IO.MemoryStream stream = new System.IO.MemoryStream(imageDataBuffer, 0, nNumBytesRead);
                    // GDI+ requires the source stream to stay open for the life of the image,
                    // which is why this stream is not disposed here.
                    bmData = Image.FromStream(stream);
                }
                // The unmanaged buffer is freed on both the success and failure paths, and by the
                // catch when the bytes do not decode. The bytes have already been copied out.
                Marshal.FreeHGlobal(nResultBuffer);
                return bSuccess;
            }
            catch
            {
                Marshal.FreeHGlobal(nResultBuffer);
                return false;
            }
        }

        /// <summary>
        /// Builds an ImageInfo from the arguments, reports the progress range, and runs
        /// JdkSdkMVPGetImage under the mutex into the caller's buffer. sResults gets the numeric
        /// result code appended, followed by a success note when the code is 1.
        /// </summary>
        public virtual bool GetImage(IntPtr nImageData, int nInputBuffer, out int nNumberRead, TImageType imageType, bool bIsInverted, Int32 nPictureID, ref string sResults, IntPtr pSetRange, IntPtr pSetPos)
        {
            try
            {
                bool bSuccess = false;
                int nResult = 100;

                nNumberRead = 0;
                //Set-up the image structure
                ImageInfo imageInfo = new ImageInfo();

                imageInfo.bAcquireImage = 0;
                imageInfo.nImageID = 0;
                if (bIsInverted == true)
                {
                    imageInfo.bInvert = 1;
                }
                else
                {
                    imageInfo.bInvert = 0;
                }
                imageInfo.bXmodem = 1;

                // The image ID defaults to -1. Only a picture ID of 1 replaces it; 2 and every
                // other value keep -1, with XMODEM on in every case.
                imageInfo.nImageID = -1;
                imageInfo.nDebugColor = 0;
                imageInfo.strDebugInfo = "";
                if (nPictureID < 2 && nPictureID > 0)
                {
                    imageInfo.nImageID = nPictureID;
                    imageInfo.bXmodem = 1;
                }
                else if (nPictureID == 2)
                {
                    imageInfo.bXmodem = 1;
                }

                SetRange setRange = null;
                if (!pSetRange.Equals(IntPtr.Zero))
                {
                    setRange = (SetRange)Marshal.GetDelegateForFunctionPointer(pSetRange, typeof(SetRange));
                }
                // For BITMAP the progress range is the share of the buffer that the raw pixels
                // fill, plus 10 and capped at 100.
                if (imageType == TImageType.BITMAP)
                {
                    imageInfo.nFormat = ImageFormat.JDK_BITMAP;
                    if (nImageWidth < 0 || nImageHeight < 0)
                    {
                        GetImageSize(ref nImageWidth, ref nImageHeight);
                    }
                    if (nImageWidth > 0 && nImageHeight > 0)
                    {
                        // Example: 640 x 480 into a 409600-byte buffer gives 307200 * 100 / 409600
                        // = 75, and 75 + 10 = 85. A buffer length of 0 throws
                        // DivideByZeroException, which the outer catch turns into false with
                        // nNumberRead set to -1.
                        nResult = nImageWidth * nImageHeight * 100 / nInputBuffer;
                        nResult = Math.Min(nResult + 10, 100);
                    }
                    else
                    {
                        nResult = 100;
                    }
                    if (setRange != null)
                    {
                        setRange.Invoke(0, nResult);
                    }
                }
                else if (imageType == TImageType.JPEG)
                {
                    imageInfo.nFormat = ImageFormat.JDK_JPEG;
                    // JPEG is always requested at quality 75 and uses a fixed 0..100 progress
                    // range.
                    imageInfo.nJpegQuality = 75;
                    if (setRange != null)
                    {
                        setRange.Invoke(0, 100);
                    }
                }
                else
                {
                    // Any other image type returns false before the device is contacted.
                    return false;
                }

                mDataReceivedMutex.WaitOne();
                nResult = 0;
                try
                {
                    nResult = JdkSdkMVPGetImage(m_jdkSerialHandle, ref imageInfo, nImageData, nInputBuffer, out nNumberRead, pSetPos);
                }
                catch (System.Exception e)
                {
                    sResults = e.Message;
                }
                mDataReceivedMutex.ReleaseMutex();
                // The result code is appended before the success text, so a success reads "1Get
                // image successfully", and an exception during the call leaves its message
                // followed by "0".
                sResults += nResult;
                if (nResult == 1)
                {
                    bSuccess = true;
                    sResults += "Get image successfully";
                }
                return bSuccess;
            }
            catch (System.Exception e)
            {
                nNumberRead = -1;
                sResults += e.Message;
                return false;
            }
        }

        /// <summary>
        /// Returns the revision string from CMelleRenRevision and always reports true.
        /// </summary>
        public bool GetMelleRenRevision(ref string strRevision)
        {
            strRevision = CMelleRenRevision.GetRevision();
            return true;
        }

        /// <summary>
        /// Returns false and ignores its arguments.
        /// </summary>
        public bool LoadCustomDefaultCmd(string strCmd, IntPtr pSetRangeCB, IntPtr pSetPosCB)
        {
            return false;
        }

        /// <summary>
        /// Chains three steps: a mode-2 snapshot, a bitmap fetch of picture -1, and
        /// MelleRenUtil.IsBadImage. The result is true only when all three pass. An exception
        /// returns whatever bSuccess held when it was thrown.
        /// </summary>
        public bool VerifyHistogram(string pszFileNamePrefix)
        {
            bool bSuccess = false;
            try
            {
                Image image = null;
                // Takes a mode-2 snapshot with exposure 1000 and no ralnedextion, then fetches it
                // as a bitmap to check its histogram.
                bSuccess = TakePicture(2, 1000, false);
                if (bSuccess == true)
                {
                    // Picture ID -1 with no callbacks, so no progress is reported and the default
                    // image ID is used.
                    bSuccess = GetImage(ref image, TImageType.BITMAP, false, -1, IntPtr.Zero, IntPtr.Zero);
                    if (bSuccess == true)
                    {
                        bSuccess = !MelleRenUtil.IsBadImage((Bitmap)image, pszFileNamePrefix);
                        // With a non-empty prefix the bitmap is saved as prefix + ".bmp" whether
                        // or not the histogram check passed.
                        if (pszFileNamePrefix != "")
                        {
                            image.Save(pszFileNamePrefix + ".bmp");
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
        /// Reads up to nCount serial bytes into unmanaged memory at nData + nOffset under the mutex
        /// and returns the count actually read. nData must have room for at least nOffset + nCount
        /// bytes. An exception inside the read returns 0.
        /// </summary>
        public int ReadBytesFromDevice(IntPtr nData, int nOffset, int nCount, int nReadTimeoutInMs)
        {
            int retCount = 0;
            try
            {
                byte[] buffer = new byte[nCount];
                mDataReceivedMutex.WaitOne();
                try
                {
                    if (nOffset == 0)
                    {
                        retCount = (int)JdkCommReadSerial(m_jdkSerialHandle, buffer, (UInt32)nCount, (UInt32)nReadTimeoutInMs);

                        // All nCount bytes are copied out even when fewer were read, so the tail
                        // of the destination holds zeros from the fresh buffer.
                        Marshal.Copy(buffer, 0, nData, nCount);
                    }
                    else
                    {
                        // To append at an offset, the existing nOffset bytes are copied into a
                        // managed array and the new bytes are placed after them. The whole array
                        // is then written back to nData.
                        byte[] oldData = new byte[nCount + nOffset];
                        Marshal.Copy(nData, oldData, 0, nOffset);
                        retCount = (int)JdkCommReadSerial(m_jdkSerialHandle, buffer, (UInt32)nCount, (UInt32)nReadTimeoutInMs);
                        if (retCount > 0)
                        {
                            Array.Copy(buffer, 0, oldData, nOffset, retCount);
                            // nOffset + nCount bytes are written back, so when fewer than nCount
                            // bytes arrive the remainder past them is zeroed. When nothing arrives
                            // the destination is not touched.
                            Marshal.Copy(oldData, 0, nData, nOffset + nCount);
                        }
                    }
                }
                catch (System.Exception)
                {
                    retCount = 0;
                }
                mDataReceivedMutex.ReleaseMutex();
                return retCount;
            }
            catch
            {
                return retCount;
            }
        }
        /// <summary>
        /// Asks the driver how many received bytes are waiting, without taking the mutex.
        /// </summary>
        public int BytesToRead()
        {
            return ((int)JdkCommGetDataAvailableCountSerial(m_jdkSerialHandle));
        }
        /// <summary>
        /// Flushes the serial buffers with a 300 ms timeout and ignores the result.
        /// </summary>
        public void FlushBuffer()
        {
            JdkCommFlushSerial(m_jdkSerialHandle, 300);
        }
        /// <summary>
        /// Returns the index of the first ASCII digit '0' to '9', or -1 when there is none,
        /// including for an empty string.
        /// </summary>
        private int FindFirstDigit(string strData)
        {
            for (int i = 0; i < strData.Length; i++)
            {
                string strChar = strData.Substring(i, 1);
                char ch = Convert.ToChar(strChar);
                if (ch >= '0' && ch <= '9')
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Queries IMGMAXX and IMGMAXY and parses the number that follows the first digit position
        /// in each reply. It returns true only when the height was parsed, and always copies width
        /// and height into the size cache, even when they are unchanged.
        /// </summary>
        public bool GetImageSize(ref int width, ref int height)
        {
            try
            {
                string responseData = "";
                string strWidthOrHeight = "";
                bool bWholeOk = false;
                // With no open handle both commands are skipped and the method returns false, yet
                // the cache is still overwritten with the caller's values below.
                if (m_jdkSerialHandle != 0 && this.SendCommand("IMGMAXX", 2000, ref responseData))
                {
                    int indexOfFirstNum = this.FindFirstDigit(responseData);
                    // The check is > 0, so a reply that starts with a digit at index 0 is not
                    // parsed and leaves width unchanged.
                    if (indexOfFirstNum > 0)
                    {
                        int nReplyLen = responseData.Length;
                        // Everything from the first digit to the end is converted. For example, a
                        // 10-character reply whose first digit is at index 7 gives its last three
                        // characters. Convert.ToInt32 accepts trailing whitespace such as "\r",
                        // but any other trailing text throws, and the catch then returns false.
                        strWidthOrHeight = responseData.Substring(indexOfFirstNum, nReplyLen - indexOfFirstNum);
                        width = Convert.ToInt32(strWidthOrHeight);
                    }

                    responseData = "";
                    if (this.SendCommand("IMGMAXY", 2000, ref responseData))
                    {
                        indexOfFirstNum = this.FindFirstDigit(responseData);
                        if (indexOfFirstNum > 0)
                        {
                            int nReplyLen = responseData.Length;
                            strWidthOrHeight = responseData.Substring(indexOfFirstNum, nReplyLen - indexOfFirstNum);
                            height = Convert.ToInt32(strWidthOrHeight);
                            bWholeOk = true;
                        }
                    }
                }

                // Callers such as GetImage pass the cache fields themselves by ref, so these two
                // assignments matter only when other variables are passed.
                nImageWidth = width;
                nImageHeight = height;

                return bWholeOk;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Sends BARWN followed by the window number and the rectangle that
        /// MelleRenUtil.JDKROI2String formats from left, top, width and height.
        /// </summary>
        public bool SetupBarcodeWindow(Int32 nWindow, int nLeft, int nTop, int nWidth, int nHeight)
        {
            // Only windows 1 to 4 are accepted, and the handle must be open. Both checks return
            // false before anything is sent.
            if (nWindow <= 0 || nWindow > 4)
            {
                return false;
            }
            if (m_jdkSerialHandle == 0)
            {
                return false;
            }
            int[] ROIRect = new int[4];
            string responseData = "";

            ROIRect[0] = nLeft;
            ROIRect[1] = nTop;
            ROIRect[2] = nWidth;
            ROIRect[3] = nHeight;

            string command = "BARWN" + Convert.ToString(nWindow) + " "
                + MelleRenUtil.JDKROI2String(ROIRect, true);
            return this.SendCommand(command, 2000, ref responseData);
        }

        /// <summary>
        /// Selects exposure window nExpWin, resets it to the full frame when the sensor size is
        /// known, and then sets the requested rectangle as X, width, Y and height. bRam picks the
        /// "!" suffix and otherwise "." is used.
        /// </summary>
        public bool SetupExposureWindow(int nExpWin, int nLeft, int nTop, int nRight, int nBottom, bool bRam)
        {
            try
            {
                bool ok = false;
                string responseData = "";
                string suffix;
                if (bRam)
                {
                    suffix = "!";
                }
                else
                {
                    suffix = ".";
                }
                string command = "EXPROIE " + nExpWin + suffix;
                ok = this.SendCommand(command, 2000, ref responseData);
                if (ok)
                {
                    if (nImageWidth < 0 || nImageHeight < 0)
                    {
                        GetImageSize(ref nImageWidth, ref nImageHeight);
                    }
                    int nAdjustSize;
                    // The full-frame reset and the bounds check run when either dimension is
                    // positive.
                    if (nImageWidth > 0 || nImageHeight > 0)
                    {
                        // A rectangle outside 0..width by 0..height returns the true result of
                        // EXPROIE without changing the window.
                        if (nLeft < 0 || nTop < 0 || nRight > nImageWidth || nBottom > nImageHeight)
                        {
                            return ok;
                        }
                        // The full frame is sent as X 0 with width size-1, for example EXPROIW 639
                        // for a 640-pixel sensor. The results of these four commands are not
                        // checked.
                        command = "EXPROIX " + 0 + suffix;
                        this.SendCommand(command, 2000, ref responseData);
                        nAdjustSize = nImageWidth - 1;
                        command = "EXPROIW " + nAdjustSize + suffix;
                        this.SendCommand(command, 2000, ref responseData);
                        command = "EXPROIY " + 0 + suffix;
                        this.SendCommand(command, 2000, ref responseData);
                        nAdjustSize = nImageHeight - 1;
                        command = "EXPROIH " + nAdjustSize + suffix;
                        this.SendCommand(command, 2000, ref responseData);
                    }
                    // The steps stop at the first command that fails, and that false is returned.
                    command = "EXPROIX " + nLeft + suffix;
                    ok = this.SendCommand(command, 2000, ref responseData);
                    if (ok)
                    {
                        // The device takes a width, not a right edge: left 10 and right 110 send
                        // EXPROIW 100. GetExposureWindow adds the left edge back.
                        nAdjustSize = nRight - nLeft;
                        command = "EXPROIW " + nAdjustSize + suffix;
                        ok = this.SendCommand(command, 2000, ref responseData);
                        if (ok)
                        {
                            command = "EXPROIY " + nTop + suffix;
                            ok = this.SendCommand(command, 2000, ref responseData);
                            if (ok)
                            {
                                nAdjustSize = nBottom - nTop;
                                command = "EXPROIH " + nAdjustSize + suffix;
                                ok = this.SendCommand(command, 2000, ref responseData);
                            }
                        }
                    }
                }
                return ok;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Uploads a tube library as a series of commands: ROI, high exposure, low exposure,
        /// tolerance, then a feature line and a name line for each tube, and finally the tube
        /// count. The count is sent last, so the device sees the new total only after every tube
        /// was accepted.
        /// </summary>
        public bool SendTubeLibraryToImager(ref Int32[] pROIRect, Int32 nTotalTubeNum, ref Int32[][] pTubeFeatures, string[] TubeName,
            Int32 nHighExposureValue, Int32 nLowExposureValue, Int32 nTolerancePixel)
        {
            bool retVal = false;
            string strCmd;
            string strResult = "";
            // Zero tubes just clears the library with "JTINUM 0." and returns that command's
            // result.
            if (nTotalTubeNum == 0)
            {
                strCmd = "JTINUM 0" + ".";
                retVal = SendCommand(strCmd, 2000, ref strResult);
                return retVal;
            }
            // The tube arrays must hold at least nTotalTubeNum entries; a shorter array throws
            // IndexOutOfRangeException, which this method does not catch.
            strCmd = "JTIROI " + MelleRenUtil.JDKROI2String(pROIRect, true);
            retVal = SendCommand(strCmd, 2000, ref strResult);
            if (retVal)
            {
                strCmd = "JTIHEO " + nHighExposureValue;
                retVal = SendCommand(strCmd, 2000, ref strResult);
                if (retVal)
                {
                    strCmd = "JTILEO " + nLowExposureValue;
                    retVal = SendCommand(strCmd, 2000, ref strResult);
                    if (retVal)
                    {
                        strCmd = "JTITOL " + nTolerancePixel;
                        retVal = SendCommand(strCmd, 2000, ref strResult);
                        if (retVal)
                        {
                            for (int nIndex = 0; nIndex < nTotalTubeNum; ++nIndex)
                            {
                                // The index is written as two digits: 7 becomes "07" and 12 stays
                                // "12". From 100 up the high part has more digits, so 123 becomes
                                // "123".
                                int nHighDigit = nIndex / 10;
                                int nLowDigit = nIndex % 10;
                                strCmd = "JTIF" + Convert.ToString(nHighDigit) + Convert.ToString(nLowDigit) + " "
                                    + MelleRenUtil.JDKFeatures2String(pTubeFeatures[nIndex]);
                                retVal = SendCommand(strCmd, 2000, ref strResult);
                                if (retVal == false)
                                {
                                    break;
                                }
                                strCmd = "JTIN" + Convert.ToString(nHighDigit) + Convert.ToString(nLowDigit) + " "
                                    + TubeName[nIndex];
                                retVal = SendCommand(strCmd, 2000, ref strResult);
                                if (retVal == false)
                                {
                                    break;
                                }
                            }
                            // Reaching the count only on full success means any failed step falls
                            // through to the reset below.
                            if (retVal)
                            {
                                strCmd = "JTINUM " + nTotalTubeNum;
                                retVal = SendCommand(strCmd, 2000, ref strResult);
                                return retVal;
                            }
                        }
                    }
                }
            }
            // After a failure the library count is reset to 0. The method then returns the result
            // of that reset, not of the step that failed.
            strCmd = "JTINUM 0" + ".";
            retVal = SendCommand(strCmd, 2000, ref strResult);
            return retVal;
        }

        /// <summary>
        /// Returns true without contacting the device.
        /// </summary>
        public bool InitializeCamera()
        {
            return true;
        }

        /// <summary>
        /// Mode 2 saves the current exposure mode, switches it to 0, takes a snapshot with the
        /// given exposure and light flag, and restores the saved mode. Any other mode sends a plain
        /// "IMGSNAP P=1". The result is that of the snapshot command alone.
        /// </summary>
        public bool TakePicture(int nMode, int nExpNumber, bool bLight)
        {
            bool bSnap = false;
            try
            {
                string responseData = "";
                string command;
                int nSavedExpMode = -1;
                if (nMode == 2)
                {
                    // Queries the exposure mode from RAM. The reply is read even if this command
                    // reports failure.
                    SendCommand("EXPMODE%", 1000, ref responseData);

                    if (responseData.Contains("#"))
                    {
                        // The mode is the text between '#' and the next '\r'. For example, a reply
                        // containing "#3\r" gives 3. Without a '\r' the length is negative,
                        // Substring throws, and the catch returns false before the snapshot is
                        // taken.
                        int iIndex = responseData.IndexOf('#') + 1;
                        int iLen = responseData.IndexOf('\r') - iIndex;
                        command = responseData.Substring(iIndex, iLen);
                        nSavedExpMode = Convert.ToInt32(command);
                    }
                    // Written with the "!" suffix, as are the snapshot and the restore that
                    // follow.
                    SendCommand("EXPMODE 0!", 1000, ref responseData);
                    if (bLight)
                    {
                        // L=1 turns ralnedextion on for the snapshot; L=0 keeps it off.
                        command = "IMGSNAP P=2 E=" + nExpNumber + " L=1";
                    }
                    else
                    {
                        command = "IMGSNAP P=2 E=" + nExpNumber + " L=0";
                    }
                    bSnap = SendCommand(command, 1000, ref responseData);
                    // The mode is restored only when it was parsed, so a reply without '#' leaves
                    // the device in mode 0.
                    if (nSavedExpMode >= 0)
                    {
                        command = "EXPMODE " + nSavedExpMode + "!";
                        SendCommand(command, 1000, ref responseData);
                    }
                }
                else
                {
                    command = "IMGSNAP P=1";
                    bSnap = SendCommand(command, 1000, ref responseData);
                }
                return bSnap;
            }
            catch
            {
                return bSnap;
            }
        }

        /// <summary>
        /// Sends an image buffer to the device under the mutex and maps the type and exposure flag
        /// to a picture slot. sResults gets a fixed success or failure text, which replaces any
        /// exception message from the call.
        /// </summary>
        public bool LoadImage(byte[] nImageData, int nInputBuffer, TImageType imageType, bool bLowExposure, ref string sResults, IntPtr pSetRange, IntPtr pSetPos)
        {
            bool bSuccess = false;
            try
            {
                int picid;
                SetRange setRange = null;
                if (!pSetRange.Equals(IntPtr.Zero))
                {
                    setRange = (SetRange)Marshal.GetDelegateForFunctionPointer(pSetRange, typeof(SetRange));
                    setRange.Invoke(0, 100);
                }
                // Slot map: BITMAP gives 2 for low exposure and 3 otherwise; every other type
                // gives 0 for low exposure and 1 otherwise.
                if (imageType == TImageType.BITMAP)
                {
                    if (bLowExposure)
                    {
                        picid = 2;
                    }
                    else
                    {
                        picid = 3;
                    }
                }
                else
                {
                    if (bLowExposure)
                    {
                        picid = 0;
                    }
                    else
                    {
                        picid = 1;
                    }
                }
                int nResult = 0;
                mDataReceivedMutex.WaitOne();
                try
                {
                    // No command string is sent. nInputBuffer is cast to UInt32 and should not
                    // exceed the length of nImageData.
                    nResult = JdkSdkMVPLoadImage(m_jdkSerialHandle, picid, null, nImageData, (UInt32)nInputBuffer, pSetPos);
                }
                catch (System.Exception e)
                {
                    sResults = e.Message;
                }
                mDataReceivedMutex.ReleaseMutex();
                if (nResult == 1)
                {
                    bSuccess = true;
                    sResults = "Load image successfully";
                }
                else
                {
                    sResults = "Load image fails";
                }
                return bSuccess;
            }
            catch
            {
                sResults = "Exception";
                return bSuccess;
            }
        }

        /// <summary>
        /// Like the TImageType overload, but the caller fills ImageInfo and the SDK may update it
        /// through ref. The range callback first gets 0..50 and, for bitmaps, then gets the pixel
        /// share.
        /// </summary>
        public virtual bool GetImage(IntPtr nImageData, int nInputBuffer, out int nNumberRead, ref ImageInfo pImageInfo, ref string sResults, IntPtr pSetRange, IntPtr pSetPos)
        {
            bool bSuccess = false;
            nNumberRead = 0;
            int nResult = 100;
            try
            {
                SetRange setRange = null;
                if (!pSetRange.Equals(IntPtr.Zero))
                {
                    setRange = (SetRange)Marshal.GetDelegateForFunctionPointer(pSetRange, typeof(SetRange));
                    setRange.Invoke(0, 50);
                }

                if (pImageInfo.nFormat == ImageFormat.JDK_BITMAP)
                {
                    if (nImageWidth < 0 || nImageHeight < 0)
                    {
                        GetImageSize(ref nImageWidth, ref nImageHeight);
                    }
                    if (nImageWidth > 0 && nImageHeight > 0)
                    {
                        // The same share as the other overload, but without +10 and without a cap.
                        // For example, 640 x 480 into 409600 bytes gives 75, while a buffer
                        // smaller than the image gives a value above 100.
                        nResult = nImageWidth * nImageHeight * 100 / nInputBuffer;
                    }
                    else
                    {
                        nResult = 100;
                    }
                    if (setRange != null)
                    {
                        setRange.Invoke(0, nResult);
                    }
                }

                mDataReceivedMutex.WaitOne();
                nResult = 0;
                try
                {
                    // sResults is appended to and never cleared here, so the caller's starting
                    // text stays at the front.
                    nResult = JdkSdkMVPGetImage(m_jdkSerialHandle, ref pImageInfo, nImageData, nInputBuffer, out nNumberRead, pSetPos);
                }
                catch (System.Exception e)
                {
                    sResults = e.Message;
                }
                mDataReceivedMutex.ReleaseMutex();
                sResults += nResult;
                if (nResult == 1)
                {
                    bSuccess = true;
                    sResults += "Get image successfully";
                }
            }
            catch (System.Exception e)
            {
                sResults += e.Message;
            }
            return bSuccess;
        }

        /// <summary>
        /// Like the TImageType overload, but it sets bUseShipCommand and passes strShipCommand so
        /// that the device uses that command to send the image.
        /// </summary>
        public virtual bool GetImage(IntPtr nImageData, int nInputBuffer, out int nNumberRead, TImageType imageType, string strShipCommand, ref string sResults, IntPtr pSetRange, IntPtr pSetPos)
        {
            try
            {
                bool bSuccess = false;
                int nResult = 100;
                nNumberRead = 0;
                //Set-up the image structure
                ImageInfo imageInfo = new ImageInfo();

                imageInfo.bAcquireImage = 0;

                SetRange setRange = null;
                if (!pSetRange.Equals(IntPtr.Zero))
                {
                    setRange = (SetRange)Marshal.GetDelegateForFunctionPointer(pSetRange, typeof(SetRange));
                }
                // The BITMAP branch sets only the progress range and leaves nFormat at the value
                // of a fresh ImageInfo. JPEG sets the format and quality 75.
                if (imageType == TImageType.BITMAP)
                {
                    if (nImageWidth < 0 || nImageHeight < 0)
                    {
                        GetImageSize(ref nImageWidth, ref nImageHeight);
                    }
                    if (nImageWidth > 0 && nImageHeight > 0)
                    {
                        nResult = nImageWidth * nImageHeight * 100 / nInputBuffer;
                    }
                    else
                    {
                        nResult = 100;
                    }
                    if (setRange != null)
                    {
                        setRange.Invoke(0, nResult);
                    }
                }
                else if (imageType == TImageType.JPEG)
                {
                    imageInfo.nFormat = ImageFormat.JDK_JPEG;
                    imageInfo.nJpegQuality = 75;
                    if (setRange != null)
                    {
                        setRange.Invoke(0, 50);
                    }
                }
                else
                {
                    return false;
                }
                imageInfo.bUseShipCommand = 1;
                // The command goes through CHHPProtocol.ConvertStringToByteArray and back into a
                // string with the system default encoding.
                imageInfo.strImageShipCommand = System.Text.Encoding.Default.GetString(CHHPProtocol.ConvertStringToByteArray(strShipCommand, true));

                mDataReceivedMutex.WaitOne();
                nResult = 0;
                try
                {
                    nResult = JdkSdkMVPGetImage(m_jdkSerialHandle, ref imageInfo, nImageData, nInputBuffer, out nNumberRead, pSetPos);
                }
                catch (System.Exception e)
                {
                    sResults = e.Message;
                }
                mDataReceivedMutex.ReleaseMutex();

                sResults += nResult;
                if (nResult == 1)
                {
                    bSuccess = true;
                    sResults += "Get image successfully";
                }
                return bSuccess;
            }
            catch (System.Exception e)
            {
                nNumberRead = -1;
                sResults += e.Message;
                return false;
            }
        }

        /// <summary>
        /// Sets decode window mode nDecMode, resets the window to the full frame when the sensor
        /// size is known, and then sends left, right, top and bottom as absolute edges. bRam
        /// selects the "!" suffix and otherwise "." is used.
        /// </summary>
        public bool SetupBarcodeWindow(int nDecMode, int nLeft, int nTop, int nRight, int nBottom, bool bRam)
        {
            try
            {
                bool ok = false;
                string strResult = "";
                string suffix;
                if (bRam)
                {
                    suffix = "!";
                }
                else
                {
                    suffix = ".";
                }
                string strCommand = "WINDECE " + nDecMode + suffix;
                ok = SendCommand(strCommand, 2000, ref strResult);
                if (ok)
                {
                    if (nImageWidth < 0 || nImageHeight < 0)
                    {
                        GetImageSize(ref nImageWidth, ref nImageHeight);
                    }
                    // The reset uses the full size, for example WINDECR 640, whereas the exposure
                    // reset sends width-1. The results of the reset commands are not checked.
                    if (nImageWidth > 0 || nImageHeight > 0)
                    {
                        strCommand = "WINDECL " + 0 + suffix;
                        SendCommand(strCommand, 2000, ref strResult);
                        strCommand = "WINDECR " + nImageWidth + suffix;
                        SendCommand(strCommand, 2000, ref strResult);
                        strCommand = "WINDECT " + 0 + suffix;
                        SendCommand(strCommand, 2000, ref strResult);
                        strCommand = "WINDECB " + nImageHeight + suffix;
                        SendCommand(strCommand, 2000, ref strResult);
                    }
                    // There is no bounds check here. The edges are sent as given, and the sequence
                    // stops at the first failure.
                    strCommand = "WINDECL " + nLeft + suffix;
                    ok = SendCommand(strCommand, 2000, ref strResult);
                    if (ok)
                    {
                        strCommand = "WINDECR " + nRight + suffix;
                        ok = SendCommand(strCommand, 2000, ref strResult);
                        if (ok)
                        {
                            strCommand = "WINDECT " + nTop + suffix;
                            ok = SendCommand(strCommand, 2000, ref strResult);
                            if (ok)
                            {
                                strCommand = "WINDECB " + nBottom + suffix;
                                ok = SendCommand(strCommand, 2000, ref strResult);
                            }
                        }
                    }
                }
                return ok;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Reads the decode window with "%" when bRam is true and "?" otherwise, querying E, L, R,
        /// T and B in that order. Each reply must be a plain integer or Convert throws and the
        /// method returns false. Outputs read before a failure keep their new values.
        /// </summary>
        public bool GetBarcodeWindow(ref int nDecMode, ref int nLeft, ref int nTop, ref int nRight,  ref int nBottom, bool bRam)
        {
            try
            {
                bool ok = false;
                string strResult = "";
                string suffix;
                if (bRam)
                {
                    suffix = "%";
                }
                else
                {
                    suffix = "?";
                }
                string strCommand = "WINDECE" + suffix;
                ok = SendCommand(strCommand, 2000, ref strResult);
                if (ok)
                {
                    // The whole reply string is converted, so a reply holding anything besides the
                    // number and surrounding whitespace ends in the catch.
                    nDecMode = Convert.ToInt32(strResult);

                    strCommand = "WINDECL" + suffix;
                    ok = SendCommand(strCommand, 1000, ref strResult);
                    if (ok)
                    {
                        nLeft = Convert.ToInt32(strResult);

                        strCommand = "WINDECR" + suffix;
                        ok = SendCommand(strCommand, 1000, ref strResult);
                        if (ok)
                        {
                            nRight = Convert.ToInt32(strResult);

                            strCommand = "WINDECT" + suffix;
                            ok = SendCommand(strCommand, 1000, ref strResult);
                            if (ok)
                            {
                                nTop = Convert.ToInt32(strResult);

                                strCommand = "WINDECB" + suffix;
                                ok = SendCommand(strCommand, 1000, ref strResult);
                                if (ok)
                                {
                                    nBottom = Convert.ToInt32(strResult);
                                }
                            }
                        }
                    }
                }
                return ok;
            }
            catch (System.Exception e)
            {
                string strError = e.Message;
                return false;
            }
        }

        /// <summary>
        /// Reads the exposure window with "%" or "?" in the order E, X, Y, W, H, turning width and
        /// height back into right and bottom edges.
        /// </summary>
        public bool GetExposureWindow(ref int nExpWin, ref int nLeft, ref int nTop, ref int nRight, ref int nBottom, bool bRam)
        {
            try
            {
                bool ok = false;
                string strResult = "";
                string suffix;
                if (bRam)
                {
                    suffix = "%";
                }
                else
                {
                    suffix = "?";
                }
                string strCommand = "EXPROIE" + suffix;
                ok = SendCommand(strCommand, 1000, ref strResult);
                if (ok)
                {
                    nExpWin = Convert.ToInt32(strResult);

                    strCommand = "EXPROIX" + suffix;
                    ok = SendCommand(strCommand, 1000, ref strResult);
                    if (ok)
                    {
                        nLeft = Convert.ToInt32(strResult);

                        strCommand = "EXPROIY" + suffix;
                        ok = SendCommand(strCommand, 1000, ref strResult);
                        if (ok)
                        {
                            nTop = Convert.ToInt32(strResult);

                            strCommand = "EXPROIW" + suffix;
                            ok = SendCommand(strCommand, 1000, ref strResult);
                            if (ok)
                            {
                                // Right is width plus left. For example, X 10 and W 100 give
                                // nRight 110, the inverse of SetupExposureWindow.
                                nRight = Convert.ToInt32(strResult) + nLeft;

                                strCommand = "EXPROIH" + suffix;
                                ok = SendCommand(strCommand, 1000, ref strResult);
                                if (ok)
                                {
                                    nBottom = Convert.ToInt32(strResult) + nTop;
                                }
                            }
                        }
                    }
                }
                return ok;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Sends one SCENWIN command with a letter after each value. It returns the SendCommand
        /// result, or false on an exception.
        /// </summary>
        public bool SetupScenarioWindows(int nSceneID, int nWinWidth, int nWinHeight, int nLeft, int nTop, int nRows, int nColumns, int nSpaceX, int nSpaceY, bool bEnabled)
        {
            bool retVal = false;
            string strEnable = "0";
            if (bEnabled)
            {
                strEnable = "1";
            }
            try
            {
                string strCmd;
                string responseData = "";
                // Example: scene 1, a 100 x 50 window at 10,20, 2 rows, 3 columns, spacing 5,6,
                // enabled gives "SCENWIN 1N 100W 50H 10L 20T 2R 3C 5X 6Y 1E.".
                strCmd = "SCENWIN " + nSceneID + "N " + nWinWidth + "W " + nWinHeight + "H " + nLeft + "L " + nTop + "T " + nRows + "R " + nColumns + "C " + nSpaceX + "X " + nSpaceY + "Y " + strEnable + "E" + ".";
                retVal = SendCommand(strCmd, 2000, ref responseData);

            }

            catch
            {
            }
            return retVal;
        }

        /// <summary>
        /// Sends the query as raw bytes with a 3000 ms timeout, so the reply is read up to the
        /// "\r\n#" terminator and returned in strSceneWindows.
        /// </summary>
        public bool GetScenarioWindows(ref string strSceneWindows)
        {
            bool retVal = false;
            try
            {
                retVal = SendBytesToDevice("#SCENWIN ?\r", 3000, ref strSceneWindows);
            }
            catch
            {
            }
            return retVal;
        }

        /// <summary>
        /// Same parsing and result text as Connect, but it opens the port directly with
        /// JdkCommOpenSerial and uses a 320000-byte receive queue. It still calls Disconnect first.
        /// DisconnectFromDevice is its counterpart.
        /// </summary>
        public virtual bool ConnectToDevice(string strParams, ref string strResults)
        {
            bool bError;
            string[] strPieces;
            RS232Config pSerialConfig;
            IntPtr pDriverInfo;

            try
            {
                //Close current connection if we have one
                if (!Disconnect(ref strResults))
                {
                    return false;
                }
                bError = false;
                //Parse Params
                strParams = strParams.Replace(',', ' ');
                strParams = strParams.ToUpper();
                strPieces = strParams.Split(' ');

                if (strPieces.Length != 5)
                {
                    strResults = "Invalid Connections Paramaters";
                    return false;
                }
                // Unlike Connect, the handle is not cleared before opening. If the open throws,
                // the handle keeps the value left by Disconnect, which is 0 after a successful
                // Disconnect.
                pSerialConfig = new RS232Config();
                //load defaults
                pSerialConfig.nRxQue = 320000;
                pSerialConfig.nTxQue = 1000;
                pSerialConfig.nPort = Convert.ToUInt32(strPieces[0].Substring(3));
                pSerialConfig.nBaudRate = Convert.ToUInt32(strPieces[1]);
                switch (strPieces[2])
                {
                    case "EVEN":
                        pSerialConfig.nParity = ParityType.Parity_EVEN;
                        break;
                    case "MARK":
                        pSerialConfig.nParity = ParityType.Parity_MARK;
                        break;
                    case "NONE":
                        pSerialConfig.nParity = ParityType.Parity_NONE;
                        break;
                    case "ODD":
                        pSerialConfig.nParity = ParityType.Parity_ODD;
                        break;
                    case "SPACE":
                        pSerialConfig.nParity = ParityType.Parity_SPACE;
                        break;
                    default:
                        bError = true;
                        break;
                }
                pSerialConfig.nDataBits = Convert.ToUInt32(strPieces[3]);
                pSerialConfig.nStopBits = Convert.ToUInt32(strPieces[4]);

                if (bError)
                {
                    strResults = "Parsing error";
                    return false;
                }
                pSerialConfig.bCtsFlow = 0;
                pSerialConfig.nRtsMode = RTSMode.RTSMODE_ENABLE;

                //Create Driver layer
                pDriverInfo = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(RS232Config)));
                Marshal.StructureToPtr(pSerialConfig, pDriverInfo, false);
                //Open the serial port

                mDataReceivedMutex.WaitOne();
                try
                {
                    // The open is under the mutex so that a timer tick cannot act on a handle that
                    // is only half set up.
                    m_jdkSerialHandle = JdkCommOpenSerial(pDriverInfo);
                }
                catch (System.Exception e)
                {
                    strResults = e.Message;
                }
                mDataReceivedMutex.ReleaseMutex();

                Marshal.FreeHGlobal(pDriverInfo);
                if (m_jdkSerialHandle == 0)
                {
                    strResults = "handle null";
                    return false;
                }
                //Parse Params
                m_strConnectionSettings = strParams;
                strResults = "Opened:" + strParams;

                // Polling restarts only after a nonzero handle is confirmed.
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
        /// Closes a port opened by ConnectToDevice and returns true only when the close returns 1.
        /// </summary>
        public virtual bool DisconnectFromDevice(ref string Results)
        {
            int nRetval;

            // Pairs with ConnectToDevice. The handle is cleared and polling stops even if the
            // close fails. The close is under the mutex, so a poll never reads from it meanwhile.
            mDataReceivedMutex.WaitOne();
            try
            {
                nRetval = JdkCommCloseSerial(m_jdkSerialHandle);
                m_jdkSerialHandle = 0;
            }
            finally
            {
                mDataReceivedMutex.ReleaseMutex();
            }

            myTimer.Stop();

            if (nRetval != 1)
            {
                return false;
            }
            return true;

        }

        /// <summary>
        /// Returns false without contacting the device.
        /// </summary>
        public bool IntermecIscpSetBaudRate(int nBaudRate)
        {
            return false;
        }
    }
}
