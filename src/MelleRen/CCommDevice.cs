/*
 * Adapts a plain serial port, held as an IComm object created in the constructor, to the IDevice
 * interface. Text arriving from the port reaches mSerialPort_DataReceived and is raised through
 * the public DataReceived event only while forwarding is on; EnableDataReceived turns forwarding
 * on or off by attaching or detaching the one stored handler delegate. SendBytesToDevice detaches
 * that handler while it writes and reads a reply, so it reads the reply directly instead of
 * raising it as an event, then reattaches the handler if forwarding is on. Line-control requests
 * (DTR, RTS, handshake) go to the port as ICommCommand values; most imaging, flashing and settings
 * members return false without touching the port.
 */
using System;
using DraviLix;

namespace MelleRen
{
    public class CCommDevice : IDevice
    {
        /// <summary>
        /// SetHandshake turns HS_HARDWARE and HS_SOFTWARE into their own commands; HS_NONE, and any
        /// other value cast to this type, falls to the default case and sends SET_HANDSHAKE_NONE.
        /// </summary>
        public enum HandshakeType
        {
            HS_HARDWARE = 0,
            HS_SOFTWARE,
            HS_NONE
        }

        /// <summary>
        /// The handler delegate is made once and kept in mSerialHandler, so EnableDataReceived and
        /// SendBytesToDevice can detach and reattach that same delegate. Forwarding starts on, and
        /// the handler is attached right away.
        /// </summary>
        public CCommDevice()
        {
            mDeviceType = TDeviceType.COMM_Device;
            mSerialPort = new CSerialPort();
            mSerialHandler = new ICommEventHandler(mSerialPort_DataReceived);
            mSerialPort.DataReceived += mSerialHandler;
            bEnableDataReceived = true;
        }

        /// <summary>
        /// Text is dropped, not queued, when nobody subscribes or when forwarding is off.
        /// </summary>
        void mSerialPort_DataReceived(string strArgs)
        {
            if ((DataReceived != null) && (bEnableDataReceived == true))
            {
                DataReceived(strArgs);
            }
        }

        /// <summary>
        /// Returns false without sending anything when the port object is null; otherwise it
        /// returns SendICommCommand's result, and Results is passed through to that call.
        /// </summary>
        public bool SetDTR(bool bSetHigh, ref string Results)
        {
            if (mSerialPort != null)
            {
                return mSerialPort.SendICommCommand(bSetHigh ? ICommCommand.SET_DTR_HIGH : ICommCommand.SET_DTR_LOW,
                                                    ref Results);
            }
            return false;
        }

        public bool SetRTS(bool bRTSEnable, ref string Results)
        {
            if (mSerialPort != null)
            {
                return mSerialPort.SendICommCommand(bRTSEnable == true ? ICommCommand.SET_RTS_HIGH :
                                                    ICommCommand.SET_RTS_LOW,
                                                    ref Results);
            }
            return false;
        }

        /// <summary>
        /// Same null rule as SetDTR; only the chosen command differs.
        /// </summary>
        public bool SetHandshake(CCommDevice.HandshakeType hsType, ref string Results)
        {
            if (mSerialPort != null)
            {
                switch (hsType)
                {
                    case HandshakeType.HS_HARDWARE:
                        return mSerialPort.SendICommCommand(ICommCommand.SET_HANDSHAKE_HARDWARE, ref Results);
                    case HandshakeType.HS_SOFTWARE:
                        return mSerialPort.SendICommCommand(ICommCommand.SET_HANDSHAKE_XOnXOff, ref Results);
                    default:
                        return mSerialPort.SendICommCommand(ICommCommand.SET_HANDSHAKE_NONE, ref Results);
                }
            }
            return false;
        }

        /// <summary>
        /// sParams goes to IComm.Open unchanged, so the format it accepts is set by that Open
        /// method.
        /// </summary>
        public bool Connect(string sParams, ref string Results)
        {
            return mSerialPort.Open(sParams, ref Results);
        }

        /// <summary>
        /// Always returns true. Any exception from IsOpen or Close is swallowed, so the result does
        /// not show whether the port actually closed.
        /// </summary>
        public bool Disconnect(ref string Results)
        {
            try
            {
                if (mSerialPort.IsOpen() == true)
                {
                    mSerialPort.Close();
                }
            }
            catch
            {
            }
            return true;
        }

        /// <summary>
        /// No port is probed here, so every call reports failure for this device type.
        /// </summary>
        public TAutoConnectState AutoConnect(string sParams, ref string sResults)
        {
            return TAutoConnectState.AUTOCONNECT_FAILED;
        }

