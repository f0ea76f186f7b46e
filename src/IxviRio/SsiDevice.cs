/*
 * Drives a serial scanner through the native SsiDLL. Connect opens a port, writes packet-format
 * and trigger settings, then pins two managed buffers and hands their addresses to the DLL for
 * decode, version, capabilities, parameter, image and video data. Window messages sent to the
 * shared MelleRen.DeviceMsgHandler come back through msg_SnapiMsg, which filters them and passes
 * data and progress messages to onScannerMsg. onScannerMsg copies bytes out of the pinned buffers,
 * re-registers some of them and raises the matching public event. Each command method returns a
 * failure code until Connect has succeeded, and DisConnect frees the pinned buffers.
 */
using System.Drawing;
using System;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Threading;

namespace IxviRio
{
    /// <summary>
    /// Subclass whose static CreateImageData builds an ImageData from a raw byte array and a size;
    /// onScannerMsg uses it for the image and video events.
    /// </summary>
    internal class ImageDataFactory : ImageData
    {
        public ImageDataFactory(byte[] rawData, int imageSize)
            : base(rawData, imageSize)
        {
        }

        public static ImageData CreateImageData(byte[] rawData, int imageSize)
        {
            return new ImageDataFactory(rawData, imageSize);
        }
    }

    public class SsiEngine
    {
        /// <summary>
        /// Results of the engine's calls.
        /// </summary>
        public enum Status
        {
            NO_ERROR = SsiDLL.SSI_NOERROR,
            OPERATION_NOT_COMPLETED = 1
        }

        /// <summary>
        /// Codes of the firmware update messages: the steps of an update, then the failures, which
        /// are the SSIFW_* codes.
        /// </summary>
        public enum FirmwareUpdateStatus
        {
            FW_FILE_OPEN_SUCCESS = 1,
            FW_VALID_CHECKSUM = 2,
            FW_COMMPORT_OPEN_SUCCESS = 3,
            FW_SWITCHED2UPDATEMODE = 4,
            FW_LINK_BAUD_ADJUSTED = 5,
            FW_STARTING_UPDATE = 6,
            FW_UPDATE_SUCCESS = 7,
            FW_OPERATION_FAILED = 8,
            FW_UPDATE_FAILED = SsiDLL.SSIFW_UPDATE_FAILED,
            FILE_OPEN_FAIL = SsiDLL.SSIFW_FILE_OPEN_FAIL,
            INVALID_CHECKSUM = SsiDLL.SSIFW_INVALID_CHECKSUM,
            COM_PORT_FAIL = SsiDLL.SSIFW_COM_PORT_FAIL,
            FW_UPDATE_MODE_FAIL = SsiDLL.SSIFW_FW_UPDATE_MODE_FAIL,
            PROG_COM_PORT_FAIL = SsiDLL.SSIFW_PROG_COM_PORT_FAIL,
            FILE_READ_FAIL = SsiDLL.SSIFW_FILE_READ_FAIL,
            TX_FAIL = SsiDLL.SSIFW_TX_FAIL,
            RX_FAIL = SsiDLL.SSIFW_RX_FAIL,
            INVALID_REC = SsiDLL.SSIFW_INVALID_REC,
            FW_UPDATE_FAILED_SCN = SsiDLL.SSIFW_UPDATE_FAILED_IN_SCN,
            FW_UPDATE_ABORTED = SsiDLL.SSIFW_UPDATE_ABORTED,
            FW_UPDATE_INPROGRESS = SsiDLL.SSIFW_UPDATE_INPROGRESS,
            FW_ABORT_FAILED = SsiDLL.SSIFW_ABORT_FAILED
        }

        /// <summary>
        /// Firmware and transfer events pass wParam as nTotal and lParam as nExpected, in that
        /// order, as onScannerMsg raises them.
        /// </summary>
        public delegate void ProgressDelegate(int nTotal, int nExpected);
        public delegate void StatusMsgDelegate(string msg);

