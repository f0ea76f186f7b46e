/*
 * Shared scanner contract exposed to COM, covering connection, version and type queries,
 * triggering, raw commands, image retrieval in three forms, firmware flashing, and imaging-window
 * setup. ICommCommand lists line and transport controls for IComm, and ImageFormat picks bitmap or
 * JPEG for ImageInfo. Most methods report success as a bool and pass text out through a ref
 * string. Long operations take native progress-callback pointers.
 */
using System;
using System.Runtime.InteropServices;
using System.Drawing;

namespace MelleRen
{
    //
    // Enumerated Types
    //

    public enum ICommCommand
    {
        /// <summary>
        /// SET_RTS_HIGH is 0 and each later command counts up by one; NUM_ICOMM_CMDS stays last as
        /// the number of commands, 14.
        /// </summary>
        SET_RTS_HIGH=0,
        
        SET_RTS_LOW,
        
        GET_CTS_HOLD,
	    
        SET_DTR_HIGH,
	    
        SET_DTR_LOW,
	    
        SET_HANDSHAKE_HARDWARE,
	    
        SET_HANDSHAKE_XOnXOff,
	
        SET_HANDSHAKE_NONE,
	    
        GET_COMM_SETTINGS,
	    
        USB_COMMAND1,

        USB_COMMAND12,

        BLUETOOTH_CMD,

        DISABLE_DATA_RECEIVED,

        ENABLE_DATA_RECEIVED,

        NUM_ICOMM_CMDS
    };

    /// <summary>
    /// Values 0 and 1; ImageInfo.nFormat holds one of them.
    /// </summary>
    [ComVisible(true)]
    public enum ImageFormat
    {
        JDK_BITMAP,
        JDK_JPEG
    }

    [Guid("03A6582D-2AFD-424f-8613-A4EC2705B4D9")]
    public interface IDevice
    {
        //
        // General Methods
        //

        bool Connect(string sParams, ref string Results);

        bool Disconnect(ref string Results);

        /// <summary>
        /// The result is failed, try-again or complete rather than a bool.
        /// </summary>
        TAutoConnectState AutoConnect(string sParams, ref string sResults);

        bool GetVersion(ref string sResults);

        TDeviceType GetDeviceType();

        bool Trigger();

        bool UnTrigger();

        bool TriggerAndWait(UInt64 lTimeout, ref string strResults);

        bool SendCommand(string sCommand, int nTimeoutInMs, ref string sResults);

        bool SendBytesToDevice(string bCommand, int nTimeoutInMs, ref string sResults); 

        /// <summary>
        /// Three GetImage forms: into a System.Drawing.Image, into a caller buffer of size
        /// nInputBuffer with the amount read written to nNumberRead, or that buffer form driven by
        /// an ImageInfo.
        /// </summary>
        bool GetImage(ref Image bmData, TImageType imageType, bool bIsInverted, int nPictureID, IntPtr pSetRange, IntPtr pSetPos);

        bool GetImage(IntPtr nImageData, int nInputBuffer, out int nNumberRead, TImageType  imageType, bool bIsInverted, int nPictureID, 
            ref string sResults, IntPtr pSetRange, IntPtr pSetPos);

        bool GetImage(IntPtr nImageData, int nInputBuffer, out int nNumberRead, 
            ref ImageInfo pImageInfo, ref string sResults, IntPtr pSetRange, IntPtr pSetPos);

        /// <summary>
        /// In CG6Device the range pointer becomes a SetRange delegate, and the position pointer is
        /// handed to native code.
        /// </summary>
        bool FlashDevice(string strPort, string sFilename, bool isRom, ref string sResults, IntPtr pSetRangeCB, IntPtr pSetPosCB);

        bool LoadSecurityFirmware(string strPort, string sFilename, ref string sResults, IntPtr pSetRangeCB, IntPtr pSetPosCB);

        bool GetAllSettings(ref string strResults);

        bool EnableDataReceived(int enabled);

        bool LoadCustomDefaultCmd(string strCmd, IntPtr pSetRangeCB, IntPtr pSetPosCB);

        bool GetMelleRenRevision(ref string strRevision);

        bool VerifyHistogram(string pszFileName);

        int ReadBytesFromDevice(IntPtr nData, int nOffset, int nCount, int nReadTimeoutInMs);

        int BytesToRead();

        void FlushBuffer();

        event MelleRenEventHandler DataReceived;

        //
        // CHHPProtocol Methods
        //
        bool GetImageSize(ref int width, ref int height);

        bool SetupBarcodeWindow(int nWindow, int nLeft, int nTop, int nWidth, int nHeight);

        bool SetupExposureWindow(int nExpWn, int nLeft, int nTop, int nRight, int nBottom, bool bRam);

        /// <summary>
        /// Second SetupBarcodeWindow form: it takes right and bottom edges plus a bRam flag instead
        /// of width and height.
        /// </summary>
        bool SetupBarcodeWindow(int nDecWin, int nLeft, int nTop, int nRight, int nBottom, bool bRam);

        bool GetBarcodeWindow(ref int nDecMode, ref int nLeft, ref int nTop, ref int nRight, ref int nBottom, bool bRam);

        bool GetExposureWindow(ref int nExpWin, ref int nLeft, ref int nTop, ref int nRight, ref int nBottom, bool bRam);

        bool SendTubeLibraryToImager(ref int[] pROIRect, int nTotalTubeNum, ref int[][] pTubeFeatures, string[] TubeName,
            int nHighExposureValue, int nLowExposureValue, int nTolerancePixel);

        bool InitializeCamera();

        bool TakePicture(int nMode, int nExpNumber, bool bLight);

        bool LoadImage(byte[] nImageData, int nInputBuffer, TImageType  imageType, bool bLowExposure, 
            ref string sResults, IntPtr pSetRange, IntPtr pSetPos);

        bool SetupScenarioWindows(int nSceneID, int nWinWidth, int nWinHeight, int nLeft, int nTop, int nRows, int nColumns, 
            int nSpaceX, int nSpaceY, bool bEnabled);

        bool GetScenarioWindows(ref string strSceneWindows);

        //
        // Certain device specific commands
        //
        bool IntermecIscpSetBaudRate(int nBaudRate);
}
}
