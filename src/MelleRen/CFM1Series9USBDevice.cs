/*
 * Adapts a scanner driven through SnapiScanner to the IDevice interface. It connects, sends
 * hex-character commands, triggers decodes, captures images and flashes firmware. Requests go out
 * either directly or on the shared BackgroundWorker ProcDispatch. The scanner's events come back
 * through handlers that write into strData, mImage, strBarcode or the flag fields, and the public
 * methods poll those fields with Application.DoEvents and Thread.Sleep until a result arrives or a
 * deadline passes. GetVersion, TriggerAndWait, GetImage and FlashDevice each add their own DoWork
 * handler before RunWorkerAsync and remove it after the wait. Progress callbacks passed in as
 * function pointers become delegates fed by the polling loops and the firmware events.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Resources;
using SeldeRio;
using System.Text;
using System.Windows.Forms;
using System.ComponentModel;
using System.Threading;
using System.IO;
using DraviLix;

namespace MelleRen
{
    class CFM1Series9USBDevice : IDevice
    {
        #region DATA DECLARATIONS

        /// <summary>
        /// Fixed in the constructor and only read back by GetDeviceType.
        /// </summary>
        TDeviceType mDeviceType;
        /// <summary>
        /// When true and DataReceived has a subscriber, decoded text goes to the subscribers.
        /// Otherwise m_Scanner_Decode stores it in strData and strBarcode for the polling methods.
        /// TriggerAndWait clears it for the length of its wait.
        /// </summary>
        bool bEnableDataReceived;
        /// <summary>
        /// Set by m_Scanner_Image and cleared by GetImage before each capture. It is static, so
        /// every instance of this class shares it.
        /// </summary>
        static private Image mImage = null;
        /// <summary>
        /// Progress delegates built from caller-supplied function pointers in GetImage or
        /// FlashDevice, or null when either pointer is zero. The event handlers check for null
        /// before calling them.
        /// </summary>
        static private SetRange mSetRange = null;
        static private SetPos mSetPos = null;
        /// <summary>
        /// Set by the UpdateComplete event and cleared at the start of FlashDevice. It only ends
        /// FlashDevice's wait; success is judged from strData.
        /// </summary>
        static private bool bFirmwareComplete = false;

        private SnapiScanner m_Scanner;
        /// <summary>
        /// Result text shared by the event handlers, the worker handlers and the polling loops.
        /// Callers clear it to "" and poll until a handler writes something. Markers such as
        /// "[ACK]", "[NAK]", "[FLASH-ACK]" and "[FLASH-NAK]" are compared literally. It is static,
        /// so all instances share it.
        /// </summary>
        static string strData;
        /// <summary>
        /// One worker reused by several methods. Each method adds its own DoWork handler before
        /// RunWorkerAsync and removes it afterwards; otherwise the next start would also run the
        /// earlier handler. Starting it while it is still busy throws, and the callers' catch
        /// blocks turn that into false.
        /// </summary>
        private BackgroundWorker ProcDispatch;
        /// <summary>
        /// Holds the last value given through EnableDataReceived, initially true. TriggerAndWait
        /// restores bEnableDataReceived from it after forcing delivery off.
        /// </summary>
        static bool bOldEnableDataReceived; 

        /// <summary>
        /// Signalled by the version and image event handlers. The worker handlers reset it before a
        /// request and wait at most 300 ms on it, which caps how long they keep the worker busy
        /// after sending.
        /// </summary>
        internal AutoResetEvent haveResp = new AutoResetEvent(false);
       
        #endregion


        /// <summary>
        /// Set from the last received image. Until one arrives, GetImageSize returns the
        /// constructor's defaults.
        /// </summary>
        private int nImageWidth;
        private int nImageHeight;
        /// <summary>
        /// Total step count announced by the firmware start event. Progress steps are scaled
        /// against it, and reaching it marks the flash as acknowledged.
        /// </summary>
        static int nMaxProg;
        /// <summary>
        /// Filled only by m_Scanner_Decode when the text is not passed to subscribers.
        /// ReadBytesFromDevice clears it and then polls it.
        /// </summary>
        private string strBarcode;
        /// <summary>
        /// Set by SendCommand before a parameter request and cleared by m_Scanner_Params when the
        /// reply arrives, which ends SendCommand's wait.
        /// </summary>
        bool waitingForParam;
        /// <summary>
        /// Works the same way for capabilities: SendCommand sets it and m_Scanner_Capabilities
        /// clears it.
        /// </summary>
        bool waitingForCapabilities;

        /// <summary>
        /// Wires every scanner event to its handler. The methods that wait on strData, mImage,
        /// strBarcode or the flags depend on these handlers to end their waits.
        /// </summary>
        public CFM1Series9USBDevice()
        {
            mDeviceType = TDeviceType.FM1_Series9USBDevice;
            bEnableDataReceived = true;
            strData = "";
            m_Scanner = new SnapiScanner();
            m_Scanner.Decode += new EventHandler(m_Scanner_Decode);
            m_Scanner.Image += new EventHandler(m_Scanner_Image);
            m_Scanner.Version += new EventHandler(m_Scanner_Version);
            m_Scanner.Params += new EventHandler(m_Scanner_Params);
            m_Scanner.FirmwareUpdate += new EventHandler(m_Scanner_FirmwareUpdate);
            m_Scanner.Capabilities += new EventHandler(m_Scanner_Capabilities);
            m_Scanner.UpdateComplete += new SnapiScanner.FirmwareUpdateComplete(m_Scanner_UpdateComplete);
            ProcDispatch = new BackgroundWorker();
            bOldEnableDataReceived = true;
            nImageHeight = 480;
            nImageWidth = 752;
        }

        /// <summary>
        /// Fired when the whole update ends. It only ends FlashDevice's wait loop and says nothing
        /// about success.
        /// </summary>
        void m_Scanner_UpdateComplete(string data)
        {
            bFirmwareComplete = true;
        }



        /// <summary>
        /// Acts only while SendCommand is waiting on opcode 0xd3; replies at other times are
        /// dropped. If the cast fails, strData stays empty (SendCommand cleared it) but the flag is
        /// still cleared, so SendCommand returns an empty result.
        /// </summary>
        void m_Scanner_Capabilities(object sender, EventArgs e)
        {
            if (waitingForCapabilities)
            {
                try
                {
                    CapabilitiesData data = (CapabilitiesData)e;
                    strData = "Capacities: " + data.Capabilities;
                }
                catch { }
                waitingForCapabilities = false;
            }
        }

        /// <summary>
        /// The start event sets the bar range and records the total steps. Each later event sets
        /// the bar to the percentage done. Example: 200 steps announced and step 50 reported gives
        /// 50 * 100 / 200 = 25.
        /// </summary>
        void m_Scanner_FirmwareUpdate(object sender, EventArgs e)
        {
            FirmwareUpdateData data = (FirmwareUpdateData)e;

            if (data.IsStart)
            {
                if (mSetRange != null)
                {
                    // The range is always 0..100 because later steps are converted to percentages
                    // before being passed on.
                    mSetRange(0, 100);
                }
                nMaxProg = data.StepCount; 
            }
            else
            {
                if (mSetPos != null)
                {
                    // Guards against dividing by zero when no start event announced a total.
                    if (nMaxProg > 0)
                    {
                        int pos = data.StepCount * 100 / nMaxProg;
                        mSetPos(pos);
                    }
                }
                // Only the final step yields "[FLASH-ACK]", which FlashDevice reads as success.
                if (data.StepCount == nMaxProg)
                {
                    strData = "[FLASH-ACK]";
                }
            }
        }

        /// <summary>
        /// Formats the reply to a parameter request into strData in hex. Example: ID 0x105 with
        /// value 0x1 gives "Parameter: 0x105 and the value: 0x1" plus a newline. A reply that
        /// arrives while nothing waits, or one that fails the cast, leaves "[NAK]" instead.
        /// </summary>
        void m_Scanner_Params(object sender, EventArgs e)
        {
            if (waitingForParam)
            {
                try
                {
                    ParamData data = (ParamData)e;
                    strData = "Parameter: 0x" + data.ParamID.ToString("X") +
                        " and the value: 0x" + data.ParamValue.ToString("X") +
                        Environment.NewLine;
                }
                catch {
                    strData = "[NAK]"; 
                }
                waitingForParam = false;
            }
            else
            {
                strData = "[NAK]";
            }
        }

        /// <summary>
        /// Builds the four-line text that GetVersion's polling loop waits for. It then signals
        /// haveResp so ProcDispatch_GetVersion can end before its 300 ms limit.
        /// </summary>
        void m_Scanner_Version(object sender, EventArgs e)
        {
            VersionData versionData = (VersionData)e;

            strData = "Software Revision : " + versionData.SoftwareRevision + Environment.NewLine;
            strData += "Board Type : " + versionData.BoardType + Environment.NewLine;
            strData += "Engine Code : " + versionData.EngineCode + Environment.NewLine;
            strData += "Class Code : " + versionData.ClassCode + Environment.NewLine;
            haveResp.Set();
        }

        /// <summary>
        /// Stores the image and tags it "BMP" or "JPG" from the reported type; GetImage compares
        /// this tag with the requested type to decide success. Any other type leaves Tag unset, so
        /// GetImage reports failure. The handler also records the size, sets progress to 100 and
        /// signals haveResp. If an exception occurs, mImage keeps whatever was assigned before it.
        /// </summary>
        void m_Scanner_Image(object sender, EventArgs e)
        {
            try
            {
                ImageData imageData = (ImageData)e;
                mImage = imageData.Image;
                if (imageData.ImageType == SnapiImageTypes.Bmp)
                {
                    mImage.Tag = "BMP";
                }
                else if (imageData.ImageType == SnapiImageTypes.Jpeg)
                {
                    mImage.Tag = "JPG";
                }
                nImageWidth = mImage.Width;
                nImageHeight = mImage.Height; 

                if (mSetPos != null)
                {
                    mSetPos(100);
                }
                haveResp.Set();
            }
            catch { }

        }

        /// <summary>
        /// Routes decoded text to DataReceived subscribers. When there are none, or delivery is
        /// disabled, the text goes into strData for TriggerAndWait and into strBarcode for
        /// ReadBytesFromDevice.
        /// </summary>
        void m_Scanner_Decode(object sender, EventArgs e)
        {
            DecodeData decodeData = (DecodeData)e;
            if ((mDataReceivedHandler != null) && bEnableDataReceived)
            {
                mDataReceivedHandler.Invoke(decodeData.Text);
            }
            else
            {
               strData = decodeData.Text;
               strBarcode = strData;
            }            
        }


        /// <summary>
        /// Polls FindSnapDevice once a second for up to 10 s, then opens the device and turns
        /// scanning on if it is off. sParams is not used. "Connected" is appended to Results rather
        /// than assigned. Any exception returns false.
        /// </summary>
        public bool Connect(string sParams, ref string Results)
        {
            try
            {
                bool bSuccess = false;
                int nStart = Environment.TickCount; 

                do
                {

                    if (m_Scanner.FindSnapDevice())
                    {
                        bSuccess = true;
                        break;
                    }

                    // Pumps pending window messages between attempts, so the calling thread keeps
                    // handling its message queue during the search.
                    Application.DoEvents();
                    Thread.Sleep(1000); 

                } while ((Environment.TickCount - nStart) < 10000);

                if (bSuccess)
                {
                    bSuccess = m_Scanner.Connect();
                    if (bSuccess)
                    {
                        Results += "Connected";
                        if (!m_Scanner.ScannerEnabled)
                        {
                            m_Scanner.ScannerEnabled = true;
                        }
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
        /// Returns true unless DisConnect throws.
        /// </summary>
        public bool Disconnect(ref string Results)
        {
            try
            {
                m_Scanner.DisConnect();
                return true;
            }
            catch
            {
                return false; 
            }
        }

        public TAutoConnectState AutoConnect(string sParams, ref string sResults)
        {
            if (Connect(sParams, ref sResults))
            {
                // On success, this replaces sResults, including the "Connected" text that Connect
                // appended, with sParams followed by a fixed suffix.
                sResults = sParams + ",115200,N,8,1"; 
                return TAutoConnectState.AUTOCONNECT_COMPLETE;
            }
            else
                return TAutoConnectState.AUTOCONNECT_FAILED; 
        }

        /// <summary>
        /// Handles any GetVersion call
        /// </summary>
        /// <param name="sResults">Results pertaining to the version request</param>
        /// <returns>Return true/false</returns>
        public bool GetVersion(ref string sResults)
        {
            try
            {
                bool bSuccess = false;

                // Returns false only when no scanner is attached or an exception occurs. A reply
                // that does not arrive within 3 s still returns true, with "Get version failed" as
                // the result.
                if (m_Scanner.IsAttached)
                {
                    // Cleared so the loop can tell the version handler's output apart from any
                    // earlier result.
                    strData = ""; 
                    ProcDispatch.DoWork += new DoWorkEventHandler(ProcDispatch_GetVersion);
                    ProcDispatch.RunWorkerAsync();

                    int nStart = Environment.TickCount;

                    do
                    {
                        Application.DoEvents();
                        Thread.Sleep(100);

                    } while ((strData == "") && ((Environment.TickCount - nStart) < 3000));

                    if (strData != "")
                    {
                        sResults = strData; 
                    }
                    else
                    {
                        sResults = "Get version failed";
                    }

                    // Removed so later RunWorkerAsync calls do not also request the version.
                    ProcDispatch.DoWork -= new DoWorkEventHandler(ProcDispatch_GetVersion);
                    bSuccess = true;
                }
                return bSuccess;
            }
            catch
            {
                return false; 
            }
        }

        /// <summary>
        /// Runs on the worker. It resets haveResp before sending so an old signal cannot end the
        /// wait, then waits up to 300 ms for m_Scanner_Version.
        /// </summary>
        void ProcDispatch_GetVersion(object sender, DoWorkEventArgs e)
        {
            haveResp.Reset();
            m_Scanner.TransmitVersion();
            haveResp.WaitOne(300, false);
        }     

        /// <summary>
        /// Same shape as the version worker, but for a trigger pull. The decoded text itself
        /// reaches TriggerAndWait through m_Scanner_Decode and strData.
        /// </summary>
        void ProcDispatch_TriggerWait(object sender, DoWorkEventArgs e)
        {
            haveResp.Reset();
            m_Scanner.PullTrigger();
            haveResp.WaitOne(300, false);
        }

        /// <summary>
        /// Worker-side counterpart of SendCommand. It decodes the same hex command string, passed
        /// as the worker argument, but reports only through strData and never waits for a reply.
        /// Commands that are too short return without writing anything, and exceptions are
        /// swallowed.
        /// </summary>
        void ProcDispatch_Param(object sender, DoWorkEventArgs e)
        {
            try
            {
                haveResp.Reset();
                string sCommand = (string)e.Argument;
                int nValue;
                int nParam;

                ASCIIEncoding Encoding = new ASCIIEncoding();
                byte[] abBytes = Encoding.GetBytes(sCommand);

                // The first two characters give the opcode byte, through ConvertAsciiToHex; later
                // pairs are read the same way as arguments.
                byte nSecondCmd = MelleRenUtil.ConvertAsciiToHex(abBytes[0], abBytes[1]);

                // Set-data takes an opcode, a parameter and a value, so at least 6 characters are
                // needed. Commands of eight or more carry a two-byte extended parameter number.
                if (nSecondCmd == 0xc6) //set data
                {
                    if (abBytes.Length < 6)
                    {
                        return;
                    }
                    // need to do this depending on the size of the parameter
                    if (abBytes.Length < 8)
                    {
                        // Short form: one parameter byte and one value byte, such as parameter
                        // 0x1F with value 0x01. A seven-character command also takes this path,
                        // and its seventh character is ignored.
                        nParam = MelleRenUtil.ConvertAsciiToHex(abBytes[2], abBytes[3]);
                        nValue = MelleRenUtil.ConvertAsciiToHex(abBytes[4], abBytes[5]);
                        if (m_Scanner.SetParam(new SnapiIntParam(nParam, nValue)))
                        {
                            strData = "[ACK]";
                        }
                        else
                        {
                            strData = "[NAK]";
                        }
                    }
                    else
                    {
                        //the bigger the parameter numebr the smaller the range 
                        //for the USB would be 64k-127,which is
                        //in a pair of bytes beginning with 0xF0. If 0xF1 & 0xF2 then
                        //the range is reduced further by 256 increments. 
                        byte headByte;
                        byte offsetByte;
                        headByte = MelleRenUtil.ConvertAsciiToHex(abBytes[2], abBytes[3]);
                        offsetByte = MelleRenUtil.ConvertAsciiToHex(abBytes[4], abBytes[5]);
                        nValue = MelleRenUtil.ConvertAsciiToHex(abBytes[6], abBytes[7]);
                        
                        // The head byte selects a block of 256 and the offset byte a number within
                        // it; head 0xF0 with offset 0x05 gives parameter 261. Any other head byte
                        // is refused with "[NAK]" and nothing is sent.
                        if (headByte == 0xf0)
                        {
                            nParam = 256 + offsetByte;
                        }
                        else if (headByte == 0xf1)
                        {
                            nParam = 512 + offsetByte;
                        }
                        else if (headByte == 0xf2)
                        {
                            nParam = 768 + offsetByte;
                        }
                        else
                        {
                            strData = "[NAK]";
                            return;
                        }
                        if (m_Scanner.SetParam(new SnapiIntParam(nParam, nValue)))
                        {
                            strData = "[ACK]";
                        }
                        else
                        {
                            strData = "[NAK]";
                        }
                    }
                }
                else if (nSecondCmd == 0xc7) //get data
                {
                    // Get data needs at least the opcode and one parameter byte.
                    if (abBytes.Length < 4)
                    {
                        return;
                    }
                    int headByte;
                    int offsetByte;
                    headByte = MelleRenUtil.ConvertAsciiToHex(abBytes[2], abBytes[3]);
                    offsetByte = 0;
                    // The offset pair is read only when at least six characters are present, so a
                    // five-character command uses the head byte alone.
                    if (abBytes.Length > 5)
                    {
                        offsetByte = MelleRenUtil.ConvertAsciiToHex(abBytes[4], abBytes[5]);
                    }

                    short[] anParams = new short[2];

                    // A zero offset means the head byte is the parameter number itself. For
                    // example, head 0xF0 with offset 0 requests parameter 0xF0, not 256.
                    if (offsetByte != 0)
                    {
                        if (headByte == 0xf0)
                        {
                            anParams[0] = (short)(256 + offsetByte);
                        }
                        else if (headByte == 0xf1)
                        {
                            anParams[0] = (short)(512 + offsetByte);
                        }
                        else if (headByte == 0xf2)
                        {
                            anParams[0] = (short)(768 + offsetByte);
                        }
                        else
                        {
                            strData = "[ENQ]";
                            return;
                        }
                    }
                    else
                    {
                        anParams[0] = (short)headByte;
                    }

                    anParams[1] = 0;
                    // The reply arrives in m_Scanner_Params, which formats it only while
                    // waitingForParam is true and writes "[NAK]" otherwise.
                    m_Scanner.RequestParameters(anParams);
                }
                else 
                {
                    // Preset so that every recognised action below reports "[ACK]" regardless of
                    // what the scanner calls return. Only unknown opcodes overwrite it with
                    // "[ENQ]", and the capabilities request clears it.
                    strData = "[ACK]"; 

                    if (nSecondCmd == 0xe6)  //SET BEEPER
                    {
                        if (abBytes.Length < 4)
                        {
                            // A bare opcode passes 0 to SoundBeeper; otherwise the next byte is
                            // passed as its argument.
                            m_Scanner.SoundBeeper(0);
                        }
                        else
                        {
                            m_Scanner.SoundBeeper(MelleRenUtil.ConvertAsciiToHex(abBytes[2], abBytes[3]));
                        }
                    }
                    else if (nSecondCmd == 0xc5) //AIMON
                    {
                        m_Scanner.AimOn();
                    }
                    else if (nSecondCmd == 0xc4) // AIMOFF
                    {
                        m_Scanner.AimOff();
                    }
                    else if (nSecondCmd == 0xe7)  //ENABLE LED0/LED1
                    {
                        if (abBytes.Length < 4)
                        {
                            return;
                        }
                        nParam = MelleRenUtil.ConvertAsciiToHex(abBytes[2], abBytes[3]);

                        m_Scanner.LedOn((byte)nParam);
                    }
                    else if (nSecondCmd == 0xe8)//DISABLE LED0/LED1
                    {
                        if (abBytes.Length < 4)
                        {
                            return;
                        }
                        nParam = MelleRenUtil.ConvertAsciiToHex(abBytes[2], abBytes[3]);

                        m_Scanner.LedOff((byte)nParam);
                    }
                    else if (nSecondCmd == 0xea)//DISABLE LASER
                    {
                        m_Scanner.ScannerEnable(false);
                    }
                    else if (nSecondCmd == 0xe9)//ENABLE LASER
                    {
                        m_Scanner.ScannerEnable(true);
                    }
                    else if (nSecondCmd == 0xc8)//SET DEFAULTS
                    {
                        m_Scanner.SetParameterDefaults();
                    }
                    else if (nSecondCmd == 0xeb)//LOW POWER MODE
                    {
                        m_Scanner.EnterLowPowerMode();
                    }
                    else if (nSecondCmd == 0xd3) //Get Scanner Capabilities
                    {
                        m_Scanner.RequestScannerCapabilities();
                        // Cleared after the request. The capabilities handler writes strData only
                        // while waitingForCapabilities is set.
                        strData = ""; 
                    }

                    else
                    {
                        strData = "[ENQ]"; 
                    }
                }
   
            }

            catch
            {

            }

        }

        /// <summary>
        /// Runs on the worker for GetImage. It retries SnapShot every 50 ms for up to 3 s until it
        /// returns 0. After a fixed pause it retries PullTrigger until the status is non-negative,
        /// again for up to 3 s. A failure is shown in a message box and ends the worker without an
        /// image, so GetImage waits out its 10 s limit.
        /// </summary>
        void ProcDispatch_GetImage(object sender, DoWorkEventArgs e)
        {
 
            try
            {

                int nStatus;
                string statusString; 
                int nStart = Environment.TickCount;
                do
                {
                    nStatus = m_Scanner.SnapShot();
                    if (nStatus == 0)
                    {
                        break;
                    }

                    Application.DoEvents();
                    Thread.Sleep(50);

                } while ((Environment.TickCount - nStart) < 3000);

                if (nStatus != 0)
                {
                    statusString = "snap shot status " + nStatus;
                    MessageBox.Show(statusString); 
                    return; 
                }

                //this delay seems to be necessary at 9600 baud
                //Anything less than this on occasion will cause the issue
                //of a incomplete image buffer, which requires a power cycle.
                
                Thread.Sleep(1000);
                nStart = Environment.TickCount;
               
                do
                {
                    nStatus = m_Scanner.PullTrigger();
                    if (nStatus >= 0)
                    {
                        break;
                    }

                    Application.DoEvents();
                    Thread.Sleep(50);

                } while ((Environment.TickCount - nStart) < 3000);

                // After a successful trigger, the worker waits up to 300 ms more on haveResp,
                // which the image handler signals.
                if (nStatus >= 0)
                {
                    haveResp.Reset();
                    haveResp.WaitOne(300, false);
                }
                else
                {
                    statusString = "trigger status " + nStatus;
                    MessageBox.Show(statusString); 
                }

            }
            catch (Exception Ex)
            {
                // The message is only read into a local. The worker still waits up to 300 ms
                // before it ends.
                string strError = Ex.Message;
                haveResp.WaitOne(300, false); 
            }
        }


        /// <summary>
        /// A non-zero status from starting the update, or an exception, is reported as
        /// "[FLASH-NAK]", which ends FlashDevice's wait loop at once.
        /// </summary>
        void ProcDispatch_Flash(object sender, DoWorkEventArgs e)
        {
            try
            {

                // The path is FlashDevice's RunWorkerAsync argument, which is the temporary copy
                // whenever one was made.
                string sFileName = (string)e.Argument;

                // Only a non-zero start status is handled here. Progress and completion arrive
                // through m_Scanner_FirmwareUpdate and m_Scanner_UpdateComplete.
                int nStatus = m_Scanner.UpdateFirmware(sFileName);
                if (nStatus != 0)
                {
                    strData = "[FLASH-NAK]";
                }


            }
            catch
            {
                strData = "[FLASH-NAK]";
            }

        }

        public TDeviceType GetDeviceType()
        {
            return mDeviceType;
        }

        /// <summary>
        /// Returns false only for a negative PullTrigger status. Any decoded data arrives later
        /// through m_Scanner_Decode.
        /// </summary>
        public bool Trigger()
        {
            if (m_Scanner.PullTrigger() < 0)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Mirrors Trigger, using ReleaseTrigger.
        /// </summary>
        public bool UnTrigger()
        {
            if (m_Scanner.ReleaseTrigger() < 0)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Pulls the trigger on the worker and polls strData, which m_Scanner_Decode fills because
        /// delivery to subscribers is switched off during the wait. lTimeout is compared in
        /// milliseconds against Environment.TickCount. Returns true whenever a scanner is attached,
        /// even if nothing was read; strResults is then empty.
        /// </summary>
        public bool TriggerAndWait(ulong lTimeout, ref string strResults)
        {
            try
            {
                bool bSuccess = false;

                if (m_Scanner.IsAttached)
                {
                    strData = "";

                    int nStart = Environment.TickCount;

                    
                    // Sends decoded text into strData instead of to subscribers. It is restored
                    // from bOldEnableDataReceived below, which is the last value set through
                    // EnableDataReceived.
                    bEnableDataReceived = false;

                    ProcDispatch.DoWork += new DoWorkEventHandler(ProcDispatch_TriggerWait);
                    ProcDispatch.RunWorkerAsync();


                    // The worker's 300 ms wait is also let run out, so the next call finds it
                    // free.
                    do
                    {
                        Application.DoEvents();
                        Thread.Sleep(100);

                    } while (((strData == "") || ProcDispatch.IsBusy) && ((Environment.TickCount - nStart) < (int)lTimeout));

                    strResults = strData;

                    ProcDispatch.DoWork -= new DoWorkEventHandler(ProcDispatch_TriggerWait);
                    bEnableDataReceived = bOldEnableDataReceived;
                    bSuccess = true;
                }
                return bSuccess;
            }
            catch
            {
                return false; 
            }
        }

        /// <summary>
        /// Synchronous command path. sCommand holds hex character pairs, opcode first and then its
        /// arguments. Get data and capabilities wait for their replies until the deadline. The
        /// result is true when a reply arrived in time, or when sResults ends as "[ACK]" or
        /// "[NAK]". Short commands, unknown head bytes or opcodes, and timeouts return false.
        /// Exceptions are swallowed, and the final check decides.
        /// </summary>
        public bool SendCommand(string sCommand, int nTimeoutInMs, ref string sResults)
        {
            // Absolute deadline in TickCount terms, shared by the reply waits below.
            int end = Environment.TickCount + nTimeoutInMs;
            try
            {
                haveResp.Reset();
                int nValue;
                int nParam;

                ASCIIEncoding Encoding = new ASCIIEncoding();
                byte[] abBytes = Encoding.GetBytes(sCommand);

                byte nSecondCmd = MelleRenUtil.ConvertAsciiToHex(abBytes[0], abBytes[1]);

                if (nSecondCmd == 0xc6) //set data
                {
                    if (abBytes.Length < 6)
                    {
                        return false;
                    }
                    // need to do this depending on the size of the parameter
                    if (abBytes.Length < 8)
                    {

                        nParam = MelleRenUtil.ConvertAsciiToHex(abBytes[2], abBytes[3]);
                       
                        nValue = MelleRenUtil.ConvertAsciiToHex(abBytes[4], abBytes[5]);
                        if (m_Scanner.SetParam(new SnapiIntParam(nParam, nValue)))
                        {
                            sResults = "[ACK]";
                        }
                        else
                        {
                            sResults = "[NAK]";
                        }
                        // Returns true for both ACK and NAK; the outcome is carried in sResults.
                        return true; 
                    }
                    //the bigger the parameter numebr the smaller the range 
                    //for the USB would be 64k-127,which is
                    //in a pair of bytes beginning with 0xF0. If 0xF1 & 0xF2 then
                    //the range is reduced further by 256 increments. 
                    byte headByte;
                    byte offsetByte;
                    headByte = MelleRenUtil.ConvertAsciiToHex(abBytes[2], abBytes[3]);
                    offsetByte = MelleRenUtil.ConvertAsciiToHex(abBytes[4], abBytes[5]);
                    nValue = MelleRenUtil.ConvertAsciiToHex(abBytes[6], abBytes[7]);

                    if (headByte == 0xf0)
                    {
                        nParam = 256 + offsetByte;
                    }
                    else if (headByte == 0xf1)
                    {
                        nParam = 512 + offsetByte;
                    }
                    else if (headByte == 0xf2)
                    {
                        nParam = 768 + offsetByte;
                    }
                    else
                    {
                        // An unknown head byte returns false with "[NAK]", and no parameter is
                        // set.
                        sResults = "[NAK]";
                        return false; 
                    }
                    if (m_Scanner.SetParam(new SnapiIntParam(nParam, nValue)))
                    {
                        sResults = "[ACK]";
                    }
                    else
                    {
                        sResults = "[NAK]";
                    }
                    return true; 
                }
                else if (nSecondCmd == 0xc7) //get data
                {
                    if (abBytes.Length < 4)
                    {
                        return false;
                    }
                    int headByte;
                    int offsetByte;
                    headByte = MelleRenUtil.ConvertAsciiToHex(abBytes[2], abBytes[3]);
                    offsetByte = 0;
                    if (abBytes.Length > 5)
                    {
                        offsetByte = MelleRenUtil.ConvertAsciiToHex(abBytes[4], abBytes[5]);
                    }

                    short[] anParams = new short[2];

                    if (offsetByte != 0)
                    {
                        if (headByte == 0xf0)
                        {
                            anParams[0] = (short)(256 + offsetByte);
                        }
                        else if (headByte == 0xf1)
                        {
                            anParams[0] = (short)(512 + offsetByte);
                        }
                        else if (headByte == 0xf2)
                        {
                            anParams[0] = (short)(768 + offsetByte);
                        }
                        else
                        {
                            sResults = "[ENQ]";
                            return false; 
                        }
                    }
                    else
                    {
                        anParams[0] = (short)headByte;
                    }

                    anParams[1] = 0;
                    // strData is cleared and waitingForParam is set before the request. This keeps
                    // the reply apart from older text and stops the handler from turning it into
                    // "[NAK]".
                    strData = ""; 
                    waitingForParam = true;
                    m_Scanner.RequestParameters(anParams);

                    // Polls every 20 ms, pumping messages, until m_Scanner_Params clears the flag
                    // or the deadline passes. On timeout the flag stays set, so a late reply is
                    // still formatted into strData.
                    while (waitingForParam && (Environment.TickCount < end))
                    {
                        Thread.Sleep(20);
                        Application.DoEvents();
                    }

                    if (Environment.TickCount > end)
                    {
                        return false;
                    }
                    sResults = strData;

                    return true;
                }
                else
                {

                    // Preset as in the worker. Recognised actions leave "[ACK]" and return true
                    // through the final check, while unknown opcodes become "[ENQ]" and return
                    // false.
                    sResults = "[ACK]";
                    if (nSecondCmd == 0xe6)  //SET BEEPER
                    {
                        if (abBytes.Length < 4)
                        {
                            m_Scanner.SoundBeeper(0);
                        }
                        else
                        {
                            m_Scanner.SoundBeeper(MelleRenUtil.ConvertAsciiToHex(abBytes[2], abBytes[3]));
                        }
                    }

                    else if (nSecondCmd == 0xc5) //AIMON
                    {
                        m_Scanner.AimOn();
                    }

                    else if (nSecondCmd == 0xc4) // AIMOFF
                    {
                        m_Scanner.AimOff();
                    }

                    else if (nSecondCmd == 0xe7)  //ENABLE LED0/LED1
                    {
                        if (abBytes.Length < 4)
                        {
                            return false;
                        }
                        nParam = MelleRenUtil.ConvertAsciiToHex(abBytes[2], abBytes[3]);

                        m_Scanner.LedOn((byte)nParam);
                    }

                    else if (nSecondCmd == 0xe8)//DISABLE LED0/LED1
                    {
                        if (abBytes.Length < 4)
                        {
                            return false;
                        }
                        nParam = MelleRenUtil.ConvertAsciiToHex(abBytes[2], abBytes[3]);

                        m_Scanner.LedOff((byte)nParam);
                    }

                    else if (nSecondCmd == 0xea)//DISABLE LASER
                    {
                        m_Scanner.ScannerEnable(false);
                    }

                    else if (nSecondCmd == 0xe9)//ENABLE LASER
                    {
                        m_Scanner.ScannerEnable(true);
                    }

                    else if (nSecondCmd == 0xc8)//SET DEFAULTS
                    {
                        m_Scanner.SetParameterDefaults();
                    }

                    else if (nSecondCmd == 0xeb)//LOW POWER MODE
                    {
                        m_Scanner.EnterLowPowerMode();
                    }

                    else if (nSecondCmd == 0xd3) //Get Scanner Capabilities
                    {
                        // Same wait pattern as get data, ended by m_Scanner_Capabilities clearing
                        // the flag.
                        strData = "";
                        waitingForCapabilities = true; 
                        m_Scanner.RequestScannerCapabilities();

                        while (waitingForCapabilities && (Environment.TickCount < end))
                        {
                            Thread.Sleep(20);
                            Application.DoEvents();
                        }

                        if (Environment.TickCount > end)
                        {
                            return false;
                        }
                        sResults = strData;
                        
                        return true;

                    }

                    else
                    {
                        sResults = "[ENQ]"; 
                    }
                }

            }

            catch
            {

            }

            // Reached by the action opcodes and after exceptions. Only "[ACK]" or "[NAK]" counts
            // as success, so "[ENQ]" or a value left unchanged from the caller returns false.
            if ((sResults == "[ACK]") || (sResults == "[NAK]"))
            {
                return true;
            }
            return false;

        }


        /// <summary>
        /// Sends nothing; bCommand is ignored and true is returned.
        /// </summary>
        public bool SendBytesToDevice(string bCommand, int nTimeoutInMs, ref string sResults)
        {
            return true;
        }

        /// <summary>
        /// Sets up the progress callbacks and picks the image file type, then runs
        /// ProcDispatch_GetImage. It polls for up to 10 s until an image has arrived and the worker
        /// is idle. Success requires a scanner to be attached and the image's tag to match the
        /// requested type. bIsInverted and nPictureID are not used.
        /// </summary>
        public bool GetImage(ref Image bmData, TImageType imageType, bool bIsInverted, int nPictureID, System.IntPtr pSetRange, System.IntPtr pSetPos)
        {
            try
            {
                bool bSuccess = false;

                if (m_Scanner.IsAttached)
                {

                    if (!(pSetRange.Equals(System.IntPtr.Zero)) &&
                      (!(pSetPos.Equals(System.IntPtr.Zero))))
                    {
                        // Used only when both pointers are non-zero. The delegates are stored in
                        // static fields, so later events in any instance use them until they are
                        // replaced.
                        mSetRange = (SetRange)Marshal.GetDelegateForFunctionPointer(pSetRange, typeof(SetRange));
                        mSetPos = (SetPos)Marshal.GetDelegateForFunctionPointer(pSetPos, typeof(SetPos));
                        mSetRange(0, 100);
                        mSetPos(0);
                    }
                    else
                    {
                        mSetPos = null;
                        mSetRange = null;
                    }

                    if (imageType == TImageType.BITMAP)
                    {
                        setImageType(SnapiImageTypes.Bmp);
                    }
                    else
                    {
                        setImageType(SnapiImageTypes.Jpeg);
                    }

                    // Cleared so the loop waits for a new image instead of returning the previous
                    // capture.
                    mImage = null; 

                    int nStart = Environment.TickCount;
                    ProcDispatch.DoWork += new DoWorkEventHandler(ProcDispatch_GetImage);
                    ProcDispatch.RunWorkerAsync();

                    int pos = 0; 
                    do
                    {
                        Application.DoEvents();
                        Thread.Sleep(100);
                        if (mSetPos != null)
                        {
                            // Advances the bar by one step every 100 ms as a moving indicator,
                            // independent of the transfer itself.
                            mSetPos(pos++);
                        }
                        // Wraps the position so it stays inside the 0..100 range set above; the
                        // values cycle 0 to 99.
                        if (pos == 100)
                        {
                            pos = 0; 
                        }

                    } while (((mImage == null) || ProcDispatch.IsBusy) && ((Environment.TickCount - nStart) < 10000));

                    ProcDispatch.DoWork -= new DoWorkEventHandler(ProcDispatch_GetImage);

                    bmData = null;
                    // bmData receives whatever arrived, even when the type check below then fails.
                    bmData = mImage;
                    if (mImage != null)
                    {
                        if ((imageType == TImageType.BITMAP) && ((string)mImage.Tag == "BMP"))
                        {
                            bSuccess = true;
                        }
                        else if ((imageType == TImageType.JPEG) && ((string)mImage.Tag == "JPG"))
                        {
                            bSuccess = true;
                        }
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
        /// Buffer form. It captures through the Image overload, encodes the image into a
        /// MemoryStream in the requested format, and copies the bytes into nImageData when they
        /// fit. Example: a 300,000-byte encoding with a 200,000-byte buffer gives nNumberRead 0 and
        /// false, and nothing is copied. Exceptions are swallowed, and the result is whatever
        /// bSuccess held then.
        /// </summary>
        public bool GetImage(IntPtr nImageData, int nInputBuffer, out int nNumberRead, TImageType imageType, Boolean bIsInverted, int nPictureID, ref string sResults, System.IntPtr pSetRange, System.IntPtr pSetPos)
        {
            nNumberRead = 0;
            // A placeholder passed by ref; the capture replaces it with the received image or
            // null.
            Image image = new Bitmap(1, 1);
            Boolean bSuccess = false;
            try
            {

                bSuccess = GetImage(ref image, imageType, bIsInverted, nPictureID, pSetRange, pSetPos);
                if (bSuccess)
                {
                    // convert the bitmap into appropriate buffer. first we need a stream. 

                    MemoryStream imageStream = new MemoryStream();

                    if (imageType == TImageType.BITMAP)
                    {
                        image.Save(imageStream, System.Drawing.Imaging.ImageFormat.Bmp);
                    }
                    else
                    {
                        image.Save(imageStream, System.Drawing.Imaging.ImageFormat.Jpeg);
                    }

                    nNumberRead = (int)imageStream.Length;
                    byte[] abData = new byte[nNumberRead];

                    // Save leaves the stream positioned at its end, so the position is reset to 0
                    // before the bytes are read back.
                    imageStream.Position = 0;
                    imageStream.Read(abData, 0, nNumberRead);

                    if (nNumberRead > nInputBuffer)
                    {
                        nNumberRead = 0;
                        bSuccess = false;
                    }
                    else
                    {
                        Marshal.Copy(abData, 0, nImageData, nNumberRead); 
                    }

                }
            }
            catch {}
            return bSuccess;
        }

        /// <summary>
        /// Sends the image file type as a scanner parameter, then blocks the calling thread for 500
        /// ms before the capture starts.
        /// </summary>
        private void setImageType(SnapiImageTypes nSelection)
        {
            m_Scanner.SetParam(new SnapiIntParam(SnapiParamIds.ImageFileType, (int)nSelection));
            Thread.Sleep(500);
        }
     

        /// <summary>
        /// Works like the buffer overload above, but takes format, inversion and picture ID from
        /// pImageInfo. JDK_BITMAP selects bitmap and any other format selects JPEG; bInvert 1 means
        /// inverted.
        /// </summary>
        public bool GetImage(IntPtr nImageData, int nInputBuffer, out int nNumberRead, ref ImageInfo pImageInfo, ref string sResults, System.IntPtr pSetRange, System.IntPtr pSetPos)
        {
            nNumberRead = 0;
            Image image = new Bitmap(1, 1);
            Boolean bSuccess = false;
            try
            {
                TImageType imageType; 
                if (pImageInfo.nFormat == ImageFormat.JDK_BITMAP)
                {
                    imageType = TImageType.BITMAP;
                }
                else
                {
                    imageType = TImageType.JPEG;
                }

                bool bInverted;
                if (pImageInfo.bInvert == 1)
                {
                    bInverted = true;
                }
                else
                {
                    bInverted = false;
                }
                bSuccess = GetImage(ref image, imageType, bInverted, pImageInfo.nImageID, pSetRange, pSetPos);
                if (bSuccess)
                {
                    // convert the bitmap into appropriate buffer. first we need a stream. 

                    MemoryStream imageStream = new MemoryStream();

                    if (pImageInfo.nFormat == ImageFormat.JDK_BITMAP)
                    {
                        image.Save(imageStream, System.Drawing.Imaging.ImageFormat.Bmp);
                    }
                    else
                    {
                        image.Save(imageStream, System.Drawing.Imaging.ImageFormat.Jpeg);
                    }

                    nNumberRead = (int)imageStream.Length;
                    byte[] abData = new byte[nNumberRead];

                    imageStream.Position = 0;
                    imageStream.Read(abData, 0, nNumberRead);

                    if (nNumberRead > nInputBuffer)
                    {
                        nNumberRead = 0;
                        bSuccess = false;
                    }
                    else
                    {
                        Marshal.Copy(abData, 0, nImageData, nNumberRead);
                    }

                }
            }
            catch { }
            return bSuccess;
        }

        /// <summary>
        /// The firmware file is copied to the temp folder under the same file name, replacing a
        /// file of that name there unless it is the firmware file itself. Only a copy made here is
        /// deleted afterwards. The method waits up to 600 s for completion or "[FLASH-NAK]".
        /// Success requires "[FLASH-ACK]", which the progress handler sets only on the last step.
        /// strPort and isRom are not used.
        /// </summary>
        public bool FlashDevice(String strPort, string sFilename, bool isRom, ref string sResults, System.IntPtr pSetRangeCB, System.IntPtr pSetPosCB)
        {
            Boolean bSuccess = false;
            string strFile = string.Empty;
            Boolean bCopied = false; 
            try
            {
                // Cleared first so that a completion left from an earlier flash cannot end this
                // wait.
                bFirmwareComplete = false; 
                if (m_Scanner.IsAttached)
                {
                    // Unlike GetImage, the bar is not reset here; m_Scanner_FirmwareUpdate sets
                    // the range when the start event arrives.
                    if (!(pSetRangeCB.Equals(System.IntPtr.Zero)) &&
                       (!(pSetPosCB.Equals(System.IntPtr.Zero))))
                    {
                        mSetRange = (SetRange)Marshal.GetDelegateForFunctionPointer(pSetRangeCB, typeof(SetRange));
                        mSetPos = (SetPos)Marshal.GetDelegateForFunctionPointer(pSetPosCB, typeof(SetPos));

                    }
                    else
                    {
                        mSetPos = null;
                        mSetRange = null;
                    }
                    int nStart;

                    string fileName = Path.GetFileName(sFilename);
                    string sLocation = Path.GetTempPath();


                    strFile = sLocation + fileName;
                    // Comparing full paths avoids copying the file onto itself when it already
                    // sits in the temp folder.
                    if (Path.GetFullPath(sFilename) != Path.GetFullPath(strFile))
                    {
                        File.Copy(sFilename, strFile, true);
                        // Clears attributes such as read-only carried over from the source, so the
                        // File.Delete calls below can remove the copy.
                        File.SetAttributes(strFile, FileAttributes.Normal);
                        bCopied = true; 
                    }
                    // Cleared so that a stale "[FLASH-ACK]" or "[FLASH-NAK]" cannot decide this
                    // run.
                    strData = ""; 

                    nStart = Environment.TickCount;
                    ProcDispatch.DoWork += new DoWorkEventHandler(ProcDispatch_Flash);
                    ProcDispatch.RunWorkerAsync(strFile);

                    do
                    {
                        Application.DoEvents();
                        Thread.Sleep(100);
                    } while ((!bFirmwareComplete) && (strData != "[FLASH-NAK]") && ((Environment.TickCount - nStart) < 600000));

                    ProcDispatch.DoWork -= new DoWorkEventHandler(ProcDispatch_Flash);
                    
 
                    if (strData == "[FLASH-ACK]")
                    {
                        sResults = "Flash successful!";
                        bSuccess = true; 
                    }
                    else
                    {
                        sResults = "Flash failed!";
                    }
                    if (bCopied)
                    {
                        File.Delete(strFile);
                    }
                }

                
                return bSuccess;
            }
            catch {
                // The temporary copy is also removed when an exception ends the flash.
                if (bCopied)
                {
                    File.Delete(strFile);
                }
                return false;
            }

        }

        public bool LoadSecurityFirmware(String strPort, string sFilename, ref string sResults, System.IntPtr pSetRangeCB, System.IntPtr pSetPosCB)
        {

            return false;
        }

        public bool GetAllSettings(ref string strResults)
        {
            strResults = "Not supported";
            return false;
        }

        /// <summary>
        /// Any value other than 1 disables delivery. The choice is also saved as the value
        /// TriggerAndWait restores afterwards.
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
            bOldEnableDataReceived = bEnableDataReceived; 
            return true;
        }

        public bool LoadCustomDefaultCmd(String strCmd, IntPtr pSetRangeCB, IntPtr pSetPosCB)
        {
           return false;
        }

        public bool GetMelleRenRevision(ref string strRevision)
        {
            strRevision = CMelleRenRevision.GetRevision(); return true;
        }

        public bool VerifyHistogram(string pszFileName)
        {
            return false;
        }
        /// <summary>
        /// Clears strBarcode and polls every 50 ms until m_Scanner_Decode stores text or
        /// nReadTimeoutInMs passes. It then copies up to nCount ASCII bytes to nData. Example: a
        /// 12-character barcode with nCount 8 copies 8 bytes and returns 8; a negative nCount
        /// copies nothing and returns 0. Text delivered to DataReceived subscribers never reaches
        /// strBarcode.
        /// </summary>
        public int ReadBytesFromDevice(IntPtr nData, int nOffset, int nCount, int nReadTimeoutInMs)
        {
            // really don't need offset at this point, will need for string devices
            int nReads = 0;

            int nStart = Environment.TickCount;

            strBarcode = ""; 
            do
            {
                if (strBarcode != "")
                {
                    break; 
                }

                Thread.Sleep(50);
                Application.DoEvents();

            } while ((Environment.TickCount - nStart) < nReadTimeoutInMs);
            if (strBarcode != "")
            {

                ASCIIEncoding Encoding = new ASCIIEncoding();
                byte[] abBytes = Encoding.GetBytes(strBarcode);
                int nLength = Math.Max(0, Math.Min(abBytes.Length, nCount));
                if (nLength > 0)
                {
                    Marshal.Copy(abBytes, 0, nData, nLength);
                }
                nReads = nLength; 
            }
            return nReads;

        }


        /// <summary>
        /// Subscribers are added and removed with a compare-exchange retry loop, so concurrent
        /// changes to mDataReceivedHandler are not lost without a lock.
        /// </summary>
        public event MelleRenEventHandler DataReceived
        {
            add
            {
                MelleRenEventHandler handler = mDataReceivedHandler;
                MelleRenEventHandler previous; 
                do
                {
                    handler = mDataReceivedHandler;
                    MelleRenEventHandler updated = (MelleRenEventHandler)System.Delegate.Combine(handler, value);
                    previous = System.Threading.Interlocked.CompareExchange(ref mDataReceivedHandler, updated, handler);
                }
                while (previous != handler);
            }
            remove
            {
                MelleRenEventHandler handler = mDataReceivedHandler;
                MelleRenEventHandler previous;
                do
                {
                    handler = mDataReceivedHandler;
                    MelleRenEventHandler updated = (MelleRenEventHandler)System.Delegate.Remove(handler, value);
                    previous = System.Threading.Interlocked.CompareExchange(ref mDataReceivedHandler, updated, handler);
                }
                while (previous != handler);
            }
        }

        /// <summary>
        /// Combined delegate list updated by the DataReceived accessors and invoked by
        /// m_Scanner_Decode. It is null while nobody is subscribed.
        /// </summary>
        MelleRenEventHandler mDataReceivedHandler;
        /// <summary>
        /// Nothing is buffered in this class, so the count is always 0.
        /// </summary>
        public int BytesToRead()
        {
            return 0;
        }
        public void FlushBuffer()
        {
            return;
        }

        /// <summary>
        /// Returns the last received image's size, or the constructor defaults before any capture,
        /// and always reports true.
        /// </summary>
        public bool GetImageSize(ref int width, ref int height)
        {
            width = nImageWidth;
            height = nImageHeight;
            return true;
        }

        public bool SetupBarcodeWindow(int nWindow, int nLeft, int nTop, int nWidth, int nHeight)
        {
            // this command is not supported, but this class is instantiated for every 
            // capable device
            return false;
        }


        public bool SetupExposureWindow(int nExpWin, int nLeft, int nTop, int nRight, int nBottom, bool bRam)
        {
            return false;
        }

        public bool SendTubeLibraryToImager(ref int[] pROIRect, int nTotalTubeNum, ref int[][] pTubeFeatures,
                                       string[] TubeName, int nHighExposureValue, int nLowExposureValue,
                                       int nTolerancePixel)
        {
            return false;
        }

        public bool InitializeCamera()
        {
            return false;
        }

        /// <summary>
        /// Only issues a snapshot and does not collect an image. nMode, nExpNumber and bLight are
        /// not used. True means SnapShot returned 0.
        /// </summary>
        public bool TakePicture(int nMode, int nExpNumber, bool bLight)
        {
            int nStatus = m_Scanner.SnapShot();
            if (nStatus == 0)
            {
                return true; 
            }
            return false; 
        }

        public bool LoadImage(byte[] nImageData, int nInputBuffer, TImageType imageType, bool bLowExposure, ref string sResults, IntPtr pSetRange, IntPtr pSetPos)
        {
            return false;
        }

        public bool SetupBarcodeWindow(int nDecMode, int nLeft, int nTop, int nRight, int nBottom, bool bRam)
        {
            // this command is not supported, but this class is instantiated for every 
            // capable device
            return true;
        }

        public bool GetBarcodeWindow(ref int nDecMode, ref int nLeft, ref int nTop, ref int nRight, ref int nBottom, bool bRam)
        {
            // this command is not supported, but this class is instantiated for every 
            // capable device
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