        public bool GetVersion(ref string sResults)
        {
            return false;
        }

        //=======================================================================================
        //===  GetDeviceType() - This method gets the type of the device
        //=======================================================================================
        public TDeviceType GetDeviceType()
        {
            return mDeviceType;
        }

        public bool Trigger()
        {
            return false;
        }

        public bool UnTrigger()
        {
            return false;
        }

        public bool TriggerAndWait(UInt64 lTimeout, ref string strResults)
        {
            return false;
        }

        //=======================================================================================
        //===  SendCommand() - This method sends any command to serial port
        //=======================================================================================
        public bool SendCommand(string sCommand, int nTimeoutInMs, ref string sResults)
        {
            // A command is handled the same way as raw bytes: the same conversion, the same write
            // and the same optional timed read.
            return SendBytesToDevice(sCommand, nTimeoutInMs, ref sResults);
        }

        //=======================================================================================
        //===  SendBytesToDevice() - This method sends any bytes to serial port
        //=======================================================================================
        public bool SendBytesToDevice(string bCommand, int nTimeoutInMs, ref string sResults)
        {
            // Starts true, so a call with nTimeoutInMs of zero or less writes without reading and
            // still reports success.
            bool bResult = true;

            // CHHPProtocol does the conversion from string to bytes, and the FM104 device uses the
            // same converter for raw bytes.
            byte[] commandBytes = CHHPProtocol.ConvertStringToByteArray(bCommand, false);

            //Disable data received

            mSerialPort.DataReceived -= mSerialHandler;

            // There is no catch block, so an exception from Write or Read passes on to the caller
            // once the finally block has run.
            try
            {
                mSerialPort.Write(commandBytes, 0, commandBytes.Length);

                if (nTimeoutInMs > 0)
                {
                    // The reply is read into sResults with a limit of 1000 and the caller's
                    // timeout, and a positive return is used as the reply length.
                    int nResult = mSerialPort.Read(ref sResults, 0, 1000, nTimeoutInMs);

                    if (nResult > 0)
                    {
                        bResult = true;
                        // The reply is trimmed to the reported count. For example, if Read returns
                        // 4, only the first 4 characters of sResults are kept.
                        sResults = sResults.Substring(0, nResult);
                    }
                    else
                    {
                        // A return of zero or less, such as on a timeout, makes the call fail, and
                        // sResults keeps whatever Read left in it.
                        bResult = false;
                    }
                }
            }
            finally
            {
                // The handler is reattached only while forwarding is on, so after
                // EnableDataReceived(0) the reply stays for BytesToRead and ReadBytesFromDevice.
                // A write or read that throws still reattaches it.
                if (bEnableDataReceived)
                {
                    mSerialPort.DataReceived += mSerialHandler;
                }
            }

            return bResult;
        }

