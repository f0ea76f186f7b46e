/*
 * Drives a serial-attached imaging and decoding device behind the IDevice interface, through cdecl
 * calls into a native library. A session starts with Connect (SDK connect) or ConnectToDevice (raw
 * serial open), which store a nonzero handle in m_jdkSerialHandle. Device calls pass that handle,
 * and Disconnect or DisconnectFromDevice set it back to 0. Most device work is text commands sent
 * through SendCommand, whose replies are parsed for image size, exposure and decode windows; image
 * transfer, image upload, firmware load and triggering use their own native calls. A 200 ms timer
 * drains bytes that arrive between calls and raises DataReceived, and one mutex keeps those timer
 * reads from interleaving with command and transfer calls on the same handle.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Threading;
using System.Timers;
using DraviLix;

namespace MelleRen
{
    /// <summary>
    /// The fixed GUID gives the class a stable identity for COM interop; COM clients bind to this
    /// value, not to the class name.
    /// </summary>
    [Guid("459710FC-C864-481f-8802-DCDAC1D078C1")]
    public class CJADAKMVPProtocol : IDevice
    {
        /// <summary>
        /// Every DllImport below loads from this library name with the cdecl convention. A library
        /// that cannot be found surfaces as a DllNotFoundException at the first call, not at
        /// construction.
        /// </summary>
        private const string DLLNAME = "MVPSdkAsciiSerial.dll";
        protected const int TYPICAL_BAUD_MAX = 8;
        protected const int HIGH_BAUD_MAX = 4;
        /// <summary>
        /// Search order for AutoConnect and AutoBaud, fastest first: baud cursor 0 tries 921600 and
        /// cursor 7 tries 9600. The entries are strings because they are spliced straight into a
        /// connection string, which Connect parses back with Convert.ToUInt32.
        /// </summary>
        protected string[] mBaudRates = new string[] { "921600", "460800", "230400", "115200", "57600", "38400", "19200", "9600" };
        /// <summary>
        /// Parity names in the order AutoConnect walks them. Each must match a case in the parity
        /// switch of Connect and ConnectToDevice exactly, in upper case, or that attempt ends as a
        /// parsing error.
        /// </summary>
        protected string[] mParity = new string[] { "NONE", "ODD", "EVEN", "MARK", "SPACE" };
        /// <summary>
        /// Element order is the search order: AutoConnect tries 8 data bits before 7, and one stop
        /// bit before two.
        /// </summary>
        protected int[] mDataBits = new int[] { 8, 7 }; // 8,7
        protected int[] mStopBits = new int[] { 1, 2 };  // 1,2

        private enum SerialPortBufSize
        {
            TWO_K = 2048,
            FIVE_K = 5120,
            TEN_K = 10240,
            TWENTY_K = 20480,
            FIVE_HUNDRED_K = 0x7d000
        }

        /// <summary>
        /// Native handle of the open session; 0 means not connected. Connect and ConnectToDevice
        /// set it, and both disconnect methods reset it to 0. The timer handler, Disconnect,
        /// TriggerAndWait, GetImageSize and the window-index SetupBarcodeWindow test it first; the
        /// other device calls pass it through as is, so with no session they hand 0 to the native
        /// library.
        /// </summary>
        protected uint m_jdkSerialHandle;

        // AutoConnect

        protected int m_nCurrentPort = -1;
        /// <summary>
        /// Together with m_nCurrentPort above, these current-settings fields are written only by
        /// ParseConnectionString, which AutoConnect and AutoBaud call after a successful attempt.
        /// -1 and a blank parity mean no automatic connection has succeeded yet.
        /// </summary>
        protected int m_nCurrentBaud = -1;
        protected char m_chCurrentParity = ' ';
        protected int m_nCurrentDataBits = -1;
        protected int m_nCurrentStopBits = -1;
        /// <summary>
        /// Last parameter string that opened a connection, stored after commas became spaces and
        /// letters were upper-cased, e.g. "COM3 115200 NONE 8 1".
        /// </summary>
        protected string m_strConnectionSettings = "";

        /// <summary>
        /// Device type given to the constructor and returned unchanged by GetDeviceType.
        /// </summary>
        private TDeviceType mType;

        /// <summary>
        /// Serializes every use of the serial handle between the timer thread and API callers. Each
        /// WaitOne is paired with a ReleaseMutex on the same thread, because a Mutex can only be
        /// released by the thread that owns it. A path that returned between the two would leave
        /// every other thread blocked.
        /// </summary>
        protected Mutex mDataReceivedMutex;

        /// <summary>
        /// Cursors into the port list and the parity, baud, data-bit and stop-bit tables. They
        /// persist across calls, so each AutoConnect call resumes where the previous failed attempt
        /// left off. AutoBaud shares the baud cursor.
        /// </summary>
        protected int mAutoConnectPortIdx;
        protected int mAutoConnectParityIdx;
        protected int mAutoConnectBaudIdx;
        protected int mAutoConnectDataIdx;
        protected int mAutoConnectStopIdx;

        /// <summary>
        /// System.Timers.Timer raises Elapsed on a thread-pool thread, not on the caller's thread.
        /// Ticks can overlap when a handler runs longer than the interval; the mutex taken in
        /// On_DataReceived stops overlapping ticks from reading at the same time.
        /// </summary>
        protected System.Timers.Timer myTimer;

        /// <summary>
        /// Leaves the object unconnected: handle 0, all cursors at 0, image size unknown (-1). The
        /// timer is already running afterwards, but its ticks do nothing until a connect stores a
        /// handle and DataReceived has a subscriber.
        /// </summary>
        public CJADAKMVPProtocol(TDeviceType deviceType)
        {
            mType = deviceType;

            mDataReceivedMutex = new Mutex();

            mAutoConnectPortIdx = 0;
            mAutoConnectParityIdx = 0;
            mAutoConnectDataIdx = 0;
            mAutoConnectBaudIdx = 0;
            mAutoConnectStopIdx = 0;

            myTimer = new System.Timers.Timer();
            myTimer.Elapsed += new ElapsedEventHandler(On_DataReceived);
            // Poll period in milliseconds: pending input is drained at most every 200 ms.
            myTimer.Interval = 200;
            myTimer.Enabled = true;         
            
            // -1 marks the image size as unknown. GetImage and its overloads call GetImageSize
            // when either value is negative, so the first image request queries the device.
            nImageWidth = -1;
            nImageHeight = -1;

            mAutoConnectBaudIdx = 0;
        }

        /// <summary>
        /// Cached sensor width and height in pixels, filled by GetImageSize. The image and window
        /// methods share them for buffer sizes, progress ranges and full-frame default windows.
        /// </summary>
        private int nImageWidth;
        private int nImageHeight;

        /// <summary>
        /// Raised from the timer thread, never from the caller's thread, with the text of bytes
        /// read between API calls. Handlers run while the mutex is held, so API calls on other
        /// threads wait until the handler returns.
        /// </summary>
        public event MelleRenEventHandler DataReceived;

        /// <summary>
        /// Only 1 turns polling on; any other value turns it off. It returns true in every case,
        /// even if changing the timer throws, because that exception is swallowed. Taking the mutex
        /// makes the change wait for a tick that is still reading.
        /// </summary>
        public bool EnableDataReceived(int enabled)
        {
            this.mDataReceivedMutex.WaitOne();
            try
            {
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
            return true;
        }

        /// <summary>
        /// Timer callback that drains pending input. While a subscriber exists and a handle is
        /// open, it reads one byte at a time with a 10 ms timeout until a read returns nothing or
        /// 1000 bytes have been gathered. It then raises DataReceived once with the converted text.
        /// Any exception is swallowed so the timer thread keeps running, and the mutex is released
        /// on every path.
        /// </summary>
        protected void On_DataReceived(object sender, ElapsedEventArgs e)
        {
            this.mDataReceivedMutex.WaitOne();
            try
            {
                // Both conditions are checked under the mutex, so a disconnect that zeroes the
                // handle either completes before this tick starts or waits until it ends.
                if ((this.DataReceived != null) && (this.m_jdkSerialHandle != 0))
                {
                    string dataString = "";
                    byte[] oneByte = new byte[1];
                    byte[] recBytes = new byte[1000];
                    int i = 0;
                    int nBytesRead;
                    do
                    {
                        // One byte per call with a 10 ms timeout, so the loop ends at the first
                        // read that times out and a burst is gathered until a 10 ms gap. With 1000
                        // bytes pending, that is 1000 native calls in one tick.
                        nBytesRead = (int)JdkCommReadSerial(this.m_jdkSerialHandle, oneByte, 1, 10);
                        if (nBytesRead > 0)
                        {
                            recBytes[i] = oneByte[0];
                            i++;
                            // Stops at the array's capacity. Bytes still pending stay for the next
                            // tick 200 ms later, which raises a separate event.
                            if (i >= 1000)
                            {
                                break;
                            }
                        }

                    }
                    while (nBytesRead > 0);
                        

                    // A tick that read nothing raises no event, so subscribers never receive an
                    // empty string.
                    if (i > 0)
                    {
                        dataString = MelleRenUtil.ByteArrayToString(recBytes, i, MelleRenUtil.BYTE_ARRAY_TO_STRING_FORMAT.ALL_NONPRINTABLE_TO_HEX_EXCEPT_CR);
                        DataReceived(dataString);
                    }
                }
            }
            catch
            {
            }
            this.mDataReceivedMutex.ReleaseMutex();
            
        }

        /// <summary>
        /// The native calls below return 1 on success, which is the value the callers test, and
        /// take the uint handle returned by the connect or open call. Byte arrays are passed as
        /// buffers that the library fills or reads in place.
        /// </summary>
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
        private static extern int JdkSdkMVPTriggerAndWait(uint nHandle, byte[] pResultBuffer, int nBufferSize, out int pnResultLen, int nTimeoutMsecs);

        /// <summary>
        /// Writes image bytes into an unmanaged buffer and reports the count in pnResultLen.
        /// ImageInfo goes by ref, so the request fields reach the library and anything it writes
        /// back returns to the caller. pSetPosCB is the caller's progress callback pointer, passed
        /// through unchanged.
        /// </summary>
        [DllImport(DLLNAME, CallingConvention = CallingConvention.Cdecl)]
        private static extern int JdkSdkMVPGetImage(uint nHandle, ref ImageInfo pImgInfo, IntPtr pResultBuffer, int nBufferSize, out int pnResultLen, IntPtr pSetPosCB);

        [DllImport(DLLNAME, CallingConvention = CallingConvention.Cdecl)]
        private static extern int JdkSdkMVPGetFirmwareVersion(uint nHandle, string pszVersionBuffer, int nBufferSize, int nTimeoutMsecs);

        [DllImport(DLLNAME, CallingConvention = CallingConvention.Cdecl)]
        protected static extern int JdkSdkMVPLoadFirmware(uint nHandle, string pszFilename, char chIsRom, IntPtr pSetPosCB);

        [DllImport(DLLNAME, CallingConvention = CallingConvention.Cdecl)]
        private static extern int JdkSdkMVPLoadImage(uint nHandle, int nPictureId, string strCmd, byte[] pImageBuffer, uint nBufferSize, IntPtr pSetPosCB);

        [DllImport(DLLNAME, CallingConvention = CallingConvention.Cdecl)]
        protected static extern uint JdkCommOpenSerial(IntPtr pDriverInfo);

        [DllImport(DLLNAME, CallingConvention = CallingConvention.Cdecl)]
        private static extern byte JdkCommCloseSerial(uint nHandle);

        /// <summary>
        /// Returns the number of bytes actually placed in pInBuffer, which can be fewer than
        /// requested when the timeout expires. On_DataReceived and ReadBytesFromDevice both rely on
        /// that count.
        /// </summary>
        [DllImport(DLLNAME, CallingConvention = CallingConvention.Cdecl)]
        protected static extern uint JdkCommReadSerial(uint nHandle, byte[] pInBuffer, uint nBytesRequested, uint nTimeoutMsec);

        [DllImport(DLLNAME, CallingConvention = CallingConvention.Cdecl)]
        protected static extern uint JdkCommGetDataAvailableCountSerial(uint nHandle);

        [DllImport(DLLNAME, CallingConvention = CallingConvention.Cdecl)]
        protected static extern byte JdkCommFlushSerial(uint nHandle, uint nTimeoutMsec);


        /******* MelleRenSDK Library API *******/

        public virtual bool Connect(string strParams, ref string strResults)
        {
            // Opens a session through the SDK connect call. strParams holds five fields (port,
            // baud, parity, data bits, stop bits) separated by commas or spaces, such as
            // "COM3,115200,NONE,8,1". Any existing session is closed first. On success the handle
            // is stored, the normalized string kept and the poll timer started. Every failure
            // returns false with a reason in strResults, including exceptions thrown while
            // parsing.
            try
            {
                if (!Disconnect(ref strResults))
                    return false;

                bool bError = false;
                // Commas become spaces and text is upper-cased before splitting, so
                // "com3,115200,none,8,1" and "COM3 115200 NONE 8 1" parse the same. Split on a
                // single space keeps empty tokens, so "COM3, 115200,NONE,8,1" with an extra space
                // yields six fields and is rejected below.
                strParams = strParams.Replace(',', ' ');
                strParams = strParams.ToUpper();
                string[] sa = strParams.Split(' ');

                if (sa.Length != 5)
                {
                    strResults = "Invalid Connections Paramaters";
                    return false;
                }

                RS232Config r = new RS232Config();
                // Receive and transmit queue sizes handed to the driver. ConnectToDevice uses a
                // ten times larger receive queue of 320000.
                r.nRxQue = 32000;
                r.nTxQue = 1000;
                // Drops the first three characters and converts the rest, so "COM3" gives port 3
                // and "COM12" gives 12. A field of three characters or fewer, or a negative
                // number, throws and lands in the outer catch.
                r.nPort = Convert.ToUInt32(sa[0].Substring(3));
                r.nBaudRate = Convert.ToUInt32(sa[1]);
                // Parity must be spelled out in full: after upper-casing, "none" matches, but "N"
                // falls to the default case.
                switch (sa[2])
                {
                    case "EVEN":
                        r.nParity = ParityType.Parity_EVEN;
                        break;
                    case "MARK":
                        r.nParity = ParityType.Parity_MARK;
                        break;
                    case "NONE":
                        r.nParity = ParityType.Parity_NONE;
                        break;
                    case "ODD":
                        r.nParity = ParityType.Parity_ODD;
                        break;
                    case "SPACE":
                        r.nParity = ParityType.Parity_SPACE;
                        break;
                    default:
                        // An unknown parity name is rejected only after the data and stop bits
                        // have been converted.
                        bError = true;
                        break;
                }
                r.nDataBits = Convert.ToUInt32(sa[3]);
                r.nStopBits = Convert.ToUInt32(sa[4]);

                if (bError)
                {
                    strResults = "Parsing error";
                    return false;
                }

                r.bCtsFlow = 0;
                r.nRtsMode = RTSMode.RTSMODE_ENABLE;
                // The struct is marshalled into unmanaged memory because the native connect takes
                // a pointer. The block is freed right after the call returns, so the library can
                // use the pointer only during the call.
                IntPtr driverInfo = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(RS232Config)));
                Marshal.StructureToPtr(r, driverInfo, false);
                // Cleared before the attempt, so a throwing native call leaves 0. The check below
                // then reports "handle null", which replaces the exception message stored by the
                // catch.
                m_jdkSerialHandle = 0;

                // The connect runs under the mutex, so no tick reads through the handle field
                // while it is being replaced.
                mDataReceivedMutex.WaitOne();


                try
                {
                    // 500 is the connect timeout in milliseconds handed to the library.
                    m_jdkSerialHandle = JdkSdkMVPConnect(driverInfo, 500);
 
                }
                catch (Exception e)
                {
                    strResults = e.Message;
                }

                mDataReceivedMutex.ReleaseMutex();

                Marshal.FreeHGlobal(driverInfo);

                if (m_jdkSerialHandle == 0)
                {
                    strResults = "handle null";
                    return false;
                }

                m_strConnectionSettings = strParams;
                strResults = "Opened:" + strParams;

                // Disconnect at the top stopped the timer, so polling resumes only here, after a
                // valid handle exists.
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
        /// A zero handle counts as already disconnected and returns true. The handle is cleared and
        /// polling stopped even when the native disconnect fails. The handle is closed under the
        /// mutex, so a timer tick never reads from it while it closes.
        /// </summary>
        public virtual bool Disconnect(ref string Results)
        {
            mDataReceivedMutex.WaitOne();
            try
            {
                int ret = (m_jdkSerialHandle != 0) ? JdkSdkMVPDisconnect(this.m_jdkSerialHandle) : 1;
                this.m_jdkSerialHandle = 0;
                myTimer.Stop();
                // Only a native result of 1 counts as success. The handle is already 0 either way,
                // so a following Connect goes ahead.
                return ret == 1 ? true : false;
            }
            catch(Exception e)
            {
                Results = e.Message;
                return false;
            }
            finally
            {
                mDataReceivedMutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// Stores the fields of a connection string into the m_nCurrent fields:
        /// "COM3,115200,NONE,8,1" gives port 3, baud 115200, parity 'N', 8 data bits and 1 stop
        /// bit. It returns false for any field count other than five, or on a conversion error; in
        /// that case the fields before the failing one have already been overwritten.
        /// </summary>
        protected bool ParseConnectionString(string sParams)
        {
            bool ret;
            try
            {
                sParams = sParams.Replace(',', ' ');
                sParams = sParams.ToUpper();
                string[] sa = sParams.Split(' ');
                if (sa.Length != 5)
                {
                    ret = false;
                    return ret;
                }
                this.m_nCurrentPort = Convert.ToInt32(sa[0].Remove(0, 3));
                this.m_nCurrentBaud = Convert.ToInt32(sa[1]);
                // Keeps only the first letter of the parity name, so NONE, ODD, EVEN, MARK and
                // SPACE become N, O, E, M and S.
                this.m_chCurrentParity = sa[2][0];
                this.m_nCurrentDataBits = Convert.ToInt32(sa[3]);
                this.m_nCurrentStopBits = Convert.ToInt32(sa[4]);
                ret = true;
                return ret;
            }
            catch
            {
            }
            ret = false;
            return ret;
        }

        /// <summary>
        /// Makes one connection attempt per call and moves its cursors on failure; the caller calls
        /// again while it returns AUTOCONNECT_TRYAGAIN. sParams lists candidate ports separated by
        /// commas or spaces. Baud varies fastest, then data bits, parity, stop bits and port,
        /// giving 8 x 2 x 5 x 2 = 160 attempts per port. AUTOCONNECT_COMPLETE means Connect
        /// succeeded and the current settings were recorded. AUTOCONNECT_FAILED after the search
        /// means every combination on every port failed and the cursors are back at 0.
        /// </summary>
        public virtual TAutoConnectState AutoConnect(string sParams, ref string sResults)
        {

            string strTryConnectParams = "";

            int nTotalBaudCombinations = mBaudRates.Length;

            try
            {
                sParams = sParams.Replace(",", " ");
                sParams = sParams.ToUpper();
                string[] sa = sParams.Split(' ');
                try
                {
                    // The attempt string is rebuilt from the cursors: port list "COM1,COM2" with
                    // every cursor at 0 gives "COM1,921600,NONE,8,1".
                    strTryConnectParams = sa[mAutoConnectPortIdx] + "," + mBaudRates[mAutoConnectBaudIdx] + "," +
                        mParity[mAutoConnectParityIdx] + "," + mDataBits[mAutoConnectDataIdx].ToString() + "," + mStopBits[mAutoConnectStopIdx];
                    
                    if (Connect(strTryConnectParams, ref sResults))
                    {
                        ParseConnectionString(strTryConnectParams);
                        return TAutoConnectState.AUTOCONNECT_COMPLETE;
                    }
                    else // try again with different params
                    {
                        // Carry logic like an odometer: when the last baud rate fails, baud resets
                        // to 0 and the next digit (data bits) advances. Each digit already at its
                        // end resets and passes the carry on. After the eighth failed attempt on a
                        // port, at 9600 with 8 data bits, the next call tries 921600 with 7 data
                        // bits.
                        if (mAutoConnectBaudIdx >= nTotalBaudCombinations - 1)
                        {
                            // try different data bits
                            mAutoConnectBaudIdx = 0;
                            if (mAutoConnectDataIdx < (mDataBits.Length - 1))
                            {
                                mAutoConnectDataIdx++;
                                return TAutoConnectState.AUTOCONNECT_TRYAGAIN;
                            }
                            else
                            {
                                // try different parity
                                mAutoConnectDataIdx = 0;
                                if (mAutoConnectParityIdx < (mParity.Length - 1))
                                {
                                    mAutoConnectParityIdx++;
                                    return TAutoConnectState.AUTOCONNECT_TRYAGAIN;
                                }
                                else
                                {
                                    // try different stop bits
                                    mAutoConnectParityIdx = 0;
                                    if (mAutoConnectStopIdx < (mStopBits.Length - 1))
                                    {
                                        mAutoConnectStopIdx++;
                                        return TAutoConnectState.AUTOCONNECT_TRYAGAIN;
                                    }
                                    else
                                    {
                                        // try different port
                                        mAutoConnectStopIdx = 0;
                                        // The port is the last digit. sa.Length counts the ports
                                        // in the list given on this call, so passing a different
                                        // list between calls changes where the search ends.
                                        if (mAutoConnectPortIdx < (sa.Length - 1))
                                        {
                                            mAutoConnectPortIdx++;
                                            return TAutoConnectState.AUTOCONNECT_TRYAGAIN;
                                        }
                                        else
                                        {
                                            mAutoConnectPortIdx = 0;
                                            return TAutoConnectState.AUTOCONNECT_FAILED;
                                        }
                                    }
                                }
                            }
                        }

                        // Reached only when baud was not yet at its last entry: advances baud and
                        // asks for another call.
                        mAutoConnectBaudIdx++;
                        return TAutoConnectState.AUTOCONNECT_TRYAGAIN;
                    }

                }
                catch (Exception e)
                {
                    // An attempt that throws, such as a port cursor past a shorter port list,
                    // sets every cursor back to zero, so the next call starts the search afresh.
                    mAutoConnectPortIdx = mAutoConnectBaudIdx = mAutoConnectDataIdx = mAutoConnectParityIdx = mAutoConnectStopIdx = 0;
                    // Only the local sParams receives the message. After the reset the method
                    // falls through and returns AUTOCONNECT_TRYAGAIN with sResults set to
                    // "AutoConnect Failed".
                    sParams = e.Message;
                }
            }
            catch (Exception e)
            {
                // An exception outside the attempt, such as a null sParams failing at Replace,
                // reports AUTOCONNECT_FAILED and leaves the cursors untouched.
                sResults = "Device AutoConnect Exception For: " + sParams + "\r\n" + e.Message;
                return TAutoConnectState.AUTOCONNECT_FAILED;
            }
            
            sResults = "AutoConnect Failed";
            return TAutoConnectState.AUTOCONNECT_TRYAGAIN;
        }

        /// <summary>
        /// A narrower search than AutoConnect: one attempt per call on the first listed port with
        /// NONE parity, 8 data bits and 1 stop bit, stepping only the baud cursor it shares with
        /// AutoConnect. If AutoConnect left that cursor at 3, the first try here uses 115200. After
        /// a failure at 9600 it resets the cursor and returns AUTOCONNECT_FAILED; an exception also
        /// returns FAILED but leaves the cursor where it was.
        /// </summary>
        public TAutoConnectState AutoBaud(string sParams, ref string sResults)
        {
            string strTryConnectParams = "";

            int nTotalBaudCombinations = mBaudRates.Length;

            try
            {
                sParams = sParams.Replace(",", " ");
                sParams = sParams.ToUpper();
                string[] sa = sParams.Split(' ');
        
                {
                    strTryConnectParams = sa[0] + "," + mBaudRates[mAutoConnectBaudIdx] + "," +
                        mParity[0] + "," + mDataBits[0].ToString() + "," + mStopBits[0];
                    
                    if (Connect(strTryConnectParams, ref sResults))
                    {
                        ParseConnectionString(strTryConnectParams);
                        return TAutoConnectState.AUTOCONNECT_COMPLETE;
                    }
                    else // try again with different params
                    {
                        if (mAutoConnectBaudIdx >= nTotalBaudCombinations - 1)
                        {
                            mAutoConnectBaudIdx = 0;
                            sResults = "AutoConnect Failed";
                            return TAutoConnectState.AUTOCONNECT_FAILED;
                        }

                        mAutoConnectBaudIdx++;
                        return TAutoConnectState.AUTOCONNECT_TRYAGAIN;
                    }
                }
            }
            catch (Exception e)
            {
                sResults = "Device AutoConnect Exception For: " + sParams + "\r\n" + e.Message;
                return TAutoConnectState.AUTOCONNECT_FAILED;
            }
        }  

        /// <summary>
        /// sResults is read as input before it is overwritten: the exact lowercase text "vision"
        /// selects the REVVCS query, anything else REVSOFT. On success sResults holds the device
        /// reply from SendCommand. On failure that reply follows the "Get Device Version Failed:"
        /// prefix.
        /// </summary>
        public virtual bool GetVersion(ref string sResults)
        {
            try
            {
                string strCmd;

                if (sResults == "vision")
                {
                    strCmd = "REVVCS";
                }
                else
                {
                    strCmd = "REVSOFT";
                }

                if (SendCommand(strCmd, 1000, ref sResults))
                {
                    return true;
                }
                else
                {
                    sResults = "Get Device Version Failed:" + sResults;
                    return false;
                }
            }
            catch (Exception e)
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
        /// Calls the native trigger-on directly: unlike TriggerAndWait, it takes no mutex and does
        /// not check the handle. A result of 1 gives true; anything else gives false.
        /// </summary>
        public bool Trigger()
        {
            if (JdkSdkMVPTriggerOn(m_jdkSerialHandle) == 1)
            {
                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// Triggers and blocks in the native call until a result arrives or lTimeout milliseconds
        /// pass. All of this runs under the mutex, so no timer tick consumes the result bytes. It
        /// returns true only for a native result of 1. The reply is decoded as ASCII into
        /// strResults only when it is non-empty, so a success with no data leaves strResults as the
        /// caller passed it. A zero handle returns false without a native call.
        /// </summary>
        public bool TriggerAndWait(ulong lTimeout, ref string strResults)
        {
            try
            {
                int ret, nResultLen = 0;
                byte[] RespBuf = new byte[MelleRenUtil.DEVICE_RESPONSE_BUFFER_LEN];
                ASCIIEncoding enc = new ASCIIEncoding();

                mDataReceivedMutex.WaitOne();

                try
                {
                    if (m_jdkSerialHandle != 0)
                    {
                        // lTimeout is narrowed from ulong to int in an unchecked cast, so values
                        // above int.MaxValue wrap: 4294967296 becomes 0.
                        ret = JdkSdkMVPTriggerAndWait(m_jdkSerialHandle, RespBuf, RespBuf.Length, out nResultLen, (int)lTimeout);
                        if (ret == 1) // OK
                        {
                            if (nResultLen > 0)
                            {
                                strResults = enc.GetString(RespBuf, 0, nResultLen);
                            }
                            // Released here because the return skips the release below; every path
                            // through the method releases exactly once.
                            mDataReceivedMutex.ReleaseMutex();

                            return true;
                        }
                    }

                }
                catch (Exception e)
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
        /// Counterpart of Trigger using the native trigger-off, with the same rules: no mutex, no
        /// handle check, and only 1 counts as success.
        /// </summary>
        public bool UnTrigger()
        {
            if (JdkSdkMVPTriggerOff(m_jdkSerialHandle) == 1)
            {
                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// Sends one text command and waits up to nTimeoutInMs for the reply, holding the mutex so
        /// the timer cannot take reply bytes. The text is first converted by
        /// CHHPProtocol.ConvertStringToByteArray with true. Any nonzero native result fills
        /// sResults with the reply, but only 1 returns true, so a result of 2 gives reply text
        /// together with false. A result of 0 gives false with an empty sResults, and an exception
        /// gives false with its message.
        /// </summary>
        public virtual bool SendCommand(string sCommand, int nTimeoutInMs, ref string sResults)
        {
            int ret, nResponseLen = 0;
            byte[] RespBuf = new byte[MelleRenUtil.DEVICE_RESPONSE_BUFFER_LEN];

            mDataReceivedMutex.WaitOne();

            try
            {
                ret = JdkSdkMVPSendCommand(m_jdkSerialHandle, CHHPProtocol.ConvertStringToByteArray(sCommand, true), nTimeoutInMs, RespBuf, RespBuf.Length, out nResponseLen);

                if (ret != 0)
                {
                    sResults = MelleRenUtil.ByteArrayToString(RespBuf, nResponseLen, MelleRenUtil.BYTE_ARRAY_TO_STRING_FORMAT.ONLY_REPLACE_NUL);
                }
                else
                {
                    sResults = "";
                }

            }
            catch (Exception e)
            {
                ret = 0;  // indicate error.
                sResults = e.Message;
            }

            mDataReceivedMutex.ReleaseMutex();

            return (ret == 1) ? true : false;
        }

        /// <summary>
        /// Two modes, chosen by the timeout. Above 0, it sends under the mutex, passes "\r\n#" to
        /// the native call as the response to wait for, and succeeds when any reply bytes arrived,
        /// whatever the native result; the reply is ASCII-decoded into sResults. At 0 or below, it
        /// only writes the bytes, without the mutex, succeeds when the native count is above 0, and
        /// leaves sResults untouched.
        /// </summary>
        public bool SendBytesToDevice(string sCommand, int nTimeoutInMs, ref string sResults)
        {

            int ret, nResponseLen;
            byte[] RespBuf = new byte[MelleRenUtil.DEVICE_RESPONSE_BUFFER_LEN];
            ASCIIEncoding enc = new ASCIIEncoding();
            byte[] byteCmd = CHHPProtocol.ConvertStringToByteArray(sCommand, true);

            if (nTimeoutInMs > 0)
            {
                ret = 0;
                mDataReceivedMutex.WaitOne();
                try
                {
                    ret = JdkSdkMVPSendDataAndWaitForResponse(m_jdkSerialHandle, byteCmd, "\r\n#", nTimeoutInMs, RespBuf, RespBuf.Length, out nResponseLen);
                
                }
                catch (Exception e)
                {
                    nResponseLen = 0;  // indicate error.
                    sResults = e.Message;
                }

                mDataReceivedMutex.ReleaseMutex();
                if (nResponseLen > 0)
                {
                    sResults = enc.GetString(RespBuf, 0, nResponseLen);
                    return true;
                }
                else
                    return false;
            }
            else
            {
                ret = JdkSdkMVPSendBytesToDevice(m_jdkSerialHandle, byteCmd, byteCmd.Length, nTimeoutInMs);
                if (ret > 0)
                    return true;
                else
                    return false;
            }
        }


        /// <summary>
        /// Loads firmware through the SDK. strPort is not used; isRom loads into ROM ('!'), else the
        /// load goes into RAM ('.'). The progress range is set to 0-100 before loading, and pSetPos
        /// is passed through to the native call for progress updates.
        /// </summary>
        public virtual bool FlashDevice(string strPort, string sFilename, bool isRom, ref string sResults, IntPtr pSetRange, IntPtr pSetPos)
        {
            try
            {
                bool bFlashOk = false;
                int ret = 0;

                char chIsRom = isRom ? '!' : '.'; // "." for RAM, and "!" for ROM

                SetRange setRange = null;
                // A zero pointer means the caller supplied no range callback, and the range call
                // is skipped.
                if (!pSetRange.Equals(System.IntPtr.Zero))
                {
                    setRange = (SetRange)Marshal.GetDelegateForFunctionPointer(pSetRange, typeof(SetRange));
                    setRange(0, 100);
                }
            
                
                // The load runs under the mutex, so timer polling and other API calls on this
                // handle wait for the whole firmware transfer.
                mDataReceivedMutex.WaitOne();

               
                ret = 0;
                try
                {

                    ret = JdkSdkMVPLoadFirmware(m_jdkSerialHandle, sFilename, chIsRom, pSetPos);

                }
                catch (Exception e)
                {
                    sResults = e.Message;
                }

                mDataReceivedMutex.ReleaseMutex();

                if (ret == 1) // ok
                {
                    sResults = "Flash succeed";

                    // After a reported success this thread blocks for 10 seconds before returning
                    // true. The mutex is already released, so timer ticks and other threads can
                    // use the handle during that wait.
                    Thread.Sleep(10000);

                    bFlashOk = true;
                }
                else
                {
                    sResults = "Flash failed";
                }

                return bFlashOk;
            }
            catch(Exception e)
            {
                sResults = "Exception: " + e.Message;
                return false;
            }
        }

        public bool LoadSecurityFirmware(string strPort, string sFilename, ref string sResults, System.IntPtr pSetRangeCB, System.IntPtr pSetPosCB)
        {
            return false;          
        }

        /// <summary>
        /// Sends HELP with a 50-second timeout. On success it puts a line break after every
        /// semicolon, so "A;B;" becomes "A;\r\nB;\r\n". On failure the reply text from SendCommand
        /// is kept after the "Get Settings Failed:" prefix.
        /// </summary>
        public virtual bool GetAllSettings(ref string strResults)
        {
            try
            {
                if (SendCommand("HELP", 50000, ref strResults))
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
        /// Overload that returns a decoded System.Drawing.Image. It sizes an unmanaged buffer from
        /// the cached image size, fills it through the picture-ID overload, copies the bytes to
        /// managed memory and decodes them with Image.FromStream. bmData is assigned only on
        /// success; on failure it keeps whatever the caller passed.
        /// </summary>
        public virtual bool GetImage(ref System.Drawing.Image bmData, TImageType imageType, bool bIsInverted, int nPictureID, IntPtr pSetRange, IntPtr pSetPos)
        {
            IntPtr nImageData = default(IntPtr);
            try
            {
                bool ret = false;
                int nNumberRead = 0;
                string strDebugInfo = "";

                // If the size query fails too, both fields can stay -1; the buffer below is then
                // (-1 x -1) + 102400 = 102401 bytes.
                if ((nImageWidth < 0) || (nImageHeight < 0))
                {
                    GetImageSize(ref nImageWidth, ref nImageHeight);
                }

                // One byte per pixel plus 102400 bytes of headroom: 640 x 480 gives 307200 +
                // 102400 = 409600. BITMAP24bpp uses three bytes per pixel, giving 921600 + 102400
                // = 1024000.
                int nInputBuffer = nImageWidth * nImageHeight + 102400;
                if (imageType == TImageType.BITMAP24bpp)
                {
                    nInputBuffer = nImageWidth * nImageHeight * 3 + 102400;
                }

                nImageData = Marshal.AllocHGlobal(nInputBuffer);

                
                // strDebugInfo receives the inner call's status text and is not passed back to the
                // caller.
                ret = GetImage(nImageData, nInputBuffer, out nNumberRead, imageType, bIsInverted, nPictureID, ref strDebugInfo, pSetRange, pSetPos);

                if (ret == true)
                {
                    // Copies only nNumberRead bytes, the count the native call reported, not the
                    // whole buffer.
                    byte[] imageBytes = new byte[nNumberRead];
                    Marshal.Copy(nImageData, imageBytes, 0, nNumberRead);

                    // Image.FromStream needs its stream to stay open for the Image's lifetime, so
                    // this MemoryStream is not disposed here.
                    MemoryStream stream = new MemoryStream(imageBytes, 0, nNumberRead);
                    bmData = Image.FromStream(stream);
                }

                // Freed here on the normal path. An exception thrown before this line, such as bytes
                // that do not decode, has the catch free it.
                Marshal.FreeHGlobal(nImageData);

                return ret;
            }
            catch
            {
                Marshal.FreeHGlobal(nImageData);
                return false;
            }
        }

        /// <summary>
        /// Fills a caller-owned unmanaged buffer of nInputBuffer bytes with one image through
        /// JdkSdkMVPGetImage, in BITMAP or JPEG format; any other imageType returns false before
        /// touching the device. Progress goes through the optional SetRange pointer and pSetPos.
        /// The native result code is appended to sResults, followed by a success text when it is 1.
        /// </summary>
        public virtual bool GetImage(IntPtr nImageData, int nInputBuffer, out int nNumberRead, TImageType imageType, bool bIsInverted, int nPictureID, ref string sResults, IntPtr pSetRange, IntPtr pSetPos)
        {
            try
            {
                bool ret = false;
                int nPercent = 100; // default preamble
                nNumberRead = 0;
                ImageInfo ImgInfo = new ImageInfo();

                ImgInfo.bAcquireImage = 0;
                ImgInfo.nImageID = 0;
                if (bIsInverted == true)
                    ImgInfo.bInvert = 1;
                else
                    ImgInfo.bInvert = 0;

                // use XModem preamble, only supports line-based or block-based output.
                ImgInfo.bXmodem = 1;

                ImgInfo.nImageID = -1;

                ImgInfo.nDebugColor = 0;
                ImgInfo.strDebugInfo = "";

                // True only for nPictureID 1, so 1 is the only ID passed on; every other value,
                // including 2, leaves the image ID at -1.
                if ((nPictureID < 2) && (nPictureID > 0))
                {
                    ImgInfo.nImageID = nPictureID;
                    ImgInfo.bXmodem = 1;
                }
                else if (nPictureID == 2)
                {
                    ImgInfo.bXmodem = 1;
                }

                SetRange setRange = null;
                if (!pSetRange.Equals(System.IntPtr.Zero))
                {
                    setRange = (SetRange)Marshal.GetDelegateForFunctionPointer(pSetRange, typeof(SetRange));
                }

                if (imageType == TImageType.BITMAP)
                {
                    ImgInfo.nFormat = ImageFormat.JDK_BITMAP;
                    if ((nImageWidth < 0) || (nImageHeight < 0))
                    {
                        GetImageSize(ref nImageWidth, ref nImageHeight);
                    }
                    if ((nImageWidth > 0) && (nImageHeight > 0))
                    {
                        // The progress range is the share of the buffer the raw pixels fill, plus
                        // 10, capped at 100. For 640 x 480 into a 409600-byte buffer: 30720000 /
                        // 409600 = 75, then 85.
                        nPercent = nImageWidth * nImageHeight * 100 / nInputBuffer;
                        nPercent = Math.Min(nPercent + 10, 100);
                    }
                    else
                    {
                        // if not sure image size, just leave it as 100%...
                        nPercent = 100;
                    }
                    if (setRange != null)
                    {
                        setRange(0, nPercent);
                    }
                }
                else if (imageType == TImageType.JPEG)
                {
                    ImgInfo.nFormat = ImageFormat.JDK_JPEG;
                    // JPEG quality is fixed at 75, the same as in the ship-command overload.
                    ImgInfo.nJpegQuality = 75;

                    // we do not know what the image size is, so we can't estimate the percentage along the imaging process......
                    if (setRange != null)
                    {
                        setRange(0, 100);
                    }
                }
                else
                {
                    return false;
                }

                // The mutex is held across the entire transfer, so polling for incoming data
                // pauses until the image has arrived.
                mDataReceivedMutex.WaitOne();
                

                ret = false;
                int nRet = 0;
                try
                {

                    nRet = JdkSdkMVPGetImage(m_jdkSerialHandle, ref ImgInfo, nImageData, nInputBuffer, out nNumberRead, pSetPos);

                }
                catch (Exception e)
                {
                    sResults = e.Message;
                }

                mDataReceivedMutex.ReleaseMutex();

                // The numeric native result is appended to whatever sResults held: from an empty
                // sResults with result 1 the text becomes "1Get image successfully". After an
                // exception the message is followed directly by 0.
                sResults = sResults + nRet;
                if (nRet == 1) // ok
                {
                    ret = true;
                    sResults = sResults + "Get image successfully";
                }

                return ret;
            }
            catch (Exception e)
            {
                // -1 marks the outer failure path for callers that read nNumberRead.
                nNumberRead = -1;
                sResults = sResults + e.Message;
                return false;
            }
        }


        /// <summary>
        /// Reports this library's revision string from CMelleRenRevision. It makes no device call,
        /// so it needs no connection and always returns true.
        /// </summary>
        public bool GetMelleRenRevision(ref string strRevision)
        {
            strRevision = CMelleRenRevision.GetRevision() ;
            return true;
        }

        public bool LoadCustomDefaultCmd(string strCmd, IntPtr pSetRangeCB, IntPtr pSetPosCB)
        {
            return false;
        }

        /// <summary>
        /// Takes a picture with TakePicture mode 2, exposure number 1000 and no light, then fetches
        /// it as an uncompressed bitmap with picture ID -1. It returns true only when
        /// MelleRenUtil.IsBadImage returns false for that image. A non-empty pszFileNamePrefix also
        /// saves the image as prefix + ".bmp". Any exception returns the result reached so far,
        /// which is already true if only the save throws.
        /// </summary>
        public bool VerifyHistogram(string pszFileNamePrefix)
        {
            bool bHistObtained = false;

            try
            {
                System.Drawing.Image bmBitmap = null;
                bHistObtained = TakePicture(2, 1000, false);

                if (bHistObtained)
                {
                    bHistObtained = GetImage(ref bmBitmap, TImageType.BITMAP, false, -1, System.IntPtr.Zero, System.IntPtr.Zero);
                    if (bHistObtained)
                    {
                        bHistObtained = !MelleRenUtil.IsBadImage((Bitmap)bmBitmap, pszFileNamePrefix);
                        if (pszFileNamePrefix != "")
                        {
                            bmBitmap.Save(pszFileNamePrefix + ".bmp");
                        }
                    }
                }

                return bHistObtained;
            }
            catch
            {
                return bHistObtained;
            }
        }

        /// <summary>
        /// Reads up to nCount bytes from the serial port into caller memory at nData, under the
        /// mutex, and returns the count the native read reported (0 on exception). nOffset counts
        /// bytes already held at the start of nData. With offset 0 the read goes straight to the
        /// start; otherwise new bytes are placed after the first nOffset bytes.
        /// </summary>
        public int ReadBytesFromDevice(IntPtr nData, int nOffset, int nCount, int nReadTimeoutInMs)
        {
            int nRetCount = 0;
            try
            {
                byte[] nCache = new byte[nCount];

                mDataReceivedMutex.WaitOne();

                try
                {
                    if (nOffset == 0)
                    {                        
                        nRetCount = (int)JdkCommReadSerial(m_jdkSerialHandle, nCache, (uint)nCount, (uint)nReadTimeoutInMs);

                        Marshal.Copy(nCache, 0, nData, nCount);
                    }
                    else
                    {
                        // The first nOffset bytes are copied out and written back together with
                        // the new data. With nOffset 4 and nCount 8, a 12-byte block is rebuilt:
                        // bytes 0 to 3 unchanged, new bytes from 4. When the read returns nothing,
                        // nData is not written at all.
                        byte[] tempCache = new byte[nCount + nOffset];

                        // copy the original buffer from host
                        Marshal.Copy(nData, tempCache, 0, nOffset);

                        // new data read from the serial port
                        nRetCount = (int)JdkCommReadSerial(m_jdkSerialHandle, nCache, (uint)nCount, (uint)nReadTimeoutInMs);

                        if (nRetCount > 0)
                        {
                            // copy the temp buffer
                            Array.Copy(nCache, 0, tempCache, nOffset, nRetCount);
                            // copy the whole buffer back
                            Marshal.Copy(tempCache, 0, nData, nOffset + nCount);
                        }
                    }
                }
                catch (Exception)
                {
                    nRetCount = 0;
                }

                mDataReceivedMutex.ReleaseMutex();

                return nRetCount;
            }
            catch
            {
                return nRetCount;
            }
        }

        /// <summary>
        /// Returns the native count of bytes waiting. It is taken without the mutex, so the timer's
        /// next tick can drain those bytes before the caller reads them, unless polling was turned
        /// off with EnableDataReceived.
        /// </summary>
        public int BytesToRead()
        {
            return (int)JdkCommGetDataAvailableCountSerial(m_jdkSerialHandle);
        }

        /// <summary>
        /// Asks the library to flush the port with a 300 ms timeout; its byte result is not
        /// checked.
        /// </summary>
        public void FlushBuffer()
        {
            JdkCommFlushSerial(m_jdkSerialHandle, 300);
        }

        /// <summary>
        /// Returns the index of the first ASCII digit '0' to '9' in strData, or -1 if there is
        /// none: "#640\r" gives 1 and "ERR" gives -1.
        /// </summary>
        private int FindFirstDigit(string strData)
        {
            for (int i = 0; i < strData.Length; i++)
            { 
                string strChar = strData.Substring(i, 1);
                char ch = System.Convert.ToChar(strChar);
                if ((ch >= '0') && (ch <= '9'))
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// Queries IMGMAXX, then IMGMAXY, each with a 500 ms timeout, and parses the number from
        /// the first digit up to the first carriage return. It returns true only when the height
        /// parses; the width can update on its own. In every non-throwing case the cache is set
        /// from width and height, so values the caller passed in are cached even when no reply was
        /// usable. A reply without '\r' makes Substring throw, which returns false before the cache
        /// assignment runs.
        /// </summary>
        public bool GetImageSize(ref int width, ref int height)
        {
            try
            {
                string strReply = "";
                string strData;
                bool bSucceed = false;

                // With no open handle nothing is sent and false is returned, but the cache
                // assignments below still run.
                if ((m_jdkSerialHandle != 0))
                {
                    // read image width
                    if (SendCommand("IMGMAXX", 500, ref strReply))
                    {
                        // parse the first valid character
                        int nIdx = FindFirstDigit(strReply);
                        if (nIdx > 0)
                        {
                            int  nCrPos = strReply.IndexOf('\r');
                            // With reply "#640\r", the digit index is 1 and the CR index is 4, so
                            // Substring(1, 3) yields "640".
                            strData = strReply.Substring(nIdx, nCrPos - nIdx);
                            width = System.Convert.ToInt32(strData);
                        }

                        strReply = "";
                        if (SendCommand("IMGMAXY", 500, ref strReply))
                        {
                            // parse the first valid character
                            nIdx = FindFirstDigit(strReply);
                            if (nIdx > 0)
                            {
                                int nCrPos = strReply.IndexOf('\r');
                                strData = strReply.Substring(nIdx, nCrPos - nIdx);
                                height = System.Convert.ToInt32(strData);

                                bSucceed = true;
                            }
                        }
                    }
                }

                nImageWidth = width;
                nImageHeight = height;

                return bSucceed;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Writes one of four barcode windows with a single BARWN command: window 2 gives "BARWN2 "
        /// followed by MelleRenUtil.JDKROI2String of left, top, width and height. It returns false
        /// without sending when nWindow is outside 1 to 4 or no handle is open. The ranges in the
        /// parameter comments are not checked here.
        /// </summary>
        public bool SetupBarcodeWindow(int nWindow, //barcode window index (1 - 4)
            int nLeft, //window left margin (0 - 639)
            int nTop, //window top margin (0 - 479)
            int nWidth, //window width (64 - 640)
            int nHeight //window height (48 - 480)
            )
        {
            if ((nWindow <= 0) || (nWindow > 4))
            {
                return false;
            }

            if ((m_jdkSerialHandle == 0))
            {
                return false;
            }

            int[] roi = new int[4] { nLeft, nTop, nWidth, nHeight };
            string strRspBuf = "";

            string strCmd = "BARWN" + System.Convert.ToString(nWindow) + ' ' + MelleRenUtil.JDKROI2String(roi, true);
                 
            return SendCommand(strCmd, 2000, ref strRspBuf);
        }

        /// <summary>
        /// Selects exposure window nExpWin with EXPROIE, then writes its origin and size with
        /// EXPROIX, EXPROIW, EXPROIY and EXPROIH, each ending in "!" when bRam is true and "."
        /// otherwise. The requested window is sent as origin plus width and height: left 100, top
        /// 50, right 300, bottom 250 gives X 100, W 200, Y 50, H 200. Each of those four writes is
        /// sent only if the previous one succeeded.
        /// </summary>
        public bool SetupExposureWindow(int nExpWin, //index of the exposure window (1=window1, 2=window2)
            int nLeft, //window left margin.  VISION01: (0 - 1279) or (0 - 1023) depending on the imager model, LVS7500: 0-639.
            int nTop, //window top.  VISION01: (0 - 1023) or (0 - 799), LVS7500: 0-479.
            int nRight, //window right.  VISION01: (0 - 1279) or (0 - 1023), LVS7500: 0-639.
            int nBottom, //window bottom.  VISION01: (0 - 1023) or (0 - 799), LVS7500: 0-479.
            bool bRam //par should be persisted through a power cycle or not.
            )
        {
            try
            {
                // access flag determines whether the change needs to persist power loss or not.
                bool bSucceed = false;
                string strRspBuf = "";
                string strWrtAccessFlag;
                if (bRam)
                    strWrtAccessFlag = "!";
                else
                    strWrtAccessFlag = ".";

                // set current ROI exposure window
                string strUpdateRegisters = "EXPROIE " + nExpWin + strWrtAccessFlag;
                bSucceed = SendCommand(strUpdateRegisters, 2000, ref strRspBuf);
                if (bSucceed)
                {
                    // Re-reads the size from the device on every call, so the bounds check below
                    // compares against the sensor size now reported.
                    GetImageSize(ref nImageWidth, ref nImageHeight);
                    // interesting: write the defualt values then set the ones we have.
                    if ((nImageWidth > 0) || (nImageHeight > 0))
                    {
                        // A window that reaches past the known size returns the EXPROIE result
                        // without writing any coordinates.
                        if ((nLeft >= 0) && (nTop >= 0) && (nRight <= nImageWidth)
                            && (nBottom <= nImageHeight))
                        {
                            strUpdateRegisters = "EXPROIX 0" + strWrtAccessFlag;
                            SendCommand(strUpdateRegisters, 2000, ref strRspBuf);

                            // Full-frame defaults use size minus one: for 640 x 480 that is
                            // EXPROIW 639 and EXPROIH 479, with X and Y 0. Their results are not
                            // checked.
                            int nAdjustSize = nImageWidth - 1;
                            strUpdateRegisters = "EXPROIW " + nAdjustSize + strWrtAccessFlag;
                            SendCommand(strUpdateRegisters, 2000, ref strRspBuf);

                            strUpdateRegisters = "EXPROIY 0" + strWrtAccessFlag;
                            SendCommand(strUpdateRegisters, 2000, ref strRspBuf);

                            nAdjustSize = nImageHeight - 1;
                            strUpdateRegisters = "EXPROIH " + nAdjustSize + strWrtAccessFlag;
                            SendCommand(strUpdateRegisters, 2000, ref strRspBuf);
                        }
                        else
                        {
                            return bSucceed;
                        }
                    }

                    strUpdateRegisters = "EXPROIX " + nLeft + strWrtAccessFlag;
                    bSucceed = SendCommand(strUpdateRegisters, 2000, ref strRspBuf);
                    if (bSucceed)
                    {
                        int nAdjustSize = nRight - nLeft; //width
                        strUpdateRegisters = "EXPROIW " + nAdjustSize + strWrtAccessFlag;
                        bSucceed = SendCommand(strUpdateRegisters, 2000, ref strRspBuf);
                        if (bSucceed)
                        {
                            strUpdateRegisters = "EXPROIY " + nTop + strWrtAccessFlag;
                            bSucceed = SendCommand(strUpdateRegisters, 2000, ref strRspBuf);
                            if (bSucceed)
                            {
                                nAdjustSize = nBottom - nTop; //height
                                strUpdateRegisters = "EXPROIH " + nAdjustSize + strWrtAccessFlag;
                                bSucceed = SendCommand(strUpdateRegisters, 2000, ref strRspBuf);
                            }
                        }
                    }
                }

                return bSucceed;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Uploads a tube library in a fixed order: the overall ROI (JTIROI), the high and low
        /// exposure values, the pixel tolerance, then a feature line and a name line per tube, and
        /// finally JTINUM with the tube count. Each command is sent only if every earlier one
        /// succeeded. When nTotalTubeNum is 0, or any step fails, it sends "JTINUM 0." instead and
        /// returns that command's result rather than the failed step's.
        /// </summary>
        public bool SendTubeLibraryToImager(ref int[] pROIRect,
            int nTotalTubeNum,
            ref int[][] pTubeFeatures,
            string[] TubeName,
            int nHighExposureValue,
            int nLowExposureValue,
            int nTolerancePixel)
        {
            bool bRetVal = false;
            string strCommand;
            string strResponse = "";

            if (nTotalTubeNum != 0)
            {
                // step 1: send the overall ROI
                strCommand = "JTIROI " + MelleRenUtil.JDKROI2String(pROIRect, true);
                bRetVal = SendCommand(strCommand, 2000, ref strResponse);

                // step 2: send the high exposure
                if (bRetVal)
                {
                    strCommand = "JTIHEO " + nHighExposureValue;
                    bRetVal = SendCommand(strCommand, 2000, ref strResponse);
                }

                // step 3: send the Low exposure
                if (bRetVal)
                {
                    strCommand = "JTILEO " + nLowExposureValue;
                    bRetVal = SendCommand(strCommand, 2000, ref strResponse);
                }

                // step 4: send the tolerance pixels
                if (bRetVal)
                {
                    strCommand = "JTITOL " + nTolerancePixel;
                    bRetVal = SendCommand(strCommand, 2000, ref strResponse);
                }

                // step 5: send tube template # n, thickness, threhold, direction, tube feature, and tube name
                if (bRetVal)
                {
                    int nIdx, nHighDigit, nLowDigit;
                    for (nIdx = 0; nIdx < nTotalTubeNum; nIdx++)
                    {
                        // Tube indices become two decimal digits: index 7 gives "JTIF07" and
                        // "JTIN07", index 12 gives "JTIF12". pTubeFeatures and TubeName must hold
                        // at least nTotalTubeNum entries, or the array index throws out of this
                        // method, which has no catch.
                        nHighDigit = nIdx / 10;
                        nLowDigit = nIdx % 10;

                        strCommand = "JTIF" + System.Convert.ToString(nHighDigit) + System.Convert.ToString(nLowDigit) + " " +
                            MelleRenUtil.JDKFeatures2String(pTubeFeatures[nIdx]);
                        bRetVal = SendCommand(strCommand, 2000, ref strResponse);
                        if (!bRetVal) break;

                        strCommand = "JTIN" + System.Convert.ToString(nHighDigit) + System.Convert.ToString(nLowDigit) + " " +
                            TubeName[nIdx];
                        bRetVal = SendCommand(strCommand, 2000, ref strResponse);
                        if (!bRetVal) break;
                    }

                    if (bRetVal)
                    {
                        // JTINUM is sent last, after every feature and name, and its result is
                        // returned directly.
                        strCommand = "JTINUM " + nTotalTubeNum;
                        bRetVal = SendCommand(strCommand, 2000, ref strResponse);
                        return bRetVal;
                    }
                }
            }

            strCommand = "JTINUM 0.";
            bRetVal = SendCommand(strCommand, 2000, ref strResponse);
            return bRetVal;
        }

        public bool InitializeCamera()
        {
            return true;
        }

        /// <summary>
        /// Reads the current EXPMODE setting, switches the exposure mode for a snapshot, sends
        /// IMGSNAP, then writes the old mode back. nMode 2 uses EXPMODE 0 and "IMGSNAP P=2
        /// E=&lt;nExpNumber&gt; L=1" when bLight is true, L=0 otherwise. Any other nMode uses
        /// EXPMODE 2 and "IMGSNAP P=1", ignoring nExpNumber and bLight. Only the IMGSNAP result is
        /// returned, and an exception returns the result reached so far.
        /// </summary>
        public bool TakePicture(int nMode,
            int nExpNumber,
            bool bLight)
        {
            bool bRetVal = false;

            try
            {

                string strSwitchExpMode, strTriggerExpMode;
                string strRspBuf = "";
               
                int nOldShutter = -1;

                SendCommand("EXPMODE %", 1000, ref strRspBuf);
                if (strRspBuf.Contains("#"))
                {
                  
                    // The old mode is the text between the first '#' and the first '\r': reply
                    // "#2\r" gives 2. A reply without '#' leaves nOldShutter at -1, so the restore
                    // step is skipped. A reply whose '\r' is missing or comes before '#' throws,
                    // so no snapshot is taken.
                    int nSuccessIdx = strRspBuf.IndexOf('#') + 1;
                    int nCrPos = strRspBuf.IndexOf('\r');
                    string strOldShutter = strRspBuf.Substring(nSuccessIdx, nCrPos-nSuccessIdx);
                    nOldShutter = System.Convert.ToInt32(strOldShutter);
                }

                if (nMode == 2)
                {
                    SendCommand("EXPMODE 0!", 1000, ref strRspBuf);

                    if (bLight)
                    {
                        strTriggerExpMode = "IMGSNAP P=2 E=" + nExpNumber + " L=1";
                    }
                    else
                    {
                        strTriggerExpMode = "IMGSNAP P=2 E=" + nExpNumber + " L=0";
                    }

                    bRetVal = SendCommand(strTriggerExpMode, 1000, ref strRspBuf);
                }
                else
                {
                    SendCommand("EXPMODE 2!", 1000, ref strRspBuf);
                    strTriggerExpMode = "IMGSNAP P=1";
                    bRetVal = SendCommand(strTriggerExpMode, 1000, ref strRspBuf);
                }

                // Restores with "!" appended: old mode 2 gives "EXPMODE 2!".
                if (nOldShutter >= 0)
                {
                    strSwitchExpMode = "EXPMODE " + nOldShutter + "!";
                    SendCommand(strSwitchExpMode, 1000, ref strRspBuf);
                }

                return bRetVal;
            }
            catch
            {
                return bRetVal;
            }
        }

        /// <summary>
        /// Sends an image held in a managed byte array to the device through JdkSdkMVPLoadImage,
        /// under the mutex. The slot ID comes from format and exposure: BITMAP low exposure is 2
        /// and high is 3; any other type is 0 for low and 1 for high. sResults always ends as a
        /// fixed success or failure text, so an exception message stored by the inner catch is
        /// replaced.
        /// </summary>
        public bool LoadImage(byte[] nImageData,
            int nInputBuffer,
            TImageType imageType,
            bool bLowExposure,
            //output parameters
            ref string sResults,
            IntPtr pSetRange,
            IntPtr pSetPos)
        {
            bool bSucceed = false;
            try
            {
                int nPicId;

                SetRange setRange = null;
                if (!pSetRange.Equals(System.IntPtr.Zero))
                {
                    setRange = (SetRange)Marshal.GetDelegateForFunctionPointer(pSetRange, typeof(SetRange));
                    setRange(0, 100);
                }

                if (imageType == TImageType.BITMAP)
                {
                    nPicId = bLowExposure ? 2 : 3;  // low exposure for the first image
                }
                else
                {
                    nPicId = bLowExposure ? 0 : 1;  // low exposure for the first image
                }

                int nRet = 0;
                mDataReceivedMutex.WaitOne();

               
                try
                {

                    nRet = JdkSdkMVPLoadImage(m_jdkSerialHandle, nPicId, null, nImageData, (uint)nInputBuffer, pSetPos);

                }
                catch (Exception e)
                {
                    sResults = e.Message;
                }

                mDataReceivedMutex.ReleaseMutex();

                if (nRet == 1) // ok                
                {
                    bSucceed = true;
                    sResults = "Load image successfully";
                }
                else
                {
                    sResults = "Load image fails";
                }

                return bSucceed;

            }
            catch
            {
                sResults = "Exception";
                return bSucceed;
            }
        }


        /// <summary>
        /// Variant where the caller fills ImageInfo, including its format, and gets back whatever
        /// the library writes into it. The progress range starts at 0 to 50; for JDK_BITMAP it is
        /// then reset to the pixel share of the buffer, without the +10 used by the picture-ID
        /// overload: 640 x 480 into 409600 bytes gives 75. Any format value is passed on, and the
        /// native code and success text are appended to sResults.
        /// </summary>
        public virtual bool GetImage(IntPtr nImageData,
           int nInputBuffer,
           out int nNumberRead,
           ref ImageInfo pImageInfo,
           ref string sResults,
           IntPtr pSetRange,
           IntPtr pSetPos)
        {
            bool bSucceed = false;
            nNumberRead = 0;
            int nPercent = 100; // default preamble

            try
            {

                SetRange setRange = null;

                if (!pSetRange.Equals(System.IntPtr.Zero))
                {
                    setRange = (SetRange)Marshal.GetDelegateForFunctionPointer(pSetRange, typeof(SetRange));
                    setRange(0, 50);
                }

                if (pImageInfo.nFormat == ImageFormat.JDK_BITMAP)
                {
                    if ((nImageWidth < 0) || (nImageHeight < 0))
                    {
                        GetImageSize(ref nImageWidth, ref nImageHeight);
                    }
                    if ((nImageWidth > 0) && (nImageHeight > 0))
                    {
                        nPercent = nImageWidth * nImageHeight * 100 / nInputBuffer;
                    }
                    else
                    {
                        // if not sure image size, just leave it as 100%...
                        nPercent = 100;
                    }

                    if (setRange != null)
                    {
                        setRange(0, nPercent);
                    }
                }
   


                int nRet = 0;
                mDataReceivedMutex.WaitOne();

              
                try
                {

                    nRet = JdkSdkMVPGetImage(m_jdkSerialHandle, ref pImageInfo, nImageData, nInputBuffer, out nNumberRead, pSetPos);

                }
                catch (Exception e)
                {
                    sResults = e.Message;
                }

                mDataReceivedMutex.ReleaseMutex();

                sResults = sResults + nRet;

                if (nRet == 1) // ok                
                {
                    bSucceed = true;
                    sResults = sResults + "Get image successfully";
                }
            }
            catch (Exception e)
            {
                sResults = sResults + e.Message;
            }

            return bSucceed;
        }


        /// <summary>
        /// Variant that has the library use a caller-supplied ship command: bUseShipCommand is set,
        /// and strShipCommand goes through CHHPProtocol.ConvertStringToByteArray before being
        /// stored. BITMAP and JPEG set up progress as the other overloads do, with JPEG starting at
        /// 0 to 50. Other image types return false before anything is sent.
        /// </summary>
        public virtual bool GetImage(IntPtr nImageData,
            int nInputBuffer,
            out int nNumberRead,
            TImageType imageType,
            string strShipCommand,
            ref string sResults,
            IntPtr pSetRange,
            IntPtr pSetPos)
        {
            try
            {
                bool bSucceed = false;
                int nPercent = 100; // default preamble
                nNumberRead = 0;
                ImageInfo ImgInfo = new ImageInfo();

                ImgInfo.bAcquireImage = 0;

                SetRange setRange = null;

                if (!pSetRange.Equals(System.IntPtr.Zero))
                {
                    setRange = (SetRange)Marshal.GetDelegateForFunctionPointer(pSetRange, typeof(SetRange));
                }

                if (imageType == TImageType.BITMAP)
                {
                    if ((nImageWidth < 0) || (nImageHeight < 0))
                    {
                        GetImageSize(ref nImageWidth, ref nImageHeight);
                    }
                    if ((nImageWidth > 0) && (nImageHeight > 0))
                    {
                        nPercent = nImageWidth * nImageHeight * 100 / nInputBuffer;
                    }
                    else
                    {
                        // if not sure image size, just leave it as 100%...
                        nPercent = 100;
                    }
                    if (setRange != null)
                    {
                        setRange(0, nPercent);
                    }
                }
                else if (imageType == TImageType.JPEG)
                {
                    ImgInfo.nFormat = ImageFormat.JDK_JPEG;
                    ImgInfo.nJpegQuality = 75;

                    // we do not know what the image size is, so we can't estimate the percentage along the imaging process......
                    if (setRange != null)
                    {
                        setRange(0, 50);
                    }
                }
                else
                {
                    return false;
                }

                ImgInfo.bUseShipCommand = 1;
                byte[] sByteCmd = CHHPProtocol.ConvertStringToByteArray(strShipCommand, true);
                // The struct field is a string, so the converted bytes are decoded back to text
                // with Encoding.Default before the native call.
                ImgInfo.strImageShipCommand = System.Text.Encoding.Default.GetString(sByteCmd);

                int nRet = 0;
                mDataReceivedMutex.WaitOne();

                try
                {

                    nRet = JdkSdkMVPGetImage(m_jdkSerialHandle, ref ImgInfo, nImageData, nInputBuffer, out nNumberRead, pSetPos);

                }
                catch (Exception e)
                {
                    sResults = e.Message;
                }

                mDataReceivedMutex.ReleaseMutex();

                sResults = sResults + nRet;

                if (nRet == 1) // ok                
                {
                    bSucceed = true;
                    sResults = sResults + "Get image successfully";
                }

                return bSucceed;
            }
            catch (Exception e)
            {
                nNumberRead = -1;
                sResults = sResults + e.Message;
                return false;
            }
        }

        /// <summary>
        /// Sets the decode mode with WINDECE, then writes the decode window as four edges in the
        /// order left (WINDECL), right (WINDECR), top (WINDECT) and bottom (WINDECB), each ending
        /// in "!" when bRam is true and "." otherwise. The requested edges are each sent only after
        /// the previous write succeeded, and the result of the last write sent is returned.
        /// </summary>
        public bool SetupBarcodeWindow(int nDecMode, //DMIC 2D decoding mode. 0-disable, 1-multi decoding, 2-PDF mode
            int nLeft, //window left margin (0 - 1279) or (0 - 1023) depending on the imager model
                int nTop, //window top (0 - 1023) or (0 - 799)
                int nRight, //window right (0 - 1279) or (0 - 1023)
                int nBottom,//window bottom (0 - 1023) or (0 - 799)
                bool bRam //par should be persisted through a power cycle or not.
            )
        {
            try
            {
                // access flag determines whether the change needs to persist power loss or not.
                bool bSucceed = false;
                string strRspBuf = "";
                string strWrtAccessFlag;
                if (bRam)
                    strWrtAccessFlag = "!";
                else
                    strWrtAccessFlag = ".";

                string strUpdateRegisters = "WINDECE " + nDecMode + strWrtAccessFlag;
                bSucceed = SendCommand(strUpdateRegisters, 2000, ref strRspBuf);
                if (bSucceed)
                {
                    GetImageSize(ref nImageWidth, ref nImageHeight);
                    // The last column and row; the cached size itself stays as read.
                    int nMaxX = nImageWidth - 1;
                    int nMaxY = nImageHeight - 1;
                    // interesting: write the defualt values then set the ones we have.
                    if ((nMaxX > 0) || (nMaxY > 0))
                    {
                        // Reached unless both maxima are 0 or less; with an unknown size of -1 x
                        // -1, both are -2 and these full-frame defaults are skipped. For 640 x 480
                        // it sends L 0, R 639, T 0, B 479 without checking the results.
                        strUpdateRegisters = "WINDECL 0" + strWrtAccessFlag;
                        SendCommand(strUpdateRegisters, 2000, ref strRspBuf);

                        strUpdateRegisters = "WINDECR " + nMaxX + strWrtAccessFlag;
                        SendCommand(strUpdateRegisters, 2000, ref strRspBuf);

                        strUpdateRegisters = "WINDECT 0" + strWrtAccessFlag;
                        SendCommand(strUpdateRegisters, 2000, ref strRspBuf);

                        strUpdateRegisters = "WINDECB " + nMaxY + strWrtAccessFlag;
                        SendCommand(strUpdateRegisters, 2000, ref strRspBuf);
                    }

                    strUpdateRegisters = "WINDECL " + nLeft + strWrtAccessFlag;
                    bSucceed = SendCommand(strUpdateRegisters, 2000, ref strRspBuf);
                    if (bSucceed)
                    {
                        strUpdateRegisters = "WINDECR " + nRight + strWrtAccessFlag;
                        bSucceed = SendCommand(strUpdateRegisters, 2000, ref strRspBuf);
                        if (bSucceed)
                        {
                            strUpdateRegisters = "WINDECT " + nTop + strWrtAccessFlag;
                            bSucceed = SendCommand(strUpdateRegisters, 2000, ref strRspBuf);
                            if (bSucceed)
                            {
                                strUpdateRegisters = "WINDECB " + nBottom + strWrtAccessFlag;
                                bSucceed = SendCommand(strUpdateRegisters, 2000, ref strRspBuf);
                            }
                        }
                    }
                }

                return bSucceed;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Reads back the decode mode and the four edges in the order WINDECE, L, R, T, B, with "
        /// %" appended when bRam is true and " ?" otherwise. Each reply is parsed from its second
        /// character to the first carriage return, so "#1279\r" gives 1279. A ref value is written
        /// only after its reply succeeded and parsed. A failure stops the chain, and a reply
        /// without '\r' throws, returning false with the earlier values already written.
        /// </summary>
        public bool GetBarcodeWindow(ref int nDecMode, //DMIC 2D decoding mode. 0-disable, 1-multi decoding, 2-PDF mode
            ref int nLeft, //window left margin (0 - 1279), or (0 - 1023) depending on the imager model
                ref int nTop, //window top (0 - 1023) or (0 - 799)
                ref int nRight, //window right (0 - 1279) or (0 - 1023)
                ref int nBottom,//window bottom (0 - 1023) or (0 - 799)
                bool bRam //the setting is need to be got is for ram or not
            )
        {
            try
            {
                bool bSucceed = false;
                string strRspBuf = "";
                string strPersistFlag;
                int nCrPos = 0;

                if (bRam)
                    strPersistFlag = " %";
                else
                    strPersistFlag = " ?";

                string strUpdateRegisters = "WINDECE" + strPersistFlag;
                bSucceed = SendCommand(strUpdateRegisters, 2000, ref strRspBuf);
                if (bSucceed)
                {
                    nCrPos = strRspBuf.IndexOf('\r');
                    string strDecMode = strRspBuf.Substring(1, nCrPos-1);
                    nDecMode = System.Convert.ToInt32(strDecMode);

                    strUpdateRegisters = "WINDECL" + strPersistFlag;
                    bSucceed = SendCommand(strUpdateRegisters, 1000, ref strRspBuf);
                    if (bSucceed)
                    {
                        nCrPos = strRspBuf.IndexOf('\r');
                        string strLeft = strRspBuf.Substring(1, nCrPos-1);
                        nLeft = System.Convert.ToInt32(strLeft);

                        strUpdateRegisters = "WINDECR" + strPersistFlag;
                        bSucceed = SendCommand(strUpdateRegisters, 1000, ref strRspBuf);
                        if (bSucceed)
                        {
                            nCrPos = strRspBuf.IndexOf('\r');
                            string strRight = strRspBuf.Substring(1, nCrPos-1);
                            nRight = System.Convert.ToInt32(strRight);

                            strUpdateRegisters = "WINDECT" + strPersistFlag;                           
                            bSucceed = SendCommand(strUpdateRegisters, 1000, ref strRspBuf);
                            if (bSucceed)
                            {
                                nCrPos = strRspBuf.IndexOf('\r');
                                string strTop = strRspBuf.Substring(1, nCrPos-1);
                                nTop = System.Convert.ToInt32(strTop);

                                strUpdateRegisters = "WINDECB" + strPersistFlag;                            
                                bSucceed = SendCommand(strUpdateRegisters, 1000, ref strRspBuf);
                                if (bSucceed)
                                {
                                    nCrPos = strRspBuf.IndexOf('\r');
                                    string strBottom = strRspBuf.Substring(1, nCrPos-1);
                                    nBottom = System.Convert.ToInt32(strBottom);
                                }
                            }
                        }
                    }
                }

                return bSucceed;
             }
            catch
            {
                return false;
            }
            
        }

        /// <summary>
        /// Reads the exposure window settings in the order EXPROIE, X, Y, W, H, with "%" appended
        /// when bRam is true and "?" otherwise; unlike GetBarcodeWindow, no space comes before the
        /// flag. Replies are parsed from the second character to the first '\r'. A failed or
        /// unparsable reply stops the chain, with earlier ref values already set.
        /// </summary>
        public bool GetExposureWindow(ref int nExpWin, //index of the exposure window (1=window1, 2=window2)
                ref int nLeft, //window left margin.  VISION01: (0 - 1279) or (0 - 1023) depending on the imager model, LVS7500: 0-639.
                ref int nTop, //window top.  VISION01: (0 - 1023) or (0 - 799), LVS7500: 0-479.
                ref int nRight, //window right.  VISION01: (0 - 1279) or (0 - 1023), LVS7500: 0-639.
                ref int nBottom, //window bottom.  VISION01: (0 - 1023) or (0 - 799), LVS7500: 0-479.
                bool bRam
            )
        {
            try
            {
                bool bSucceed = false;
                string strRspBuf = "";
                string strPersistFlag;
                int nCrPos = 0;

                if (bRam)
                    strPersistFlag = "%";
                else
                    strPersistFlag = "?";

                string strUpdateRegisters = "EXPROIE" + strPersistFlag;
                bSucceed = SendCommand(strUpdateRegisters, 1000, ref strRspBuf);
                if (bSucceed)
                {
                    nCrPos = strRspBuf.IndexOf('\r');
                    string strExposureWin = strRspBuf.Substring(1, nCrPos-1);
                    nExpWin = System.Convert.ToInt32(strExposureWin);

                    strUpdateRegisters = "EXPROIX" + strPersistFlag;
                    bSucceed = SendCommand(strUpdateRegisters, 1000, ref strRspBuf);
                    if (bSucceed)
                    {
                        nCrPos = strRspBuf.IndexOf('\r');
                        string strLeft = strRspBuf.Substring(1, nCrPos-1);
                        nLeft = System.Convert.ToInt32(strLeft);

                        strUpdateRegisters = "EXPROIY" + strPersistFlag;
                        bSucceed = SendCommand(strUpdateRegisters, 1000, ref strRspBuf);
                        if (bSucceed)
                        {
                            nCrPos = strRspBuf.IndexOf('\r');
                            string strTop = strRspBuf.Substring(1, nCrPos-1);
                            nTop = System.Convert.ToInt32(strTop);

                            strUpdateRegisters = "EXPROIW" + strPersistFlag;
                            bSucceed = SendCommand(strUpdateRegisters, 1000, ref strRspBuf);
                            if (bSucceed)
                            {
                                nCrPos = strRspBuf.IndexOf('\r');
                                string strWidth = strRspBuf.Substring(1, nCrPos-1);
                                // Right is rebuilt from the width, the inverse of EXPROIW = right
                                // - left in SetupExposureWindow: left 100 with width 200 gives
                                // right 300.
                                nRight = System.Convert.ToInt32(strWidth) + nLeft;

                                strUpdateRegisters = "EXPROIH" + strPersistFlag;
                                bSucceed = SendCommand(strUpdateRegisters, 1000, ref strRspBuf);
                                if (bSucceed)
                                {
                                    nCrPos = strRspBuf.IndexOf('\r');
                                    string strHeight = strRspBuf.Substring(1, nCrPos-1);
                                    // Bottom is rebuilt the same way: top 50 with height 200 gives
                                    // bottom 250.
                                    nBottom = System.Convert.ToInt32(strHeight) + nTop;
                                }
                            }
                        }
                    }
                }

                return bSucceed;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Writes a whole scenario grid in one SCENWIN command, always with the "." suffix, each
        /// value followed by its letter. Scene 1, 100 x 80 windows at (10, 20), 2 rows, 3 columns,
        /// spacing 5 and 6, enabled, gives "SCENWIN 1N 100W 80H 10L 20T 2R 3C 5X 6Y 1E.". The
        /// ranges in the parameter comments are not checked here, and an exception returns false.
        /// </summary>
        public bool SetupScenarioWindows(int nSceneID, //scenario ID (0 - 9)
            int nWinWidth, //window width, max value limited by the imager's sensor resolution
            int nWinHeight, //window height
            int nLeft, //window left margin (x >= 0)
            int nTop, //window top margin (y >= 0)
            int nRows, //number of rows of scanning windows (Rows >= 1)
            int nColumns, //number of columns of canning windows (Column >= 1)
            int nSpaceX, //horizontal space among canning windows, in pixels (Space_X >= 0)
            int nSpaceY, //vertical space among canning windows, in pixels (Space_Y >= 0)
            bool bEnabled //enable scenario windows after writing its setting
            )
        {
            bool bSucceed = false;
            string strEnabled = "0";
            if (bEnabled)
            {
                strEnabled = "1";
            }
            try
            {
                string strCmd;
                string strRspBuf = "";
                strCmd =
                    "SCENWIN " +
                    nSceneID +
                    "N " +
                    nWinWidth +
                    "W " +
                    nWinHeight +
                    "H " +
                    nLeft +
                    "L " +
                    nTop +
                    "T " +
                    nRows +
                    "R " +
                    nColumns +
                    "C " +
                    nSpaceX +
                    "X " +
                    nSpaceY +
                    "Y " +
                    strEnabled +
                    "E.";
                bSucceed = this.SendCommand(strCmd, 2000, ref strRspBuf);
            }
            catch
            {
            }

            return bSucceed;
        }

        /// <summary>
        /// Queries the scenario windows with the frame "#SCENWIN ?\r" through SendBytesToDevice;
        /// its 3000 ms timeout selects the wait-for-reply mode. strSceneWindows receives the ASCII
        /// reply, and true means some reply bytes arrived.
        /// </summary>
        public bool GetScenarioWindows(ref string strSceneWindows)
        {
            bool bSucceed = false;
            try
            {
                bSucceed = this.SendBytesToDevice("#SCENWIN ?\r", 3000, ref strSceneWindows);
            }
            catch
            {
            }

            return bSucceed;
        }

        /// <summary>
        /// Same parsing and checks as Connect, but it opens the port with the raw serial open call,
        /// which takes no timeout. Before that it calls Disconnect, the SDK disconnect, on any
        /// existing handle. DisconnectFromDevice closes a handle with the serial close call.
        /// </summary>
        public virtual bool ConnectToDevice(string strParams, ref string strResults)
        {
            try
            {
                if (!Disconnect(ref strResults))
                    return false;

                bool bError = false;
                string[] sa;

                strParams = strParams.Replace(',', ' ');
                strParams = strParams.ToUpper();
                sa = strParams.Split(' ');

                if (sa.Length != 5)
                {
                    strResults = "Invalid Connections Paramaters";
                    return false;
                }

                RS232Config r = new RS232Config();
                // Ten times the 32000-byte receive queue used by Connect.
                r.nRxQue = 320000; //for getting images
                r.nTxQue = 1000;
                r.nPort = Convert.ToUInt32((sa[0].Substring(3)));
                r.nBaudRate = Convert.ToUInt32(sa[1]);
                switch (sa[2])
                {
                    case "EVEN":
                        r.nParity = ParityType.Parity_EVEN;
                        break;
                    case "MARK":
                        r.nParity = ParityType.Parity_MARK;
                        break;
                    case "NONE":
                        r.nParity = ParityType.Parity_NONE;
                        break;
                    case "ODD":
                        r.nParity = ParityType.Parity_ODD;
                        break;
                    case "SPACE":
                        r.nParity = ParityType.Parity_SPACE;
                        break;
                    default:
                        bError = true;
                        break;
                }
                r.nDataBits = Convert.ToUInt32(sa[3]);
                r.nStopBits = Convert.ToUInt32(sa[4]);

                if (bError)
                {
                    strResults = "Parsing error";
                    return false;
                }

                r.bCtsFlow = 0;
                r.nRtsMode = RTSMode.RTSMODE_ENABLE;
                IntPtr driverInfo = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(RS232Config)));
                Marshal.StructureToPtr(r, driverInfo, false);
                m_jdkSerialHandle = 0;
            
                mDataReceivedMutex.WaitOne();
            

                try
                {
                    m_jdkSerialHandle = JdkCommOpenSerial(driverInfo);

                }
                catch (Exception e)
                {
                    strResults = e.Message;
                }

                mDataReceivedMutex.ReleaseMutex();
            
                Marshal.FreeHGlobal(driverInfo);

                if (m_jdkSerialHandle == 0)
                {
                    strResults = "handle null";
                    return false;
                }

                m_strConnectionSettings = strParams;
                strResults = "Opened:" + strParams;

                // As in Connect, polling restarts only once a nonzero handle is stored.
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
        /// Closes the raw port and clears the handle even if the close fails, under the mutex as
        /// Disconnect does. It returns true only when the close returns 1.
        /// </summary>
        public virtual bool DisconnectFromDevice(ref string Results)
        {
            int ret;
            mDataReceivedMutex.WaitOne();
            try
            {
                ret = (int)JdkCommCloseSerial(m_jdkSerialHandle);
                m_jdkSerialHandle = 0;
            }
            finally
            {
                mDataReceivedMutex.ReleaseMutex();
            }
            // The timer is stopped after the mutex is released. An exception from the close skips
            // this stop and propagates, because the try has a finally but no catch.
            myTimer.Stop();
                       
            if (ret == 1)
                return true;
            else
                return false;
        }

        public bool IntermecIscpSetBaudRate(int nBaudRate)
        {
            return false;
        }
    }
}
