/*
 * Presents two Ethernet back ends, a CFM2350EthernetProtocol and a CMVPEthernetDevice, as one
 * IDevice, and forwards each call to whichever back end last connected. Connect tries the 2350
 * back end first and then the MVP one. AutoConnect tries MVP first and then 2350, repeating each
 * one while it answers try-again. The winner is recorded in m_InitDeviceType, which nearly every
 * method reads to route its call. Before any success that field holds NUM_DEVICE_TYPES, so most
 * calls go to the 2350 back end. Data events from the connected back end are relayed through
 * On_DataReceived and re-raised as this object's DataReceived event.
 */
using System;
using System.Drawing;
using System.Text;

namespace MelleRen
{
    public class CFM2350EthernetDevice : EthernetIDevice, IDevice
    {
        /// <summary>
        /// MVP back end; it is used only when m_InitDeviceType records it as the connected one.
        /// </summary>
        private CMVPEthernetDevice m_MVPDev;
        /// <summary>
        /// 2350 back end, and also the default target of routed calls whenever the MVP back end is
        /// not the recorded connection.
        /// </summary>
        private CFM2350EthernetProtocol m_2350Dev;
        /// <summary>
        /// Set once in the constructor and returned by GetDeviceType, so it reports
        /// FM2350_Socket_Device even while the MVP back end is the one connected.
        /// </summary>
        private TDeviceType mDeviceType = TDeviceType.NUM_DEVICE_TYPES;
        /// <summary>
        /// Back end chosen by the last successful Connect or AutoConnect; NUM_DEVICE_TYPES means
        /// none has been chosen yet.
        /// </summary>
        private TDeviceType m_InitDeviceType = TDeviceType.NUM_DEVICE_TYPES;

        public CFM2350EthernetDevice()
            : base()
        {
            mDeviceType = TDeviceType.FM2350_Socket_Device;
            m_MVPDev = new CMVPEthernetDevice();
            // The protocol object receives mDeviceType, so the assignment above must come first or
            // it would be built with NUM_DEVICE_TYPES.
            m_2350Dev = new CFM2350EthernetProtocol(mDeviceType);
            // No back end is chosen until a connect succeeds.
            m_InitDeviceType = TDeviceType.NUM_DEVICE_TYPES;
        }

        #region IDevice implementation

        /// <summary>
        /// Raised with the string each connected back end reports, via On_DataReceived.
        /// </summary>
        public event MelleRenEventHandler DataReceived;

        /// <summary>
        /// Unlike the other routed methods, this returns false and calls neither back end when no
        /// connection has been recorded, instead of falling through to the 2350 back end.
        /// </summary>
        public bool EnableDataReceived(int enabled)
        {
            bool retVal = false;
            if (m_InitDeviceType == TDeviceType.FM2350_Socket_Device)
            {
                retVal = m_2350Dev.EnableDataReceived(enabled);
            }
            else if (m_InitDeviceType == TDeviceType.FENDELIX_MVPSocketDevice)
            {
                retVal = m_MVPDev.EnableDataReceived(enabled);
            }
            return (retVal);
        }

        /// <summary>
        /// Searches with the 2350 back end first; only if it reports zero or fewer devices is the
        /// MVP back end asked, with the same StringBuilder, and its count returned, e.g. 0 from
        /// 2350 and 2 from MVP gives 2.
        /// </summary>
        public int FindDevices(StringBuilder deviceInfo)
        {
            int iNumDev = m_2350Dev.FindDevices(deviceInfo);
            if (iNumDev > 0)
                return (iNumDev);
            else
                return (m_MVPDev.FindDevices(deviceInfo));
        }