        public event EventHandler Decode;
        public event EventHandler Image;
        public event EventHandler Video;
        public event EventHandler Version;
        public event EventHandler Params;
        public event EventHandler Capabilities;
        public event SsiEngine.StatusMsgDelegate OnStatus;
        public event SsiEngine.ProgressDelegate TransferProgress;
        public event SsiEngine.ProgressDelegate FirmwareUpdateFailed;
        public event SsiEngine.ProgressDelegate FirmwareUpdateProgress;
        public event SsiEngine.StatusMsgDelegate onAck;
        public event SsiEngine.StatusMsgDelegate OnError;
        
        /// <summary>
        /// SWTRIG_PARAMNUM and HOST_SWTRIG are the parameter number and value that Connect writes
        /// for host triggering. Connect writes DECODE_PACKET_FORMAT with the value 1.
        /// </summary>
        private const int SWTRIG_PARAMNUM = 138;
        private const int HOST_SWTRIG = 8;
        private const int DECODE_PACKET_FORMAT = 238;

        /// <summary>
        /// Connect allocates these arrays and pins them so the garbage collector cannot move them
        /// while the DLL holds their addresses; DisConnect frees the handles. The decode, version,
        /// capabilities and parameter replies all share dataBuffer, and image and video share
        /// dllImageBuffer, so onScannerMsg copies data out before the next reply can overwrite it.
        /// </summary>
        private byte[] dllImageBuffer;
        private GCHandle pinnedImageBuffer;
        private byte[] dataBuffer;
        private GCHandle pinnedDataBuffer;

        /// <summary>
        /// Static, so every instance shares it. Constructing another engine replaces it, and
        /// Connect and DisConnect on any instance then use the newest handler's Handle.
        /// </summary>
        public static MelleRen.DeviceMsgHandler msg;
        /// <summary>
        /// paramPersist starts true and nComport starts at 1; bIsOpen is set only after SSIConnect
        /// succeeds and is cleared by DisConnect.
        /// </summary>
        private bool paramPersist, bIsOpen;
        private int nComport;

        public bool ParametersArePermanent
        {
            // When no port is open, only the stored flag changes; Connect applies it to the DLL as
            // its last setup step.
            set
            {
                this.paramPersist = value;
                if (this.bIsOpen)
                {
                    SsiDLL.SetParamPersistance(this.nComport, value ? 1 : 0);
                }
            }
            get
            {
                return this.paramPersist;
            }
        }

        public bool ScannerConnected
        {
            get
            {
                return this.bIsOpen;
            }
        }
        public SsiEngine()
        {
            this.paramPersist = true;
            this.bIsOpen = false;
            SsiEngine.msg = new MelleRen.DeviceMsgHandler();
            // Routes every message received by the handler into msg_SnapiMsg; SSIConnect is given
            // this handler's Handle as the message target.
            SsiEngine.msg.SnapiMsg += new MelleRen.DeviceMsgHandler.MsgHandler(this.msg_SnapiMsg);
            this.nComport = 1;
        }

        private void msg_SnapiMsg(ref Message msg)
        {
            // Messages below WM_APP are ordinary window traffic and are ignored.
            if (msg.Msg < SsiDLL.WM_APP)
            {
                return;
            }

            String sMsg;

            switch (msg.Msg)
            {
                case SsiDLL.WM_SSI_IMAGE:
                case SsiDLL.WM_SSI_DECODE:
                case SsiDLL.WM_SSI_VIDEO:
                case SsiDLL.WM_SSI_PARAMETER:
                case SsiDLL.WM_SSI_CAPABILITIES:
                case SsiDLL.WM_SSI_VERSION:
                    this.onScannerMsg(msg.Msg, (int)msg.LParam, (int)msg.WParam);
                    break;
                // Progress and firmware messages take the same path as the data messages;
                // onScannerMsg tells them apart by msg.Msg.
                case SsiDLL.WM_SSI_PROGRESS:
                case SsiDLL.WM_SSI_FAILED:
                case SsiDLL.WM_SSI_TRANSFERRED:
                    this.onScannerMsg(msg.Msg, (int)msg.LParam, (int)msg.WParam);
                    break;
                case SsiDLL.WM_SSI_ERROR:
                    if (this.OnError != null)
                    {
                        // The error code travels in WParam and is shown in hex, so a WParam of 31
                        // gives "Received Error: 0x1F".
                        sMsg = "Received Error: 0x" + msg.WParam.ToString("X");
                        this.OnError(sMsg);
                    }
                    break;
                case SsiDLL.WM_SSI_BAUD:
                    if (this.OnStatus != null)
                    {
                        this.OnStatus("Baud: " + (int) msg.LParam);
                    }
                    break;
                case SsiDLL.WM_SSI_ACK:
                    if (this.onAck != null)
                    {
                        sMsg = "[ACK]";
                        this.onAck(sMsg);
                    }
                    break;
                // Any other application message is only reported as status text with its number in
                // hex.
                default:
                    if (this.OnStatus != null)
                    {
                        this.OnStatus("Received message 0x" + msg.Msg.ToString("X"));
                    }
                    break;
            }
            return;
        }

