/*
 * Drives an imager engine through SsiLiteEngine. It turns hex-text commands into parameter gets
 * and sets, passes decoded data and received-message text on through DataReceived, and reflashes
 * firmware from a .DAT file. Connect parses "port,baud" text and opens a new engine. AutoConnect
 * calls Connect once per call and keeps its port and baud indexes in members, so repeated calls
 * sweep every combination. TriggerAndWait and FlashDevice block the caller while pumping Windows
 * messages, and they poll the static strData until a decode or the background worker fills it or a
 * timeout passes. The worker sends each DAT record through SsiUploadEngine and reports progress to
 * a native callback set up in FlashDevice.
 */
using System;
using System.Text;
using DraviLix;
using SsiLite;
using System.Threading;
using System.Windows.Forms;

namespace MelleRen
{
    public class CFM104Device : IDevice
    {
        private TDeviceType mDeviceType;
        private bool bEnableDataReceived;
        /// <summary>
        /// Null until a Connect succeeds, and null again after Disconnect or FlashDevice; Trigger,
        /// GetVersion and SendCommand depend on it.
        /// </summary>
        private SsiLiteEngine mEngine;
        /// <summary>
        /// Together with nBaud, this is updated only by a successful Connect. FlashDevice reopens
        /// the port with these values, and the constructor defaults are used if no Connect has
        /// succeeded.
        /// </summary>
        private string strComPort;
        private int nBaud;

        /// <summary>
        /// Set to the DAT record count by FlashDevice; worker_ProgressChanged divides by it to turn
        /// a record number into a percent. Because it is static, every instance shares it.
        /// </summary>
        private static int nProgMaximum;
        private System.ComponentModel.BackgroundWorker worker;
        private DATFile datFile;
        /// <summary>
        /// The upload engine that FlashDevice creates and the worker uses. FlashDevice closes
        /// mEngine first so that this one can open the same port.
        /// </summary>
        private SsiUploadEngine se625;

        /// <summary>
        /// Positions in the caller's port list and in mBaudRates. They are kept between AutoConnect
        /// calls, and each call moves them forward by at most one step.
        /// </summary>
        protected int mAutoConnectPortIdx;
        protected int mAutoConnectBaudIdx;

        /// <summary>
        /// AutoConnect tries these rates in this order, fastest first, on each port.
        /// </summary>
        protected string[] mBaudRates = new string[] {  "115200", "57600", "38400", "19200", "9600" };

        /// <summary>
        /// The worker is wired once here and started by FlashDevice. WorkerReportsProgress must be
        /// true, because ReportProgress throws otherwise.
        /// </summary>
        public CFM104Device()
        {
            mDeviceType = TDeviceType.FM104Device;
            bEnableDataReceived = true;
            nBaud = 57600;
            strComPort = "COM1";

            nProgMaximum = 1;
            datFile = null;

            mAutoConnectPortIdx = 0;
            mAutoConnectBaudIdx = 0;

            worker = new System.ComponentModel.BackgroundWorker();
            worker.WorkerReportsProgress = true;
            worker.DoWork += new System.ComponentModel.DoWorkEventHandler(worker_DoWork);
            worker.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(worker_RunWorkerCompleted);
            worker.ProgressChanged += new System.ComponentModel.ProgressChangedEventHandler(worker_ProgressChanged);
        }

        /// <summary>
        /// The EventArgs is cast to DecodeData, so any other argument type throws here. When
        /// forwarding is off or nobody subscribes, the text is appended to strData instead, and
        /// this is how TriggerAndWait receives a decode.
        /// </summary>
        private void mEngine_Decoded(object sender, EventArgs e)
        {
            DecodeData decodedData = (DecodeData)e;

            if ((DataReceived != null) && (bEnableDataReceived == true))
            {
                DataReceived(decodedData.GetString());
            }
            else
            {
                strData += decodedData.GetString();
            }           
        }

