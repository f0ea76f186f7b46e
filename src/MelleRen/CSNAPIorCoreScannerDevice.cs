/*
 * Wraps one of two scanner backends behind the IDevice interface and picks which one once, in the
 * constructor, from the result of CPritatroSNAPIDevice.IsCoreScannerSDKInstalled(). The flag
 * bSNAPI then steers the forwarding methods: when it is true only snapiDevice is created,
 * otherwise only coreScannerDevice is, so the other field stays null for the object's lifetime.
 * Scan data raised by the chosen backend passes through ScanDataReceived and is raised again as
 * this object's DataReceived event. GetDeviceType and the two multi-scanner methods are the only
 * members that do not forward in both modes; with the SNAPI backend the multi-scanner ones answer
 * with null or an empty string.
 */
using System;
using MelleRen;
using System.Drawing;
using System.Drawing.Imaging;

namespace MelleRen
{
    /// <summary>
    /// Callers see only this object and never the inner backend, so any new IDevice member needs a
    /// branch here for both backends.
    /// </summary>
    public class CSNAPIorCoreScannerDevice : PritatroIDevice, IDevice
    {
        /// <summary>
        /// GetDeviceType returns this value whichever backend was chosen, so callers cannot tell
        /// the two apart through it.
        /// </summary>
        TDeviceType mType = TDeviceType.SNAPIorCoreScannerDevice;

        /// <summary>
        /// Raised with the same string the backend passed to ScanDataReceived; subscribers attach
        /// here, not to the backend.
        /// </summary>
        public event MelleRenEventHandler DataReceived;

        /// <summary>
        /// Set once in the constructor and never changed; true selects snapiDevice and false
        /// selects coreScannerDevice. Every forwarding branch relies on it matching whichever field
        /// was actually created.
        /// </summary>
        bool bSNAPI;
        /// <summary>
        /// Holds a CPritatroSNAPIDevice and is created only when bSNAPI is false; trace calls by
        /// the type it holds rather than by the field name.
        /// </summary>
        CPritatroSNAPIDevice coreScannerDevice;
        /// <summary>
        /// Holds a CFM1Series9USBDevice and is created only when bSNAPI is true.
        /// </summary>
        CFM1Series9USBDevice snapiDevice;

        public CSNAPIorCoreScannerDevice()
        {
            // The flag is the negation of the check: a result of false gives bSNAPI = true and the
            // CFM1Series9USBDevice backend, and a result of true gives the CPritatroSNAPIDevice
            // backend.
            bSNAPI = !CPritatroSNAPIDevice.IsCoreScannerSDKInstalled();

            if (bSNAPI)
            {
                snapiDevice = new CFM1Series9USBDevice();
                // This subscription routes the backend's scan data to this object's own
                // DataReceived event; without it subscribers here would never be called.
                snapiDevice.DataReceived += new MelleRenEventHandler(ScanDataReceived);
            }
            else
            {
                coreScannerDevice = new CPritatroSNAPIDevice();
                coreScannerDevice.DataReceived += new MelleRenEventHandler(ScanDataReceived);
            }
        }

        /// <summary>
        /// Runs on the finalizer thread when the object is collected. A newly built delegate still
        /// removes the earlier subscription, because delegates compare equal by target object and
        /// method.
        /// </summary>
        ~CSNAPIorCoreScannerDevice()
        {
            if( bSNAPI )
                snapiDevice.DataReceived -= new MelleRenEventHandler(ScanDataReceived);
            else
                coreScannerDevice.DataReceived -= new MelleRenEventHandler(ScanDataReceived);
        }

        /// <summary>
        /// Relays the backend's event to this object's event; it is the only place DataReceived is
        /// raised.
        /// </summary>
        void ScanDataReceived(string scanData)
        {
            // Copying the delegate to a local first means the null check and the call see the same
            // delegate, even if the last subscriber detaches on another thread in between. With no
            // subscribers the scan data is dropped.
            MelleRenEventHandler handler = DataReceived;
            if (handler != null)
                handler(scanData);
        }