        /// <summary>
        /// Copying the handler to a local means a subscriber removed between the null check and the
        /// call cannot cause a null invocation.
        /// </summary>
        private void On_DataReceived(string strArgs)
        {
            // trigger the event
            MelleRenEventHandler handler = DataReceived;
            if (handler != null)
                handler(strArgs);
        }
        //Connect to Ethernet Device
        //Connect fm2350 Ethernet device and Connect MVP Ethernet device are both achievable.
        public bool Connect(string sParams, ref string Results)
        {
            // Stays true unless both back ends refuse the connection.
            bool bRet = true;
            //Default initialize device type
            m_InitDeviceType = TDeviceType.NUM_DEVICE_TYPES;
            //drop the eventhandler of an earlier connection on either back end
            m_2350Dev.DataReceived -= On_DataReceived;
            // Handlers are removed from both back ends because the earlier connection may have
            // used either; without this a reconnect could leave a second subscription and deliver
            // each message twice.
            m_MVPDev.DataReceived -= On_DataReceived;

            //if the 2350 device connect is failing, we should using MVP device connect , truly this mode
            if (m_2350Dev.Connect(sParams, ref Results))
            {
                // The 2350 back end takes priority when both could connect. Results is passed to
                // both attempts, so after a 2350 failure it holds whatever the MVP attempt writes.
                m_InitDeviceType = TDeviceType.FM2350_Socket_Device;
            }
            else if (m_MVPDev.Connect(sParams, ref Results))
            {
                m_InitDeviceType = TDeviceType.FENDELIX_MVPSocketDevice;
            }
            else
            {
                // m_InitDeviceType stays NUM_DEVICE_TYPES here, so later calls route to the 2350
                // back end and EnableDataReceived returns false.
                bRet = false;
            }
            //Data received 
            if (bRet)
            {
                // Only the connected back end gets the relay handler, so events from the other one
                // are not forwarded.
                if (m_InitDeviceType == TDeviceType.FM2350_Socket_Device)
                {
                    //register the eventhandler in 2350 socket device
                    m_2350Dev.DataReceived += On_DataReceived;
                }
                else if (m_InitDeviceType == TDeviceType.FENDELIX_MVPSocketDevice)
                {
                    //register the eventhandler in MVP socket device
                    m_MVPDev.DataReceived += On_DataReceived;
                }
            }
            return bRet;
        }

        /// <summary>
        /// Routes to MVP only when it was recorded, otherwise to 2350, even if nothing connected.
        /// m_InitDeviceType is not reset, so later calls still route to the last back end.
        /// </summary>
        public bool Disconnect(ref string Results)
        {
            bool bRet = false;
            if (m_InitDeviceType == TDeviceType.FENDELIX_MVPSocketDevice)
            {
                m_MVPDev.DataReceived -= On_DataReceived;
                bRet = m_MVPDev.Disconnect(ref Results);
            }
            else
            {
                m_2350Dev.DataReceived -= On_DataReceived;
                bRet = m_2350Dev.Disconnect(ref Results);
            }
            return bRet;
        }
        //Auto Connect to an Ethernet device.
        public TAutoConnectState AutoConnect(string sParams, ref string sResults)
        {
            // Any exception from either back end is swallowed by the empty catch and reported as
            // AUTOCONNECT_FAILED.
            try
            {
                // Try to use MVP socket connection first
                TAutoConnectState retState = TAutoConnectState.AUTOCONNECT_FAILED;
                // m_InitDeviceType is not cleared here, so a failed auto-connect leaves the
                // previous choice in place for routing.
                m_2350Dev.DataReceived -= On_DataReceived;
                m_MVPDev.DataReceived -= On_DataReceived;
                do
                {
                    // The loop repeats for as long as the back end keeps answering
                    // AUTOCONNECT_TRYAGAIN; any other state than COMPLETE ends it and moves on to
                    // the 2350 back end.
                    retState = m_MVPDev.AutoConnect(sParams, ref sResults);
                    if (retState == TAutoConnectState.AUTOCONNECT_COMPLETE)
                    {
                        m_InitDeviceType = TDeviceType.FENDELIX_MVPSocketDevice;
                        m_MVPDev.DataReceived += On_DataReceived;
                        // The MVP back end has priority here, the reverse of the order used by
                        // Connect.
                        return (TAutoConnectState.AUTOCONNECT_COMPLETE);
                    }
                }
                while (retState == TAutoConnectState.AUTOCONNECT_TRYAGAIN);

                // If MVP wasn't successful, try 2350 socket connection
                retState = TAutoConnectState.AUTOCONNECT_FAILED;
                do
                {
                    // Same retry rule as the MVP loop: repeat on AUTOCONNECT_TRYAGAIN, give up on
                    // anything else but COMPLETE.
                    retState = m_2350Dev.AutoConnect(sParams, ref sResults);
                    if (retState == TAutoConnectState.AUTOCONNECT_COMPLETE)
                    {
                        m_InitDeviceType = TDeviceType.FM2350_Socket_Device;
                        m_2350Dev.DataReceived += On_DataReceived;
                        return (TAutoConnectState.AUTOCONNECT_COMPLETE);
                    }
                }
                while (retState == TAutoConnectState.AUTOCONNECT_TRYAGAIN);
            }
            catch { }
            // Reached when both back ends end in a state other than COMPLETE, or when an exception
            // was swallowed.
            return (TAutoConnectState.AUTOCONNECT_FAILED);
        }

