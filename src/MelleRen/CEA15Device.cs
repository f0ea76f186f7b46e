/*
 * Drives a device through the native IntermecFirmwareLoader.dll, with every call after connecting
 * using the handle kept in m_jdkSerialHandle. Connect turns a five-field serial settings string
 * into an RS232Config, copies it to unmanaged memory for the native connect, and stores the
 * handle. Disconnect closes and zeroes that handle, and Connect always calls it first. FlashDevice
 * needs the port number and normalized settings string that an earlier Connect stored. It raises
 * the device rate, reopens the port at the matching host rate through Disconnect and Connect, and
 * then loads the driver and firmware files.
 */
using System;
using System.Text;
using System.Threading;

using System.Runtime.InteropServices;
using System.Drawing;
using System.Timers;
using DraviLix;

namespace MelleRen
{
    public class CEA15Device : IDevice
    {
        #region private fields
        /// <summary>
        /// Zero means no open connection; Connect sets it from the native connect, and Disconnect
        /// resets it to zero whether or not the native close succeeds.
        /// </summary>
        protected uint m_jdkSerialHandle;               // serial port handle for JDK API
        private TDeviceType	mDeviceType;
        #endregion

        #region private functions
        /// <summary>
        /// Callers read these native results differently: Disconnect needs exactly 1; GetVersion,
        /// LoadFirmware, SetDeviceType and IntermecIscpSetBaudRate need a positive value; Trigger,
        /// TriggerAndWait and FlashDevice's baud call accept any non-zero value.
        /// </summary>
        [DllImport("IntermecFirmwareLoader.dll", CallingConvention = CallingConvention.Cdecl)]
        protected static extern uint JdkSdkIntermecConnect(IntPtr pParams, uint nTimeoutMsecs);