        #region Interface IDevice
        /// <summary>
        /// Connection state lives entirely in the backend. Results is passed by reference, so the
        /// backend's text reaches the caller unchanged.
        /// </summary>
        public bool Connect(string strParams, ref string Results)
        {
            if (bSNAPI)
                return snapiDevice.Connect(strParams, ref Results);
            else
                return coreScannerDevice.Connect(strParams, ref Results);
        }

        public bool Disconnect(ref string Results)
        {
            if (bSNAPI)
                return snapiDevice.Disconnect(ref Results);
            else
                return coreScannerDevice.Disconnect(ref Results);
        }

        /// <summary>
        /// Returns the backend's TAutoConnectState as is; nothing here translates between the two
        /// backends' results.
        /// </summary>
        public TAutoConnectState AutoConnect(string sParams, ref string sResults)
        {
            if (bSNAPI)
                return snapiDevice.AutoConnect(sParams, ref sResults);
            else
                return coreScannerDevice.AutoConnect(sParams, ref sResults);

        }

        public bool GetVersion(ref string sResults)
        {
            if (bSNAPI)
                return snapiDevice.GetVersion(ref sResults);
            else
                return coreScannerDevice.GetVersion(ref sResults);
        }

        /// <summary>
        /// The only IDevice member that does not consult bSNAPI.
        /// </summary>
        public TDeviceType GetDeviceType()
        {
            return mType;
        }

        public bool Trigger()
        {
            if (bSNAPI)
                return snapiDevice.Trigger();
            else
                return coreScannerDevice.Trigger();
        }

        public bool UnTrigger()
        {
            if (bSNAPI)
                return snapiDevice.UnTrigger();
            else
                return coreScannerDevice.UnTrigger();
        }

        /// <summary>
        /// lTimeout is handed over without conversion, so its unit and meaning are whatever the
        /// backend uses.
        /// </summary>
        public bool TriggerAndWait(ulong lTimeout, ref string strResults)
        {
            if (bSNAPI)
                return snapiDevice.TriggerAndWait(lTimeout, ref strResults);
            else
                return coreScannerDevice.TriggerAndWait(lTimeout, ref strResults);
        }

        public bool SendCommand(string sCommand, int nTimeoutInMs, ref string sResults)
        {
            if (bSNAPI)
                return snapiDevice.SendCommand(sCommand, nTimeoutInMs, ref sResults);
            else
                return coreScannerDevice.SendCommand(sCommand, nTimeoutInMs, ref sResults);
        }

        public bool SendBytesToDevice(string bCommand, int nTimeoutInMs, ref string sResults)
        {
            if (bSNAPI)
                return snapiDevice.SendBytesToDevice(bCommand, nTimeoutInMs, ref sResults);
            else
                return coreScannerDevice.SendBytesToDevice(bCommand, nTimeoutInMs, ref sResults);
        }

        /// <summary>
        /// Three GetImage overloads follow, told apart by their parameters. This one fills a
        /// managed Image, and the next two write into caller-owned unmanaged memory at nImageData.
        /// </summary>
        public virtual bool GetImage(ref Image bmData, TImageType imageType, bool bIsInverted, int nPictureID, IntPtr pSetRange, IntPtr pSetPos)
        {
            if (bSNAPI)
                return snapiDevice.GetImage(ref bmData, imageType, bIsInverted, nPictureID, pSetRange, pSetPos);
            else
                return coreScannerDevice.GetImage(ref bmData, imageType, bIsInverted, nPictureID, pSetRange, pSetPos);
        }