        /// <summary>
        /// Arguments arrive from msg_SnapiMsg with LParam as the byte count or first value and
        /// WParam carrying status flags or the second value. Each branch does nothing when no
        /// handler is subscribed.
        /// </summary>
        private void onScannerMsg(int msg, int lParam, int wParam)
        {
            try
            {
                byte[] versionBytes, paramBytes, capabilityBytes;

                switch (msg)
                {
                    case SsiDLL.WM_SSI_IMAGE:
                        if (this.Image != null)
                        {
                            // The image buffer is registered with the DLL again before the event
                            // is raised. The ImageData is then built from dllImageBuffer, the same
                            // array whose address was just registered.
                            SsiDLL.SetImageBuffer(this.nComport, this.pinnedImageBuffer.AddrOfPinnedObject(), SsiDLL.MAX_VIDEO_LEN);
                            this.Image(this, ImageDataFactory.CreateImageData(this.dllImageBuffer, lParam));
                        }
                        break;
                    case SsiDLL.WM_SSI_VIDEO:
                        if (this.Video != null)
                        {
                            this.Video(this, ImageDataFactory.CreateImageData(this.dllImageBuffer, lParam));
                        }
                        break;
                    case SsiDLL.WM_SSI_DECODE:
                        if (this.Decode != null)
                        {
                            // The data is taken only when lParam is under 400000 and the masked
                            // wParam flags equal BUFFERSIZE_GOOD; otherwise the message is
                            // dropped. lParam counts the code-type byte too, so lParam 13 gives a
                            // 12-byte trimBuf copied from dataBuffer[1..12].
                            if (lParam < 400000 && ((wParam & SsiDLL.BUFFERSIZE_MASK) == SsiDLL.BUFFERSIZE_GOOD))
                            {
                                // Skip over the code type.
                                byte[] trimBuf = new byte[lParam-1];
                                Array.Copy(this.dataBuffer, 1, trimBuf, 0, lParam - 1);

                                // The decode buffer is re-registered before Decode is raised, so
                                // the code type is read from dataBuffer[0] before that call.
                                DecodeData.CodeTypes codeType = (DecodeData.CodeTypes)this.dataBuffer[0];
                                SsiDLL.SetDecodeBuffer(this.nComport, this.pinnedDataBuffer.AddrOfPinnedObject(), SsiDLL.MAX_DATA_BUFFER_LEN);
                                this.Decode(this, new DecodeData(codeType, trimBuf));
                            }
                        }
                        break;
                    case SsiDLL.WM_SSI_VERSION:
                        if (this.Version != null)
                        {
                            // A zero length or a bad size flag drops the reply. Otherwise lParam
                            // bytes are copied out before the shared buffer is registered again
                            // and the event is raised.
                            if (lParam != 0 && ((wParam & SsiDLL.BUFFERSIZE_MASK) == SsiDLL.BUFFERSIZE_GOOD))
                            {
                                versionBytes = new byte[lParam];
                                Array.Copy(this.dataBuffer, 0, versionBytes, 0, lParam);
                                SsiDLL.SetVersionBuffer(this.nComport, this.pinnedDataBuffer.AddrOfPinnedObject(), SsiDLL.MAX_DATA_BUFFER_LEN);
                                this.Version(this, new VersionData(versionBytes, lParam));
                            }
                        }
                        break;
                    case SsiDLL.WM_SSI_CAPABILITIES:
                        if (this.Capabilities != null)
                        {
                            // Unlike the decode, version and parameter branches, this one does not
                            // register the buffer again. RequestScannerCapabilities registers it
                            // before each request instead.
                            if (lParam != 0 && ((wParam & SsiDLL.BUFFERSIZE_MASK) == SsiDLL.BUFFERSIZE_GOOD))
                            {
                                capabilityBytes = new byte[lParam];
                                Array.Copy(this.dataBuffer, 0, capabilityBytes, 0, lParam);
                                this.Capabilities(this, new CapabilitiesData(capabilityBytes, lParam));
                            }
                        }
                        break;
                    case SsiDLL.WM_SSI_FAILED:
                        if ((this.FirmwareUpdateFailed != null))
                        {
                            this.FirmwareUpdateFailed(wParam, lParam);
                        }
                        break;
                    case SsiDLL.WM_SSI_TRANSFERRED:
                        if ((this.FirmwareUpdateProgress != null))
                        {
                            this.FirmwareUpdateProgress(wParam, lParam);
                        }
                        break;
                    case SsiDLL.WM_SSI_PARAMETER:
                        if (this.Params != null)
                        {
                            if (lParam != 0 && ((wParam & SsiDLL.BUFFERSIZE_MASK) == SsiDLL.BUFFERSIZE_GOOD))
                            {
                                paramBytes = new byte[lParam];
                                Array.Copy(this.dataBuffer, 0, paramBytes, 0, lParam);
                                SsiDLL.SetParameterBuffer(this.nComport, this.pinnedDataBuffer.AddrOfPinnedObject(), SsiDLL.MAX_DATA_BUFFER_LEN);
                                this.Params(this, new ParamData(paramBytes, lParam));
                            }
                        }
                        break;
                    case SsiDLL.WM_SSI_PROGRESS:
                        if (this.TransferProgress != null)
                        {
                            this.TransferProgress(wParam, lParam);
                        }
                        break;
                }
            }
            catch
            {
            }
            return;
        }