        private void mSerialPort_DataReceived(string strArgs)
        {
            if ((DataReceived != null) && (bEnableDataReceived == true))
            {
                DataReceived(strArgs);
            }
        }

        private void mEngine_OnStatus(string msg)
        {
            if ((DataReceived != null) && (bEnableDataReceived == true))
            {
                DataReceived(msg + "\r\n"); ;
            }
        }

        /// <summary>
        /// Parsing example: "com3,9600" becomes "COM3 9600" and splits into port "COM3" and baud
        /// 9600. A missing or non-numeric baud throws before Disconnect runs, so an engine that is
        /// already open stays open and Results gets the exception message.
        /// </summary>
        public bool Connect(string strParams, ref string Results)
        {
            bool bResult = false;

            try
            {
                strParams = strParams.Replace(',', ' ');
                strParams = strParams.ToUpper();
                string[] strArr = strParams.Split(' ');
                int BaudRate = Convert.ToInt32(strArr[1]);
                // An engine left open by an earlier connect is closed first, so its port is free.
                Disconnect(ref Results);
                // If Open fails without throwing, mEngine is left assigned but closed with no
                // handlers, and Results keeps the caller's value while the call returns false.
                mEngine = new SsiLiteEngine(strArr[0], BaudRate);
                mEngine.Open();

                if (mEngine.IsOpen == true)
                {
                    // Handlers, the stored port and the stored baud are set only after a
                    // successful open, so FlashDevice keeps using the last settings that worked.
                    mEngine.Decoded += new EventHandler(mEngine_Decoded);
                    mEngine.OnReceived += new SsiLiteEngine.DataReceivedDelegate(mEngine_OnReceived);

                    nBaud = BaudRate;
                    strComPort = strArr[0];
                    // Results echoes the normalized parameters, for example "Opened:COM3 9600".
                    Results = "Opened:" + strParams;
                    bResult = true;
                    mEngine.init();
                }
            }
            catch (Exception except)
            {
                Results = except.Message;
            }

            return bResult;
        }

        /// <summary>
        /// Each message is prefixed with "Received " and ends with CRLF before it is raised.
        /// </summary>
        private void mEngine_OnReceived(string msg)
        {
            if ((DataReceived != null) && (bEnableDataReceived == true))
            {
                DataReceived("Received " + msg + "\r\n");
            }
        }

        /// <summary>
        /// Always returns true, and exceptions from Close are swallowed. After a normal close
        /// mEngine is null, so Trigger and SendCommand no longer reach an engine until the next
        /// Connect.
        /// </summary>
        public bool Disconnect(ref string Results)
        {
            try
            {
                if (mEngine != null)
                {
                    mEngine.Close();
                    mEngine.Decoded -= new EventHandler(mEngine_Decoded);
                    mEngine = null;
                }
            }
            catch
            {
            }
            return true;
        }