        /// <summary>
        /// nInputBuffer gives the buffer size to the backend, and nNumberRead returns what it
        /// reports; the out parameter is assigned by whichever backend call runs.
        /// </summary>
        public virtual bool GetImage(IntPtr nImageData, int nInputBuffer, out int nNumberRead, TImageType imageType, bool bIsInverted, int nPictureID, ref string sResults, IntPtr pSetRange, IntPtr pSetPos)
        {
            if (bSNAPI)
                return snapiDevice.GetImage(nImageData, nInputBuffer, out nNumberRead, imageType, bIsInverted, nPictureID, ref sResults, pSetRange, pSetPos);
            else
                return coreScannerDevice.GetImage(nImageData, nInputBuffer, out nNumberRead, imageType, bIsInverted, nPictureID, ref sResults, pSetRange, pSetPos);
        }

        /// <summary>
        /// Works like the previous overload, but the image description comes back through the
        /// ImageInfo structure instead of separate type, inversion and picture arguments.
        /// </summary>
        public virtual bool GetImage(IntPtr nImageData, int nInputBuffer, out int nNumberRead, ref ImageInfo pImageInfo, ref string sResults, IntPtr pSetRange, IntPtr pSetPos)
        {
            if (bSNAPI)
                return snapiDevice.GetImage(nImageData, nInputBuffer, out nNumberRead, ref pImageInfo, ref sResults, pSetRange, pSetPos);
            else
                return coreScannerDevice.GetImage(nImageData, nInputBuffer, out nNumberRead, ref pImageInfo, ref sResults, pSetRange, pSetPos);
        }

        /// <summary>
        /// The IntPtr arguments here and in the other long-running methods go straight to the
        /// backend; this class never invokes them itself.
        /// </summary>
        public virtual bool FlashDevice(string strPort, string sFilename, bool isRom, ref string sResults, IntPtr pSetRangeCB, IntPtr pSetPosCB)
        {
            if (bSNAPI)
                return snapiDevice.FlashDevice(strPort, sFilename, isRom, ref sResults, pSetRangeCB, pSetPosCB);
            else
                return coreScannerDevice.FlashDevice(strPort, sFilename, isRom, ref sResults, pSetRangeCB, pSetPosCB);
        }

        public bool LoadSecurityFirmware(string strPort, string sFilename, ref string sResults, IntPtr pSetRangeCB, IntPtr pSetPosCB)
        {
            if (bSNAPI)
                return snapiDevice.LoadSecurityFirmware(strPort, sFilename, ref sResults, pSetRangeCB, pSetPosCB);
            else
                return coreScannerDevice.LoadSecurityFirmware(strPort, sFilename, ref sResults, pSetRangeCB, pSetPosCB);
        }

        public bool GetAllSettings(ref string strResults)
        {
            if (bSNAPI)
                return snapiDevice.GetAllSettings(ref strResults);
            else
                return coreScannerDevice.GetAllSettings(ref strResults);
        }

        /// <summary>
        /// The int is passed on unchanged, and the backend decides how to read it.
        /// </summary>
        public bool EnableDataReceived(int enabled)
        {
            if (bSNAPI)
                return snapiDevice.EnableDataReceived(enabled);
            else
                return coreScannerDevice.EnableDataReceived(enabled);
        }

        public bool LoadCustomDefaultCmd(string strCmd, IntPtr pSetRangeCB, IntPtr pSetPosCB)
        {
            if (bSNAPI)
                return snapiDevice.LoadCustomDefaultCmd(strCmd, pSetRangeCB, pSetPosCB);
            else
                return coreScannerDevice.LoadCustomDefaultCmd(strCmd, pSetRangeCB, pSetPosCB);
        }

        public bool GetMelleRenRevision(ref string strRevision)
        {
            if (bSNAPI)
                return snapiDevice.GetMelleRenRevision(ref strRevision);
            else
                return coreScannerDevice.GetMelleRenRevision(ref strRevision);
        }

        public bool VerifyHistogram(string pszFileName)
        {
            if (bSNAPI)
                return snapiDevice.VerifyHistogram(pszFileName);
            else
                return coreScannerDevice.VerifyHistogram(pszFileName);
        }
        
