/*
 * Presents one IDevice over two scanner backends and forwards each operation to the one picked by
 * detection. FindDeviceType looks for a serial port matching a fixed vendor and product ID pair.
 * If one is found, m_MVPDev is used with that port; otherwise m_PritatroDev is used. Detection
 * runs in the constructor and again in Connect, AutoConnect and Disconnect, while the other
 * forwarding methods only read m_InitDeviceType, so they act on whichever backend the latest
 * detection chose. Data raised by the hooked backend reaches this object's DataReceived through
 * On_DataReceived. GetDeviceType reports the fixed combined type, while GetInitDeviceType reports
 * the detected backend.
 */
using System;
using System.ServiceProcess;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Windows.Forms;

namespace MelleRen
{
    public class CHS1Pritatro3307Device : IDevice
    {
        /// <summary>
        /// Both backends are created in the constructor and kept for the object's lifetime; only
        /// one is used at a time.
        /// </summary>
        CJADAKMVPSerialDevice m_MVPDev;
        CSNAPIorCoreScannerDevice m_PritatroDev;
        /// <summary>
        /// Set to HS1_Pritatro3307Device in the constructor and never changed, whichever backend is
        /// active.
        /// </summary>
        TDeviceType mDeviceType;
        /// <summary>
        /// Backend chosen by the most recent FindDeviceType call; each forwarding method branches
        /// on it.
        /// </summary>
        TDeviceType m_InitDeviceType;
        /// <summary>
        /// Port name found by detection, and empty when the other backend is chosen. Connect,
        /// AutoConnect, FlashDevice and LoadSecurityFirmware hand it to the serial backend.
        /// </summary>
        string strCommPort = "";

        /// <summary>
        /// Sets strCommPort and m_InitDeviceType together, so a port is stored exactly when the
        /// serial backend is chosen. The found port is taken from the ref argument only when the
        /// lookup returns true.
        /// </summary>
        private void FindDeviceType()
        {
            string strFoundPort = "";
            if(CSerialPort.FindCommPortByPID("VID_05E0", "PID_1701", ref strFoundPort) == true)
            {
                strCommPort = strFoundPort;
                m_InitDeviceType = TDeviceType.FENDELIX_MVPSerialDevice;
            }
            else
            {
                strCommPort = "";
                m_InitDeviceType = TDeviceType.SNAPIorCoreScannerDevice;
            }
        }

        /// <summary>
        /// Detection runs once here, so forwarding methods called before any Connect already have a
        /// backend to branch on.
        /// </summary>
        public CHS1Pritatro3307Device()
        {
            mDeviceType = TDeviceType.HS1_Pritatro3307Device;  
            m_MVPDev = new CJADAKMVPSerialDevice();
            m_PritatroDev = new CSNAPIorCoreScannerDevice();
            FindDeviceType();           
        }

       /// <summary>
       /// Re-raises a backend's data as this object's DataReceived. Copying the delegate to a local
       /// first means a handler removed between the null test and the call cannot make the call hit
       /// null.
       /// </summary>
       void On_DataReceived(string strArgs)
        {
            MelleRenEventHandler handler = DataReceived;
            if (handler != null)
                handler(strArgs);
        }

        /// <summary>
        /// Detects again before connecting, so a scanner plugged in or removed since construction
        /// selects the matching backend. The serial backend ignores sParams and gets a settings
        /// string built from the detected port: for example, port COM5 gives COM5,115200,NONE,8,1.
        /// The other backend receives sParams unchanged. The event handler is attached only when
        /// the backend reports a successful connect.
        /// </summary>
        public bool Connect(string sParams, ref string Results)
        {
            bool bReturn = false;

            FindDeviceType();
            if (m_InitDeviceType == TDeviceType.FENDELIX_MVPSerialDevice)
            {
                string strTmpCommParams = strCommPort + ",115200,NONE,8,1";
                bReturn = m_MVPDev.Connect(strTmpCommParams, ref Results);

                if (bReturn == true)
                {
                    // Any handler of an earlier connect is taken off first, so repeated connects
                    // without Disconnect still deliver each scan once.
                    m_MVPDev.DataReceived -= this.On_DataReceived;
                    m_MVPDev.DataReceived += new MelleRenEventHandler(On_DataReceived);
                }                
            }
            else
            {
                bReturn = m_PritatroDev.Connect(sParams, ref Results);               
                if(bReturn == true)
                {
                    m_PritatroDev.DataReceived -= this.On_DataReceived;
                    m_PritatroDev.DataReceived += new MelleRenEventHandler(On_DataReceived);
                }                
            }

            return bReturn;
        }
        /// <summary>
        /// The handler is taken off before the backend disconnects, so no data arriving during
        /// teardown is re-raised.
        /// </summary>
        public bool Disconnect(ref string Results)
        {
            bool bReturn = false;

            // Detection runs again for the calls that follow, but the backend disconnected is the
            // one chosen before it, even if the hardware changed since Connect.
            TDeviceType connectedType = m_InitDeviceType;
            FindDeviceType();

            if (connectedType == TDeviceType.FENDELIX_MVPSerialDevice)
            {
                m_MVPDev.DataReceived -= this.On_DataReceived;
                bReturn = m_MVPDev.Disconnect(ref Results);
            }
            else
            {
                m_PritatroDev.DataReceived -= this.On_DataReceived;
                bReturn = m_PritatroDev.Disconnect(ref Results);
            }

            return bReturn;
        }