        /// <summary>
        /// This and the routed methods below share one pattern: MVP when it is the recorded
        /// connection, otherwise 2350, including the case where no connection was ever made.
        /// </summary>
        public bool GetVersion(ref string sResults)
        {
            bool bRet = false;
            if (m_InitDeviceType == TDeviceType.FENDELIX_MVPSocketDevice)
            {
                bRet = m_MVPDev.GetVersion(ref sResults);
            }
            else
            {
                bRet = m_2350Dev.GetVersion(ref sResults);
            }
            return bRet;
        }

        /// <summary>
        /// Returns the fixed type from the constructor, not the back end recorded by Connect or
        /// AutoConnect.
        /// </summary>
        public TDeviceType GetDeviceType()
        {
            return (mDeviceType);
        }

        public bool Trigger()
        {
            bool bRet = false;
            if (m_InitDeviceType == TDeviceType.FENDELIX_MVPSocketDevice)
            {
                bRet = m_MVPDev.Trigger();
            }
            else
            {
                bRet = m_2350Dev.Trigger();
            }
            return bRet;
        }

        public bool UnTrigger()
        {
            bool bRet = false;
            if (m_InitDeviceType == TDeviceType.FENDELIX_MVPSocketDevice)
            {
                bRet = m_MVPDev.UnTrigger();
            }
            else
            {
                bRet = m_2350Dev.UnTrigger();
            }
            return bRet;
        }

        /// <summary>
        /// The timeout is passed unchanged to the chosen back end, which does the waiting.
        /// </summary>
        public bool TriggerAndWait(UInt64 lTimeout, ref string strResults)
        {
            bool bRet = false;
            if (m_InitDeviceType == TDeviceType.FENDELIX_MVPSocketDevice)
            {
                bRet = m_MVPDev.TriggerAndWait(lTimeout, ref strResults);
            }
            else
            {
                bRet = m_2350Dev.TriggerAndWait(lTimeout, ref strResults);
            }
            return bRet;
        }

        public bool SendCommand(string sCommand, int nTimeoutInMs, ref string sResults)
        {
            bool bRet = false;
            if (m_InitDeviceType == TDeviceType.FENDELIX_MVPSocketDevice)
            {
                bRet = m_MVPDev.SendCommand(sCommand, nTimeoutInMs, ref sResults);
            }
            else
            {
                bRet = m_2350Dev.SendCommand(sCommand, nTimeoutInMs, ref sResults);
            }
            return bRet;
        }

        /// <summary>
        /// The command arrives as a string despite the name; the chosen back end decides how it
        /// becomes bytes.
        /// </summary>
        public bool SendBytesToDevice(string bCommand, int nTimeoutInMs, ref string sResults)
        {
            bool bRet = false;
            if (m_InitDeviceType == TDeviceType.FENDELIX_MVPSocketDevice)
            {
                bRet = m_MVPDev.SendBytesToDevice(bCommand, nTimeoutInMs, ref sResults);
            }
            else
            {
                bRet = m_2350Dev.SendBytesToDevice(bCommand, nTimeoutInMs, ref sResults);
            }
            return bRet;
        }

        public bool GetImage(ref Image bmData, TImageType imageType, bool bIsInverted, int nPictureID, IntPtr pSetRange, IntPtr pSetPos)
        {
            bool bRet = false;
            if (m_InitDeviceType == TDeviceType.FENDELIX_MVPSocketDevice)
            {
                bRet = m_MVPDev.GetImage(ref bmData, imageType, bIsInverted, nPictureID, pSetRange, pSetPos);
            }
            else
            {
                bRet = m_2350Dev.GetImage(ref bmData, imageType, bIsInverted, nPictureID, pSetRange, pSetPos);
            }
            return bRet;
        }