        public bool Connect(int nport, int nBaud)
        {
            // An open engine returns at once and keeps its current port, even when nport differs.
            if (this.bIsOpen) {
                return true;
            }

            try
            {
                this.nComport = nport;

                int retval = SsiDLL.SSIConnect(SsiEngine.msg.Handle, nBaud, this.nComport);

                // When SSIConnect fails, bIsOpen stays false and the method returns false without
                // writing settings or allocating buffers.
                if (retval == (int)SsiDLL.OpCodes.SR_SUCCESS)
                {
                    // Set before the setup steps, so an exception in any later step is swallowed
                    // and the method still returns true.
                    this.bIsOpen = true;

                    // Enable packet serial mode
                    byte[] pData = new byte[4];
                    pData[0] = DECODE_PACKET_FORMAT; pData[1] = 1; pData[2] = 0;
                    // Both setting writes are made with persistence off. The caller's choice is
                    // restored only at the end of setup.
                    SsiDLL.SetParamPersistance(nComport, 0);
                    retval = SsiDLL.SetParameters(pData, 2, this.nComport);
                    // Waits half a second after the packet-format write before the trigger write.
                    System.Threading.Thread.Sleep(500);

                    // Enable host triggering
                    pData[0] = (byte)SWTRIG_PARAMNUM;  // 0x8A 138
                    pData[1] = HOST_SWTRIG;  // 0x08
                    SsiDLL.SetParamPersistance(nComport, 0);
                    retval = SsiDLL.SetParameters(pData, 2, this.nComport);

                    // Holds the same lock DisConnect takes while it frees these buffers.
                    Monitor.Enter(this);

                    this.dllImageBuffer = new byte[SsiDLL.MAX_VIDEO_LEN];
                    this.pinnedImageBuffer = GCHandle.Alloc(this.dllImageBuffer, GCHandleType.Pinned);

                    this.dataBuffer = new byte[SsiDLL.MAX_DATA_BUFFER_LEN];
                    this.pinnedDataBuffer = GCHandle.Alloc(this.dataBuffer, GCHandleType.Pinned);

                    // The data buffer is registered for four reply kinds and the image buffer for
                    // both image and video, so each kind of reply lands in the same shared array.
                    SsiDLL.SetDecodeBuffer(this.nComport, this.pinnedDataBuffer.AddrOfPinnedObject(), SsiDLL.MAX_DATA_BUFFER_LEN);
                    SsiDLL.SetImageBuffer(this.nComport, this.pinnedImageBuffer.AddrOfPinnedObject(), SsiDLL.MAX_VIDEO_LEN);
                    SsiDLL.SetVideoBuffer(this.nComport, this.pinnedImageBuffer.AddrOfPinnedObject(), SsiDLL.MAX_VIDEO_LEN);
                    SsiDLL.SetVersionBuffer(this.nComport, this.pinnedDataBuffer.AddrOfPinnedObject(), SsiDLL.MAX_DATA_BUFFER_LEN);
                    SsiDLL.SetCapabilitiesBuffer(this.nComport, this.pinnedDataBuffer.AddrOfPinnedObject(), SsiDLL.MAX_DATA_BUFFER_LEN);
                    SsiDLL.SetParameterBuffer(this.nComport, this.pinnedDataBuffer.AddrOfPinnedObject(), SsiDLL.MAX_DATA_BUFFER_LEN);

                    SsiDLL.SetParamPersistance(this.nComport, (this.paramPersist ? 1 : 0));
                    Monitor.Exit(this);
                }
            }
            catch  { }
            return this.bIsOpen;
        }