        /// <summary>
        /// Returns AUTOCONNECT_COMPLETE only after the chosen backend connects and the handler is
        /// attached. Every other outcome, including any exception, which the empty catch swallows,
        /// ends as AUTOCONNECT_FAILED.
        /// </summary>
        public TAutoConnectState AutoConnect(string sParams, ref string sResults)
        {
            try
            {
                FindDeviceType();

                TAutoConnectState baudState;
                if (m_InitDeviceType == TDeviceType.FENDELIX_MVPSerialDevice)
                {
                    baudState = TAutoConnectState.AUTOCONNECT_FAILED;
                    // AutoBaud is called again for as long as it answers AUTOCONNECT_TRYAGAIN. Any
                    // other answer that is not COMPLETE leaves the loop and falls through to the
                    // failure return.
                    do
                    {
                        baudState = m_MVPDev.AutoBaud(strCommPort, ref sResults);

                        if(baudState == TAutoConnectState.AUTOCONNECT_COMPLETE)
                        {
                            // As in Connect, the handler is removed before it is added, so it ends
                            // up attached once.
                            m_MVPDev.DataReceived -= this.On_DataReceived;
                            m_MVPDev.DataReceived += new MelleRenEventHandler(On_DataReceived);
                            return TAutoConnectState.AUTOCONNECT_COMPLETE;
                        }
                    }
                    while (baudState == TAutoConnectState.AUTOCONNECT_TRYAGAIN);
                }
                else
                {
                    // sParams is used only on this branch; the serial branch works from the
                    // detected port instead.
                    TAutoConnectState connectState = m_PritatroDev.AutoConnect(sParams, ref sResults);
                    if (connectState == TAutoConnectState.AUTOCONNECT_COMPLETE)
                    {
                        m_PritatroDev.DataReceived -= this.On_DataReceived;
                        m_PritatroDev.DataReceived += new MelleRenEventHandler(On_DataReceived);
                        return TAutoConnectState.AUTOCONNECT_COMPLETE;
                    }
                }
            }
            catch { }

            return TAutoConnectState.AUTOCONNECT_FAILED;
        }
        /// <summary>
        /// This and the forwarding methods that follow do not detect again. They use the backend
        /// found by the last constructor, Connect, AutoConnect or Disconnect call, so a hardware
        /// change is only noticed once one of those runs.
        /// </summary>
        public bool GetVersion(ref string sResults)
        {
            bool bReturn = false;

            if (m_InitDeviceType == TDeviceType.FENDELIX_MVPSerialDevice)
            {
                bReturn = m_MVPDev.GetVersion(ref sResults);
            }
            else
            {
                bReturn = m_PritatroDev.GetVersion(ref sResults);
            }
            return bReturn;
        }

        /// <summary>
        /// Always the combined type set in the constructor, never the detected backend;
        /// GetInitDeviceType gives that.
        /// </summary>
        public  TDeviceType  GetDeviceType()
        {
            return mDeviceType;
        }

        /// <summary>
        /// Reports which backend the latest detection picked.
        /// </summary>
        public TDeviceType GetInitDeviceType()
        {
            return m_InitDeviceType;
        }