        /// <summary>
        /// Example with "COM1,COM2": the first call tries "COM1,115200", and on failure it returns
        /// TRYAGAIN with the baud index at 1. When COM1 at 9600 fails, the baud index goes back to
        /// 0 and the port index becomes 1. When COM2 at 9600 fails, both indexes reset and the call
        /// returns FAILED, after 10 attempts in all.
        /// </summary>
        public TAutoConnectState AutoConnect(string sParams, ref string sResults)
        {
            string sConnectString = "";
            int nBaudRates = mBaudRates.Length;
            TAutoConnectState eState;

            try
            {
                sParams = sParams.Replace(',', ' ');
                sParams = sParams.ToUpper();
                string[] strArr = sParams.Split(' ');

                try
                {
                    // The indexes persist across calls. If a later call passes a shorter port
                    // list, the port index can be out of range; the inner catch takes that, sets
                    // both indexes back to 0 and the call ends with TRYAGAIN, so the next call
                    // starts the sweep again on the new list.
                    sConnectString = strArr[mAutoConnectPortIdx] + "," +mBaudRates[mAutoConnectBaudIdx];

                    // Connect's failure text is left in sResults even when the returned state is
                    // TRYAGAIN.
                    if (Connect(sConnectString, ref sResults) == true) //Try and connect to it.
                    {
                        eState = TAutoConnectState.AUTOCONNECT_COMPLETE;
                    }
                    else
                    {
                        if (mAutoConnectBaudIdx < (nBaudRates - 1))
                        {
                            mAutoConnectBaudIdx++;
                            eState = TAutoConnectState.AUTOCONNECT_TRYAGAIN;
                        }
                        else
                        {
                            mAutoConnectBaudIdx = 0; //Reset

                            if (mAutoConnectPortIdx < (strArr.Length - 1))
                            {
                                mAutoConnectPortIdx++;
                                eState = TAutoConnectState.AUTOCONNECT_TRYAGAIN;    
                            }
                            else
                            {
                                mAutoConnectPortIdx = 0; //Reset
                                eState = TAutoConnectState.AUTOCONNECT_FAILED;
                            }
                        }
                    }

                    return eState;
                }
                catch (Exception e)
                {
                    // The message is stored in sParams, a local copy of the parameter, so the
                    // caller sees only "AutoConnect Failed" below.
                    sParams = e.Message;
                    mAutoConnectPortIdx = 0;
                    mAutoConnectBaudIdx = 0;
                }

            }
            catch (Exception ex)
            {
                // Reached when parsing itself throws, for example on a null sParams. The result is
                // FAILED, and the sweep indexes keep their values.
                sResults = "Device AutoConnect Exception For: " + sParams + "\r\n" + ex.Message;
                eState = TAutoConnectState.AUTOCONNECT_FAILED;
                return eState;
            }

            sResults = "AutoConnect Failed";
            eState = TAutoConnectState.AUTOCONNECT_TRYAGAIN;
            return eState;
        }

        /// <summary>
        /// With no engine, the call returns false and leaves sResults unchanged.
        /// </summary>
        public bool GetVersion(ref string sResults)
        {
            bool bResult = false;
            try
            {
                if (mEngine != null)
                {
                    sResults = mEngine.GetVersion();
                    bResult = true;
                }
            }
            catch (Exception e)
            {
                sResults = e.Message;
            }
            return bResult;
        }

        public TDeviceType GetDeviceType()
        {
            return mDeviceType;
        }

        /// <summary>
        /// Starts a decode session; the only false result is when no engine is connected.
        /// UnTrigger, below, returns true whether or not an engine exists.
        /// </summary>
        public bool Trigger()
        {
            if (mEngine != null)
            {
                mEngine.StartSession(SsiScannerModes.DecodeMode);
                return true;
            }

            return false;
        }

        public bool UnTrigger()
        {
            if (mEngine != null)
            {
                mEngine.StopSession();
                return true;
            }

            return true;
        }

        /// <summary>
        /// Forwarding is switched off for the wait, so mEngine_Decoded appends decodes to strData
        /// instead of raising them. The loop polls every 100 ms with DoEvents until strData is not
        /// empty or lTimeout ms pass, so 3000 means about 30 polls. A timeout still returns true,
        /// with an empty strResults.
        /// </summary>
        public bool TriggerAndWait(ulong lTimeout, ref string strResults)
        {
            bool bResult = false;

            try
            {
                strData = "";
                int nTime = Environment.TickCount;
                bool bEnableData = bEnableDataReceived;
                bEnableDataReceived = false;
                Trigger();
                do
                {
                    Application.DoEvents();
                    Thread.Sleep(100);
                } while ((strData == "") && ((Environment.TickCount - nTime) < (int)lTimeout));

                strResults = strData;
                bEnableDataReceived = bEnableData;
                bResult = true;
            }
            catch (Exception e)
            {
                strResults = e.Message;
            }
            return bResult;
        }