        /// <summary>
        /// Buffer overload: the chosen back end fills the caller's unmanaged buffer and sets
        /// nNumberRead on either branch, as an out parameter requires.
        /// </summary>
        public bool GetImage(IntPtr nImageData, int nInputBuffer, out int nNumberRead, TImageType imageType, bool bIsInverted,
            int nPictureID, ref string sResults, IntPtr pSetRange, IntPtr pSetPos)
        {
            bool bRet = false;
            if (m_InitDeviceType == TDeviceType.FENDELIX_MVPSocketDevice)
            {
                bRet = m_MVPDev.GetImage(nImageData, nInputBuffer, out nNumberRead, imageType, bIsInverted,
                    nPictureID, ref sResults, pSetRange, pSetPos);
            }
            else
            {
                bRet = m_2350Dev.GetImage(nImageData, nInputBuffer, out nNumberRead, imageType, bIsInverted,
                    nPictureID, ref sResults, pSetRange, pSetPos);
            }
            return bRet;
        }

        public bool FlashDevice(string strPort, string sFilename, bool isRom, ref string sResults, IntPtr pSetRangeCB, IntPtr pSetPosCB)
        {
            bool bRet = false;
            if (m_InitDeviceType == TDeviceType.FENDELIX_MVPSocketDevice)
            {
                bRet = m_MVPDev.FlashDevice(strPort, sFilename, isRom, ref sResults, pSetRangeCB, pSetPosCB);
            }
            else
            {
                bRet = m_2350Dev.FlashDevice(strPort, sFilename, isRom, ref sResults, pSetRangeCB, pSetPosCB);
            }
            return bRet;
        }

        public bool LoadSecurityFirmware(string strPort, string sFilename, ref string sResults, IntPtr pSetRangeCB, IntPtr pSetPosCB)
        {
            bool bRet = false;
            if (m_InitDeviceType == TDeviceType.FENDELIX_MVPSocketDevice)
            {
                bRet = m_MVPDev.LoadSecurityFirmware(strPort, sFilename, ref sResults, pSetRangeCB, pSetPosCB);
            }
            else
            {
                bRet = m_2350Dev.LoadSecurityFirmware(strPort, sFilename, ref sResults, pSetRangeCB, pSetPosCB);
            }
            return bRet;
        }
        public bool GetAllSettings(ref string strResults)
        {
            bool bRet = false;
            if (m_InitDeviceType == TDeviceType.FENDELIX_MVPSocketDevice)
            {
                bRet = m_MVPDev.GetAllSettings(ref strResults);
            }
            else
            {
                bRet = m_2350Dev.GetAllSettings(ref strResults);
            }
            return bRet;
        }
        public bool LoadCustomDefaultCmd(string strCmd, IntPtr pSetRangeCB, IntPtr pSetPosCB)
        {
            bool bRet = false;
            if (m_InitDeviceType == TDeviceType.FENDELIX_MVPSocketDevice)
            {
                bRet = m_MVPDev.LoadCustomDefaultCmd(strCmd, pSetRangeCB, pSetPosCB);
            }
            else
            {
                bRet = m_2350Dev.LoadCustomDefaultCmd(strCmd, pSetRangeCB, pSetPosCB);
            }
            return bRet;
        }
        /// <summary>
        /// Answers from CMelleRenRevision without touching either back end, so it works before any
        /// connection and always returns true.
        /// </summary>
        public bool GetMelleRenRevision(ref string strRevision)
        {
            strRevision = CMelleRenRevision.GetRevision();
            return true;
        }
        public bool VerifyHistogram(string pszFileName)
        {
            bool bRet = false;
            if (m_InitDeviceType == TDeviceType.FENDELIX_MVPSocketDevice)
            {
                bRet = m_MVPDev.VerifyHistogram(pszFileName);
            }
            else
            {
                bRet = m_2350Dev.VerifyHistogram(pszFileName);
            }
            return bRet;
        }

        /// <summary>
        /// Returns the chosen back end's count directly, with no translation of its meaning.
        /// </summary>
        public int ReadBytesFromDevice(IntPtr nData, int nOffset, int nCount, int nReadTimeoutInMs)
        {
            if (m_InitDeviceType == TDeviceType.FENDELIX_MVPSocketDevice)
            {
                return (m_MVPDev.ReadBytesFromDevice(nData, nOffset, nCount, nReadTimeoutInMs));
            }
            else
            {
                return (m_2350Dev.ReadBytesFromDevice(nData, nOffset, nCount, nReadTimeoutInMs));
            }
        }

        public int BytesToRead()
        {
            if (m_InitDeviceType == TDeviceType.FENDELIX_MVPSocketDevice)
            {
                return (m_MVPDev.BytesToRead());
            }
            else
            {
                return (m_2350Dev.BytesToRead());
            }
        }