        /// <summary>
        /// Forwards to the active backend and returns its result unchanged; the methods below
        /// mostly follow the same pattern.
        /// </summary>
        public bool Trigger()
        {
            bool bReturn = false;
            if (m_InitDeviceType == TDeviceType.FENDELIX_MVPSerialDevice)
            {
                bReturn = m_MVPDev.Trigger();
            }
            else
            {
                bReturn = m_PritatroDev.Trigger();
            }
            return bReturn;
            
        }
        public bool UnTrigger()
        {
            bool bReturn = false;

            if (m_InitDeviceType == TDeviceType.FENDELIX_MVPSerialDevice)
            {
                bReturn = m_MVPDev.UnTrigger();
            }
            else
            {
                bReturn = m_PritatroDev.UnTrigger();
            }

            return bReturn;
            
        }

        public bool TriggerAndWait(ulong lTimeout, ref string strResults)
        {
            bool bReturn = false;
            if (m_InitDeviceType == TDeviceType.FENDELIX_MVPSerialDevice)
            {
                bReturn = m_MVPDev.TriggerAndWait(lTimeout, ref strResults);
            }
            else
            {
                bReturn = m_PritatroDev.TriggerAndWait(lTimeout, ref strResults);
            }
            return bReturn;
        }
        


        public bool SendCommand(string sCommand, int nTimeoutInMs, ref string sResults)
        {
            bool bReturn = false;
            if (m_InitDeviceType == TDeviceType.FENDELIX_MVPSerialDevice)
            {
                bReturn = m_MVPDev.SendCommand(sCommand, nTimeoutInMs, ref sResults);
            }
            else
            {
                bReturn = m_PritatroDev.SendCommand(sCommand, nTimeoutInMs, ref sResults);
            }
            return bReturn;
           
        }
        public bool SendBytesToDevice(string bCommand, int nTimeoutInMs, ref string sResults)
        {
            bool bReturn = false;
            if (m_InitDeviceType == TDeviceType.FENDELIX_MVPSerialDevice)
            {
                bReturn = m_MVPDev.SendBytesToDevice(bCommand, nTimeoutInMs, ref sResults);
            }
            else
            {
                bReturn = m_PritatroDev.SendBytesToDevice(bCommand, nTimeoutInMs, ref sResults);
            }
            return bReturn;
            
        }

        /// <summary>
        /// Three GetImage overloads forward unchanged. This one hands back an Image, while the
        /// other two fill a caller buffer and report the bytes written in nNumberRead.
        /// </summary>
        public bool GetImage(ref Image bmData, TImageType imageType, bool bIsInverted, int nPictureID, IntPtr pSetRange, IntPtr pSetPos)
        {
            bool bReturn = false;            
            if (m_InitDeviceType == TDeviceType.FENDELIX_MVPSerialDevice)
            {
                bReturn = m_MVPDev.GetImage(ref bmData, imageType, bIsInverted, nPictureID, pSetRange, pSetPos);
            }
            else
            {
                bReturn = m_PritatroDev.GetImage(ref bmData, imageType, bIsInverted, nPictureID, pSetRange, pSetPos);
            }
            return bReturn;
          
        }

        public bool GetImage(IntPtr nImageData, int nInputBuffer, out int nNumberRead, TImageType imageType, bool bIsInverted, int nPictureID, ref string sResults,
            IntPtr pSetRange, IntPtr pSetPos)
        {
            bool bReturn = false;
            if (m_InitDeviceType == TDeviceType.FENDELIX_MVPSerialDevice)
            {
                bReturn = m_MVPDev.GetImage(nImageData, nInputBuffer, out nNumberRead, imageType, bIsInverted, nPictureID, ref sResults, pSetRange, pSetPos);
            }
            else
            {
                bReturn = m_PritatroDev.GetImage(nImageData, nInputBuffer, out nNumberRead, imageType, bIsInverted, nPictureID, ref sResults, pSetRange, pSetPos);
            }
            return bReturn;
           
        }
        /// <summary>
        /// The port handed down is the detected strCommPort. After a successful flash the device is
        /// disconnected, which also reruns detection and writes Disconnect's output into sResults
        /// over the backend's flash message.
        /// </summary>
        public bool FlashDevice(string strPort, string sFilename, bool isRom, ref string sResults, IntPtr pSetRangeCB, IntPtr pSetPosCB)
        {
            bool bReturn = false;
            if (m_InitDeviceType == TDeviceType.FENDELIX_MVPSerialDevice)
            {
                bReturn = m_MVPDev.FlashDevice(strCommPort, sFilename, isRom, ref sResults, pSetRangeCB, pSetPosCB);
            }
            else
            {
                bReturn = m_PritatroDev.FlashDevice(strCommPort, sFilename, isRom, ref sResults, pSetRangeCB, pSetPosCB);
            }

            if (bReturn)
                Disconnect(ref sResults);   

            return bReturn;
            
        }

