/*
 * Reflashes a scanner over a serial port by one of two routes, chosen from the file name. Files
 * whose name contains .s19 go through a native library: a command on the base-class connection
 * switches the unit, the port is reopened through the library, and its firmware loader sends the
 * file, followed by a run command. Any other file is read as a DAT record file and sent packet by
 * packet through an SsiUploadEngine on a BackgroundWorker. Meanwhile the calling thread pumps
 * Windows messages until the shared status string strData is filled in. strData, bFlashSuccess,
 * mSetPos and the upload engine are shared by the worker, its completion handler and that waiting
 * loop.
 */
using System;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

using SsiLite;
using DraviLix;

namespace MelleRen
{
    /// <summary>
    /// Device class for the HS1 type. SendCommand, Disconnect, strConnectString, strPort,
    /// nBaudRate, m_Engine and ProcDispatch come from CSSIProtocol, since they are not declared
    /// here.
    /// </summary>
    public class CHS1PritatroDevice : CSSIProtocol
    {
        //declare reference to dll function calls
        private const string DLLNAME = "MVPSdkAsciiSerial.dll";
        /// <summary>
        /// Takes a pointer to a marshaled RS232Config and a timeout in milliseconds, and returns a
        /// handle; ConnectToDevice treats 0 as failure.
        /// </summary>
        [DllImport(DLLNAME, CallingConvention = CallingConvention.Cdecl,
        EntryPoint = "JdkSdkMVPConnect")]
        protected static extern uint JdkSdkMVPConnect(IntPtr pParams,UInt32 nTimeoutMsecs);
        [DllImport(DLLNAME, CallingConvention = CallingConvention.Cdecl,
        EntryPoint = "JdkSdkMVPDisconnect")]
        private static extern int JdkSdkMVPDisconnect(UInt32 nHandle);
        [DllImport(DLLNAME, CallingConvention = CallingConvention.Cdecl,
        EntryPoint = "JdkSdkMVPLoadFirmware")]
        private static extern int JdkSdkMVPLoadFirmware(UInt32 nHandle, string pszFilename, char chIsRom, IntPtr pSetPosCB);
        [DllImport(DLLNAME, CallingConvention = CallingConvention.Cdecl,
        EntryPoint = "JdkSdkMVPSendCommand")]
        private static extern int JdkSdkMVPSendCommand(UInt32 nHandle, string pszCmd, int nTimeoutMsecs, StringBuilder pszResponse, int nMaxResponseLen, out int pnResponseLen);
        /// <summary>
        /// Handle from JdkSdkMVPConnect; 0 means no library connection is open.
        /// </summary>
        private UInt32 m_jdkSerialHandle;
        SsiLite.SsiUploadEngine m_UploadEngine;
        DATFile datFile;
        /// <summary>
        /// Static, so every instance shares it; it is the divisor for the progress percentage in
        /// ProcDispatch_Flash.
        /// </summary>
        static int nProgMaximum = 0;
        /// <summary>
        /// Grows by appending, through the handler below; FlashEngineCode resets both log strings
        /// before each engine flash.
        /// </summary>
        string strLogDataReceived;
        string strLogDataSent;

        public CHS1PritatroDevice() : base(TDeviceType.HS1_PritatroDevice)
        { }

        void m_UploadEngine_OnLogDataSent(string msg)
        {
            strLogDataSent += msg;
        }

        void m_UploadEngine_OnLogDataReceived(string msg)
        {
            strLogDataReceived += msg;
        }