        /// <summary>
        /// Clears buffered input only on the chosen back end; the other one's buffer is left alone.
        /// </summary>
        public void FlushBuffer()
        {
            if (m_InitDeviceType == TDeviceType.FENDELIX_MVPSocketDevice)
            {
                m_MVPDev.FlushBuffer();
            }
            else
            {
                m_2350Dev.FlushBuffer();
            }
        }

        public bool GetImageSize(ref int width, ref int height)
        {
            bool bRet = false;
            if (m_InitDeviceType == TDeviceType.FENDELIX_MVPSocketDevice)
            {
                bRet = m_MVPDev.GetImageSize(ref width, ref height);
            }
            else
            {
                bRet = m_2350Dev.GetImageSize(ref width, ref height);
            }
            return bRet;

        }
        /// <summary>
        /// Overload taking width and height; the overload further down takes right and bottom edges
        /// plus a RAM flag.
        /// </summary>
        public bool SetupBarcodeWindow(int nWindow, int nLeft, int nTop, int nWidth, int nHeight)
        {
            bool bRet = false;
            if (m_InitDeviceType == TDeviceType.FENDELIX_MVPSocketDevice)
            {
                bRet = m_MVPDev.SetupBarcodeWindow(nWindow, nLeft, nTop, nWidth, nHeight);
            }
            else
            {
                bRet = m_2350Dev.SetupBarcodeWindow(nWindow, nLeft, nTop, nWidth, nHeight);
            }
            return bRet;
        }
        /// <summary>
        /// Answers false for every call without reaching either back end, whatever was connected.
        /// </summary>
        public bool SetupExposureWindow(int nExpWin, int nLeft, int nTop, int nRight, int nBottom, bool bRam)
        {
            return (false);
        }
        public bool SendTubeLibraryToImager(ref int[] pROIRect, int nTotalTubeNum, ref int[][] pTubeFeatures, string[] TubeName, int nHighExposureValue, int nLowExposureValue, int nTolerancePixel)
        {
            bool bRet = false;
            if (m_InitDeviceType == TDeviceType.FENDELIX_MVPSocketDevice)
            {
                bRet = m_MVPDev.SendTubeLibraryToImager(ref pROIRect, nTotalTubeNum, ref pTubeFeatures, TubeName, nHighExposureValue, nLowExposureValue, nTolerancePixel);
            }
            else
            {
                bRet = m_2350Dev.SendTubeLibraryToImager(ref pROIRect, nTotalTubeNum, ref pTubeFeatures, TubeName, nHighExposureValue, nLowExposureValue, nTolerancePixel);
            }
            return bRet;
        }
        public bool InitializeCamera()
        {
            bool bRet = false;
            if (m_InitDeviceType == TDeviceType.FENDELIX_MVPSocketDevice)
            {
                bRet = m_MVPDev.InitializeCamera();
            }
            else
            {
                bRet = m_2350Dev.InitializeCamera();
            }
            return bRet;
        }
        /// <summary>
        /// The MVP branch ignores nMode and bLight and always passes 0 and false; only the 2350
        /// branch honours all three arguments.
        /// </summary>
        public bool TakePicture(int nMode, int nExpNumber, bool bLight)
        {
            bool bRet = false;
            if (m_InitDeviceType == TDeviceType.FENDELIX_MVPSocketDevice)
            {
                bRet = m_MVPDev.TakePicture(0, nExpNumber, false);
            }
            else
            {
                bRet = m_2350Dev.TakePicture(nMode, nExpNumber, bLight);
            }
            return bRet;
        }
        public bool LoadImage(Byte[] nImageData, int nInputBuffer, TImageType imageType, bool bLowExposure, ref string sResults, IntPtr pSetRange, IntPtr pSetPos)
        {
            bool bRet = false;
            if (m_InitDeviceType == TDeviceType.FENDELIX_MVPSocketDevice)
            {
                bRet = m_MVPDev.LoadImage(nImageData, nInputBuffer, imageType, bLowExposure, ref sResults, pSetRange, pSetPos);
            }
            else
            {
                bRet = m_2350Dev.LoadImage(nImageData, nInputBuffer, imageType, bLowExposure, ref sResults, pSetRange, pSetPos);
            }
            return bRet;
        }
        /// <summary>
        /// ImageInfo overload, passed by reference so the chosen back end can fill in details of
        /// the image it returns.
        /// </summary>
        public bool GetImage(IntPtr nImageData, int nInputBuffer, out int nNumberRead, ref ImageInfo pImageInfo, ref string sResults, IntPtr pSetRange, IntPtr pSetPos)
        {
            bool bRet = false;
            if (m_InitDeviceType == TDeviceType.FENDELIX_MVPSocketDevice)
            {
                bRet = m_MVPDev.GetImage(nImageData, nInputBuffer, out nNumberRead, ref pImageInfo, ref sResults, pSetRange, pSetPos);
            }
            else
            {
                bRet = m_2350Dev.GetImage(nImageData, nInputBuffer, out nNumberRead, ref pImageInfo, ref sResults, pSetRange, pSetPos);
            }
            return bRet;
        }
        /// <summary>
        /// Overload with right and bottom edges and a RAM flag, forwarded unchanged to the chosen
        /// back end.
        /// </summary>
        public bool SetupBarcodeWindow(int nDecMode, int nLeft, int nTop, int nRight, int nBottom, bool bRam)
        {
            bool bRet = false;
            if (m_InitDeviceType == TDeviceType.FENDELIX_MVPSocketDevice)
            {
                bRet = m_MVPDev.SetupBarcodeWindow(nDecMode, nLeft, nTop, nRight, nBottom, bRam);
            }
            else
            {
                bRet = m_2350Dev.SetupBarcodeWindow(nDecMode, nLeft, nTop, nRight, nBottom, bRam);
            }
            return bRet;
        }
        public bool GetBarcodeWindow(ref int nDecMode, ref int nLeft, ref int nTop, ref int nRight, ref int nBottom, bool bRam)
        {
            bool bRet = false;
            if (m_InitDeviceType == TDeviceType.FENDELIX_MVPSocketDevice)
            {
                bRet = m_MVPDev.GetBarcodeWindow(ref nDecMode, ref nLeft, ref nTop, ref nRight, ref nBottom, bRam);
            }
            else
            {
                bRet = m_2350Dev.GetBarcodeWindow(ref nDecMode, ref nLeft, ref nTop, ref nRight, ref nBottom, bRam);
            }
            return bRet;
        }
        public bool GetExposureWindow(ref int nExpWin, ref int nLeft, ref int nTop, ref int nRight, ref int nBottom, bool bRam)
        {
            bool bRet = false;
            if (m_InitDeviceType == TDeviceType.FENDELIX_MVPSocketDevice)
            {
                bRet = m_MVPDev.GetExposureWindow(ref nExpWin, ref nLeft, ref nTop, ref nRight, ref nBottom, bRam);
            }
            else
            {
                bRet = m_2350Dev.GetExposureWindow(ref nExpWin, ref nLeft, ref nTop, ref nRight, ref nBottom, bRam);
            }
            return bRet;
        }
        /// <summary>
        /// All grid values pass through unchanged; checking them is left to the chosen back end.
        /// </summary>
        public bool SetupScenarioWindows(int nSceneID, int nWinWidth, int nWinHeight, int nLeft, int nTop, int nRows, int nColumns, int nSpaceX, int nSpaceY, bool bEnabled)
        {
            bool bRet = false;
            if (m_InitDeviceType == TDeviceType.FENDELIX_MVPSocketDevice)
            {
                bRet = m_MVPDev.SetupScenarioWindows(nSceneID, nWinWidth, nWinHeight, nLeft, nTop, nRows, nColumns, nSpaceX, nSpaceY, bEnabled);
            }
            else
            {
                bRet = m_2350Dev.SetupScenarioWindows(nSceneID, nWinWidth, nWinHeight, nLeft, nTop, nRows, nColumns, nSpaceX, nSpaceY, bEnabled);
            }
            return bRet;
        }
        public bool GetScenarioWindows(ref string strSceneWindows)
        {
            bool bRet = false;
            if (m_InitDeviceType == TDeviceType.FENDELIX_MVPSocketDevice)
            {
                bRet = m_MVPDev.GetScenarioWindows(ref strSceneWindows);
            }
            else
            {
                bRet = m_2350Dev.GetScenarioWindows(ref strSceneWindows);
            }
            return bRet;
        }
        /// <summary>
        /// Answers false for every call without contacting either back end.
        /// </summary>
        public bool IntermecIscpSetBaudRate(int nBaudRate)
        {
            return false;
        }


        #endregion
    }
}