        /// <summary>
        /// A plain serial device has no imaging, flashing or settings support, so these members
        /// return false and set any out count to 0.
        /// </summary>
        public bool GetImage(ref System.Drawing.Image bmData,
                             TImageType imageType,
                             bool bIsInverted,
                             Int32 nPictureID,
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


        public bool FlashDevice(string strPort, string sFilename,bool isRom, ref string sResults,
                                IntPtr pSetRangeCB,
                                IntPtr pSetPosCB)
        {            

            return false;
        }

        public bool LoadSecurityFirmware(string strPort, string sFilename, ref string sResults,
                                         IntPtr pSetRangeCB,
                                         IntPtr pSetPosCB)
        {
            return false;
        }

        public bool GetAllSettings(ref string strResults)
        {
            return false;
        }

        /// <summary>
        /// The handler is removed before it is added, so turning forwarding on twice attaches it
        /// once. Removing a handler that is not attached does nothing.
        /// </summary>
        public bool EnableDataReceived(int enabled)
        {
            // Only the value 1 turns forwarding on; 0, 2 or any other value turns it off.
            if (enabled == 1)
            {
                bEnableDataReceived = true;
                mSerialPort.DataReceived -= mSerialHandler;
                mSerialPort.DataReceived += mSerialHandler;
            }
            else
            {
                mSerialPort.DataReceived -= mSerialHandler;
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
            // The revision comes from CMelleRenRevision, not from the port, so this works even
            // when no port is open.
            strRevision = CMelleRenRevision.GetRevision();
            return true;
        }

        public  bool VerifyHistogram(string pszFileName)
        {
            return false;
        }

        public int ReadBytesFromDevice(IntPtr nData, int nOffset, int nCount, int nReadTimeoutInMs)
        {
            // The caller's native buffer, offset, count and timeout go straight to IComm.Read, and
            // its count is returned unchanged.
            return mSerialPort.Read(nData, nOffset, nCount, nReadTimeoutInMs);
        }

        public int BytesToRead()
        {
            return mSerialPort.BytesToRead();
        }

        /// <summary>
        /// Raised only from mSerialPort_DataReceived, with the text exactly as the port handler
        /// delivered it.
        /// </summary>
        public event MelleRenEventHandler DataReceived;

        //===============================================
        //private data members
        //===============================================
        private TDeviceType mDeviceType;

        /// <summary>
        /// Assigned only in the constructor; Connect and Disconnect open and close this object but
        /// never replace it.
        /// </summary>
        IComm mSerialPort;

        /// <summary>
        /// Decides both whether incoming text is forwarded and whether SendBytesToDevice reattaches
        /// the handler when it finishes.
        /// </summary>
        private bool bEnableDataReceived;

        /// <summary>
        /// The single delegate instance that is attached to and detached from the port's
        /// DataReceived event.
        /// </summary>
        ICommEventHandler mSerialHandler;

        #region "New Driver"

        public bool GetImageSize(ref Int32 width, ref Int32 height)
        {
            return false;
        }

        public bool SetupBarcodeWindow(Int32 nWindow,
                                       Int32 nLeft,
                                       Int32 nTop,
                                       Int32 nWidth,
                                       Int32 nHeight)
        {
            return false;
        }

        public bool SetupExposureWindow(Int32 nExpWin,
                                        Int32 nLeft,
                                        Int32 nTop,
                                        Int32 nRight,
                                        Int32 nBottom,
                                        bool  bRam)
        {
            return false;
        }

        public bool SendTubeLibraryToImager(ref Int32[] pROIRect,
                                            Int32 nTotalTubeNum,
                                            ref Int32[][] pTubeFeatures,
                                            string[] TubeName,
                                            Int32 nHighExposureValue,
                                            Int32 nLowExposureValue,
                                            Int32 nTolerancePixel)
        {
            return false;
        }

        public bool InitializeCamera()
        {
            return false;
        }

        public bool TakePicture(Int32 nMode,
                                Int32 nExpNumber,
                                bool  bLight)
        {
            return false;
        }

        public bool LoadImage(byte[] nImageData,
                              Int32  nInputBuffer,
                              TImageType imageType,
                              bool  bLowExposure,
                              ref string sResults,
                              IntPtr pSetRange,
                              IntPtr pSetPos)
        {
            return false;
        }

        public bool GetImage(IntPtr nImageData,
                             Int32  nInputBuffer,
                             out Int32  nNumberRead,
                             ref ImageInfo pImageInfo,
                             ref string sResults,
                             IntPtr pSetRange,
                             IntPtr pSetPos)
        {
            nNumberRead = 0;
            return false;
        }

        public bool GetImage(IntPtr nImageData,
                             Int32 nInputBuffer,
                             out Int32 nNumberRead,
                             TImageType imageType,
                             string strShipCommand,
                             ref string sResults,
                             IntPtr pSetRange,
                             IntPtr pSetPos)
        {
            nNumberRead = 0;
            return false;
        }

        /// <summary>
        /// Reports success without sending anything to the port, while the other window setups
        /// return false.
        /// </summary>
        public bool SetupBarcodeWindow(Int32 nDecMode, Int32 nLeft, Int32 nTop, Int32 nRight, Int32 nBottom, bool bRam)
        {
            return true;
        }

        public bool GetBarcodeWindow(ref Int32 nDecMode, ref Int32 nLeft, ref Int32 nTop, ref Int32 nRight, ref Int32 nBottom, bool bRam)
        {
            return false;
        }

        public bool GetExposureWindow(ref Int32 nExpWin, ref Int32 nLeft, ref Int32 nTop, ref Int32 nRight, ref Int32 nBottom, bool bRam)
        {
            return false;
        }


        public bool SetupScenarioWindows(Int32 nSceneID, Int32 nWinWidth, Int32 nWinHeight, Int32 nLeft, Int32 nTop, Int32 nRows, Int32 nColumns, Int32 nSpaceX, Int32 nSpaceY, bool bEnabled)
        {
            return false;
        }

        public bool GetScenarioWindows(ref string strSceneWindows)
        {
            return false;
        }

        public void FlushBuffer()
        {
            // Clears the receive buffer first and then the transmit buffer of the port.
            mSerialPort.FlushRxBuffer();
            mSerialPort.FlushTxBuffer();
        }

        public bool IntermecIscpSetBaudRate(int nBaudRate)
        {
            return false;
        }      

        #endregion
    }
}