        /// <summary>
        /// Commands are ASCII hex pairs, and the first pair is the opcode: C6 sets a parameter and
        /// C7 gets one. Example: "C60A05" gives opcode 0xC6, nLength (6-2)/2 = 2 and bytes 0x0A and
        /// 0x05, which leads to SetParam(10, 5) and the reply "[ACK]".
        /// </summary>
        public bool SendCommand(string sCommand, int nTimeoutInMs,  ref string sResults)
        {
            bool bResult = false;
            try
            {
                int nParamValue = -1;
                int nParamNo = -1;
                sResults = "";

                ASCIIEncoding asciiEncoding = new ASCIIEncoding();
                byte[] asciiCommand = asciiEncoding.GetBytes(sCommand);
                // Anything shorter than one opcode plus one parameter byte is refused at once.
                if (asciiCommand.Length < 4)
                {
                    sResults = "[NAK]";
                    return false;
                }
                byte bopCode = MelleRenUtil.ConvertAsciiToHex(asciiCommand[0], asciiCommand[1]);

                // The array is sized to the whole command, which is more than enough, so bytes
                // that are not filled read as 0. For example, "C70A" fills only index 0.
                byte[] paramBytes = new byte[asciiCommand.Length];

                SsiLiteEngine.UseFixedParams = true;

                // Other opcodes skip parsing. nParamNo then stays -1, neither branch below runs,
                // and the reply is "[NAK]".
                if ((bopCode == 0xC6) || (bopCode == 0xC7))
                {
                    // The division rounds down, so an odd trailing character is ignored: "C60A051"
                    // has 7 characters and still gives 2.
                    int nLength = (asciiCommand.Length - 2) / 2;

                    if ((bopCode == 0xC6) && (nLength < 2))
                    {
                        sResults = "[NAK]";
                        return false;
                    }
                    else if ((bopCode == 0xC7) && (nLength < 1))
                    {
                        sResults = "[NAK]";
                        return false;
                    }

                    for (int i = 0; i < nLength; i++)
                    {
                        paramBytes[i] = MelleRenUtil.ConvertAsciiToHex(asciiCommand[(i * 2) + 2], asciiCommand[(i * 2) + 3]);
                    }

                    // A first byte of F0, F1 or F2 is a page prefix that adds 0x100, 0x200 or
                    // 0x300 to the second byte. For example, "C7F210" asks for parameter 0x310.
                    if (paramBytes[0] == 0xf2)
                    {
                        nParamNo = 0x300 + paramBytes[1];

                        // With a page prefix, a set needs a third byte. With only two bytes,
                        // nParamValue stays -1 and the command gets NAK.
                        if ((bopCode == 0xC6) && (nLength >= 3))
                        {
                            nParamValue = paramBytes[2];
                        }
                    }

                    else if (paramBytes[0] == 0xf1)
                    {
                        nParamNo = 0x200 + paramBytes[1];

                        if ((bopCode == 0xC6) && (nLength >= 3))
                        {
                            nParamValue = paramBytes[2];
                        }
                    }

                    else if (paramBytes[0] == 0xf0)
                    {
                        nParamNo = 0x100 + paramBytes[1];

                        if ((bopCode == 0xC6) && (nLength >= 3))
                        {
                            nParamValue = paramBytes[2];
                        }
                    }

                    else
                    {
                        // Without a prefix, the first byte is the parameter number and the second
                        // is the value. For C6 at least two bytes were checked above, so the value
                        // is always filled.
                        nParamNo = (paramBytes[0]);

                        if (bopCode == 0xC6)
                        {
                            nParamValue = paramBytes[1];
                        }
                    }
                }

                if (bopCode == 0xC6)
                {
                    if ((nParamNo >= 0) && (nParamValue >= 0))
                    {
                        // With no engine connected this throws, and the catch below replaces
                        // sResults with the exception message.
                        mEngine.SetParam(nParamNo, nParamValue);
                        bResult = true;
                    }
                }
                else if (bopCode == 0xC7)
                {
                    if (nParamNo >= 0)
                    {
                        nParamValue = mEngine.GetParam(nParamNo);
                        // A get returns the value in decimal, followed by "[ACK]", for example
                        // "5[ACK]". A NAK or timeout (-1) gives "[NAK]".
                        if (nParamValue >= 0)
                        {
                            sResults = nParamValue.ToString();
                            bResult = true;
                        }
                    }
                }

                // A successful set leaves sResults empty before this, so it becomes just "[ACK]".
                if (bResult == true)
                {
                    sResults = sResults + "[ACK]";
                }
                else
                {
                    sResults = sResults + "[NAK]";
                }
            }
            catch (Exception e)
            {
                // An exception replaces the whole result with its message, without an ACK or NAK
                // suffix.
                sResults = e.Message;
            }
            return bResult;
        }