        public bool DisConnect()
        {
            try
            {
                // Closing an engine that is not open does nothing, and the method returns true in
                // every case.
                if (this.bIsOpen)
                {
                    Monitor.Enter(this);
                    SsiDLL.SSIDisconnect(SsiEngine.msg.Handle, this.nComport);
                    this.dllImageBuffer = null;
                    this.pinnedImageBuffer.Free();
                    this.dataBuffer = null;
                    this.pinnedDataBuffer.Free();
                    Monitor.Exit(this);
                    this.bIsOpen = false;
                }
            }
            catch
            {
                // Even when the disconnect or a buffer release throws, the engine is marked
                // closed.
                this.bIsOpen = false;
            }

            return (true);
        }

        public bool SetParam(byte[] param, int nlen)
        {
            // Returns false without calling the DLL when closed, and otherwise true only if the
            // DLL returns SR_SUCCESS.
            int nRetVal = (int)SsiDLL.OpCodes.SR_FAILURE;

            if (this.bIsOpen)
            {
                // The write is persistent as ParametersArePermanent says.
                SsiDLL.SetParamPersistance(this.nComport, (this.paramPersist ? 1 : 0));
                nRetVal = SsiDLL.SetParameters(param, nlen, this.nComport);
            }

            return nRetVal == (int)SsiDLL.OpCodes.SR_SUCCESS;
        }

        /// <summary>
        /// This method and each one after it returns SR_FAILURE as an int when no port is open, and
        /// otherwise passes on the DLL's return code unchanged.
        /// </summary>
        public int RequestParameters(byte[] ParamId, int nlen)
        {
            if (!this.bIsOpen) return (int)SsiDLL.OpCodes.SR_FAILURE;
            return SsiDLL.RequestParameters(ParamId, nlen, this.nComport);
        }

        public int TransmitVersion()
        {
            if (!this.bIsOpen) return (int)SsiDLL.OpCodes.SR_FAILURE;
            return SsiDLL.TransmitVersion(this.nComport);
        }