        /// <summary>
        /// Opens a native-library connection from a text such as "COM3,9600,NONE,8,1" and stores
        /// the handle. Returns false with a message in strResults on any failure, including
        /// exceptions.
        /// </summary>
        private bool ConnectToDevice(string strParams, ref string strResults)
        {
            try
            {
                // The base-class connection is closed first; if that fails, nothing is opened.
                if (!Disconnect(ref strResults))
                    return false;

                uint nTimeout = 3000;
                bool bParseError = false;
                // "com3,9600,none,8,1" becomes "COM3 9600 NONE 8 1", which splits into five
                // tokens: port, baud, parity, data bits and stop bits.
                strParams = strParams.Replace(',', ' ');
                strParams = strParams.ToUpper();
                string[] strToken = strParams.Split(' ');

                // Split treats each space separately, so "COM3, 9600,..." yields an empty token
                // and a count of six, and it is rejected.
                if (strToken.Count() != 5)
                {
                  strResults = "Invalid Connections Paramaters";
                  return false;
                }

                RS232Config config = new RS232Config();
                config.nRxQue = 320000;
                config.nTxQue = 1000;

                // Drops the first three characters, so "COM3" gives port 3; a token shorter than
                // three characters throws and is reported as an exception.
                config.nPort = Convert.ToUInt32(strToken[0].Substring(3));
                config.nBaudRate = Convert.ToUInt32(strToken[1]);
                // Slow links get a longer connect timeout: 9600 baud gives 6000 ms, while 115200
                // keeps 3000 ms.
                if (config.nBaudRate <= 9600) nTimeout = 6000;

                switch (strToken[2])
                {
                    case "EVEN":
                        config.nParity = ParityType.Parity_EVEN;
                        break;
                    case "MARK":
                        config.nParity = ParityType.Parity_MARK;
                        break;
                    case "NONE":
                        config.nParity = ParityType.Parity_NONE;
                        break;
                    case "ODD":
                        config.nParity = ParityType.Parity_ODD;
                        break;
                    case "SPACE":
                        config.nParity = ParityType.Parity_SPACE;
                        break;
                    default:
                        bParseError = true;
                        break;
                }
                // These convert before the parity error is checked, so a non-numeric value throws
                // and is reported as "Exception:" rather than "Parsing error".
                config.nDataBits = Convert.ToUInt32(strToken[3]);
                config.nStopBits = Convert.ToUInt32(strToken[4]);
                if (bParseError)
                {
                    strResults = "Parsing error";
                    return false;
                }

                config.bCtsFlow = 0;
                config.nRtsMode = RTSMode.RTSMODE_ENABLE;

                // The struct is copied into unmanaged memory for the native call, then freed as
                // soon as the call returns.
                IntPtr unmanagedPointer = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(RS232Config)));
                Marshal.StructureToPtr(config, unmanagedPointer, false);

                m_jdkSerialHandle = JdkSdkMVPConnect(unmanagedPointer, nTimeout);
                Marshal.FreeHGlobal(unmanagedPointer);

                if (m_jdkSerialHandle == 0)
                {
                    strResults = "handle null";
                    return false;
                }

