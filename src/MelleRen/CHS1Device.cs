/*
 * Adds FM204SdkSerial.dll connect, image and firmware calls on top of the inherited protocol
 * class. Each public image or flash override closes the inherited connection with base.Disconnect
 * and opens a native FM204 handle through ConnectToDevice, using the stored
 * m_strConnectionSettings. It then runs the operation, closes the handle with
 * DisconnectFromDevice, and calls base.Connect with the same settings. Every native call is made
 * while holding the inherited mDataReceivedMutex, and myTimer runs only while a native handle is
 * open. The overrides swallow exceptions, so only their boolean result reports success.
 */
using System;
using System.Text;
using System.IO;

using System.Runtime.InteropServices;
using System.Drawing;

namespace MelleRen
{
    public class CHS1Device : CJADAKMVPProtocol
    {
        #region inner dll functions
        [DllImport("FM204SdkSerial.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern uint JdkSdkFM204Connect(IntPtr pParams, uint nTimeoutMsecs);

        [DllImport("FM204SdkSerial.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int JdkSdkFM204Disconnect(uint nHandle);

        [DllImport("FM204SdkSerial.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int JdkSdkFM204GetImage(uint nHandle, ref ImageInfo pImgInfo, IntPtr pResultBuffer, int nBufferSize, out int pnResultLen, IntPtr pSetPosCB);

        [DllImport("FM204SdkSerial.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int JdkSdkFM204LoadFirmware(uint nHandle, string pszFilename, char chIsRom, IntPtr pSetPosCB);
        #endregion

        /// <summary>
        /// Passes HS1_Device to the base constructor as this device's type.
        /// </summary>
        public CHS1Device() : base(TDeviceType.HS1_Device)
        {
        }

        #region public functions

        /// <summary>
        /// Parses the same five-field settings string as CEA15Device.Connect, but calls the FM204
        /// native connect under mDataReceivedMutex and starts myTimer on success. Unlike that
        /// method, it does not record the port number.
        /// </summary>
        public override bool ConnectToDevice(string strParams, ref string strResults)
        {
            uint nTimeout = 3000;

            try
            {
                if (Disconnect(ref strResults) == false)
                {
                    return false;
                }

                bool bError = false;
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
                config.nPort = Convert.ToUInt32(spParams[0].Substring(3));
                config.nBaudRate = Convert.ToUInt32(spParams[1]);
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
                pBuffer = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(RS232Config)));
                Marshal.StructureToPtr(config, pBuffer, false);

                // Cleared first so that an exception inside the native connect leaves zero. The
                // check below then turns that into a "handle null" result, which replaces the
                // exception message.
                m_jdkSerialHandle = 0;
                mDataReceivedMutex.WaitOne();
                try
                {
                    m_jdkSerialHandle = CHS1Device.JdkSdkFM204Connect(pBuffer, nTimeout);
                }
                catch (System.Exception e)
                {
                    strResults = e.Message;
                }
                // Released after the inner catch, so an exception from the native connect does not
                // leave the mutex held.
                mDataReceivedMutex.ReleaseMutex();

                Marshal.FreeHGlobal(pBuffer);

                if (m_jdkSerialHandle == 0)
                {
                    strResults = "handle null";
                    return false;
                }
                else
                {
                    // Stored in the normalized, space-separated form; the GetImage and FlashDevice
                    // overrides reuse it to reconnect.
                    m_strConnectionSettings = strParams;
                    strResults = "Opened:" + strParams;
                    myTimer.Start();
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
        /// Zeroes the handle and stops myTimer whatever the native close returns; success needs a
        /// return of exactly 1.
        /// </summary>
        public override bool DisconnectFromDevice(ref string Results)
        {
            int res = JdkSdkFM204Disconnect(m_jdkSerialHandle);

            m_jdkSerialHandle = 0;

            myTimer.Stop();

            if (res != 1)
                return false;
            else
                return true;
        }

        /// <summary>
        /// Needs an already open native handle. pImageInfo is passed by reference and may change. A
        /// caller-supplied ship command (bUseShipCommand 1) is rewritten through
        /// CHHPProtocol.ConvertStringToByteArray and the default encoding. Otherwise a command is
        /// chosen from nFormat and bInvert, and bUseShipCommand is set to 1.
        /// </summary>
        public bool GetImageUseImageInfo(IntPtr nImageData, int nInputBuffer, out int nNumberRead, ref ImageInfo pImageInfo, ref string sResults, IntPtr pSetRange, IntPtr pSetPos)
        {
            bool bRetVal = false;
            nNumberRead = 0;
            try
            {
                int nRetVal = 0;
                // Build image get command according bitmap or jpeg			
                SetRange SetRangeCB = null;
                if (!pSetRange.Equals(IntPtr.Zero))
                {
                    SetRangeCB = (SetRange)Marshal.GetDelegateForFunctionPointer(pSetRange, typeof(SetRange));
                    // The progress range starts at 0..100; the JPEG branch later narrows it to
                    // 0..20.
                    SetRangeCB(0, 100);
                }

                mDataReceivedMutex.WaitOne();
                try
                {

                    if (pImageInfo.bUseShipCommand == 1)
                    {
                        pImageInfo.strImageShipCommand = System.Text.Encoding.Default.GetString(CHHPProtocol.ConvertStringToByteArray(pImageInfo.strImageShipCommand, true));
                    }
                    else
                    {
                        // For a format other than bitmap or JPEG the flag is still set to 1, but
                        // the command keeps whatever the caller put in it.
                        pImageInfo.bUseShipCommand = 1;
                        if (pImageInfo.nFormat == ImageFormat.JDK_BITMAP)
                        {
                            if (pImageInfo.bInvert == 1)
                            {
                                pImageInfo.strImageShipCommand = "#imggetx hm rot=180\r";
                            }
                            else
                            {
                                pImageInfo.strImageShipCommand = "#imggetx hm\r";
                            }
                        }
                        else if (pImageInfo.nFormat == ImageFormat.JDK_JPEG)
                        {
                            if (pImageInfo.bInvert == 1)
                            {
                                pImageInfo.strImageShipCommand = "#imggetx hm jpg q=75 rot=180\r";
                            }
                            else
                            {
                                pImageInfo.strImageShipCommand = "#imggetx hm jpg q=75\r";
                            }

                            if (SetRangeCB != null)
                            {
                                SetRangeCB(0, 20); // JPG big image usualy > 15K
                            }
                        }
                    }

                    // nNumberRead receives the byte count the native call wrote into nImageData,
                    // whose capacity the caller gives as nInputBuffer.
                    nRetVal = JdkSdkFM204GetImage(m_jdkSerialHandle, ref pImageInfo, nImageData, nInputBuffer, out nNumberRead, pSetPos);
                }
                catch (System.Exception e)
                {
                    sResults = e.Message;
                }
                mDataReceivedMutex.ReleaseMutex();

                // Appends the raw native return code, so a success reads "1Get image successfully"
                // after any earlier text in sResults.
                sResults += nRetVal;
                if (nRetVal == 1)
                {
                    bRetVal = true;
                    sResults += "Get image successfully";
                }

            }
            catch (System.Exception ex)
            {
                sResults += ex.Message;
            }

            return bRetVal;
        }

        /// <summary>
        /// Captures into a fixed 1,440,000-byte unmanaged buffer and decodes the bytes with
        /// Bitmap.FromStream. A larger image can't be fetched this way. The buffer is freed also
        /// when the bytes don't decode.
        /// </summary>
        public bool GetImageNet(ref Image bmData, TImageType imageType, bool bIsInverted, int nPictureID, IntPtr pSetRange, IntPtr pSetPos)
        {
            IntPtr pImageBuffer = new IntPtr();
            try
            {
                //if get bitmap fails return false
                bool bRetVal = false;
                int nReceivedLength = 0;
                string sResultsLocal = "";

                pImageBuffer = Marshal.AllocHGlobal(1440000);
                bRetVal = GetImageFullParam(pImageBuffer, 1440000, out nReceivedLength, imageType, bIsInverted, nPictureID, ref sResultsLocal, pSetRange, pSetPos);
                if (bRetVal)
                {
                    // Only the nReceivedLength bytes actually received are copied and decoded;
                    // bmData is left unchanged when the capture fails.
                    byte[] resultData = new byte[nReceivedLength];
                    Marshal.Copy(pImageBuffer, resultData, 0, nReceivedLength);
                    // The stream is not disposed here, because an image read with FromStream needs
                    // its stream while the image is in use.
                    MemoryStream mmData = new MemoryStream(resultData, 0, nReceivedLength);
                    bmData = Bitmap.FromStream(mmData);
                }
                Marshal.FreeHGlobal(pImageBuffer);

                return bRetVal;
            }
            catch
            {
                Marshal.FreeHGlobal(pImageBuffer);
                return false;
            }
        }

        /// <summary>
        /// Builds a fresh ImageInfo rather than taking one from the caller, with no new acquisition
        /// and image ID 0. The ship command is chosen from imageType and bIsInverted. Only BITMAP
        /// and JPEG are handled; any other type returns false with nNumberRead 0 before the device
        /// is touched.
        /// </summary>
        public bool GetImageFullParam(IntPtr nImageData, int nInputBuffer, out int nNumberRead, 
                                       TImageType imageType, bool bIsInverted, int nPictureID, 
                                       ref string sResults, IntPtr pSetRange, IntPtr pSetPos)
        {
            try
            {
                bool bRetVal = false;
                nNumberRead = 0;

                // Assemble get image struct
                ImageInfo pImageInfo = new ImageInfo();
                pImageInfo.bAcquireImage = 0;
                pImageInfo.nImageID = 0;
                pImageInfo.bUseShipCommand = 1;

                // Build image get command according bitmap or jpeg			
                SetRange SetRangeCB = null;
                if (!pSetRange.Equals(IntPtr.Zero))
                {
                    SetRangeCB = (SetRange)Marshal.GetDelegateForFunctionPointer(pSetRange, typeof(SetRange));
                }

                if (imageType == TImageType.BITMAP)
                {
                    pImageInfo.nFormat = ImageFormat.JDK_BITMAP;
                    if (bIsInverted == true)
                    {
                        pImageInfo.strImageShipCommand = "#imggetx hm rot=180\r";
                    }
                    else
                    {
                        pImageInfo.strImageShipCommand = "#imggetx hm\r";
                    }
                    // Bitmap transfers report progress over 0..100, while JPEG uses 0..20.
                    if (SetRangeCB != null)
                    {
                        SetRangeCB(0, 100);
                    }
                }
                else if (imageType == TImageType.JPEG)
                {
                    pImageInfo.nFormat = ImageFormat.JDK_JPEG;
                    if (bIsInverted == true)
                    {
                        pImageInfo.strImageShipCommand = "#imggetx hm jpg q=75 rot=180\r";
                    }
                    else
                    {
                        pImageInfo.strImageShipCommand = "#imggetx hm jpg q=75\r";

                    }
                    if (SetRangeCB != null)
                    {
                        SetRangeCB(0, 20);//jpg big image usualy > 15K
                    }
                }
                else
                {
                    return false;
                }


                int nRetVal = 0;
                mDataReceivedMutex.WaitOne();
                try
                {
                    nRetVal = JdkSdkFM204GetImage(m_jdkSerialHandle, ref pImageInfo, nImageData, nInputBuffer, out nNumberRead, pSetPos);

                }
                catch (System.Exception e)
                {
                    sResults = e.Message;
                }
                // Released after the inner catch, so a native exception still frees the mutex.
                mDataReceivedMutex.ReleaseMutex();

                // Builds the same result text as GetImageUseImageInfo: the raw code, followed by
                // the success message when the code is 1.
                sResults += nRetVal;
                if (nRetVal == 1)
                {
                    bRetVal = true;
                    sResults += "Get image successfully";
                }

                return bRetVal;
            }
            catch (System.Exception ex)
            {
                // -1 marks a managed exception, distinct from the 0 set at the start.
                nNumberRead = -1;
                sResults += ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Wraps GetImageUseImageInfo in the reconnect sequence described for the class.
        /// base.Connect runs even when ConnectToDevice fails, and any exception is discarded, so
        /// the method returns bRetVal as it stood.
        /// </summary>
        public override bool GetImage(IntPtr nImageData, int nInputBuffer, out int nNumberRead, ref ImageInfo pImageInfo, ref string sResults, IntPtr pSetRange, IntPtr pSetPos)
        {
            bool bRetVal = false;
            nNumberRead = 0;

            try
            {
                // Closes the inherited connection before ConnectToDevice opens a native handle
                // with the same settings.
                base.Disconnect(ref sResults);
                if (ConnectToDevice(m_strConnectionSettings,ref sResults))
                {
                    bRetVal = GetImageUseImageInfo(nImageData, nInputBuffer, out nNumberRead, ref pImageInfo, ref sResults, pSetRange, pSetPos);
                    DisconnectFromDevice(ref sResults);
                }
                base.Connect(m_strConnectionSettings, ref sResults);
            }
            catch
            {
            }

            return bRetVal;

        }

        /// <summary>
        /// Runs the same reconnect sequence around GetImageNet. Its sResults is local, so step
        /// messages do not reach the caller.
        /// </summary>
        public override bool GetImage(ref Image bmData, TImageType imageType, bool bIsInverted, int nPictureID, IntPtr pSetRange, IntPtr pSetPos)
        {
            bool bRetVal = false;
            string sResults = "";
            try
            {
                base.Disconnect(ref sResults);
                if (ConnectToDevice(m_strConnectionSettings,ref sResults))
                {
                    bRetVal = GetImageNet(ref bmData, imageType, bIsInverted, nPictureID, pSetRange, pSetPos);
                    DisconnectFromDevice(ref sResults);
                }
                base.Connect(m_strConnectionSettings, ref sResults);
            }
            catch
            {
            }

            return bRetVal;
        }

        /// <summary>
        /// Runs the same reconnect sequence around GetImageFullParam. sResults passes through
        /// ConnectToDevice, the capture and base.Connect in turn, so it holds whatever the last of
        /// these wrote or appended.
        /// </summary>
        public override bool GetImage(IntPtr nImageData, int nInputBuffer, out int nNumberRead, TImageType imageType, bool bIsInverted, int nPictureID, ref string sResults, IntPtr pSetRange, IntPtr pSetPos)
        {
            bool bRetVal = false;
            nNumberRead = 0;
            try
            {
                base.Disconnect(ref sResults);
                if (ConnectToDevice(m_strConnectionSettings,ref sResults))
                {
                    bRetVal = GetImageFullParam(nImageData, nInputBuffer, out nNumberRead, imageType, bIsInverted, nPictureID, ref sResults, pSetRange, pSetPos);
                    DisconnectFromDevice(ref sResults);
                }
                base.Connect(m_strConnectionSettings, ref sResults);
            }
            catch
            {
            }

            return bRetVal;
        }

        /// <summary>
        /// Loads sFilename over the open native handle under mDataReceivedMutex; only a native
        /// return of exactly 1 counts as success.
        /// </summary>
        private bool Flash5080Device(string strPort, string sFilename, bool isRom, ref string sResults, IntPtr pSetRange, IntPtr pSetPos)
        {
            try
            {
                bool bRetVal = false;
                int nRetVal = 0;

                char chIsRom = '.'; //set autobaud rose on FM204 - just works on FM204 r2.08 up
                if (!isRom)
                {
                    chIsRom = '!';
                }

                SetRange SetRangeCB = null;
                if (!pSetRange.Equals(IntPtr.Zero))
                {
                    SetRangeCB = (SetRange)Marshal.GetDelegateForFunctionPointer(pSetRange, typeof(SetRange));
                    // The progress range is set to 0..100 before loading, and pSetPos goes to the
                    // native loader for position updates.
                    SetRangeCB(0, 100);
                }

                nRetVal = 0;
                mDataReceivedMutex.WaitOne();
                try
                {

                    nRetVal = JdkSdkFM204LoadFirmware(m_jdkSerialHandle, sFilename, chIsRom, pSetPos);
                }
                catch (System.Exception e)
                {
                    // This message is then replaced by "Flash failed" below, because nRetVal stays
                    // 0 after an exception.
                    sResults = e.Message;
                }
                mDataReceivedMutex.ReleaseMutex();

                if (nRetVal == 1)
                {
                    sResults = "Flash succeed";
                    bRetVal = true;
                }
                else
                {
                    sResults = "Flash failed";
                }

                return bRetVal;
            }
            catch (System.Exception ex)
            {
                sResults = "Exception: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// As GetImage does, this closes the native connection after flashing and then reopens the
        /// base connection over the same port.
        /// </summary>
        public override bool FlashDevice(string strPort, string sFilename, bool isRom, ref string sResults, IntPtr pSetRangeCB, IntPtr pSetPosCB)
        {
            bool bRetVal = false;
            try
            {
                base.Disconnect(ref sResults);
                if (ConnectToDevice(m_strConnectionSettings,ref sResults))
                {
                    bRetVal = Flash5080Device(strPort, sFilename, isRom, ref sResults, pSetRangeCB, pSetPosCB);
                    DisconnectFromDevice(ref sResults);
                }
                base.Connect(m_strConnectionSettings, ref sResults);
            }
            catch (System.Exception ex)
            {
                // An exception here replaces the result text but leaves bRetVal as it was, so a
                // flash that succeeded is still reported true if the reconnect afterwards throws.
                sResults = "Exception: " + ex.Message;
            }

            return bRetVal;
        }

        #endregion
    }
}