        /// <summary>
        /// Also passes the detected strCommPort, but unlike FlashDevice it leaves the connection as
        /// it is afterwards.
        /// </summary>
        public bool LoadSecurityFirmware(string strPort, string sFilename, ref string sResults, IntPtr pSetRangeCB, IntPtr pSetPosCB)
        {
            bool bReturn = false;
            if (m_InitDeviceType == TDeviceType.FENDELIX_MVPSerialDevice)
            {
                bReturn = m_MVPDev.LoadSecurityFirmware(strCommPort, sFilename, ref sResults, pSetRangeCB, pSetPosCB);
            }
            else
            {
                bReturn = m_PritatroDev.LoadSecurityFirmware(strCommPort, sFilename, ref sResults, pSetRangeCB, pSetPosCB);
            }
            return bReturn;
            
        }

        public bool GetAllSettings(ref string strResults)
        {
            bool bReturn = false;
            if (m_InitDeviceType == TDeviceType.FENDELIX_MVPSerialDevice)
            {
                bReturn = m_MVPDev.GetAllSettings(ref strResults);
            }
            else
            {
                bReturn = m_PritatroDev.GetAllSettings(ref strResults);
            }
            return bReturn;
           
        }

        /// <summary>
        /// The int flag is passed through as it is, and the backend decides how to read it.
        /// </summary>
        public bool EnableDataReceived(int enabled)
        {
            bool bReturn = false;
            if (m_InitDeviceType == TDeviceType.FENDELIX_MVPSerialDevice)
            {
                bReturn = m_MVPDev.EnableDataReceived(enabled);
            }
            else
            {
                bReturn = m_PritatroDev.EnableDataReceived(enabled);
            }
            return bReturn;
           
        }

        public bool LoadCustomDefaultCmd(string strCmd, IntPtr pSetRangeCB, IntPtr pSetPosCB)
        {
            bool bReturn = false;
            if (m_InitDeviceType == TDeviceType.FENDELIX_MVPSerialDevice)
            {
                bReturn = m_MVPDev.LoadCustomDefaultCmd(strCmd, pSetRangeCB, pSetPosCB);
            }
            else
            {
                bReturn = m_PritatroDev.LoadCustomDefaultCmd(strCmd, pSetRangeCB, pSetPosCB);
            }
            return bReturn;
            
        }
        /// <summary>
        /// Answers with this library's revision rather than querying either device, and always
        /// returns true.
        /// </summary>
        public bool GetMelleRenRevision(ref string strRevision)
        {
            strRevision = CMelleRenRevision.GetRevision();
            return true;
        }

        public bool VerifyHistogram(string pszFileName) 
        {	
	        bool bReturn = false;

	        if(m_InitDeviceType == TDeviceType.FENDELIX_MVPSerialDevice)
	        {
		        bReturn = m_MVPDev.VerifyHistogram(pszFileName);
	        }
	        else
	        {
		        bReturn = m_PritatroDev.VerifyHistogram(pszFileName);
	        }

            return bReturn;
        }

        /// <summary>
        /// Returns the backend's int result directly, with no bool success wrapper; BytesToRead
        /// below does the same.
        /// </summary>
        public int ReadBytesFromDevice(IntPtr nData, int nOffset, int nCount, int nReadTimeoutInMs)
        {
            if (m_InitDeviceType == TDeviceType.FENDELIX_MVPSerialDevice)
            {
                return m_MVPDev.ReadBytesFromDevice(nData, nOffset, nCount, nReadTimeoutInMs);
            }
            else
            {
                return m_PritatroDev.ReadBytesFromDevice(nData, nOffset, nCount, nReadTimeoutInMs);
            }
        }

        public int BytesToRead()
        {
            if (m_InitDeviceType == TDeviceType.FENDELIX_MVPSerialDevice)
            {
                return m_MVPDev.BytesToRead();
            }
            else
            {
                return m_PritatroDev.BytesToRead();
            }
        }

        public void FlushBuffer()
        {
            if (m_InitDeviceType == TDeviceType.FENDELIX_MVPSerialDevice)
            {
                m_MVPDev.FlushBuffer();
            }
            else
            {
                m_PritatroDev.FlushBuffer();
            }
        }