        /// <summary>
        /// Returns the backend's count directly. nOffset and nCount refer to the unmanaged buffer
        /// at nData, which the caller must keep valid for the duration of the call.
        /// </summary>
        public int ReadBytesFromDevice(IntPtr nData, int nOffset, int nCount, int nReadTimeoutInMs)
        {
            if (bSNAPI)
                return snapiDevice.ReadBytesFromDevice(nData, nOffset, nCount, nReadTimeoutInMs);
            else
                return coreScannerDevice.ReadBytesFromDevice(nData, nOffset, nCount, nReadTimeoutInMs);
        }

        public int BytesToRead()
        {
            if (bSNAPI)
                return snapiDevice.BytesToRead();
            else
                return coreScannerDevice.BytesToRead();
        }

        public void FlushBuffer()
        {
            if (bSNAPI)
                snapiDevice.FlushBuffer();
            else
                coreScannerDevice.FlushBuffer();
        }

        public virtual bool GetImageSize(ref int width, ref int height)
        {
            if (bSNAPI)
                return snapiDevice.GetImageSize(ref width, ref height);
            else
                return coreScannerDevice.GetImageSize(ref width, ref height);
        }

        /// <summary>
        /// This SetupBarcodeWindow takes width and height, while the six-argument overload below
        /// takes right and bottom edges plus bRam; C# picks the overload by argument count and
        /// types.
        /// </summary>
        public bool SetupBarcodeWindow(int nWindow, int nLeft, int nTop, int nWidth, int nHeight)
        {
            if (bSNAPI)
                return snapiDevice.SetupBarcodeWindow(nWindow, nLeft, nTop, nWidth, nHeight);
            else
                return coreScannerDevice.SetupBarcodeWindow(nWindow, nLeft, nTop, nWidth, nHeight);
        }

        public bool SetupExposureWindow(int nExpWin, int nLeft, int nTop, int nRight, int nBottom, bool bRam)
        {
            if (bSNAPI)
                return snapiDevice.SetupExposureWindow(nExpWin, nLeft, nTop, nRight, nBottom, bRam);
            else
                return coreScannerDevice.SetupExposureWindow(nExpWin, nLeft, nTop, nRight, nBottom, bRam);
        }

        /// <summary>
        /// Both arrays are passed by reference, so a backend that replaces them also changes the
        /// caller's variables.
        /// </summary>
        public bool SendTubeLibraryToImager(ref int[] pROIRect, int nTotalTubeNum, ref int[][] pTubeFeatures, string[] TubeName, int nHighExposureValue, int nLowExposureValue, int nTolerancePixel)
        {
            if (bSNAPI)
                return snapiDevice.SendTubeLibraryToImager(ref pROIRect, nTotalTubeNum, ref pTubeFeatures, TubeName, nHighExposureValue, nLowExposureValue, nTolerancePixel);
            else
                return coreScannerDevice.SendTubeLibraryToImager(ref pROIRect, nTotalTubeNum, ref pTubeFeatures, TubeName, nHighExposureValue, nLowExposureValue, nTolerancePixel);
        }

        public bool InitializeCamera()
        {
            if (bSNAPI)
                return snapiDevice.InitializeCamera();
            else
                return coreScannerDevice.InitializeCamera();
        }
        
        public bool TakePicture(int nMode, int nExpNumber, bool bLight)
        {
            if (bSNAPI)
                return snapiDevice.TakePicture(nMode, nExpNumber, bLight);
            else
                return coreScannerDevice.TakePicture(nMode, nExpNumber, bLight);
        }

        public bool LoadImage( byte[] nImageData, int nInputBuffer, TImageType imageType, bool bLowExposure, ref string sResults, IntPtr pSetRange, IntPtr pSetPos)
        {
            if (bSNAPI)
                return snapiDevice.LoadImage(nImageData, nInputBuffer, imageType, bLowExposure, ref sResults, pSetRange, pSetPos);
            else
                return coreScannerDevice.LoadImage(nImageData, nInputBuffer, imageType, bLowExposure, ref sResults, pSetRange, pSetPos);
        }

