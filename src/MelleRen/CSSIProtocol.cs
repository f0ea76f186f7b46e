/*
 * Wraps an IxviRio.SsiEngine scanner engine behind the IDevice interface and turns its
 * asynchronous events into blocking calls. Each request method clears a shared reply field
 * (strData, strBarcode or the static mImage). It then starts the engine operation directly or
 * through the BackgroundWorker ProcDispatch, and polls with Application.DoEvents and short sleeps
 * until an event handler fills that field or a timeout passes. Decoded barcodes either go straight
 * to DataReceived subscribers or are parked in strBarcode for TriggerAndWait and
 * ReadBytesFromDevice, depending on bEnableDataReceived. Connection, version, commands, image
 * capture and flashing share these fields, so only one such request should be in progress at a
 * time.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using IxviRio;
using DraviLix;

namespace MelleRen
{
    /// <summary>
    /// This is MelleRen's implentation of SSI
    /// </summary>
    public class CSSIProtocol : IDevice
    {
        #region Members
        /// <summary>
        /// Device type given to the constructor and returned unchanged by GetDeviceType.
        /// </summary>
        private TDeviceType mType;
        /// <summary>
        /// When true and DataReceived has subscribers, decodes and forwarded messages go to those
        /// subscribers; when false, decodes are kept in strBarcode instead. Set by
        /// EnableDataReceived and cleared for the duration of TriggerAndWait.
        /// </summary>
        private bool bEnableDataReceived;
        /// <summary>
        /// Static, so one saved copy is shared by every instance; TriggerAndWait stores
        /// bEnableDataReceived here before clearing it and restores from it afterwards.
        /// </summary>
        private static bool bOldEnableDataReceived;
        /// <summary>
        /// Engine that talks to the scanner; the constructor subscribes the handlers below to its
        /// events, and they write their results into the shared fields.
        /// </summary>
        protected IxviRio.SsiEngine m_Engine;       //ocx
        /// <summary>
        /// Single worker reused for version, image and flash requests: each caller attaches its
        /// DoWork handler, starts the worker and detaches the handler after waiting, so the next
        /// start runs only the next caller's handler.
        /// </summary>
        protected System.ComponentModel.BackgroundWorker ProcDispatch;
        /// <summary>
        /// Static, so an image delivered to any instance is visible to all; GetImage sets it to
        /// null before a capture and waits for m_Engine_Image to fill it.
        /// </summary>
        private static Image mImage = null;
        /// <summary>
        /// Static log of firmware-update status texts, cleared by FlashDevice and appended by the
        /// progress handler; the success and failure replies include it.
        /// </summary>
        private static string strDbg = "";
        /// <summary>
        /// Static and set only by the start-of-update status; from then on, progress percentages
        /// are forwarded to mSetPos.
        /// </summary>
        private static bool bStart = false;
        /// <summary>
        /// Last known image size, 752 by 480 until m_Engine_Image records the size of a received
        /// image; read by GetImageSize.
        /// </summary>
        private int nImageWidth;
        private int nImageHeight;
        /// <summary>
        /// Shared reply slot: most handlers write their result here and the waiting methods poll
        /// until it is non-empty, so each request clears it before starting.
        /// </summary>
        protected string strData = "";
        /// <summary>
        /// Progress callbacks built from caller-supplied function pointers in GetImage and
        /// FlashDevice; null when the caller passed none, and checked for null before each call.
        /// </summary>
        protected SetRange mSetRange;
        protected SetPos mSetPos;
        /// <summary>
        /// Position in the AutoConnect search, kept between calls: an index into the caller's port
        /// list and an index into mBaudRates.
        /// </summary>
        protected int mAutoConnectPortIdx;
        protected int mAutoConnectBaudIdx;
        /// <summary>
        /// Firmware file name stored by FlashDevice for ProcDispatch_Flash to read on the worker
        /// thread.
        /// </summary>
        private string strFirmware;
        /// <summary>
        /// Outcome of a flash. It is cleared when a flash starts and set by ProcDispatch_Flash, by
        /// the success status or by the failure handler. FlashDevice decides pass or fail from it
        /// alone.
        /// </summary>
        protected bool bFlashSuccess;

        //For the connection
        protected string strPort;
        /// <summary>
        /// Filled by Connect from its parameter string: nPort is the number after "COM" and
        /// nBaudRate the second field.
        /// </summary>
        protected int nPort;
        protected int nBaudRate;
        protected string strConnectString;

        /// <summary>
        /// Decoded text kept when it is not forwarded to subscribers; TriggerAndWait and
        /// ReadBytesFromDevice clear it and poll for it.
        /// </summary>
        private string strBarcode;

        /// <summary>
        /// Set by SendCommand just before a parameter or capabilities request. The matching handler
        /// records a reply only while its flag is set and then clears it, which ends SendCommand's
        /// wait.
        /// </summary>
        private bool waitingForParam = false;
        private bool waitingForCapabilities = false;

        /// <summary>
        /// Backing delegate for the DataReceived event, swapped atomically by the event's add and
        /// remove accessors.
        /// </summary>
        private MelleRenEventHandler ReceivedData;

        /// <summary>
        /// Within this class only m_Engine_Version signals this event, so the other waits on it
        /// normally run their full 300 ms after the Reset that precedes them.
        /// </summary>
        internal System.Threading.AutoResetEvent haveResp = new AutoResetEvent(false);
        #endregion Members



        /// <summary>
        /// Rates tried by AutoConnect in this order, from 115200 down to 9600; advancing
        /// mAutoConnectBaudIdx moves to the next lower rate.
        /// </summary>
        protected string[] mBaudRates = new string[] { "115200", "57600", "38400", "19200", "9600" };

        /// <summary>
        /// Sets the default image size and enables forwarding, then creates the engine and
        /// subscribes every handler before any connect, so replies to later calls reach the
        /// handlers.
        /// </summary>
        public CSSIProtocol(TDeviceType deviceType)
        {
            this.mType = deviceType;
            nImageWidth = 752;
            nImageHeight = 480;
            bEnableDataReceived = true;

            //data
            strData = "";
            // The AutoConnect search starts at the first port and the first rate in mBaudRates.
            mAutoConnectPortIdx = 0;
            mAutoConnectBaudIdx = 0;
            m_Engine = new IxviRio.SsiEngine();
            m_Engine.Decode += new EventHandler(m_Engine_Decode);
            m_Engine.Image += new EventHandler(m_Engine_Image);
            m_Engine.Version += new EventHandler(m_Engine_Version);
            m_Engine.Params += new EventHandler(m_Engine_Params); 
            m_Engine.FirmwareUpdateProgress += new IxviRio.SsiEngine.ProgressDelegate(m_Engine_FirmwareUpdateProgress);
            m_Engine.FirmwareUpdateFailed += new IxviRio.SsiEngine.ProgressDelegate(m_Engine_FirmwareUpdateFailed);
            m_Engine.onAck += new IxviRio.SsiEngine.StatusMsgDelegate(m_Engine_onAck);
            m_Engine.TransferProgress += new IxviRio.SsiEngine.ProgressDelegate(m_Engine_TransferProgress);
            m_Engine.Capabilities += new EventHandler(m_Engine_Capabilities);
            m_Engine.OnError += new SsiEngine.StatusMsgDelegate(m_Engine_OnError);

            // One worker for the life of the object; the request methods attach and detach their
            // handlers on it.
            ProcDispatch = new System.ComponentModel.BackgroundWorker();

            // The saved flag is static, so constructing a new instance resets it for all
            // instances.
            bOldEnableDataReceived = true;
        }

        /// <summary>
        /// Any engine error turns the pending reply into "[NAK]". That also ends whichever polling
        /// loop is waiting on strData, such as Connect's or FlashDevice's.
        /// </summary>
        private void m_Engine_OnError(string msg)
        {
            strData = "[NAK]";
        }

        /// <summary>
        /// Records the capability text only while SendCommand has a capabilities request pending;
        /// clearing the flag afterwards ends that wait, and capability events at other times are
        /// dropped.
        /// </summary>
        private void m_Engine_Capabilities(object sender, EventArgs e)
        {
            if (waitingForCapabilities)
            {
                // The engine passes CapabilitiesData as the EventArgs; a different type throws
                // here, and this handler does not catch it.
                CapabilitiesData data = (CapabilitiesData)e;

                strData = data.Capabilities;

                waitingForCapabilities = false;
            }
        }

        /// <summary>
        /// Acknowledgement text becomes the reply. Connect waits for strData to become non-empty,
        /// so the first ack after connecting ends its wait; an ack during FlashDevice's wait ends
        /// that wait too.
        /// </summary>
        private void m_Engine_onAck(string msg)
        {
            strData = msg;
        }

        /// <summary>
        /// Handles both progress counts and status codes from a firmware update. With both counts
        /// nonzero it reports a percentage, e.g. 512 of 2048 gives 51200 / 2048 = 25. Otherwise
        /// nExpected is read as a status whose text is appended to strDbg. Only the success status
        /// writes strData, which ends FlashDevice's wait; other statuses, FW_OPERATION_FAILED
        /// included, only add text to the log.
        /// </summary>
        private void m_Engine_FirmwareUpdateProgress(int nTotal, int nExpected)
        {
            try
            {
                int percentage;

                string strPassFail = "";

                if (nExpected != 0 && nTotal != 0)
                {
                    // Integer division truncates, so 1000 of 3000 gives 33. The multiply comes
                    // first, so an nTotal above 21 474 836 makes nTotal * 100 exceed the int
                    // range.
                    percentage = (nTotal * 100) / nExpected;
                    // Percentages are forwarded only after a start status has set bStart, and only
                    // when the caller supplied callbacks.
                    if (bStart && mSetPos != null)
                        mSetPos(percentage);
                }
                // A status message carries its code in nExpected with nTotal 0.
                else switch ((IxviRio.SsiEngine.FirmwareUpdateStatus)nExpected)
                {
                    // Success sets bFlashSuccess and publishes the log so far as the reply, which
                    // ends FlashDevice's loop with a pass.
                    case IxviRio.SsiEngine.FirmwareUpdateStatus.FW_UPDATE_SUCCESS:
                        strPassFail = "FW Update Success ";
                        bFlashSuccess = true;
                        strDbg += strPassFail;
                        strData = strDbg;
                        break;
                    // Only logged; strData stays empty, so FlashDevice keeps waiting for another
                    // reply.
                    case IxviRio.SsiEngine.FirmwareUpdateStatus.FW_OPERATION_FAILED:
                        strPassFail = "FW Update Failed ";
                        break;
                    // Arms progress reporting for this update and any later one, since nothing in
                    // this class clears bStart.
                    case IxviRio.SsiEngine.FirmwareUpdateStatus.FW_STARTING_UPDATE:
                        strPassFail = "Starting update ";
                        bStart = true;
                        break;
                    case IxviRio.SsiEngine.FirmwareUpdateStatus.FW_LINK_BAUD_ADJUSTED:
                        strPassFail = "Buad rate adjusted ";
                        break;
                    case IxviRio.SsiEngine.FirmwareUpdateStatus.FW_SWITCHED2UPDATEMODE:
                        strPassFail = "Switch to firmware update mode ";
                        break;
                    case IxviRio.SsiEngine.FirmwareUpdateStatus.FW_COMMPORT_OPEN_SUCCESS:
                        strPassFail = "COM port open success ";
                        break;
                    case IxviRio.SsiEngine.FirmwareUpdateStatus.FW_VALID_CHECKSUM:
                        strPassFail = "Valid checksum ";
                        break;
                    case IxviRio.SsiEngine.FirmwareUpdateStatus.FW_FILE_OPEN_SUCCESS:
                        strPassFail = "FW file open ";
                        break;
                } 
                // Appends the status text; an unlisted code leaves strPassFail empty and the log
                // unchanged.
                strDbg += strPassFail;                
            }
            catch (Exception ex)
            {
                // An exception publishes the log plus the message as the reply, which ends
                // FlashDevice's wait without changing bFlashSuccess.
                strData = strDbg + ex.Message;
            }
        }

        /// <summary>
        /// Maps the engine's failure code to a fixed message, with unknown codes giving "Unexpected
        /// error", and publishes it followed by the accumulated log. For example, TX_FAIL after a
        /// log of "FW file open Valid checksum " gives "FW update error:TX_FAILFW file open Valid
        /// checksum ", with no separator. The non-empty strData ends FlashDevice's wait, and
        /// FlashDevice then skips its own abort.
        /// </summary>
        private void m_Engine_FirmwareUpdateFailed(int nTotal, int nExpected)
        {
            try
            {
                string strPassFail;
                switch ((SsiEngine.FirmwareUpdateStatus)nExpected)
                {                    
                    case SsiEngine.FirmwareUpdateStatus.FILE_OPEN_FAIL:
                        strPassFail = "FW update error:FILE_OPEN_FAIL";
                        break;
                    case SsiEngine.FirmwareUpdateStatus.INVALID_CHECKSUM:
                        strPassFail = "FW update error:INVALID_CHECKSUM";
                        break;
                        
                    case SsiEngine.FirmwareUpdateStatus.COM_PORT_FAIL:
                        strPassFail = "FW update error:COM_PORT_FAIL";
                        break;
                    case SsiEngine.FirmwareUpdateStatus.FW_UPDATE_MODE_FAIL:
                        strPassFail = "FW update error:FW_UPDATE_MODE_FAIL";
                        break;
                    case SsiEngine.FirmwareUpdateStatus.PROG_COM_PORT_FAIL:
                        strPassFail = "FW update error:PROG_COM_PORT_FAIL";
                        break;

                    case SsiEngine.FirmwareUpdateStatus.FILE_READ_FAIL:
                        strPassFail = "FW update error:FILE_READ_FAIL";
                        break;
                    case SsiEngine.FirmwareUpdateStatus.TX_FAIL:
                        strPassFail = "FW update error:TX_FAIL";
                        break;
                    case SsiEngine.FirmwareUpdateStatus.RX_FAIL:
                        strPassFail = "FW update error:RX_FAIL";
                        break;
                    case SsiEngine.FirmwareUpdateStatus.INVALID_REC:
                        strPassFail = "FW update error:INVALID_REC";
                        break;
                    case SsiEngine.FirmwareUpdateStatus.FW_UPDATE_FAILED_SCN:
                        strPassFail = "FW update error:FW_UPDATE_FAILED_SCN";
                        break;
                    case SsiEngine.FirmwareUpdateStatus.FW_UPDATE_ABORTED:
                        strPassFail = "FW update error:FW_UPDATE_ABORTED";
                        break;
                    case SsiEngine.FirmwareUpdateStatus.FW_UPDATE_INPROGRESS:
                        strPassFail = "FW update error:FW_UPDATE_INPROGRESS";
                        break;
                    case SsiEngine.FirmwareUpdateStatus.FW_ABORT_FAILED:
                        strPassFail = "FW update error:FW_ABORT_FAILED";
                        break;
                    case SsiEngine.FirmwareUpdateStatus.FW_UPDATE_FAILED:
                        strPassFail = "FW update error:FW_UPDATE_FAILED";
                        break;
                    default:
                        strPassFail = "FW update error:Unexpected error";
                        break;
                }

                strData = strPassFail + strDbg;

                //abort the flash
                bFlashSuccess = false;
                // The same failure text also goes to DataReceived subscribers when forwarding is
                // enabled.
                mSerialPort_DataReceived(strData);
            }
            catch (Exception ex)
            {
                strData = ex.Message + strDbg;
            }
        }

        /// <summary>
        /// Reports transfer progress as a whole percentage of nExpected, e.g. 300 of 1200 gives 25;
        /// nothing is reported when the caller supplied no callbacks.
        /// </summary>
        void m_Engine_TransferProgress(int nTotal, int nExpected)
        {
            int percentage;
            percentage = (nTotal * 100) / nExpected;
            if (mSetPos != null)
                mSetPos(percentage);
        }

        /// <summary>
        /// Prefixes engine status text with "Status: " and forwards it under the same conditions as
        /// decodes: subscribers present and forwarding enabled.
        /// </summary>
        protected void m_Engine_OnStatus(string msg)
        {
            if (ReceivedData != null && bEnableDataReceived)
            {
                ReceivedData("Status: " + msg);
            }
        }

        #region Private

        /// <summary>
        /// Writes the first nLength bytes as two uppercase hex digits each after "0x". For example,
        /// {0x01, 0xAB} with nLength 2 gives "0x01AB", and nLength 0 gives just "0x". An nLength
        /// larger than the array throws IndexOutOfRangeException.
        /// </summary>
        private string ConvertByteToHexString(byte[] data, int nLength)
        {
            string strRetVal = "0x";
           for (int i = 0; i < nLength; i++)
            {
                byte value = data[i];
                strRetVal += value.ToString("X2");
            }
            return strRetVal;
        }

        /// <summary>
        /// Formats a parameter reply only while SendCommand is waiting for one. For example, ID
        /// 0x1F with value {0x02} gives "Parameter: 0x1F and the value: 0x02" plus a newline. The
        /// flag is cleared even after a failure, so SendCommand returns either the text or "[NAK]".
        /// </summary>
        void m_Engine_Params(object sender, EventArgs e)
        {
            if (waitingForParam)
            {
                try
                {
                    ParamData prm = (ParamData)e;
                    byte[] byteArrayValue = prm.ParamValue;

                    strData = "Parameter: 0x" + prm.ParamID.ToString("X") + " and the value: " + ConvertByteToHexString(byteArrayValue, byteArrayValue.Length) + Environment.NewLine;
                }
                catch
                {
                    // A wrong EventArgs type or a missing value lands here, so SendCommand returns
                    // "[NAK]" instead of timing out.
                    strData = "[NAK]";
                }
                waitingForParam = false;
            }
        }


        /// <summary>
        /// Builds a two-line reply from the version data and signals haveResp. This ends both
        /// ProcDispatch_GetVersion's 300 ms wait and GetVersion's poll on strData.
        /// </summary>
        void m_Engine_Version(object sender, EventArgs e)
        {
            VersionData ver = (VersionData)e;
            strData = "Software Revision : " + ver.SoftwareRevision + Environment.NewLine;
            strData += "Board Type : " + ver.BoardType + Environment.NewLine;
            haveResp.Set();
        }

        /// <summary>
        /// Stores the delivered image and records its format in Tag for GetImage to check. It also
        /// updates the size reported by GetImageSize and moves the progress bar to 100.
        /// </summary>
        void m_Engine_Image(object sender, EventArgs e)
        {
            //call back function when image is ready
            IxviRio.ImageData img = (IxviRio.ImageData)e;
            // Writing the static field ends GetImage's loop, which waits for mImage to become
            // non-null.
            mImage = img.Image;

            //C# don't have any api can get image format, use tag to save it 
            if (img.ImageType == IxviRio.SSIImageTypes.Bmp)
                mImage.Tag = "BMP";
            else if (img.ImageType == IxviRio.SSIImageTypes.Jpeg)
                mImage.Tag = "JPG";

            // Later GetImageSize calls report these dimensions instead of the 752 by 480 defaults.
            nImageWidth = mImage.Width;
            nImageHeight = mImage.Height;

            if (mSetPos != null)
                mSetPos(100);
        }

        /// <summary>
        /// Routes a decode either to DataReceived subscribers or into strBarcode. It goes to
        /// strBarcode when there are no subscribers or forwarding is off, and never to both.
        /// </summary>
        void m_Engine_Decode(object sender, EventArgs e)
        {
            DecodeData data = (DecodeData)e; //it's ok since the event give us a DecodeData

            if (ReceivedData != null && bEnableDataReceived == true)
            {
                ReceivedData(data.Text);
            }
            else
            {
                strBarcode = data.Text;
            }
        }

        /// <summary>
        /// Forwards text to DataReceived subscribers only when there are any and forwarding is
        /// enabled; otherwise the text is dropped.
        /// </summary>
        private void mSerialPort_DataReceived(string strArgs)
        {
            if (ReceivedData != null && bEnableDataReceived == true)
            {
                ReceivedData(strArgs);
            }
        }
        #endregion Private
        #region Public

        /// <summary>
        /// Connect to the device
        /// </summary>
        /// <param name="strParams">such as: COM1,115200,N,8,1</param>
        /// <param name="Results">if has error,return an error string</param>
        /// <returns>true==success, false==fail</returns>
        public virtual bool Connect(string strParams, ref string Results)
        {
            // Parses strParams, opens the engine link, then waits up to 10 seconds for the first
            // reply. For example, "com3,115200,N,8,1" becomes "COM3 115200 N 8 1", giving nPort 3
            // and nBaudRate 115200. True means the engine reported a connection, whether or not a
            // reply arrived. A malformed string or an engine exception returns false and leaves
            // Results unchanged.
            bool Result = false;

            try
            {
                strParams = strParams.Replace(',', ' ');
                strParams = strParams.ToUpper();
                string[] portArgs = strParams.Split(' ');
                // Substring(3) drops the "COM" prefix. A name of three characters or fewer, or a
                // non-numeric remainder, throws, and the catch turns that into false.
                nPort = Convert.ToInt32(portArgs[0].Substring(3));//COMX
                strPort = portArgs[0];
                nBaudRate = Convert.ToInt32(portArgs[1]);

                // Cleared before connecting so the wait below ends only on a reply that arrives
                // after this point.
                strData = "";

                Result = m_Engine.Connect(nPort, nBaudRate);
                strConnectString = strParams;
                if (Result == true)
                {
                    int initialTime;

                    initialTime = Environment.TickCount;
                    // Compares elapsed ticks, so the 10 000 ms limit holds across a TickCount
                    // wraparound; any handler that writes strData, such as an ack or an error,
                    // ends the wait early.
                    while (strData == "" && ((Environment.TickCount - initialTime) < (10000)))
                    {
                        //Let the events process
                        Application.DoEvents();
                        Thread.Sleep(100);
                    }
                    // Appends rather than replaces, so text already in Results is kept; an empty
                    // Results becomes "Opened:COM3 115200 N 8 1".
                    Results = Results + "Opened:" + strParams;
                }
            }
            catch
            {
                Result = false;
            }

            return Result;
        }

        /// <summary>
        /// Disconnect from device
        /// </summary>
        /// <param name="Results">if has any error,return an error string</param>
        /// <returns></returns>
        public virtual bool Disconnect(ref string Results)
        {
            // Reports "Disconnected" and true whenever the engine call returns; an exception
            // returns its message with false.
            try
            {
                m_Engine.DisConnect();
                Results = "Disconnected";

                return true;
            }
            catch (Exception ex)
            {
                Results = "Exception: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// AutoConnectDevice
        /// </summary>
        /// <param name="sParams">input string which contains all com ports,such as:"COM1 COM5 COM6 COM7"</param>
        /// <param name="sResults"></param>
        /// <returns></returns>
        public TAutoConnectState AutoConnect(string sParams, ref string sResults)
        {
            // Each call tries one port and rate and returns a state telling the caller whether to
            // call again. For "COM3 COM4", calls 1 to 5 try COM3 at each rate from 115200 down to
            // 9600, and calls 6 to 10 try COM4 the same way. The tenth failure resets both indices
            // and returns AUTOCONNECT_FAILED. A success returns AUTOCONNECT_COMPLETE and leaves
            // the indices as they were.
            string sTempParams = "";
            int baudRateLength = mBaudRates.Length;

            try
            {
                // Commas become spaces so "COM3,COM4" and "COM3 COM4" split alike. A comma
                // followed by a space yields an empty entry, which Connect rejects, and it uses up
                // five calls.
                sParams = sParams.Replace(',', ' ');
                sParams = sParams.ToUpper();
                string[] portArgs = sParams.Split(' ');

                try
                {
                    // Builds a string in Connect's format, e.g. "COM3,115200,NONE,8,1"; Connect
                    // reads only the port and the rate from it.
                    sTempParams = portArgs[mAutoConnectPortIdx] + "," + mBaudRates[mAutoConnectBaudIdx] + ",NONE,8,1";//default is USB
                   
                    if (Connect(sTempParams, ref sResults) == true)
                    {
                        return TAutoConnectState.AUTOCONNECT_COMPLETE;
                    }
                    else if (mAutoConnectBaudIdx < (baudRateLength - 1))
                    {
                        //higher baudrate
                        mAutoConnectBaudIdx++;                        
                        return TAutoConnectState.AUTOCONNECT_TRYAGAIN;
                    }
                    else
                    {
                        // After the last rate, the rate index restarts so the next port is tried
                        // from 115200.
                        mAutoConnectBaudIdx = 0;//init
                        if(mAutoConnectPortIdx < (portArgs.Length-1))
                        {
                            mAutoConnectPortIdx++;//try next port
                            return TAutoConnectState.AUTOCONNECT_TRYAGAIN;
                        }
                        mAutoConnectPortIdx = 0;//init                        
                        return TAutoConnectState.AUTOCONNECT_FAILED;
                    }
                }
                catch (Exception ex)
                {
                    // An inner failure, such as a port index past the end of a shorter port list,
                    // falls through to the "AutoConnect Failed" TRYAGAIN return below rather than
                    // FAILED, with both indices reset so the next call starts from the first port.
                    sParams = ex.Message;
                    mAutoConnectPortIdx = 0;
                    mAutoConnectBaudIdx = 0;
                }
            }
            catch (Exception ex)
            {
                // A failure while splitting the input, such as a null sParams, ends the search at
                // once with FAILED and does not reset the indices.
                sResults = "Device AutoConnect Exception For: " + sParams + "\r\n" + ex.Message;
                return TAutoConnectState.AUTOCONNECT_FAILED;
            }
            // Reached only through the inner catch; the caller is told to try again, starting from
            // the first port.
            sResults = "AutoConnect Failed";
            return TAutoConnectState.AUTOCONNECT_TRYAGAIN;
        }
        #endregion

        #region background procedures
        /// <summary>
        /// Runs on the worker thread: resets haveResp, asks for the version and waits up to 300 ms
        /// for m_Engine_Version to signal. GetVersion itself polls strData, not this event.
        /// </summary>
        private void ProcDispatch_GetVersion(object sender, DoWorkEventArgs e)
        {
            haveResp.Reset();
            m_Engine.TransmitVersion();
            haveResp.WaitOne(300, false);
        }
        /// <summary>
        /// Same pattern for a trigger pull, with exceptions swallowed. No handler in this class
        /// signals haveResp on a decode, so the wait lasts 300 ms unless a version reply arrives.
        /// </summary>
        private void ProcDispatch_TriggerWait(object sender, DoWorkEventArgs e)
        {
            try
            {
                haveResp.Reset();
                m_Engine.PullTrigger();
                haveResp.WaitOne(300, false);
            }
            catch { }
        }

        /// <summary>
        /// Background counterpart of SendCommand with the same parsing, but results go only to
        /// strData and nothing waits for replies. Its request paths set neither waitingForParam nor
        /// waitingForCapabilities. The Params and Capabilities handlers therefore record a reply
        /// here only if SendCommand has one pending.
        /// </summary>
        private void ProcDispatch_Param(object sender, DoWorkEventArgs e)
        {    
            try
            {
                haveResp.Reset();

                // The worker argument must be the command as hex text; a non-string argument
                // throws and ends as "[NAK]".
                string strInput = (string)e.Argument;
                int nLength, i;

                byte bValue;

                System.Text.Encoding ascii = new ASCIIEncoding();

                byte[] ASCIIbyteArray;
                ASCIIbyteArray = ascii.GetBytes(strInput);

                byte bCommand = MelleRenUtil.ConvertAsciiToHex(ASCIIbyteArray[0], ASCIIbyteArray[1]);

                byte[] outArray = new byte[ASCIIbyteArray.Length];

                // A set command needs the command pair and at least two payload pairs, six
                // characters.
                if (bCommand == 0xC6)//set command
                {
                    if (ASCIIbyteArray.Length < 6)
                        return;

                    // Each two characters after the command pair give one byte, and an odd last
                    // character is ignored; e.g. 11 characters give (11 - 2) / 2 = 4 bytes.
                    nLength = (ASCIIbyteArray.Length - 2) / 2;

                    for (i = 0; i < nLength; i++)
                        outArray[i] = MelleRenUtil.ConvertAsciiToHex(ASCIIbyteArray[i * 2 + 2], ASCIIbyteArray[i * 2 + 3]);

                    // When the first payload byte is 0xF5, zeros are appended so the count becomes
                    // even, growing by one or two: 3 bytes become 4, and 2 become 4. outArray
                    // holds one byte per input character, so there is room for them.
                    if (outArray[0] == 0xF5)
                    {
                        if ((nLength % 2) != 0)
                        {
                            outArray[nLength] = (byte)0;
                            nLength++;
                        }
                        else
                        {
                            outArray[nLength] = (byte)0;
                            outArray[nLength + 1] = (byte)0;
                            nLength += 2;
                        }

                    }

                    // Only a rejected set is reported; an accepted one leaves strData as it was.
                    if (!m_Engine.SetParam(outArray, nLength))
                        strData = "[NAK]";
                }
                else if (bCommand == 0xC7)//request command
                {
                    // A request needs at least one parameter pair after the command pair, four
                    // characters.
                    if (ASCIIbyteArray.Length < 4)
                        return;

                    nLength = (ASCIIbyteArray.Length - 2) / 2;

                    for (i = 0; i < nLength; i++)
                        outArray[i] = MelleRenUtil.ConvertAsciiToHex(ASCIIbyteArray[i * 2 + 2], ASCIIbyteArray[i * 2 + 3]);

                    m_Engine.RequestParameters(outArray, nLength);
                }
                else
                {
                    // Every other command defaults to "[ACK]"; the branches below overwrite it
                    // only for capabilities and unknown commands.
                    strData = "[ACK]";
                    //OP_SOUND_BEEP = 230,
                    if (bCommand == 0xE6)
                    {
                        // Without an argument pair the tone value is 0; otherwise the third and
                        // fourth characters give the tone byte.
                        if (ASCIIbyteArray.Length < 4)
                            m_Engine.SoundBeeper(0);
                        else
                            m_Engine.SoundBeeper(MelleRenUtil.ConvertAsciiToHex(ASCIIbyteArray[2], ASCIIbyteArray[3]));//Sound a specified tone pattern at full volume
                    }
                    //OP_AIM_ON = 197,
                    else if (bCommand == 0xC5)
                    {
                        m_Engine.AimOn();
                    }
                    //OP_AIM_OFF = 196,
                    else if (bCommand == 0xC4)
                    {
                        m_Engine.AimOff();
                    }
                    else if (bCommand == 0xE7)//LED on
                    {
                        // The LED value likewise defaults to 0 when no argument pair follows the
                        // command.
                        if (ASCIIbyteArray.Length < 4)
                            bValue = 0;
                        else
                            bValue = MelleRenUtil.ConvertAsciiToHex(ASCIIbyteArray[2], ASCIIbyteArray[3]);

                        m_Engine.LedOn(bValue);
                    }
                    else if (bCommand == 0xE8)//LED off
                    {
                        if (ASCIIbyteArray.Length < 4)
                            bValue = 0;
                        else
                            bValue = MelleRenUtil.ConvertAsciiToHex(ASCIIbyteArray[2], ASCIIbyteArray[3]);

                        m_Engine.LedOff(bValue);
                    }
                    else if (bCommand == 0xEA)//disable scanning
                    {
                        m_Engine.EnableScanner(false);
                    }
                    else if (bCommand == 0xE9)//enable scanning
                    {
                        m_Engine.EnableScanner(true);
                    }
                    else if (bCommand == 0xEB)//low power
                    {
                        m_Engine.EnterLowPowerMode();
                    }
                    else if (bCommand == 0xD3)//capabilities
                    {
                        // Clears the reply so a capabilities answer can fill it, though the
                        // handler writes it only while SendCommand is waiting.
                        strData = "";
                        m_Engine.RequestScannerCapabilities();
                    }
                    else
                    {
                        // An unrecognised command is answered with "[ENQ]" without contacting the
                        // device.
                        strData = "[ENQ]";
                    }
                }
                // A fixed pause of up to 300 ms after the command is sent.
                haveResp.WaitOne(300, false);
            }
            catch
            {
                // Any exception, including an input shorter than two characters, becomes "[NAK]".
                strData = "[NAK]";
            }
        }

        /// <summary>
        /// Requests a snapshot; if the engine reports the operation as not completed, it waits 300
        /// ms and pulls the trigger. The image itself arrives later through m_Engine_Image, which
        /// GetImage waits for.
        /// </summary>
        private void ProcDispatch_GetImage(object sender, DoWorkEventArgs e)
        {
            try
            {
                int ret = m_Engine.SnapShot();
                if (ret == (int)SsiEngine.Status.OPERATION_NOT_COMPLETED)
                {
                    Thread.Sleep(300);
                    m_Engine.PullTrigger();
                }
            }
            catch { }
        }

        /// <summary>
        /// Runs the firmware update on the worker thread with the window handle passed by
        /// FlashDevice and the file name in strFirmware. It then publishes "[ACK]", or "Error: "
        /// with the engine's return code, and either one ends FlashDevice's wait.
        /// </summary>
        private void ProcDispatch_Flash(object sender, DoWorkEventArgs e)
        {
            try
            {
                IntPtr hwndSet = (IntPtr)e.Argument;
                // Cleared first, so only a NO_ERROR return or a success status marks this flash as
                // passed.
                bFlashSuccess = false;
                int ret = m_Engine.UpdateFirmware(hwndSet, strFirmware);
                if (ret == (int)SsiEngine.Status.NO_ERROR)
                {
                    strData = "[ACK]";
                    bFlashSuccess = true;
                }
                else
                    strData = "Error: " + ret;
            }
            catch (Exception ex)
            {
                strData = ex.Message; 
            }
        }

        #endregion 

        #region IDevice
        /// <summary>
        /// Get the device's version number
        /// </summary>
        /// <param name="sResults">Result,such as "1.12.0.0"</param>
        /// <returns></returns>
        public bool GetVersion(ref string sResults)
        {
            // Returns false with sResults untouched when no scanner is connected. Otherwise it
            // returns true even after a timeout, with "Failed to get version" as the text. It
            // waits up to 3000 ms, polling every 100 ms, for m_Engine_Version to fill strData.
            try
            {               
                bool Result = false;
                if (m_Engine.ScannerConnected)
                {
                    const int nTimeout = 3000;
                    int initialTime = Environment.TickCount;

                    //Start Time
                    strData = "";
                    // The handler is attached only for this call and removed after the wait,
                    // because the worker runs every attached handler each time it starts.
                    ProcDispatch.DoWork += new DoWorkEventHandler(ProcDispatch_GetVersion);
                    // Throws if the worker is still busy with an earlier request; the catch turns
                    // that into false.
                    ProcDispatch.RunWorkerAsync();

                    do//wait time out
                    {
                        //Let the events process
                        Application.DoEvents();
                        Thread.Sleep(100);

                    } while (strData == "" && ((Environment.TickCount - initialTime) < nTimeout));

                    //Finish
                    sResults = strData;
                    // An empty reply means the timeout passed; any non-empty reply, including
                    // "[NAK]" from an error, is returned as is.
                    if (strData == "")
                        sResults = "Failed to get version";

                    ProcDispatch.DoWork -= new DoWorkEventHandler(ProcDispatch_GetVersion);

                    Result = true;
                }
                return Result;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Get device type
        /// </summary>
        /// <returns></returns>
        public TDeviceType GetDeviceType()
        {
            return this.mType;
        }

        /// <summary>
        /// Software trigger ON
        /// </summary>
        /// <returns></returns>
        public bool Trigger()
        {
            //Enable Trigger

            if (m_Engine.PullTrigger() < 0)
                return false;

            // Any non-negative engine status counts as success.
            return true;
        }

        /// <summary>
        /// Software trigger OFF
        /// </summary>
        /// <returns></returns>
        public bool UnTrigger()
        {
            //Disable Trigger
            if (m_Engine.ReleaseTrigger() < 0)
                return false;

            return true;
        }

        /// <summary>
        /// Trigger imager and return read data
        /// </summary>
        /// <param name="lTimeout">Timeout value</param>
        /// <param name="strResults">decode data</param>
        /// <returns></returns>
        public bool TriggerAndWait(ulong lTimeout, ref string strResults)
        {
            // Pulls the trigger and waits up to lTimeout milliseconds, polling every 50 ms, for a
            // decode. Forwarding is switched off meanwhile, so m_Engine_Decode stores the text in
            // strBarcode instead of passing it to subscribers. Returns true whenever a scanner is
            // connected, with an empty strResults on timeout, and false when none is connected.
            try
            {
                bool Result = false;
                if (m_Engine.ScannerConnected)
                {
                    // Cleared so only a decode arriving during this call ends the wait.
                    strBarcode = "";//keep the varible

                    //Start Time
                    int initialTime = Environment.TickCount;

                    //Enable Trigger
                    bOldEnableDataReceived = bEnableDataReceived;
                    // Forces decodes into strBarcode; the previous setting is kept in the static
                    // bOldEnableDataReceived and restored below.
                    bEnableDataReceived = false;
                    m_Engine.PullTrigger();

                    // Runs at least once. The ulong timeout is cast to int, so a value above
                    // int.MaxValue wraps and can end the wait after the first pass.
                    do//wait time out
                    {
                        //Let the events process
                        Application.DoEvents();
                        Thread.Sleep(50);

                    } while (strBarcode == "" && ((Environment.TickCount - initialTime) < (int)lTimeout));

                    //Finish
                    strResults = strBarcode;
                    // Restores the earlier forwarding setting before returning, so later decodes
                    // reach subscribers again if they did before.
                    bEnableDataReceived = bOldEnableDataReceived;
                    // With no decode by the timeout, the trigger is released.
                    if (strResults == "")
                        UnTrigger();

                    Result = true;
                }
                return Result;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Send command to Device
        /// </summary>
        /// <param name="nTimeoutInMs">Timeout value</param>
        /// <param name="sResults">Command to be send</param>
        /// <returns></returns>
        public bool SendCommand(string sCommand, int nTimeoutInMs, ref string sResults)
        {
            // Parses sCommand as hex text, two characters per byte, with the first pair selecting
            // the operation, and runs it synchronously. Parameter and capabilities requests wait
            // up to nTimeoutInMs for a reply and return true with it, or false on timeout. Other
            // commands return true only when the result is "[ACK]" or "[NAK]". A set shorter than
            // six characters or a request shorter than four returns false with sResults unchanged.
            int maxTime = Environment.TickCount+nTimeoutInMs;

            try
            {
                haveResp.Reset();

                int nLength, i;

                byte bValue;

                //arguent in HEX
                System.Text.Encoding ascii = new ASCIIEncoding();

                byte[] ASCIIbyteArray;                
                ASCIIbyteArray = ascii.GetBytes(sCommand);

                // A command shorter than two characters throws here; the catch reports "[NAK]",
                // and the method then returns true.
                byte bCommand = MelleRenUtil.ConvertAsciiToHex(ASCIIbyteArray[0], ASCIIbyteArray[1]);

                byte[] outArray = new byte[ASCIIbyteArray.Length];

                if (bCommand == 0xC6)//set command
                {
                    if (ASCIIbyteArray.Length < 6)
                        return false;

                    // Payload bytes follow the command pair, two characters each: a 10-character
                    // command gives (10 - 2) / 2 = 4 bytes, and a trailing odd character is
                    // dropped.
                    nLength = (ASCIIbyteArray.Length - 2) / 2;

                    for (i = 0; i < nLength; i++)
                        outArray[i] = MelleRenUtil.ConvertAsciiToHex(ASCIIbyteArray[i * 2 + 2], ASCIIbyteArray[i * 2 + 3]);
                    
                    // Padding as in ProcDispatch_Param: with a first byte of 0xF5, an odd count
                    // gets one zero and an even count two, so 3 bytes are sent as 4, and 2 as 4.
                    if (outArray[0] == 0xF5)
                    {
                        if ((nLength % 2) != 0)
                        {
                            outArray[nLength] = (byte)0;
                            nLength++;
                        }
                        else
                        {
                            outArray[nLength]=(byte)0;
                            outArray[nLength + 1] = (byte)0;
                            nLength += 2;
                        }
                        
                    }

                    // The engine's boolean answer decides between ACK and NAK; either one makes
                    // the method return true.
                    if (m_Engine.SetParam(outArray, nLength))
                        sResults = "[ACK]";
                    else
                        sResults = "[NAK]";
                }
                else if (bCommand == 0xC7)//request command
                {
                    if (ASCIIbyteArray.Length < 4)
                        return false;

                    nLength = (ASCIIbyteArray.Length - 2) / 2;

                    for (i = 0; i < nLength; i++)
                        outArray[i] = MelleRenUtil.ConvertAsciiToHex(ASCIIbyteArray[i * 2 + 2], ASCIIbyteArray[i * 2 + 3]);


                    // The flag is set and strData cleared before sending, so m_Engine_Params
                    // records only the reply to this request.
                    waitingForParam = true;
                    strData = "";
                    m_Engine.RequestParameters(outArray, nLength);


                    // Polls every 20 ms while processing window messages, until the handler clears
                    // the flag or the deadline, counted from the start of the call, passes.
                    while (waitingForParam && Environment.TickCount < maxTime)
                    {
                        Thread.Sleep(20);
                        Application.DoEvents();
                    }
                    // A reply later than the deadline counts as missing: false is returned and
                    // sResults is not changed.
                    if (Environment.TickCount > maxTime)
                        return false;
                    
                    // Holds the formatted parameter text, or "[NAK]" when the handler could not
                    // read the reply.
                    sResults = strData;
                    return true;
                }
                else
                {
                    // Fire-and-forget commands report "[ACK]" without waiting for the device's
                    // answer; only capabilities and unknown commands change it below.
                    sResults = "[ACK]";
                    //OP_SOUND_BEEP = 230,
                    if (bCommand == 0xE6)
                    {
                        // Without an argument pair the tone byte is 0; otherwise the third and
                        // fourth characters are converted.
                        if (ASCIIbyteArray.Length < 4)
                            m_Engine.SoundBeeper(0);
                        else
                            m_Engine.SoundBeeper(MelleRenUtil.ConvertAsciiToHex(ASCIIbyteArray[2], ASCIIbyteArray[3]));//Sound a specified tone pattern at full volume
                    }
                    //OP_AIM_ON = 197,
                    else if (bCommand == 0xC5)
                    {
                        m_Engine.AimOn();
                    }
                    //OP_AIM_OFF = 196,
                    else if (bCommand == 0xC4)
                    {
                        m_Engine.AimOff();
                    }
                    else if (bCommand == 0xE7)//LED on
                    {
                        // Without an argument pair the LED value is 0.
                        if (ASCIIbyteArray.Length < 4)
                            bValue = 0;
                        else
                            bValue = MelleRenUtil.ConvertAsciiToHex(ASCIIbyteArray[2], ASCIIbyteArray[3]);

                        m_Engine.LedOn(bValue);
                    }
                    else if (bCommand == 0xE8)//LED off
                    {
                        if (ASCIIbyteArray.Length < 4)
                            bValue = 0;
                        else
                            bValue = MelleRenUtil.ConvertAsciiToHex(ASCIIbyteArray[2], ASCIIbyteArray[3]);

                        m_Engine.LedOff(bValue);
                    }
                    else if (bCommand == 0xEA)//disable scanning
                    {
                        m_Engine.EnableScanner(false);
                    }
                    else if (bCommand == 0xE9)//enable scanning
                    {
                        m_Engine.EnableScanner(true);
                    }
                    else if (bCommand == 0xEB)//low power
                    {
                        m_Engine.EnterLowPowerMode();
                    }
                    else if (bCommand == 0xD3)//capabilities
                    {
                        // Same handshake as the parameter request: the flag lets
                        // m_Engine_Capabilities store the text, and clearing the flag ends the
                        // loop.
                        waitingForCapabilities = true;
                        strData = "";
                        m_Engine.RequestScannerCapabilities();

                        while (waitingForCapabilities && Environment.TickCount < maxTime)
                        {
                            Thread.Sleep(20);
                            Application.DoEvents();
                        }
                        if (Environment.TickCount > maxTime)
                            return false;

                        sResults = strData;
                        return true;
                    }
                    else
                    {
                        // An unrecognised command gets "[ENQ]", which the final check turns into a
                        // false return.
                        sResults = "[ENQ]";
                    }
                }
                // A fixed pause of up to 300 ms after a fire-and-forget command.
                haveResp.WaitOne(300, false);
            }
            catch
            {
                sResults = "[NAK]";
            }
            // Only ACK and NAK count as handled; "[ENQ]" returns false.
            if (sResults == "[ACK]" || sResults == "[NAK]")
                return true;
            return false;
        }

        /// <summary>
        /// Send command with bytes to imager,don't supported now
        /// </summary>
        /// <param name="sBytes"></param>
        /// <returns></returns>
        public bool SendBytesToDevice(string bCommand, int nTimeoutInMs, ref string sResults)
        {
            // Returns false without sending anything.
            bool Result = false;

            return Result;
        }

        /// <summary>
        /// Decide whether the returned image is black or white
        /// </summary>
        /// <param name="nSelection"></param>
        void setImageType(byte nSelection)
        {
            // Sends a three-byte parameter write: SsiDLL.EXTENDED_PARAMNUM,
            // SsiDLL.IMAGE_FILETYPE_PARAMNUM and the selection. The fourth array byte stays zero
            // and is not sent.
            byte[] tempArray=new byte[4];
            tempArray[0]= SsiDLL.EXTENDED_PARAMNUM;
            tempArray[1]= SsiDLL.IMAGE_FILETYPE_PARAMNUM;
            tempArray[2]= nSelection;
            tempArray[3]= (byte)0;

            m_Engine.SetParam(tempArray, 3);
            // Blocks the caller for 500 ms after the write, so the capture that follows starts
            // only after this delay; the SetParam result is not checked.
            System.Threading.Thread.Sleep(500);
        }


        /// <summary>
        /// Capture a picture and return the bitmap
        /// </summary>
        /// <param name="bmData"></param>
        /// <param name="bInvert"></param>
        /// <param name="nOrientation"></param>
        /// <returns></returns>
        public virtual bool GetImage(ref System.Drawing.Image bmData, TImageType imageType, bool bIsInverted, int nPictureID, IntPtr pSetRange, IntPtr pSetPos)
        {
            // Captures one image and returns it through bmData. The result is true only when the
            // delivered image's Tag matches the requested type. When no scanner is connected it
            // returns false and leaves bmData unchanged.
            try
            {
                bool Result = false;

                if (m_Engine.ScannerConnected)
                {
                    int initialTime, nTimeout;

                    // Both pointers must be non-zero to get progress callbacks; they are turned
                    // into delegates, set to position 0 and given a 0 to 100 range. Otherwise any
                    // callbacks left from a previous call are cleared.
                    if (pSetRange != System.IntPtr.Zero && pSetPos != System.IntPtr.Zero)
                    {
                        mSetRange = (SetRange)Marshal.GetDelegateForFunctionPointer(pSetRange, typeof(SetRange));
                        mSetPos = (SetPos)Marshal.GetDelegateForFunctionPointer(pSetPos, typeof(SetPos));
                        mSetPos(0);
                        mSetRange(0, 100);
                    }
                    else
                    {
                        mSetPos = null;
                        mSetRange = null;
                    }

                    if (imageType == TImageType.BITMAP)
                    {
                        // Chooses the format on the device before capturing; each call adds the
                        // 500 ms pause in setImageType.
                        setImageType(SsiDLL.BMP_FILE_SELECTION);//black/white,used for scaner with lastest firmware
                        // The timeout in milliseconds, compared against the tick count: about
                        // 1000 s for a bitmap and 100 s for JPEG.
                        nTimeout = 1000000;
                    }
                    else
                    {
                        setImageType(SsiDLL.JPEG_FILE_SELECTION);//jpeg,used for scaner with lastest firmware                        
                        nTimeout = 100000;
                    }
                    // Cleared so the loop below ends only on an image delivered after this point.
                    mImage = null;

                    //Start Time
                    initialTime = Environment.TickCount;
                    // Handler attached for this call only and removed after the loop, because the
                    // shared worker runs every attached handler.
                    ProcDispatch.DoWork += new DoWorkEventHandler(ProcDispatch_GetImage);
                    ProcDispatch.RunWorkerAsync();

                    do//wait time out
                    {

                        Application.DoEvents();
                        Thread.Sleep(100);

                    } while (mImage == null && ((Environment.TickCount - initialTime) < nTimeout));

                    //Finish                                        
                    ProcDispatch.DoWork -= new DoWorkEventHandler(ProcDispatch_GetImage);
                    bmData = null;
                    // Clearing mSetPos stops later progress events from calling the caller's
                    // callback after this method returns.
                    mSetPos = null;//try to not hang here :)
                    // bmData receives the image even when its format does not match. If no image
                    // arrived before the timeout, mImage is null, reading its Tag throws, and the
                    // catch returns false.
                    bmData = mImage;

                    //make sure it is what we wanted
                    if ((imageType == TImageType.BITMAP && (string)mImage.Tag == "BMP") || (imageType == TImageType.JPEG && (string)mImage.Tag == "JPG"))
                        Result = true;
                }                
                return Result;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// capture a picture and return the bitmap's memory stream
        /// </summary>
        /// <param name="nImageData"></param>
        /// <param name="nOption"></param>
        /// <param name="nInputBuffer"></param>
        /// <param name="nNumberRead"></param>
        /// <param name="nOrientation"></param>
        /// <param name="sResults"></param>
        /// <param name="pSetRange"></param>
        /// <param name="pSetPos"></param>
        /// <returns></returns>
        public virtual bool GetImage(IntPtr nImageData, int nInputBuffer, out int nNumberRead, TImageType imageType, bool bIsInverted, int nPictureID, ref string sResults, IntPtr pSetRange, IntPtr pSetPos)
        {
            // Captures as the overload above, then writes the encoded bytes into the caller's
            // unmanaged buffer of nInputBuffer bytes. nNumberRead is the number of bytes copied,
            // truncated to the buffer: a 300 000-byte BMP into a 65 536-byte buffer copies 65 536
            // bytes. An exception after a successful capture is swallowed, and true is still
            // returned.
            nNumberRead = 0;
            // Placeholder that the capture overwrites through the ref parameter.
            Image TempbmData = new Bitmap(1, 1);
            bool bRetValue = false;
            try
            {
                bRetValue = GetImage(ref TempbmData, imageType, bIsInverted, nPictureID, pSetRange, pSetPos);
                if (bRetValue)
                {
                    int buf = nInputBuffer;
                    System.IO.MemoryStream ms = new System.IO.MemoryStream();

                    // The image is encoded with System.Drawing in the requested format before
                    // copying.
                    if (imageType == TImageType.BITMAP)
                        TempbmData.Save(ms, System.Drawing.Imaging.ImageFormat.Bmp);
                    else
                        TempbmData.Save(ms, System.Drawing.Imaging.ImageFormat.Jpeg);
                    nNumberRead = (int)ms.Length;
                    if (buf < nNumberRead)
                    {
                        nNumberRead = buf;
                    }

                    byte[] image = new byte[nNumberRead];
                    ms.Position = 0;
                    // After rewinding, the stream holds at least nNumberRead bytes, so
                    // MemoryStream.Read fills the whole array.
                    ms.Read(image, 0, nNumberRead);

                    // Use Marshal to Copy byte[] image to Intptr memory (unmanaged memory)
                    Marshal.Copy(image, 0, nImageData, nNumberRead);
                }
            }
            catch { }
            return bRetValue;
        }

        /// <summary>
        /// capture a picture and return the bitmap's memory stream
        /// </summary>
        /// <param name="nImageData"></param>
        /// <param name="nOption"></param>
        /// <param name="nInputBuffer"></param>
        /// <param name="nNumberRead"></param>
        /// <param name="nOrientation"></param>
        /// <param name="sResults"></param>
        /// <param name="pSetRange"></param>
        /// <param name="pSetPos"></param>
        /// <returns></returns>
        public virtual bool GetImage(IntPtr nImageData, int nInputBuffer, out int nNumberRead, ref ImageInfo pImageInfo, ref string sResults, IntPtr pSetRange, IntPtr pSetPos)
        {
            // Same as the previous overload, but takes format and inversion from ImageInfo:
            // nFormat 0 selects BITMAP and any other value JPEG, while bInvert 1 means inverted
            // and any other value means not.
            nNumberRead = 0;
            Image TempbmData = new Bitmap(1, 1);
            bool bRetValue = false;
            try
            {
                TImageType imageType;
                if (pImageInfo.nFormat == 0)
                    imageType = TImageType.BITMAP;
                else
                    imageType = TImageType.JPEG;
                bool invert;
                if (pImageInfo.bInvert == 1)
                    invert = true;
                else
                    invert = false;
                bRetValue = GetImage(ref TempbmData, imageType, invert, pImageInfo.nImageID, pSetRange, pSetPos);
                if (bRetValue)
                {
                    int buf = nInputBuffer;
                    System.IO.MemoryStream ms = new System.IO.MemoryStream();

                    if (pImageInfo.nFormat == 0)
                        TempbmData.Save(ms, System.Drawing.Imaging.ImageFormat.Bmp);
                    else
                        TempbmData.Save(ms, System.Drawing.Imaging.ImageFormat.Jpeg);
                    // Truncated to the buffer size exactly as in the previous overload.
                    nNumberRead = (int)ms.Length;
                    if (buf < nNumberRead)
                    {
                        nNumberRead = buf;
                    }

                    byte[] image = new byte[nNumberRead];
                    ms.Position = 0;
                    ms.Read(image, 0, nNumberRead);

                    // Use Marshal to Copy byte[] image to Intptr memory (unmanaged memory)
                    Marshal.Copy(image, 0, nImageData, nNumberRead);
                }
            }
            catch { }
            return bRetValue;
        }

        /// <summary>
        /// Update firmware,support POS/single handheld imager
        /// </summary>
        /// <param name="strPort"></param>
        /// <param name="sFilename"></param>
        /// <param name="sResults"></param>
        /// <param name="pSetRange"></param>
        /// <param name="pSetPos"></param>
        /// <returns></returns>
        public virtual bool FlashDevice(string strPort, string sFilename, bool isRom, ref string sResults, IntPtr pSetRangeCB, IntPtr pSetPosCB)
        {
            // Flashes sFilename through the worker and waits up to 600 000 ms, ten minutes,
            // polling every 10 ms. Pass or fail comes from bFlashSuccess, not from the text:
            // sResults gets "Flash successful", or "Flash failed: " plus the reply. When no
            // scanner is connected it returns false with sResults unchanged.
            bool bRetValue = false;
            try
            {
                int t;
                // Window handle taken from IxviRio.SsiEngine.msg and passed both to the update and
                // to any abort.
                IntPtr handle = IxviRio.SsiEngine.msg.Handle;
                if (m_Engine.ScannerConnected)
                {
                    if (pSetRangeCB != System.IntPtr.Zero && pSetPosCB != System.IntPtr.Zero)
                    {
                        mSetRange = (SetRange)Marshal.GetDelegateForFunctionPointer(pSetRangeCB, typeof(SetRange));
                        mSetPos = (SetPos)Marshal.GetDelegateForFunctionPointer(pSetPosCB, typeof(SetPos));
                        mSetPos(0);
                        mSetRange(0, 100);
                    }
                    else
                    {
                        mSetPos = null;
                        mSetRange = null;
                    }

                    // Clearing strData and the static log starts a fresh update; any handler that
                    // writes strData, including an ack or an error, ends the wait below.
                    strData = "";
                    strDbg = "";
                    strFirmware = sFilename;

                    //Start Time
                    t = Environment.TickCount;

                    ProcDispatch.DoWork += new DoWorkEventHandler(ProcDispatch_Flash);
                    // The handle is the worker argument that ProcDispatch_Flash casts back to
                    // IntPtr.
                    ProcDispatch.RunWorkerAsync(handle);

                    do
                    {

                        //Let the events process
                        Application.DoEvents();

                        Thread.Sleep(10);

                    } while (strData == "" && (System.Environment.TickCount - t) < 600000);

                    // Detached after the wait, so a later worker start does not run the flash
                    // handler again.
                    ProcDispatch.DoWork -= new DoWorkEventHandler(ProcDispatch_Flash);

                    if (bFlashSuccess)
                    {
                        sResults = "Flash successful";
                        bRetValue = true;
                    }
                    else
                    {
                        //abort
                        if (strData == "")
                        {
                            // An empty strData means the loop timed out with no reply, so the
                            // update is aborted with the same handle.
                            m_Engine.AbortFirmwareUpdate(handle);
                        }

                        sResults = "Flash failed: " + strData;
                    }

                    // Clears the progress callback so later progress events do not call it.
                    mSetPos = null;
                }
                return bRetValue;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns false without loading anything.
        /// </summary>
        public bool LoadSecurityFirmware(string strPort, string sFilename, ref string sResults, IntPtr pSetRangeCB, IntPtr pSetPosCB)
        {
            bool Result = false;

            return Result;
        }

        /// <summary>
        /// Get all current param setting from device
        /// </summary>
        /// <param name="strResults"></param>
        /// <returns></returns>
        public bool GetAllSettings(ref string strResults)
        {
            //nothing            
            strResults = "Not supported";
            return false;
        }

        /// <summary>
        /// Mask data received event
        /// </summary>
        /// <param name="enabled"></param>
        /// <returns></returns>
        public bool EnableDataReceived(int enabled)
        {
            // Only 1 enables forwarding; 0 and every other value disable it. The call always
            // returns true.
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

        /// <summary>
        /// send the cfg file to Device
        /// </summary>
        /// <param name="strCmd"></param>
        /// <param name="pSetRangeCB"></param>
        /// <param name="pSetPosCB"></param>
        /// <returns></returns>
        public bool LoadCustomDefaultCmd(string strCmd, IntPtr pSetRangeCB, IntPtr pSetPosCB)
        {
            // Returns false without sending anything.
            bool bRetValue = false;
            return bRetValue;
        }

        /// <summary>
        /// Get MelleRen's version
        /// </summary>
        /// <param name="strRevision"></param>
        /// <returns></returns>
        public bool GetMelleRenRevision(ref string strRevision)
        {
            // The revision text comes from CMelleRenRevision, not from the device, so no
            // connection is needed.
            strRevision = CMelleRenRevision.GetRevision();
            return true;
        }

        /// <summary>
        /// Prase the pszFileName, and verify the message between the [HISTORY] and the [CODE] is equal to the message post from device's response
        /// </summary>
        /// <param name="pszFileName"></param>
        /// <returns></returns>
        public bool VerifyHistogram(string pszFileName)
        {
            // Returns false without reading the file.
            bool result = false;
            //We don't support run camera
            return result;
        }

        /// <summary>
        /// ReadBytesFromDevice
        /// </summary>
        /// <param name="nData"></param>
        /// <param name="nOffset"></param>
        /// <param name="nCount"></param>
        /// <param name="nReadTimeoutInMs"></param>
        /// <returns></returns>
        public int ReadBytesFromDevice(IntPtr nData, int nOffset, int nCount, int nReadTimeoutInMs)
        {
            // Waits up to nReadTimeoutInMs, polling every 50 ms, for a decode stored in
            // strBarcode. It then copies up to nCount ASCII bytes into nData and returns the
            // count. A decode lands in strBarcode only when there are no DataReceived subscribers
            // or forwarding is off; otherwise this returns 0 after the timeout.
            int retValue = 0;
            int t = System.Environment.TickCount;
            // Cleared so only a decode arriving during this call is returned.
            strBarcode = "";

            do
            {
                // The loop body runs once even for a zero or negative timeout, including one 50 ms
                // sleep, before the elapsed-time check ends it.
                if (strBarcode != "")
                    break;

                //Let the events process
                Thread.Sleep(50);
                Application.DoEvents();

            } while ((System.Environment.TickCount - t) < nReadTimeoutInMs);

            if (strBarcode != "")
            {
                Encoding ascii = new ASCIIEncoding();
                byte[] byteArray;
                byteArray = ascii.GetBytes(strBarcode);
                // Copies at most nCount bytes: "12345" with nCount 3 copies "123" and returns 3,
                // and a negative nCount copies nothing. ASCIIEncoding turns non-ASCII characters
                // into '?'.
                int nLength = Math.Min(byteArray.Length, Math.Max(nCount, 0));
                // Use Marshal to Copy byte[] image to Intptr memory (unmanaged memory)
                Marshal.Copy(byteArray, 0, nData, nLength);
                retValue = nLength;
            }
            return retValue;
        }

        /// <summary>
        /// BytesToRead
        /// </summary>
        /// <returns></returns>
        public int BytesToRead()
        {
            // Returns 0 without checking the device.
            return 0;
        }

        /// <summary>
        /// Flush the data cahce,not defined yet
        /// </summary>
        public void FlushBuffer()
        {
        }

        /// <summary>
        /// Data received event
        /// </summary>
        public event MelleRenEventHandler DataReceived
        {
            // Adds a handler without a lock. It combines the handler with the current delegate and
            // swaps the result in only if no other thread has changed ReceivedData meanwhile;
            // otherwise it retries with the newer value.
            add
            {
                MelleRenEventHandler expected;
                MelleRenEventHandler current = this.ReceivedData;
                do
                {
                    expected = current;
                    MelleRenEventHandler combined = (MelleRenEventHandler)Delegate.Combine(expected, value);
                    current = Interlocked.CompareExchange<MelleRenEventHandler>(ref this.ReceivedData, combined, expected);
                }
                while (current != expected);
            }
            // Same retry loop for removal; removing a handler that is not subscribed leaves the
            // delegate unchanged.
            remove
            {
                MelleRenEventHandler expected;
                MelleRenEventHandler current = this.ReceivedData;
                do
                {
                    expected = current;
                    MelleRenEventHandler removed = (MelleRenEventHandler)Delegate.Remove(expected, value);
                    current = Interlocked.CompareExchange<MelleRenEventHandler>(ref this.ReceivedData, removed, expected);
                }
                while (current != expected);
            }
        }


        /// <summary>
        /// get the resolution of the camera
        /// </summary>
        /// <param name="width"></param>
        /// <param name="height"></param>
        /// <returns></returns>
        public virtual bool GetImageSize(ref int width, ref int height)
        {
            // Fills in the last image size, or the 752 by 480 defaults, and returns false even
            // though the values are filled.
            width = nImageWidth;
            height = nImageHeight;
            return false;
        }

        /// <summary>
        /// Setup Barcode window
        /// </summary>
        /// <param name="nWindow">not used</param>
        /// <param name="nLeft"></param>
        /// <param name="nTop"></param>
        /// <param name="nWidth"></param>
        /// <param name="nHeight"></param>
        /// <returns></returns>
        public bool SetupBarcodeWindow(int nWindow, int nLeft, int nTop, int nWidth, int nHeight)
        {
            // Returns false without contacting the device.
            return false;
        }

        /// <summary>
        /// Setup exposure window
        /// </summary>
        /// <param name="nExpWin">not used</param>
        /// <param name="nLeft"></param>
        /// <param name="nTop"></param>
        /// <param name="nRight"></param>
        /// <param name="nBottom"></param>
        /// <param name="bRam"></param>
        /// <returns></returns>
        public bool SetupExposureWindow(int nExpWin, int nLeft, int nTop, int nRight, int nBottom, bool bRam)
        {
            // Returns false without contacting the device.
            return false;
        }

        /// <summary>
        /// Send tube library to imager
        /// </summary>
        /// <param name="pROIRect"></param>
        /// <param name="nTotalTubeNum"></param>
        /// <param name="pTubeFeatures"></param>
        /// <param name="TubeName"></param>
        /// <param name="nHighExposureValue"></param>
        /// <param name="nLowExposureValue"></param>
        /// <param name="nTolerancePixel"></param>
        /// <returns></returns>
        public bool SendTubeLibraryToImager(ref int[] pROIRect, int nTotalTubeNum, ref int[][] pTubeFeatures, string[] TubeName, int nHighExposureValue, int nLowExposureValue, int nTolerancePixel)
        {
            return false;
        }

        /// <summary>
        /// Initialize Camera
        /// </summary>
        /// <returns></returns>
        public bool InitializeCamera()
        {
            // Returns false without contacting the device.
            return false;
        }

        /// <summary>
        /// Take picture and register the number and light
        /// </summary>
        /// <param name="nMode"></param>
        /// <param name="nExpNumber"></param>
        /// <param name="bLight"></param>
        /// <returns></returns>
        public bool TakePicture(int nMode, int nExpNumber, bool bLight)
        {
            return false;
        }

        /// <summary>
        /// Load image to image holder
        /// </summary>
        /// <param name="nImageData"></param>
        /// <param name="nInputBuffer"></param>
        /// <param name="imageType"></param>
        /// <param name="bLowExposure"></param>
        /// <param name="sResults"></param>
        /// <param name="pSetRange"></param>
        /// <param name="pSetPos"></param>
        /// <returns></returns>
        public bool LoadImage(byte[] nImageData, int nInputBuffer, TImageType imageType, bool bLowExposure, ref string sResults, IntPtr pSetRange, IntPtr pSetPos)
        {
            return false;
        }

        /// <summary>
        /// Setup barcode window
        /// </summary>
        /// <param name="nDecMode"></param>
        /// <param name="nLeft"></param>
        /// <param name="nTop"></param>
        /// <param name="nRight"></param>
        /// <param name="nBottom"></param>
        /// <param name="bRam"></param>
        /// <returns></returns>
        public bool SetupBarcodeWindow(int nDecMode, int nLeft, int nTop, int nRight, int nBottom, bool bRam)
        {
            // Returns true without contacting the device or storing the window values.
            return true;
        }

        /// <summary>
        /// Get barcode window
        /// </summary>
        /// <param name="nDecMode"></param>
        /// <param name="nLeft"></param>
        /// <param name="nTop"></param>
        /// <param name="nRight"></param>
        /// <param name="nBottom"></param>
        /// <param name="bRam"></param>
        /// <returns></returns>
        public bool GetBarcodeWindow(ref int nDecMode, ref int nLeft, ref int nTop, ref int nRight, ref int nBottom, bool bRam)
        {
            // Returns false and leaves the ref arguments unchanged.
            return false;
        }

        /// <summary>
        /// Get exportsure window
        /// </summary>
        /// <param name="nExpWin"></param>
        /// <param name="nLeft"></param>
        /// <param name="nTop"></param>
        /// <param name="nRight"></param>
        /// <param name="nBottom"></param>
        /// <param name="bRam"></param>
        /// <returns></returns>
        public bool GetExposureWindow(ref int nExpWin, ref int nLeft, ref int nTop, ref int nRight, ref int nBottom, bool bRam)
        {
            return false;
        }


        /// <summary>
        /// Setup Scenario Windows
        /// </summary>
        /// <param name="nSceneID"></param>
        /// <param name="nWinWidth"></param>
        /// <param name="nWinHeight"></param>
        /// <param name="nLeft"></param>
        /// <param name="nTop"></param>
        /// <param name="nRows"></param>
        /// <param name="nColumns"></param>
        /// <param name="nSpaceX"></param>
        /// <param name="nSpaceY"></param>
        /// <param name="bEnabled"></param>
        /// <returns></returns>
        public bool SetupScenarioWindows(int nSceneID, int nWinWidth, int nWinHeight, int nLeft, int nTop, int nRows, int nColumns, int nSpaceX, int nSpaceY, bool bEnabled)
        {
            return false;
        }

        /// <summary>
        /// Setup Scenario Windows
        /// </summary>
        /// <param name="strSceneWindows"></param>
        /// <returns></returns>
        public bool GetScenarioWindows(ref string strSceneWindows)
        {
            return false;
        }

        /// <summary>
        /// set baud rate
        /// </summary>
        /// <param name="nBaudRate"></param>
        /// <returns></returns>
        public bool IntermecIscpSetBaudRate(int nBaudRate)
        {
            // Returns false without changing the rate.
            return false;
        }
        #endregion IDevice
    }
}
