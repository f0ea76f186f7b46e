/*
 * Reflashes a device of type G6Device in two ways. FlashDevice drops the current connection, hands
 * the firmware path and port name to a native SDK routine, then reconnects with the saved settings
 * in m_strConnectionSettings. LoadSecurityFirmware instead opens its own SerialPort through
 * OpenConnection, writes a flash command followed by the whole file, and judges success by an
 * ACK-and-period sequence in the reply. It reconnects only if a connection existed beforehand.
 * Both methods hold the inherited mDataReceivedMutex while they talk to the device and release it
 * on every path.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.IO.Ports;
using System.Threading;


namespace MelleRen
{
    public class CG6Device : CHHPProtocol 
    {
        /// <summary>
        /// Return code of the native flash call on success; any other value counts as a failed
        /// flash.
        /// </summary>
        private const int CUR_SUCCESS = 0;// Successful operation.
        /// <summary>
        /// The native library is loaded at the first call of FlashScanner232, so it must be
        /// findable by the normal DLL search at run time.
        /// </summary>
        private const string DLLNAME = "DorvaraSdkFlash1900_5600.dll";
        /// <summary>
        /// Used only by LoadSecurityFirmware: the object is created once in the constructor, and
        /// OpenConnection reconfigures it on each call.
        /// </summary>
        private SerialPort mSerialPort;

        /// <summary>
        /// Native flash routine: it takes the file path and port name as BSTRs and the caller's
        /// position-callback pointer unchanged. Cdecl must match the export.
        /// </summary>
        [DllImport(DLLNAME, EntryPoint = "FlashScanner232", CallingConvention = CallingConvention.Cdecl)]
        static extern int FlashScanner232([MarshalAs(UnmanagedType.BStr)] string FileName, [MarshalAs(UnmanagedType.BStr)] string comPortName, IntPtr pcb);
        
        public CG6Device()
            : base(TDeviceType.G6Device)
        {
            // Creates the port object up front so OpenConnection can set its properties directly.
            if (mSerialPort == null)
                mSerialPort = new SerialPort();
        }


        /// <summary>
        /// Flashes through the native SDK. If a range callback is given, the progress range is
        /// first set to 0..100. The device must already be connected (m_jdkSerialHandle non-zero),
        /// otherwise it returns false with "Not connected!". Past that check, the link is dropped
        /// before the SDK call and a reconnect is always tried afterwards. The result text joins
        /// the flash outcome, any exception message and any reconnect failure, for example "Flash
        /// failed: &lt;message&gt;, but failed to reconnect!".
        /// </summary>
        public override bool FlashDevice(string strPort, string sFilename, bool isRom, ref string sResults, IntPtr pSetRange, IntPtr pSetPos)
        {
            try
            {
                bool ret = false;
                int nRetCode = 0;
                string sReconnect = "";
                string sError = "";
                SetRange cbSetRange=null;
                if (!pSetRange.Equals(IntPtr.Zero)) 
                {
                    // Turns the caller's native function pointer into a callable SetRange
                    // delegate.
                    cbSetRange = (SetRange)Marshal.GetDelegateForFunctionPointer(pSetRange, typeof(SetRange));
                    cbSetRange(0, 100);
                }
                // Blocks other code taking the same mutex while the connection is torn down and
                // the device flashed.
                mDataReceivedMutex.WaitOne();

                try
                {
                    if (m_jdkSerialHandle != 0U)
                        Disconnect(ref sResults);    // Disconnect from scanner     
                   else
                       {
                        sResults = "Not connected!";
                        // Released here because this early return skips the release further down.
                        mDataReceivedMutex.ReleaseMutex();
                        return false;
                    }
                    // The SDK gets only the first space-separated token of the saved settings as
                    // its port name, so "COM3 115200 NONE 8 1" passes "COM3".
                    string[] commSettings = m_strConnectionSettings.Split(' ');
                    
                    // Call SDK to flash firmware to the device
                    if (FlashScanner232(sFilename,  commSettings[0], pSetPos) == CUR_SUCCESS)
                        nRetCode = 1;
                    else
                        nRetCode = 0;
                }
                catch (Exception ex)
                {
                    // Kept so the failure text can say why; nRetCode stays 0, so the outcome reads
                    // as failed.
                    sError = ": " + ex.Message;
                }
                // Released before reconnecting, whether the guarded block finished normally or
                // threw.
                mDataReceivedMutex.ReleaseMutex();
                // Reconnects whatever the flash outcome; Connect may write sResults, but the final
                // message below replaces it.
                if (!Connect(m_strConnectionSettings, ref sResults))
                {
                    sReconnect = ", but failed to reconnect!";
                }

                // Check the result and return 
                if (nRetCode == 1)
                {
                    sResults = "Flash succeed" + sReconnect;
                    ret = true;
                }
                else
                    sResults = "Flash failed" + sError + sReconnect;
                return ret;
                
            }
            catch(Exception ex)
            {
                // Covers failures outside the guarded block, such as the range callback or Connect
                // throwing; the mutex is not held at those points.
                sResults = "Exception: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Configures and opens mSerialPort from a five-field settings string. Commas become spaces
        /// and the text is upper-cased first, so "Com5,115200,none,8,1" splits into COM5, 115200,
        /// NONE, 8, 1. Any other field count, or any parse or open error caught below, gives false.
        /// </summary>
        private bool OpenConnection(string strParams)
        {
            string[] strConnSettings;
            try
            {
                strParams = strParams.Replace(',', ' ');
                strParams = strParams.ToUpper();
                strConnSettings = strParams.Split(' ');
                if (strConnSettings.Length != 5)
                    return false;

                // Buffer sizes are set before Open, since SerialPort rejects changes to them on an
                // open port.
                mSerialPort.ReadBufferSize = 32000;
                mSerialPort.WriteBufferSize = 1000;
                mSerialPort.PortName = strConnSettings[0];
                mSerialPort.BaudRate = Convert.ToInt32(strConnSettings[1]);
                switch (strConnSettings[2])
                {
                    case "EVEN":
                        mSerialPort.Parity = Parity.Even;
                        break;

                    case "MARK":
                        mSerialPort.Parity = Parity.Mark;
                        break;

                    case "NONE":
                        mSerialPort.Parity = Parity.None;
                        break;

                    case "ODD":
                        mSerialPort.Parity = Parity.Odd;
                        break;

                    case "SPACE":
                        mSerialPort.Parity = Parity.Space;
                        break;

                    // Unrecognized parity words fall back to no parity.
                    default:
                        mSerialPort.Parity = Parity.None;
                        break;
                }
                mSerialPort.DataBits = Convert.ToInt32(strConnSettings[3]);

                switch (Convert.ToInt32(strConnSettings[4]))
                {
                    // A stop-bit count of 0 leaves the port's current StopBits in place; counts
                    // other than 0, 1 or 2 fall back to one.
                    case 0:
                        break;

                    case 1:
                        mSerialPort.StopBits = StopBits.One;
                        break;

                    case 2:
                        mSerialPort.StopBits = StopBits.Two;
                        break;

                    default:
                        mSerialPort.StopBits = StopBits.One;
                        break;
                }
                mSerialPort.RtsEnable = true;
                mSerialPort.Open();
                if (mSerialPort.IsOpen)
                    return true;
                return false;
            }
            catch
            {
                // Bad numbers, a missing or busy port and similar errors all end as false rather
                // than an exception.
                return false;
            }
        }


        /// <summary>
        /// Sends security firmware over a directly opened port. If already connected, it reuses the
        /// existing settings and reconnects after success. Otherwise it builds settings from
        /// strPort at 115200 baud, no parity, 8 data bits and 1 stop bit (strPort "5" gives
        /// "Com5,115200,none,8,1") and, on success, asks for a manual reconnect. It returns true
        /// only when the reply holds ACK followed by a period.
        /// </summary>
        public override bool LoadSecurityFirmware(string strPort, string sFilename, ref string sResults, IntPtr pSetRangeCB, IntPtr pSetPosCB)
        {
            bool bDisconnected = false;
            try
            {
                bool bRet = false;
                // Disconnect if connected
                bDisconnected = DeviceConnected();
                if (bDisconnected)
                {
                    Disconnect(ref sResults);    // Disconnect from scanner     
                }
                else
                    m_strConnectionSettings = "Com" + strPort + ",115200,none,8,1";

                // Open port
                if (!OpenConnection(m_strConnectionSettings))
                    return false;

                // Load file
                FileStream fs = System.IO.File.Open(sFilename, System.IO.FileMode.Open, System.IO.FileAccess.Read);
                if (fs != null)
                {
                    Byte[] bytes = new Byte[fs.Length];
                    fs.Read(bytes, 0, bytes.Length);

                    // Send flash firmware command and file, and check response
                    mDataReceivedMutex.WaitOne();

                    try
                    {
                        byte[] cmdFlash = CHHPProtocol.ConvertStringToByteArray("\\x16\\x4d\\x0dDSKWRI.", false);// This cr is mandatory
                        // Stale input is discarded so the reply check sees only the answer to this
                        // command.
                        mSerialPort.DiscardInBuffer();
                        mSerialPort.Write(cmdFlash, 0, cmdFlash.Length);
                        mSerialPort.Write(bytes, 0, bytes.Length);

                        int n = 500;
                        char[] cData = new char[n];
                        int nStart = System.Environment.TickCount;
                        int nTimeout = 3000;
                        // Waits until BytesToRead() reports 500 characters or the time runs out.
                        // With no data the limit is 3000 ms; once data is reported it drops to
                        // 1000 ms, still measured from nStart. A first byte at 400 ms lets the
                        // wait run to 1000 ms; a first byte at 1200 ms ends it at once.
                        while ((System.Environment.TickCount - nStart < nTimeout) && (BytesToRead() < n))
                        {
                            Thread.Sleep(50);
                            if (BytesToRead() >= 1)
                                nTimeout = 1000;
                        }

                        if (mSerialPort.BytesToRead > 0)
                        {
                            mSerialPort.Read(cData, 0, mSerialPort.BytesToRead);
                            // The string is built from the whole 500-character buffer, so unfilled
                            // positions stay NUL; only the Contains check below reads it.
                            sResults = new string(cData);
                        }
                        else
                            sResults = "Flash fails";
                    }
                    catch (Exception ex)
                    {
                        // An error message becomes the result text; the mutex, file and port are
                        // still released below.
                        sResults = ex.Message;
                    }
                    mDataReceivedMutex.ReleaseMutex();
                    fs.Close();
                    // The direct port is closed whatever the outcome, before any reconnect.
                    mSerialPort.Close();
                    // Check the result and return 
                    if (sResults.Contains("\x06" + "."))
                    {
                        bRet = true;
                        sResults = "Flash success. ";
                    }
                    else
                        sResults = "Flash fails. ";

                    if (bRet)
                    {
                        if (bDisconnected)
                        {
                            // Wait 3 seconds for scanner to reboot. Then reconnect.
                            Thread.Sleep(3000);
                            string strResults = "";
                            // The reconnect result goes to a local, so the returned text stays the
                            // flash message.
                            Connect(m_strConnectionSettings, ref strResults);
                        }
                        else
                            sResults += "Please reconnect to the device.";
                    }                  
                }
                return bRet;
            }
            catch (Exception ex)
            {
                // Appended, so any text already in sResults, such as a Disconnect result, stays in
                // front.
                sResults += "LoadSecurityFirmware Exception: " + ex.Message;
                // A missing or locked file: the port is freed and the device connected again.
                if (mSerialPort.IsOpen)
                    mSerialPort.Close();
                // Restores a connection that existed before the call; the reconnect result is
                // discarded.
                if (bDisconnected)
                {
                    string strResults = "";
                    Connect(m_strConnectionSettings, ref strResults);
                }
                return false;
            }
        }
    }
}