        public int EnableScanner(bool bEnabled)
        {
            if (!this.bIsOpen) return (int)SsiDLL.OpCodes.SR_FAILURE;
            // true calls ScanEnable and false calls ScanDisable.
            if (bEnabled) return SsiDLL.ScanEnable(this.nComport);
            else return SsiDLL.ScanDisable(this.nComport);
        }

        public int EnterLowPowerMode()
        {
            if (!this.bIsOpen) return (int)SsiDLL.OpCodes.SR_FAILURE;
            return SsiDLL.EnterLowPwrMode(this.nComport);
        }

        public int RequestScannerCapabilities()
        {
            if (!this.bIsOpen) return (int)SsiDLL.OpCodes.SR_FAILURE;

            // The capabilities branch of onScannerMsg does not re-register dataBuffer, so it is
            // registered here before every request.
            SsiDLL.SetCapabilitiesBuffer(this.nComport, this.pinnedDataBuffer.AddrOfPinnedObject(), SsiDLL.MAX_DATA_BUFFER_LEN);

            return SsiDLL.RequestScannerCapabilities(this.nComport);
        }

        public int SnapShot()
        {
            if (!this.bIsOpen) return (int)SsiDLL.OpCodes.SR_FAILURE;
            return SsiDLL.SnapShot(this.nComport);
        }

        /// <summary>
        /// Uses the window handle given by the caller rather than the handler's Handle passed to
        /// SSIConnect; UpdateFirmware does the same.
        /// </summary>
        public int AbortFirmwareUpdate(IntPtr Handle){
            if (!this.bIsOpen) return (int)SsiDLL.OpCodes.SR_FAILURE;
            return SsiDLL.AbortFWUpdate(Handle, this.nComport);
        }

        public int UpdateFirmware(IntPtr Handle, String filePath)
        {
            if (!this.bIsOpen) return (int)SsiDLL.OpCodes.SR_FAILURE;
            return SsiDLL.UpdateFirmware(Handle, this.nComport, filePath);
        }

        public int SoundBeeper(Byte nBeepCode)
        {
            if (!this.bIsOpen) return (int)SsiDLL.OpCodes.SR_FAILURE;
            return SsiDLL.SoundBeeper(this.nComport, nBeepCode);
        }

        public int LedOff(Byte nLEDSelection)
        {
            if (!this.bIsOpen) return (int)SsiDLL.OpCodes.SR_FAILURE;
            return SsiDLL.LedOff(this.nComport, nLEDSelection);
        }

        public int LedOn(Byte nLEDSelection)
        {
            if (!this.bIsOpen) return (int)SsiDLL.OpCodes.SR_FAILURE;
            return SsiDLL.LedOn(this.nComport, nLEDSelection);
        }

        public int ReleaseTrigger()
        {
            if (!this.bIsOpen) return (int)SsiDLL.OpCodes.SR_FAILURE;
            return SsiDLL.ReleaseTrigger(this.nComport);
        }

        public int PullTrigger()
        {
            if (!this.bIsOpen) return (int)SsiDLL.OpCodes.SR_FAILURE;
            return SsiDLL.PullTrigger(this.nComport);
        }

        public int AimOn()
        {
            if (!this.bIsOpen) return (int)SsiDLL.OpCodes.SR_FAILURE;
            return SsiDLL.AimOn(this.nComport);
        }

        public int AimOff()
        {
            if (!this.bIsOpen) return (int)SsiDLL.OpCodes.SR_FAILURE;
            return SsiDLL.AimOff(this.nComport);
        }

        public int FlushMacroPdf()
        {
            if (!this.bIsOpen) return (int)SsiDLL.OpCodes.SR_FAILURE;
            return SsiDLL.FlushMacroPdf(this.nComport);
        }

        public int AbortMacroPdf()
        {
            if (!this.bIsOpen) return (int)SsiDLL.OpCodes.SR_FAILURE;
            return SsiDLL.AbortMacroPdf(this.nComport);
        }

        public int TransmitVideo()
        {
            if (!this.bIsOpen) return (int)SsiDLL.OpCodes.SR_FAILURE;
            return SsiDLL.TransmitVideo(this.nComport);
        }
    }
}