        /// <summary>
        /// Bytes are converted with the same CHHPProtocol converter and sent. No reply is read,
        /// nTimeoutInMs is not used, and sResults is left unchanged on success.
        /// </summary>
        public bool SendBytesToDevice(string sCommand, int nTimeoutInMs,  ref string sResults)
        {
            bool bResult = false;

            try
            {
                if (mEngine != null)
                {
                    ASCIIEncoding asciiEncoding = new ASCIIEncoding();
                    byte[] barr = CHHPProtocol.ConvertStringToByteArray(sCommand, false);
                    mEngine.SendBytes(barr, barr.Length);
                    bResult = true;
                }
            }
            catch (Exception e)
            {
                sResults = e.Message;
            }

            return bResult;
        }

        /// <summary>
        /// This device has no image support, so every image and camera member returns false and
        /// sets any out count to 0.
        /// </summary>
        public  bool GetImage(
                              ref System.Drawing.Image bmData,
                              TImageType imageType,
                              bool bIsInverted,
                              int nPictureID,
                              IntPtr pSetRange,
                              IntPtr pSetPos)
        {
            return false;
        }

        public bool GetImage(IntPtr nImageData,
                             Int32 nInputBuffer,
                             out Int32 nNumberRead,
                             TImageType imageType,
                             bool bIsInverted,
                             int nPictureID,
                             ref string sResults,
                             IntPtr pSetRange,
                             IntPtr pSetPos)
        {
            nNumberRead = 0;
            return false;
        }