                strResults = "Opened:" + strParams;
                return true;
            }
            catch (Exception ex)
            {
                strResults = "Exception:" + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Returns true only when the native disconnect returns 1.
        /// </summary>
        private bool DisconnectFromDevice(ref string Results)
        {
            int nRet = JdkSdkMVPDisconnect(m_jdkSerialHandle);
            // Cleared even when the native call fails, so later code never sees a stale handle.
            m_jdkSerialHandle = 0; // clear the handle
            if (nRet != 1)
                return false;

            return true;
        }

        /// <summary>
        /// Sends the file through the native firmware loader on the open handle. It sets the
        /// caller's progress range to 0–100 when a range callback is given and passes the position
        /// callback pointer to the loader unchanged.
        /// </summary>
        private bool FlashXModem(string sFilename, ref string sResults,
            IntPtr pSetRange,
            IntPtr pSetPos)
        {
            try
            {
                bool bRetVal = false;
                int ret = 0;

                SetRange setRangeDelegate = null;
                if (!pSetRange.Equals(IntPtr.Zero))
                {
                    setRangeDelegate = (SetRange)Marshal.GetDelegateForFunctionPointer(pSetRange, typeof(SetRange));
                    setRangeDelegate(0, 100); //Set front progress bar range
                }

                ret = JdkSdkMVPLoadFirmware(m_jdkSerialHandle, sFilename, '.', pSetPos);

                // The loader signals success with 1; any other value is reported as a failure.
                if (ret == 1)
                {
                    Thread.Sleep(1000);
                    sResults = "Flash succeed. Please power cycle the scanner";
                    bRetVal = true;
                }
                else
                {
                    sResults = "Flash failed";
                }

                return bRetVal;
            }
            catch (Exception ex)
            {
                sResults = "Exception: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Flash path for .s19 files. It sends a command over the base-class connection, closes
        /// that connection, waits 8 seconds, then reopens the port through the native library with
        /// the same connect string.
        /// </summary>
        private bool FlashAppCode(string sFilename, ref string sResults,
            IntPtr pSetRangeCB,
            IntPtr pSetPosCB)
        {
            bool bRetVal = false;

            try
            {
                SendCommand("c6f07200", 2000, ref sResults);
                Disconnect(ref sResults);

                Thread.Sleep(8000);
                bool bConnected = ConnectToDevice(strConnectString, ref sResults);
                if (bConnected)
                {
                    bRetVal = FlashXModem(sFilename, ref sResults, pSetRangeCB, pSetPosCB);
                    if (bRetVal)
                    {
                        StringBuilder strBuilder = new StringBuilder(MelleRenUtil.DEVICE_RESPONSE_BUFFER_LEN);
                        int nLen = 0;
                        // Sent only after a successful load, with timeout 0; the response is not
                        // examined.
                        JdkSdkMVPSendCommand(m_jdkSerialHandle, "run", 0, strBuilder, strBuilder.Capacity, out nLen);
                    }

                    // The native connection is closed whether or not the load succeeded.
                    DisconnectFromDevice(ref sResults);
                }
            }
            catch (Exception ex)
            {
                // Appended, so messages already left in sResults by the earlier steps are kept.
                sResults += "Exception: " + ex.Message;
            }

            return bRetVal;
        }

        /// <summary>
        /// The match is on a substring anywhere in the name, lower or upper case only: "fw.S19" and
        /// "a.s19.bak" both take the app-code path, while "fw.dat" takes the engine-code path.
        /// </summary>
        public override bool FlashDevice(string Port, string sFilename, bool isRom , ref string sResults,
                             IntPtr pSetRangeCB,
                             IntPtr pSetPosCB)
        {
            bool bRetVal = false;

            try
            {
                //first figure out the binary file, if it is .S19 that means application code
                //then we need to use modem to flash
                if (sFilename.Contains(".s19") || sFilename.Contains(".S19"))
                    bRetVal = FlashAppCode(sFilename, ref sResults, pSetRangeCB, pSetPosCB);
                else//otherwise is engine code, so flash with boot command
                    bRetVal = FlashEngineCode(sFilename, ref sResults, pSetRangeCB, pSetPosCB);
            }
            catch (Exception ex)
            {
                sResults += "Exception: " + ex.Message;
            }

            return bRetVal;
        }

        /// <summary>
        /// Runs on the BackgroundWorker thread and sends each DAT record as a boot command. It
        /// reports failure or exceptions through strData, which ends the wait loop in
        /// FlashEngineCode.
        /// </summary>
        private void ProcDispatch_Flash(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            try
            {
                // Data reception stays off while the records are sent, and is turned back on at
                // each exit from here or in the completion handler.
                m_UploadEngine.EnableDataReceived(false);

                int nProgValue = 0, nProgPercent = 0;
                foreach (byte[] aryData in datFile)
                {
                    //Send packet data and wait
                    if (!m_UploadEngine.SendAsBootCmdAndWait(aryData))
                    {
                        strData = "Error during reprogramming. Error Code: " + m_UploadEngine.LastCommandStatus;
                        e.Result = strData;
                        m_UploadEngine.EnableDataReceived(true);
                        return;
                    }

                    if (mSetPos != null)
                    {
                        nProgValue += 1;
                        // With 250 records, after 50 have been sent this gives 50*100/250 = 20; a
                        // record count of 0 throws DivideByZeroException, which the catch reports.
                        nProgPercent = nProgValue * 100 / nProgMaximum;
                        if (nProgPercent <= 100)
                            mSetPos(nProgPercent);
                    }
                }

                // On success only e.Result is set, so strData stays empty and the wait loop keeps
                // running until the completion handler fills it in.
                e.Result = "Successfully reflashed unit";
            }
            catch (Exception ex)
            {
                m_UploadEngine.EnableDataReceived(true);
                strData = "Exception: " + ex.Message;

                return;
            }
        }

        /// <summary>
        /// Runs when the worker finishes, delivered through a posted message that the DoEvents loop
        /// in FlashEngineCode processes. It decides bFlashSuccess and closes the upload engine.
        /// </summary>
        private void worker_RunWorkerCompleted(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
        {
            bool bRet = m_UploadEngine.WaitOnFlashComplete();
            if (bRet)
            {
                strData += "Successfully reflashed unit";
                bFlashSuccess = true;
            }
            else
                strData += "Flash failure, do not receive the flash completion code";

            m_UploadEngine.EnableDataReceived(true);
            m_UploadEngine.Close();
        }

        /// <summary>
        /// for HS1, boot command may not have any ack or responses,
        /// so after send the command, we will simply close the port
        /// however we can use this to check if the scanner has been
        /// put into boot mode or not
        /// </summary>
        private bool IsInBootMode()
        {
            // The result reflects only whether the native connect succeeded; the connection is
            // closed again either way.
            string sMsg = "";
            bool bRet = ConnectToDevice(strConnectString, ref sMsg);
            DisconnectFromDevice(ref sMsg);
            return bRet;
        }

        /// <summary>
        /// Flash path for DAT engine files. It sends a boot command over the base-class connection,
        /// hands the port to a new SsiUploadEngine, and runs ProcDispatch_Flash on ProcDispatch
        /// while this thread pumps messages for up to 10 minutes.
        /// </summary>
        private bool FlashEngineCode(string sFilename, ref string sResults,
            IntPtr pSetRangeCB,
            IntPtr pSetPosCB)
        {
            bool bRetVal = false;
            try
            {
                // Returns false without setting sResults when the base engine reports no scanner.
                if (!m_Engine.ScannerConnected)
                    return false;

                datFile = new DATFile(sFilename);
                if (!datFile.IsValid())
                {
                    sResults = "Fail to open the file";
                    return bRetVal;
                }
                nProgMaximum = datFile.RecordCount;    //Progress Bar Maximum Value
                int nStartTick = Environment.TickCount;

                // The upload only starts when this command succeeds; otherwise false is returned
                // with the base-class message in sResults.
                if (SendCommand("c6f08100", 3000, ref sResults))
                {
                    Disconnect(ref sResults);
                    // The port and baud come from the base-class settings, not from the parsed
                    // connect string.
                    m_UploadEngine = new SsiUploadEngine(strPort, nBaudRate);
                    strLogDataReceived = "";
                    strLogDataSent = "";
                    m_UploadEngine.Open();
                    if (!m_UploadEngine.IsOpen)
                    {
                        sResults = "Failed to open serial port";
                        m_UploadEngine = null;
                        return false;
                    }

                    m_UploadEngine.WaitForAck(10000);

                    m_UploadEngine.EnterFlashModeForHS1();

                    // Progress is reported only when both callback pointers are given; otherwise
                    // both delegates are cleared so the worker skips progress.
                    if (!pSetRangeCB.Equals(IntPtr.Zero) && !pSetPosCB.Equals(IntPtr.Zero))
                    {
                        mSetRange = (SetRange)Marshal.GetDelegateForFunctionPointer(pSetRangeCB, typeof(SetRange));
                        mSetPos = (SetPos)Marshal.GetDelegateForFunctionPointer(pSetPosCB, typeof(SetPos));
                        mSetRange(0, 100);
                        mSetPos(0);
                    }
                    else
                    {
                        mSetPos = null;
                        mSetRange = null;
                    }

                    // The wait loop below keys on strData being empty, so it has to be cleared
                    // before the worker starts, after the messages still pending from the boot
                    // command (its acknowledgement) have been taken.
                    Application.DoEvents();
                    strData = "";
                    bFlashSuccess = false;
                    // Restarted so the 600000 ms (10 minute) limit counts from the worker's start,
                    // not from file loading.
                    nStartTick = Environment.TickCount;

                    // Attached for this run and detached after the loop, so repeated flashes do
                    // not stack handlers on the shared worker.
                    ProcDispatch.DoWork += new System.ComponentModel.DoWorkEventHandler(ProcDispatch_Flash);
                    ProcDispatch.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(worker_RunWorkerCompleted);
                    ProcDispatch.RunWorkerAsync(); // Start Thread
                    // Ends when the worker or completion handler puts text in strData, or when 10
                    // minutes pass.
                    do
                    {
                        Application.DoEvents();
                        Thread.Sleep(10);
                    }
                    while (strData == "" && (System.Environment.TickCount - nStartTick < 600000)); // Must wait due to Post, else issue

                    ProcDispatch.DoWork -= new System.ComponentModel.DoWorkEventHandler(ProcDispatch_Flash);
                    ProcDispatch.RunWorkerCompleted -= new System.ComponentModel.RunWorkerCompletedEventHandler(worker_RunWorkerCompleted);

                    if (bFlashSuccess)
                    {
                        sResults = "Flash successful. Please power cycle the unit.";
                        bRetVal = true;
                    }
                    else
                    {
                        // An empty strData here means the loop ended on the time limit.
                        if (strData == "")
                            strData = "timeout";
                        sResults = "Flash failed: " + strData;
                    }
                    m_UploadEngine.Close();
                    mSetPos = null;

                    datFile = null;
                    m_UploadEngine = null;
                }
                return bRetVal;
            }
            catch (Exception ex)
            {
                // Only the exception message is appended to sResults, with no prefix.
                sResults += ex.Message;
                return false;
            }
        }
    }
}