        /// <summary>
        /// Fired only through On_DataReceived, for data from whichever backend Connect or
        /// AutoConnect hooked.
        /// </summary>
        public event MelleRenEventHandler DataReceived;

        public bool GetImageSize(ref int width, ref int height)
        {
            bool bReturn = false;
            if (m_InitDeviceType == TDeviceType.FENDELIX_MVPSerialDevice)
            {
                bReturn = m_MVPDev.GetImageSize(ref width, ref height);
            }
            else
            {
                bReturn = m_PritatroDev.GetImageSize( ref width, ref height);
            }
            return bReturn;
           
        }

        public bool SetupBarcodeWindow(int nWindow, int nLeft, int nTop, int nWidth, int nHeight)
        {
            bool bReturn = false;
            if (m_InitDeviceType == TDeviceType.FENDELIX_MVPSerialDevice)
            {
                bReturn = m_MVPDev.SetupBarcodeWindow(nWindow, nLeft, nTop, nWidth, nHeight);
            }
            else
            {
                bReturn = m_PritatroDev.SetupBarcodeWindow(nWindow, nLeft, nTop, nWidth, nHeight);
            }
            return bReturn;
            
        }
        /// <summary>
        /// Not forwarded to either backend; the call always returns false.
        /// </summary>
        public bool SetupExposureWindow(int nExpWin, int nLeft, int nTop, int nRight, int nBottom, bool bRam)
        {
            return false;
        }

        /// <summary>
        /// The ROI and feature arrays are passed by ref, so if the backend assigns a new array the
        /// caller's variable refers to it afterwards.
        /// </summary>
        public bool SendTubeLibraryToImager(
               ref int[] pROIRect,
                int nTotalTubeNum,
               ref int[][] pTubeFeatures,
               string[] TubeName,
                int nHighExposureValue,
                int nLowExposureValue,
                int nTolerancePixel )
        {

            bool bReturn = false;
            if (m_InitDeviceType == TDeviceType.FENDELIX_MVPSerialDevice)
            {
                bReturn = m_MVPDev.SendTubeLibraryToImager(ref  pROIRect, nTotalTubeNum, ref pTubeFeatures, 
                    TubeName, 
                    nHighExposureValue,
                    nLowExposureValue,
                    nTolerancePixel);
            }
            else
            {
                bReturn = m_PritatroDev.SendTubeLibraryToImager(ref pROIRect, nTotalTubeNum, ref pTubeFeatures, 
                    TubeName, 
                    nHighExposureValue,
                    nLowExposureValue,
                    nTolerancePixel );      
            }
            return bReturn;
        }


        public bool InitializeCamera()
        {
            bool bReturn = false;
            if (m_InitDeviceType == TDeviceType.FENDELIX_MVPSerialDevice)
            {
                bReturn = m_MVPDev.InitializeCamera();
            }
            else
            {
                bReturn = m_PritatroDev.InitializeCamera();
            }
            return bReturn;
        }

        /// <summary>
        /// The serial backend is always called with mode 0 and light off, so nMode and bLight only
        /// reach the other backend.
        /// </summary>
        public bool TakePicture(int nMode, int nExpNumber, bool bLight)
        {
            bool bReturn = false;
            if (m_InitDeviceType == TDeviceType.FENDELIX_MVPSerialDevice)
            {
                bReturn = m_MVPDev.TakePicture(0, nExpNumber, false);
            }
            else
            {
                bReturn = m_PritatroDev.TakePicture(nMode, nExpNumber, bLight);
            }
            return bReturn;

        }

        public bool LoadImage(
               byte[] nImageData,
               int nInputBuffer,
                TImageType imageType ,
                bool bLowExposure ,
               ref string sResults,
               IntPtr pSetRange ,
               IntPtr pSetPos)
        {

            bool bReturn = false;
            if (m_InitDeviceType == TDeviceType.FENDELIX_MVPSerialDevice)
            {
                bReturn = m_MVPDev.LoadImage(nImageData, nInputBuffer, imageType, bLowExposure, ref sResults, pSetRange, pSetPos);
            }
            else
            {
                bReturn = m_PritatroDev.LoadImage(nImageData, nInputBuffer, imageType, bLowExposure, ref sResults, pSetRange, pSetPos);
            }
            return bReturn;
        }