        /// <summary>
        /// Sets strData from the error message or from the worker's result, and on success this is
        /// what ends the wait loop in FlashDevice. When the worker is started from a UI thread,
        /// this event runs through the message loop that FlashDevice keeps pumping with DoEvents.
        /// </summary>
        private void worker_RunWorkerCompleted(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
        {
            strData = (e.Error != null) ? e.Error.Message : (string)e.Result;
        }

        private void worker_ProgressChanged(object sender, System.ComponentModel.ProgressChangedEventArgs e)
        {
            if (mSetPos != null)
            {
                // Example: with 250 records, record 125 reports 125 * 100 / 250 = 50. Values above
                // 100 are not passed to the callback.
                int nPercent = e.ProgressPercentage * 100 / nProgMaximum;

                if (nPercent <= 100)
                {
                    mSetPos(nPercent);
                }
            }
        }

        /// <summary>
        /// Runs on a worker thread. It sends the DAT records in order and stops at the first failed
        /// send or the first status of 1 or 2. On an early stop it reports RecordCount so that the
        /// progress bar reaches 100%.
        /// </summary>
        private void worker_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {

            int nCnt = 0;
            foreach (byte[] barr in datFile)
            {
                // If this is a SE625 control record
                // change the user code data to something smaller
                if (barr[2] == 0x64 && barr[4] == 0x04)
                {
                    barr[5] = 2;
                }

                // The count goes up before the send, so the first record reports 1.
                worker.ReportProgress(++nCnt);

                if (!se625.SendAsBootCmd(barr))
                {
                    // strData is set directly here, so FlashDevice's wait can end as soon as it
                    // next polls.
                    strData = "Error during reprogramming";
                    e.Result = strData;
                    return;
                }
                if (se625.LastCommandStatus == 2)
                {
                    // A status of 2 means the imager already has the firmware from this .DAT file
                    strData = "Firmware already resident in unit";
                    e.Result = strData;
                    worker.ReportProgress(datFile.RecordCount);
                    return;
                }
                if (se625.LastCommandStatus == 1)
                {
                    // If this is not the correct firmware
                    strData = "Firmware type not recognized by SE655";
                    e.Result = strData;
                    worker.ReportProgress(datFile.RecordCount);
                    return;
                }
            }

            // Success sets only e.Result here. strData is filled from it by
            // worker_RunWorkerCompleted.
            e.Result = "Successfully reflashed unit";
        }

        /// <summary>
        /// Holds the text shared by the decode handler, TriggerAndWait, the flash worker and
        /// FlashDevice, and an empty value means still waiting. Because it is static, all instances
        /// share one copy.
        /// </summary>
        private static string strData = "";

        // firmware rev checker
        private bool CheckFirmwareRev()
        {
            // Returns true when the engine's version contains either of the two listed version
            // strings, and FlashDevice passes that result to EnterFlashMode.
            string strFW = mEngine.GetVersion();            

            if (strFW.Contains("PAAAXS00-005-N01D0") || strFW.Contains("PAAAXS00-006-N02D0"))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Reflashes the engine and blocks for up to 100 seconds while pumping messages. It returns
        /// true when the worker reflashed the unit or found the firmware already there.
        /// strPort and isRom are not used; the port and baud come from the last successful Connect.
        /// </summary>
        public bool FlashDevice(string strPort, string sFilename,bool isRom, ref string sResults,
                                IntPtr pSetRangeCB,
                                IntPtr pSetPosCB)
        {
            bool bResult = false;
            try
            {
                bool bFirmwareRev = false;

                // An invalid file returns false at once, leaving sResults unchanged and keeping
                // the previous datFile.
                DATFile f = new DATFile(sFilename);

                if (!f.IsValid())
                {
                    return false;
                }

                datFile = f;

                SetRange mSetRange = null;
                // Only pSetRangeCB is checked. When it is set, pSetPosCB is converted as well, and
                // the range is fixed at 0 to 100 because progress is sent as a percent.
                if (!pSetRangeCB.Equals(IntPtr.Zero))
                {
                    mSetRange = (SetRange)System.Runtime.InteropServices.Marshal.GetDelegateForFunctionPointer(pSetRangeCB, typeof(SetRange));
                    mSetRange(0, 100); //100%
                    mSetPos = (SetPos)System.Runtime.InteropServices.Marshal.GetDelegateForFunctionPointer(pSetPosCB, typeof(SetPos));
                }
                else
                {
                    // With no callbacks, worker_ProgressChanged skips reporting.
                    mSetPos = null;
                }

                // An engine is opened when none is connected; the firmware check runs on either.
                if (mEngine == null)
                {
                    mEngine = new SsiLiteEngine(strComPort, nBaud);
                    mEngine.Open();
                }
                bFirmwareRev = CheckFirmwareRev();

                // The normal engine is closed and cleared so that the upload engine can open the
                // port. After a flash, Trigger and SendCommand have no engine until Connect is
                // called again.
                if (mEngine.IsOpen)
                {
                    mEngine.Close();
                    mEngine = null;
                }

                // Uses the port and baud from the last successful Connect, or the constructor
                // defaults if none has succeeded.
                se625 = new SsiUploadEngine(strComPort, nBaud);
                se625.Open();

                if (se625.IsOpen == false)
                {
                    sResults = "Failed to open serial port";
                    return false;
                }

                if (!se625.EnterFlashMode(bFirmwareRev))
                {
                    sResults = "Unable to enter flash programming mode";
                    return false;
                }

                // Cleared before the worker starts, because the loop below waits for it to become
                // non-empty.
                strData = "";
                nProgMaximum = f.RecordCount;
 
                // BackgroundWorker throws InvalidOperationException if it is still busy from an
                // earlier run, and the catch below turns that into sResults.
                worker.RunWorkerAsync();

                int nTime = Environment.TickCount;

                // Waits up to 100000 ms and polls every 100 ms. On a timeout strData is empty, so
                // sResults is empty and the result is false.
                do
                {
                    Application.DoEvents();
                    Thread.Sleep(100);
                } while ((strData == "") && ((Environment.TickCount - nTime) < 100000));

                sResults = strData;
                se625.Close();
                // Only the worker's success text, or firmware already in the unit, returns true;
                // an error text, such as "Error during reprogramming", or a timeout returns false.
                bResult = strData.Equals("Successfully reflashed unit") || strData.Equals("Firmware already resident in unit");

            }
            catch (Exception e)
            {
                // The exception text replaces sResults, and any upload engine that exists is
                // closed.
                sResults = e.Message;
                if (se625 != null)
                {
                    se625.Close();
                }
            }

            return bResult;
        }

        public bool LoadSecurityFirmware(string strPort, string sFilename, ref string sResults,
                                         IntPtr pSetRangeCB,
                                         IntPtr pSetPosCB)
        {
            return false;
        }

        public bool GetAllSettings(ref string strResults)
        {
            strResults = "Not supported";
            return false;
        }

        /// <summary>
        /// Only 1 turns forwarding on. While it is off, decodes collect in strData instead of being
        /// raised.
        /// </summary>
        public bool EnableDataReceived(int enabled)
        {
            if (enabled == 1)
            {
                bEnableDataReceived = true;
            }
            else
            {
                bEnableDataReceived = false;
            }

            return true;
        }

        public bool LoadCustomDefaultCmd(string strCmd,
                                        System.IntPtr pSetRangeCB,
                                        System.IntPtr pSetPosCB)
        {
            return false;
        }

        public bool GetMelleRenRevision(ref string strRevision)
        {
            strRevision = CMelleRenRevision.GetRevision();
            return true;
        }

        public  bool VerifyHistogram(string pszFileName)
        {
            return false;
        }

        /// <summary>
        /// This device has no raw read path, so the byte count and the available count are always
        /// 0.
        /// </summary>
        public int ReadBytesFromDevice(IntPtr nData, int nOffset, int nCount, int nReadTimeoutInMs)
        {
            return 0;
        }

        public int BytesToRead()
        {
            return 0;
        }

        public void FlushBuffer()
        {
        }

        public event MelleRenEventHandler DataReceived;

        /// <summary>
        /// Set by FlashDevice from the native pointer and read by worker_ProgressChanged. Because
        /// it is static, all instances share it.
        /// </summary>
        static SetPos mSetPos = null;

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

        public bool SendTubeLibraryToImager(ref int[] pROIRect, int nTotalTubeNum, ref int[][] pTubeFeatures, string[] TubeName, int nHighExposureValue, int nLowExposureValue, int nTolerancePixel)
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

        public bool LoadImage(byte[] nImageData, int nInputBuffer, TImageType imageType, bool bLowExposure, ref string sResults, IntPtr pSetRange, IntPtr pSetPos)
        {
            return false;
        }

        public bool GetImage(IntPtr nImageData, int nInputBuffer, out int nNumberRead, ref ImageInfo pImageInfo, ref string sResults, IntPtr pSetRange, IntPtr pSetPos)
        {
            nNumberRead = 0;

            return false;
        }

        public bool GetImage(IntPtr nImageData, int nInputBuffer, out int nNumberRead, TImageType imageType, string strShipCommand, ref string sResults, IntPtr pSetRange, IntPtr pSetPos)
        {
            nNumberRead = 0;
            return false;
        }

        /// <summary>
        /// Reports success without sending anything to the engine, while the other window setups
        /// return false.
        /// </summary>
        public bool SetupBarcodeWindow(int nDecMode, int nLeft, int nTop, int nRight, int nBottom, bool bRam)
        {
            return true;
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

        public bool GetScenarioWindows(ref string strSceneWindows)
        {
            return false;
        }

        public bool IntermecIscpSetBaudRate(int nBaudRate)
        {
            return false;
        }
    }
}