        [DllImport("IntermecFirmwareLoader.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int JdkSdkIntermecDisconnect(uint nHandle);

        [DllImport("IntermecFirmwareLoader.dll", CallingConvention = CallingConvention.Cdecl)]
        protected static extern int JdkSdkIntermecIsConnected(uint nHandle, int nTimeoutMsecs);

        [DllImport("IntermecFirmwareLoader.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int JdkSdkIntermecGetFirmwareVersion(uint nHandle, StringBuilder pszVersionBuffer, int nBufferSize, int nTimeoutMsecs);

        [DllImport("IntermecFirmwareLoader.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int JdkSdkIntermecLoadFirmware(uint nHandle, string pszDriverFile, string pszFirmwareFile, IntPtr pSetPosCB);

        [DllImport("IntermecFirmwareLoader.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int JdkSdkIntermecSetBaudRate(uint nHandle, int nBaudRate, int nTimeoutMsecs);

        [DllImport("IntermecFirmwareLoader.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int JdkSdkIntermecSetDeviceType(char nDeviceType);

        [DllImport("IntermecFirmwareLoader.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int JdkSdkIntermecTrigger(uint nHandle, bool bTrigger);

        [DllImport("IntermecFirmwareLoader.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int JdkSdkIntermecTriggerAndWait(uint nHandle, int lTimeout, StringBuilder strResults, int nResultsSize);

        #endregion

        /// <summary>
        /// Stays -1 until Connect parses a port number; FlashDevice passes it to
        /// CSerialPort.IsCOMPortPhysical, and when that check reports failure the port is treated
        /// as physical.
        /// </summary>
        protected int m_nCurrentPort = -1;
        protected int m_nCurrentBaud = -1;
        protected char m_chCurrentParity = ' ';
        protected int m_nCurrentDataBits = -1;
        protected int m_nCurrentStopBits = -1;
        /// <summary>
        /// Holds the settings as Connect normalized them, with commas turned to spaces and upper
        /// case, and is set only after a successful connect; FlashDevice rebuilds its reconnect
        /// string from it.
        /// </summary>
        protected string m_strConnectionSettings = "";
        #region public functions
        public CEA15Device()
        {
            mDeviceType = TDeviceType.Intermec_EA15Device;
        }

        public event MelleRenEventHandler DataReceived;

        public bool EnableDataReceived(int enabled)
        {
            return false;
        }

        protected void On_DataReceived(object sender, System.Timers.ElapsedEventArgs e)
        {
        }

        /// <summary>
        /// Expects five fields separated by commas or spaces: port, baud, parity, data bits, stop
        /// bits. For example "com3,115200,none,8,1" becomes "COM3 115200 NONE 8 1", which gives
        /// port 3 at 115200 baud with no parity, and the 3000 ms timeout is kept because the rate
        /// is above 9600.
        /// </summary>
        public bool Connect(string strParams, ref string strResults)
        {
            uint nTimeout = 3000;

            try
            {
                // Any open handle is closed first; when the native close does not return 1,
                // Connect gives up without opening a new one.
                if (Disconnect(ref strResults) == false)
                {
                    return false;
                }

                bool bError = false;
                // A comma followed by a space, as in "COM3, 115200", leaves an empty field after
                // the split and so fails the five-field count.
                strParams = strParams.Replace(',',' ');
                strParams = strParams.ToUpper();

                String[] spParams = strParams.Split(' ');
                if (spParams.Length != 5)
                {
                    strResults = "Invalid Connections Paramaters";
                    return false;
                }

                RS232Config config = new RS232Config();
                config.nRxQue = 320000;
                config.nTxQue = 1000;
                // Drops the first three characters of the port field, so "COM12" yields 12; a
                // non-numeric remainder throws and comes back through the catch as an "Exception:"
                // result.
                config.nPort = Convert.ToUInt32(spParams[0].Substring(3));
                // Stored before the other fields are checked, so a later parse failure still
                // leaves this port number recorded.
                m_nCurrentPort = (int)config.nPort;
                config.nBaudRate = Convert.ToUInt32(spParams[1]);
                // Rates of 9600 or less get a 6000 ms connect timeout instead of 3000.
                if (config.nBaudRate <= 9600)
                {
                    nTimeout = 6000;
                }
                switch (spParams[2])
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
                    // An unknown parity word is only flagged here. Data and stop bits are still
                    // converted before the flag is checked, so a non-numeric bit count reports an
                    // exception rather than "Parsing error".
                    default:
                        bError = true;
                        break;
                }
                config.nDataBits = Convert.ToUInt32(spParams[3]);
                config.nStopBits = Convert.ToUInt32(spParams[4]);

                if (bError)
                {
                    strResults = "Parsing error";
                    return false;
                }

                config.bCtsFlow = 0;
                config.nRtsMode = RTSMode.RTSMODE_ENABLE;

                IntPtr pBuffer;
                // The native connect takes a pointer to the struct, so the config is copied to
                // unmanaged memory and freed right after the call returns.
                pBuffer = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(RS232Config)));
                Marshal.StructureToPtr(config, pBuffer, false);

                m_jdkSerialHandle = CEA15Device.JdkSdkIntermecConnect(pBuffer, nTimeout);

                Marshal.FreeHGlobal(pBuffer);

                // A zero handle means the native connect failed.
                if (m_jdkSerialHandle == 0)
                {
                    strResults = "handle null";
                    return false;
                }
                else
                {
                    m_strConnectionSettings = strParams;
                    strResults = "Opened:" + strParams;
                    return true;
                }
            }
            catch (Exception e) 
            {
                strResults = "Exception:" + e.Message;
                return false;
            }
        }


        /// <summary>
        /// Passes whatever handle is stored, including zero, to the native close. Only a return of
        /// exactly 1 counts as success, but the stored handle is cleared either way.
        /// </summary>
        public bool Disconnect(ref string Results)
        {
            int res = JdkSdkIntermecDisconnect(m_jdkSerialHandle);

            m_jdkSerialHandle = 0;

            if (res != 1)
                return false;
            else
                return true;
        }

        public TAutoConnectState AutoConnect(string sParams, ref string sResults)
        {
            return TAutoConnectState.AUTOCONNECT_FAILED;
        }

        /// <summary>
        /// Reads into a 5000-character buffer with a 1000 ms timeout. A positive native result
        /// returns the buffer text; any other result returns an empty string and false.
        /// </summary>
        public bool GetVersion(ref string sResults)
        {
            bool bRetVal = false;
            StringBuilder buffer = new StringBuilder(5000);

            int nRetVal = JdkSdkIntermecGetFirmwareVersion(m_jdkSerialHandle,buffer, buffer.Capacity, 1000);
            if (nRetVal > 0)
            {
                sResults = buffer.ToString();
                bRetVal = true;
            }
            else
            {
                sResults = "";
            }

            return bRetVal;
        }

        public TDeviceType GetDeviceType()
        {
            return mDeviceType;
        }

        /// <summary>
        /// Sends true to press the trigger, while UnTrigger sends false through the same call; any
        /// non-zero result counts as success.
        /// </summary>
        public bool Trigger()
        {
            int nRetVal = JdkSdkIntermecTrigger(m_jdkSerialHandle, true);

            return nRetVal == 0 ? false : true;
        }

        public bool UnTrigger()
        {
            int nRetVal = JdkSdkIntermecTrigger(m_jdkSerialHandle, false);

            return nRetVal == 0 ? false : true;
        }

        /// <summary>
        /// The buffer is sized by MelleRenUtil.DEVICE_RESPONSE_BUFFER_LEN, and its text is returned
        /// in strResults even when the native call reports zero.
        /// </summary>
        public bool TriggerAndWait(ulong lTimeout, ref string strResults)
        {
            bool bRetVal;

            StringBuilder buffer = new StringBuilder(MelleRenUtil.DEVICE_RESPONSE_BUFFER_LEN);

            // The ulong timeout is cast to int for the native call.
            int nRetVal = JdkSdkIntermecTriggerAndWait(m_jdkSerialHandle, (int)(lTimeout), buffer, buffer.Capacity);

            bRetVal = nRetVal == 0 ? false : true;

            strResults = buffer.ToString();

            return bRetVal;
        }

        public bool SendCommand(string sCommand, int nTimeoutInMs, ref string sResults)
        {
            return false;
        }

        public bool SendBytesToDevice(string bCommand, int nTimeoutInMs, ref string sResults)
        {
            return false;
        }

        public bool GetImage(ref System.Drawing.Image bmData, TImageType imageType, bool bIsInverted, int nPictureID, IntPtr pSetRange, IntPtr pSetPos)
        {
            return false;
        }

        public bool GetImage(IntPtr nImageData, int nInputBuffer, out int nNumberRead, TImageType imageType, bool bIsInverted, int nPictureID, ref string sResults, IntPtr pSetRange, IntPtr pSetPos)
        {
            nNumberRead = 0;
            return false;
        }

        /// <summary>
        /// Flashes over the connection that Connect opened. It raises the device rate, closes the
        /// port, waits 250 ms, reconnects at the matching host rate, selects the device type and
        /// loads the files. One isPhysicalCom value picks both the native rate code and the rate
        /// written into the reconnect string.
        /// </summary>
        public bool FlashDevice(string strPort, string sFilename, bool isRom, ref string sResults, IntPtr pSetRangeCB, IntPtr pSetPosCB)
        {
            bool bRetVal = false;

            // sFilename must hold two comma-separated names; with fewer, strSplit[1] throws
            // IndexOutOfRangeException, which this method does not catch.
            string[] strSplit = sFilename.Split(',');
            bool isPhysicalCom;
            if (!CSerialPort.IsCOMPortPhysical(m_nCurrentPort, out isPhysicalCom))
            {
                isPhysicalCom = true;
            }
            string disconnectReponse = "";
            string newConfig = "";
            string fwFile = "";
            string driverFile = "";
            // When the first name contains ".bin" or ".raw" it is the driver and the second is the
            // firmware; otherwise the order is reversed. Thus "loader.bin,app.img" and
            // "app.img,loader.bin" both give driver loader.bin and firmware app.img.
            if (strSplit[0].ToLower().Contains(".bin") || strSplit[0].ToLower().Contains(".raw"))
            {
                driverFile = strSplit[0];
                fwFile = strSplit[1];
            }
            else
            {
                fwFile = strSplit[0];
                driverFile = strSplit[1];
            }

            // Speed up the flasher to 460800 unless on a physical serial port, which stays at 115200
            int nRetVal = JdkSdkIntermecSetBaudRate(m_jdkSerialHandle, isPhysicalCom ? 11 : 15, 0);
            // The device is told its new rate before the host side changes. On a zero result the
            // method stops, still connected at the old host rate.
            if (nRetVal == 0)
            {
                sResults = "Failed bumping baud to " + (isPhysicalCom == true ? "115200!" : "460800!");
                return false;
            }

            // The port is closed so that Connect can reopen it at the new host rate; Disconnect
            // clears the handle even when it reports failure.
            if (!Disconnect(ref disconnectReponse))
            {
                sResults = "Failed disconnecting after baud bump!";
                return false;
            }
            // Rebuilds the stored settings with only field 1, the baud rate, replaced: on a
            // non-physical port "COM3 115200 NONE 8 1" becomes "COM3 460800 NONE 8 1".
            string[] configs = m_strConnectionSettings.Split(' ');

            for (int i = 0; i < configs.Length; i++)
            {
                if (i == 1)
                    newConfig += isPhysicalCom == true ? "115200" : "460800"; 
                else 
                    newConfig += configs[i];
                if (i +1 < configs.Length)
                    newConfig += " ";
            }

            Thread.Sleep(250);

            // Connect overwrites m_strConnectionSettings with newConfig, so after a flash the
            // stored settings carry the new rate. Its leading Disconnect gets the already-cleared
            // handle, and if that call does not return 1, the reconnect also fails here.
            if (!Connect(newConfig, ref disconnectReponse))
            {
                sResults = "Failed reconnecting after baud bump!";
                return false;
            }

            // Loading runs only when selecting the device type returns a positive value; otherwise
            // false comes back and sResults is left unchanged.
            if (JdkSdkIntermecSetDeviceType((char)1) > 0)
            {
                // Only the position callback reaches the loader, and a positive result counts as
                // success.
                nRetVal = JdkSdkIntermecLoadFirmware(m_jdkSerialHandle, driverFile, fwFile, pSetPosCB);
                if (nRetVal > 0)
                {
                    bRetVal = true;
                }
                // The result text names the host rate the flash ran at.
                sResults = (bRetVal ? "Flash succeeded @" : "Flash failed @") + (isPhysicalCom == true ? "115200" : "460800");
                return bRetVal;
            }
            else
                return bRetVal;
        }

        public bool LoadSecurityFirmware(string strPort, string sFilename, ref string sResults, IntPtr pSetRangeCB, IntPtr pSetPosCB)
        {
            return false;
        }

        public bool GetAllSettings(ref string strResults)
        {
            strResults = "NA";
            return false;
        }

        public bool LoadCustomDefaultCmd(string strCmd, IntPtr pSetRangeCB, IntPtr pSetPosCB)
        {
            return false;
        }

        public bool GetMelleRenRevision(ref string strRevision)
        {
            strRevision = CMelleRenRevision.GetRevision();
            return true;
        }

        public bool VerifyHistogram(string pszFileName)
        {
            return false;
        }

        #region Commands Used To Support Factory Operations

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
        public bool GetImageSize(ref int width,ref int height)
        {
            return false;
        }
        public bool SetupBarcodeWindow(int nWindow,int nLeft,int nTop,int nWidth,int nHeight)
        {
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
        public  bool GetImage(IntPtr nImageData, int nInputBuffer, out int nNumberRead, TImageType imageType, string strShipCommand, ref string sResults, IntPtr pSetRange, IntPtr pSetPos)
        {
            nNumberRead = 0;
            return false;
        }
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
        public bool SetupScenarioWindows(int nSceneID, int nWinWidth, int nWinHeight, int nLeft, int nTop, 
                                    int nRows, int nColumns, int nSpaceX, int nSpaceY, bool bEnabled)
        {
            return false;
        }
        public bool GetScenarioWindows(ref string strSceneWindows)
        {
            return false;
        }
        #endregion
        
        #endregion

        /// <summary>
        /// Passes the caller's rate code straight to the native call with a 1000 ms timeout. Unlike
        /// FlashDevice, only a positive result counts as success here.
        /// </summary>
        public bool IntermecIscpSetBaudRate(int nBaudRate)
        {
            bool bRetVal = false;
            int nRetVal = JdkSdkIntermecSetBaudRate(m_jdkSerialHandle, nBaudRate, 1000);
            if (nRetVal > 0)
            {
                bRetVal = true;
            }
            return bRetVal;
        }
    }
}