        public bool GetImage(IntPtr nImageData,
                int nInputBuffer,
               out int nNumberRead,
               ref ImageInfo pImageInfo,
               ref string sResults,
               IntPtr pSetRange ,
               IntPtr pSetPos )
        {

            bool bReturn = false;
            if (m_InitDeviceType == TDeviceType.FENDELIX_MVPSerialDevice)
            {
                bReturn = m_MVPDev.GetImage(nImageData, nInputBuffer, out  nNumberRead, ref pImageInfo, ref sResults, pSetRange, pSetPos);
            }
            else
            {
                bReturn = m_PritatroDev.GetImage(nImageData, nInputBuffer, out  nNumberRead, ref pImageInfo, ref sResults, pSetRange, pSetPos);
            }
            return bReturn;
          
        }


        
        /// <summary>
        /// Overload taking a decode mode, right and bottom edges and a RAM flag, as opposed to the
        /// width and height form above.
        /// </summary>
        public bool SetupBarcodeWindow(int nDecMode, int nLeft, int nTop, int nRight, int nBottom, bool bRam)
        {

            bool bReturn = false;
            if (m_InitDeviceType == TDeviceType.FENDELIX_MVPSerialDevice)
            {
                bReturn = m_MVPDev.SetupBarcodeWindow(nDecMode, nLeft, nTop, nRight, nBottom, bRam);
            }
            else
            {
                bReturn = m_PritatroDev.SetupBarcodeWindow(nDecMode, nLeft, nTop, nRight, nBottom, bRam);
            }
            return bReturn;
        }

        
        public bool GetBarcodeWindow(ref int nDecMode, ref int nLeft, ref int nTop, ref int nRight, ref int nBottom, bool bRam)
        {

            bool bReturn = false;
            if (m_InitDeviceType == TDeviceType.FENDELIX_MVPSerialDevice)
            {
                bReturn = m_MVPDev.GetBarcodeWindow(ref   nDecMode, ref  nLeft, ref  nTop, ref  nRight, ref  nBottom, bRam);
            }
            else
            {
                bReturn = m_PritatroDev.GetBarcodeWindow(ref   nDecMode, ref  nLeft, ref  nTop, ref  nRight, ref  nBottom, bRam);
            }
            return bReturn;
        }


        public bool GetExposureWindow(ref int nExpWin, ref int nLeft, ref int nTop, ref int nRight, ref int nBottom, bool bRam)
        {

            bool bReturn = false;
            if (m_InitDeviceType == TDeviceType.FENDELIX_MVPSerialDevice)
            {
                bReturn = m_MVPDev.GetExposureWindow(ref   nExpWin, ref   nLeft, ref   nTop, ref   nRight, ref   nBottom, bRam);
            }
            else
            {
                bReturn = m_PritatroDev.GetExposureWindow(ref   nExpWin, ref   nLeft, ref   nTop, ref   nRight, ref   nBottom, bRam);
            }
            return bReturn;

        }


        public bool SetupScenarioWindows(int nSceneID, int nWinWidth, int nWinHeight, int nLeft, int nTop, int nRows, int nColumns, int nSpaceX, int nSpaceY, bool bEnabled)
        {

            bool bReturn = false;
            if (m_InitDeviceType == TDeviceType.FENDELIX_MVPSerialDevice)
            {
                bReturn = m_MVPDev.SetupScenarioWindows(nSceneID, nWinWidth, nWinHeight, nLeft, nTop, nRows, nColumns, nSpaceX, nSpaceY, bEnabled);
            }
            else
            {
                bReturn = m_PritatroDev.SetupScenarioWindows(nSceneID, nWinWidth, nWinHeight, nLeft, nTop, nRows, nColumns, nSpaceX, nSpaceY, bEnabled);
            }

            return bReturn;
        }

        /// <summary>
        /// The window description comes back as a string filled in by the backend.
        /// </summary>
        public bool GetScenarioWindows(ref string strSceneWindows)
        {

            bool bReturn = false;
            if (m_InitDeviceType == TDeviceType.FENDELIX_MVPSerialDevice)
            {
                bReturn = m_MVPDev.GetScenarioWindows(ref strSceneWindows);
            }
            else
            {
                bReturn = m_PritatroDev.GetScenarioWindows(ref strSceneWindows);
            }
            return bReturn;
            
        }
        /// <summary>
        /// Returns false without contacting either backend.
        /// </summary>
        public bool IntermecIscpSetBaudRate(int nBaudRate)
        {
            return false;
        }
    }
}