        /// <summary>
        /// The right/bottom-edge variant, where nDecMode sits in the position the five-argument
        /// overload gives to nWindow.
        /// </summary>
        public bool SetupBarcodeWindow(int nDecMode, int nLeft, int nTop, int nRight, int nBottom, bool bRam)
        {
            if (bSNAPI)
                return snapiDevice.SetupBarcodeWindow(nDecMode, nLeft, nTop, nRight, nBottom, bRam);
            else
                return coreScannerDevice.SetupBarcodeWindow(nDecMode, nLeft, nTop, nRight, nBottom, bRam);
        }

        /// <summary>
        /// All coordinates come back through the ref parameters exactly as the chosen backend sets
        /// them.
        /// </summary>
        public bool GetBarcodeWindow(ref int nDecMode, ref int nLeft, ref int nTop, ref int nRight, ref int nBottom, bool bRam)
        {
            if (bSNAPI)
                return snapiDevice.GetBarcodeWindow(ref nDecMode, ref  nLeft, ref  nTop, ref  nRight, ref  nBottom, bRam);
            else
                return coreScannerDevice.GetBarcodeWindow(ref nDecMode, ref nLeft, ref nTop, ref nRight, ref nBottom, bRam);
        }

        public bool GetExposureWindow(ref int nExpWin, ref int nLeft, ref int nTop, ref int nRight, ref int nBottom, bool bRam)
        {
            if (bSNAPI)
                return snapiDevice.GetExposureWindow(ref nExpWin, ref nLeft, ref nTop, ref nRight, ref nBottom, bRam);
            else
                return coreScannerDevice.GetExposureWindow(ref nExpWin, ref nLeft, ref nTop, ref nRight, ref nBottom, bRam);
        }
                
        /// <summary>
        /// Describes a grid of windows by its origin, window size, row and column counts and
        /// spacing; every argument goes through unchanged.
        /// </summary>
        public bool SetupScenarioWindows(int nSceneID, int nWinWidth, int nWinHeight, int nLeft, int nTop, int nRows, int nColumns, int nSpaceX, int nSpaceY, bool bEnabled)
        {
            if (bSNAPI)
                return snapiDevice.SetupScenarioWindows(nSceneID, nWinWidth, nWinHeight, nLeft, nTop, nRows, nColumns, nSpaceX, nSpaceY, bEnabled);
            else
                return coreScannerDevice.SetupScenarioWindows(nSceneID, nWinWidth, nWinHeight, nLeft, nTop, nRows, nColumns, nSpaceX, nSpaceY, bEnabled);
        }

        public bool GetScenarioWindows(ref string strSceneWindows)
        {
            if (bSNAPI)
                return snapiDevice.GetScenarioWindows(ref strSceneWindows);
            else
                return coreScannerDevice.GetScenarioWindows(ref strSceneWindows);
        }


        #endregion Interface IDevice

        #region Intermec		
        /// <summary>
        /// Forwarded to both backends like the IDevice members, though it sits outside that region.
        /// </summary>
        public bool IntermecIscpSetBaudRate(int nBaudRate)
        {
            if (bSNAPI)
                return snapiDevice.IntermecIscpSetBaudRate(nBaudRate);
            else
                return coreScannerDevice.IntermecIscpSetBaudRate(nBaudRate);
        }

        #endregion Intermec

        #region Multi-Scanner

        /// <summary>
        /// Callers must handle null here: with the SNAPI backend no list is built and nothing is
        /// asked of the device.
        /// </summary>
        public string[] GetConnectedScannerNames()
        {
            if (bSNAPI)
                return null;
            else
                return coreScannerDevice.GetConnectedScannerNames();
        }

        public void GetConnectedScannerNamesC(ref string names)
        {
            // Unlike the array method above, this variant gives an empty string rather than null
            // in SNAPI mode, so callers always receive a usable value.
            if (bSNAPI)
                names = String.Empty;
            else
                coreScannerDevice.GetConnectedScannerNamesC(ref names);
        }
        #endregion
    }
}
