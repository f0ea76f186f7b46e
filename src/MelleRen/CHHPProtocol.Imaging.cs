namespace MelleRen
{
    using System;
    using System.Drawing;
    using System.Windows.Forms;
    using System.Runtime.InteropServices;
    using System.Text;
    using System.IO.Ports;
    using System.Resources;
    using DraviLix;

    public partial class CHHPProtocol : IDevice
    {
        #region FourM and 6M Functions

        /// <summary>
        /// Reads the sensor's maximum column and row counts with two separate queries. The reply
        /// keeps its characters from index 6 up to two characters before the end. A 10-character
        /// reply therefore yields 2 digits. Returns false when not connected or when either query
        /// fails; width may already be set when the height query fails.
        /// </summary>
        public bool GetImageSize(ref int width, ref int height)
        {
            string sResults = "";
            string strTmp;
            bool ret = false;
            if (DeviceConnected() == true)
            {
                if (SendCommand("IMGMXX?", 2000, ref sResults) == true)
                {
                    // Convert.ToInt32 throws if the kept text is not a number, and nothing in this
                    // method catches it.
                    strTmp = sResults.Substring(6, sResults.Length - 8);
                    width = Convert.ToInt32(strTmp);
                    sResults = "";
                    if (SendCommand("IMGMXY?", 2000, ref sResults) == true)
                    {
                        strTmp = sResults.Substring(6, sResults.Length - 8);
                        height = Convert.ToInt32(strTmp);
                        ret = true;
                    }
                }
            }
            return ret;
        }
        /// <summary>
        /// Send the command to set up the window to decode barcodes from
        /// </summary>
        /// <param name="nWindow">[IN]          Barcode decoding window (1 to 4)</param>
        /// <param name="nLeft">[IN]            Left edge</param>
        /// <param name="nTop">[IN]             Top edge</param>
        /// <param name="nWidth">[IN]           Width</param>
        /// <param name="nHeight">[IN]          Height</param>
        /// <returns>False if the command does not respond correctly</returns>
        public virtual bool SetupBarcodeWindow(int nWindow, int nLeft,  int nTop, int nWidth, int nHeight)
        {
            // Only windows 1 to 4 are accepted. Out-of-range values return false without touching
            // the device.
            if ((nWindow <= 0) || (nWindow > 4))
                return false;

            if(!DeviceConnected())
                return false;

            int[] pROIRect = new int[4];
            string	sResults = "";
            pROIRect[0] = nLeft;
            pROIRect[1] = nTop;
            pROIRect[2] = nWidth;  
            pROIRect[3] = nHeight;

            // The window number is sent as a single digit straight after the command name,
            // followed by the ROI text built from left, top, width and height in that order.
            string sendMsg = "BARWN" + Convert.ToString(nWindow) + MelleRenUtil.JDKROI2String(pROIRect, false);

            return SendCommand(sendMsg, 2000, ref sResults);
        }

        /// <summary>
        /// Send the commands to set up the Exposure window for one user exposure window
        /// </summary>
        /// <param name="nExpWin">[IN]          Exposure window (already tested)</param>
        /// <param name="nLeft">[IN]            Left edge (pixels)</param>
        /// <param name="nTop">[IN]             Top (pixels)</param>
        /// <param name="nRight">[IN]           Right (pixels)</param>
        /// <param name="nBottom">[IN]          Bottom (pixels)</param>
        /// <param name="bRam">[IN]             true to save the setting in RAM</param>
        /// <returns></returns>
        public bool SetupExposureWindow(int nExpWin, int nLeft, int nTop, int nRight, int nBottom, bool bRam)
        {
            // Sends two commands. The first resets the exposure window to cover the full image;
            // the second writes the user window. If the first one fails, the user window is not
            // sent.
            bool        bRet;
            string sResults = "";
            string      sendMsg,strFarBottom,strFarRight;
            int         nLastIndex;
            string      strSave;        // save to ram or nvram
            int nWidth = 0, nHeight = 0;

            // "!" as the terminator keeps the setting in RAM only, and "." stores it. Every
            // command in this method uses the same terminator.
            if (bRam == true)
                strSave = "!";
            else
                strSave = ".";
            string sRez = "";
            try
            {
                bRet = false;
                //get image size
                if (GetImageSize(ref nWidth, ref nHeight) == true)
                {
                    //ROI sanity check: the last valid edges are nWidth - 1 and nHeight - 1
                    if (nLeft < 0 || nTop < 0 || nRight >= nWidth || nBottom >= nHeight)
                    {
                        bRet = false;
                    }
                    else
                    {
                        // The full-frame reset uses zero-based last indices. For a 640x480 sensor
                        // this sends EXPRGT639;EXPBOT479;EXPLFT0;EXPTOP0.
                        nLastIndex = nWidth - 1;
                        strFarRight = "EXPRGT" + nLastIndex + ";";
                        nLastIndex = nHeight - 1;
                        strFarBottom = "EXPBOT" + nLastIndex + ";";
                        sendMsg = strFarRight + strFarBottom;
                        sendMsg += "EXPLFT0;EXPTOP0" + strSave;

                        // Reset existing user exposure window to zero
                        bRet = SendCommand(sendMsg, 2000, ref sRez);
                        if (bRet == false)
                            return false;

                        // The window number goes first, so the edges that follow apply to that
                        // user window.
                        sendMsg = "EXPUSR" + nExpWin + ";EXPLFT" + nLeft + ";EXPTOP" + nTop + ";EXPRGT" + nRight;
                        sendMsg = sendMsg + ";EXPBOT" + nBottom + strSave;

                        bRet = SendCommand(sendMsg, 2000, ref sRez);
                        if (bRet == false)
                            return false;
                    }
                }
                else
                {
                    bRet = false;
                }
                return bRet;
             }
			catch
			{
				// Any exception, including a parse failure inside GetImageSize, is reported as
				// plain false.
				return false;
			}			
        }

        /// <summary>
        /// Send tubing library to Imaging device.
        /// </summary>
        /// <param name="pROIRect"> [in] the features window, which will cover the features of all tubes</param>
        /// <param name="nTotalTubeNum"> [in] the number of tube in the tube library</param>
        /// <param name="pTubeFeatures"> [in] the integer array of each tube's features</param>
        /// <param name="TubeName"> [in] the names of all tubes</param>
        /// <param name="nHighExposureValue"> [in] the value of High Exposure, which should be a valid value</param>
        /// <param name="nLowExposureValue"> [in] the value of Low Exposure, which is optional. It will take control the exposure if the High Exposure Failed</param>
        /// <param name="nTolerancePixel">[in] tube features comparing tolerance factor</param>
        public bool SendTubeLibraryToImager(ref int[] pROIRect, int nTotalTubeNum, ref int[][] pTubeFeatures, string[] TubeName, int nHighExposureValue, int nLowExposureValue, int nTolerancePixel)
        {
            // Uploads the library in a fixed order: feature ROI, high exposure, low exposure,
            // tolerance, then each tube's features and name. The tube count is sent last, and only
            // after every tube succeeded. Any failure, or a count of zero, falls through and sends
            // JTINUM0 so the device is left with an empty library.
            bool bRet = false;
            string sendMsg;

            string sRez = "";
          
            // nTotalTubeNum is used as the loop bound. pTubeFeatures and TubeName must each hold
            // at least that many entries, or indexing throws; this method does not catch
            // exceptions.
            if (nTotalTubeNum != 0)
            {
                sendMsg = "JTIROI" + MelleRenUtil.JDKROI2String(pROIRect, false);
                bRet = SendCommand(sendMsg, ref sRez);//send features window of the library
                if (bRet == true)
                {
                    sendMsg = "JTIHEO" + nHighExposureValue;
                    bRet = SendCommand(sendMsg, ref sRez);//send high exposure value
                }
                if (bRet == true)
                {
                    sendMsg = "JTILEO" + nLowExposureValue;
                    bRet = SendCommand(sendMsg, ref sRez);//send lower exposure value
                }
                if (bRet == true)
                {
                    sendMsg = "JTITOL" + nTolerancePixel;
                    bRet = SendCommand(sendMsg, ref sRez);//send XNorm and YNorm
                }
                if (bRet == true)
                {
                    for (int i = 0; i < nTotalTubeNum; i++)
                    {
                        // The tube index is sent as two decimal digits, so index 7 becomes "07"
                        // and index 23 becomes "23". Indices of 100 or more give a three-digit
                        // MSB, so the two-digit form holds only for up to 100 tubes.
                        int nMSB = i / 10;
                        int nLSB = i % 10;
                        sendMsg = "JTIF" + Convert.ToString(nMSB) + Convert.ToString(nLSB) + MelleRenUtil.JDKFeatures2String(pTubeFeatures[i]);
                        bRet = SendCommand(sendMsg, ref sRez);
                        if (bRet == false) break;
                        sendMsg = "JTIN" + Convert.ToString(nMSB) + Convert.ToString(nLSB) + TubeName[i];
                        bRet = SendCommand(sendMsg, ref sRez);
                        if (bRet == false) break;

                    }
                    if (bRet == true)
                    {
                        sendMsg = "JTINUM" + nTotalTubeNum;
                        bRet = SendCommand(sendMsg, ref sRez);
                        // Returns here on success. The JTINUM0 fallback below is reached only on
                        // failure or when the count is zero.
                        return bRet;
                    }
                }
            }
            // Clears the tube count after a failed or empty upload. The result of this command,
            // not of the failed step, becomes the return value.
            sendMsg = "JTINUM0.";
            bRet = SendCommand(sendMsg, ref sRez);
            return bRet;
        }

        /// <summary>
        /// Sends VGA mode first and the window width second; the width command is sent only if the
        /// mode command succeeded.
        /// </summary>
        public virtual bool InitializeCamera()
        {
            bool bRet = false;
            string sRez = "";
            if (SendCommand("IMGVGA0.", ref sRez) == true) // put the imager into vga mode
            {
                if (SendCommand("IMGWNR751.", ref sRez) == true) // set windowing mode to read only a window of 751 columns            
                    bRet = true;
                     
            }
            return bRet;
        }
        
        /// <summary>
        /// Load Image into ROM of HHP device
        /// </summary>
        /// <param name="nImageData">image data</param>
        /// <param name="nInputBuffer">size of input Image data</param>
        ///<param name="imageType">Image Type Jpeg or bitmap</param>
        ///<param name="bLowExposure">use low exposure or high exposure</param>
        /// <param name="sResults"></param>
        /// <returns></returns>
        public bool LoadImage(byte[] nImageData, int nInputBuffer, TImageType imageType, bool bLowExposure, ref string sResults, IntPtr pSetRange, IntPtr pSetPos)
        {
            bool bRet = false;
            try
            {
                int nPicID;
               
                // The progress range is fixed at 0..100 here. Positions are reported by the native
                // loader through pSetPos.
                if (System.IntPtr.Zero != pSetRange)
                {
                    SetRange del = (SetRange)Marshal.GetDelegateForFunctionPointer(pSetRange, typeof(SetRange));
                    del(0, 100);
                }
                if (imageType == TImageType.BITMAP)
                {
                    if (bLowExposure == true)
                    {
                        nPicID = 2;
                    }
                    else
                    {
                        nPicID = 3;
                    }
                    
                }
                else
                {
                    if (bLowExposure == true)
                    {
                        nPicID = 0;
                    }
                    else
                    {
                        nPicID = 1;
                    }
                }

                int nRet = 0;
                // The mutex keeps the 200 ms receive timer from reading the port while the native
                // call is transferring. It is released outside the inner try, so an exception from
                // the call still releases it.
                mDataReceivedMutex.WaitOne();
                try
				{
                    nRet = JdkSdkFM204LoadImage(m_jdkSerialHandle, nPicID, null, nImageData, (uint)nInputBuffer, pSetPos);
				}
				catch(Exception ex)
				{
					// On an exception nRet stays 0, so this message is overwritten by "Load image
					// fails" below.
					sResults = ex.Message;
				}
                mDataReceivedMutex.ReleaseMutex();
                if (nRet == 1)
                {
                    bRet = true;
                    sResults = "Load image successfully";
                }
                else
                {
                    sResults = "Load image fails";
                }
                return bRet;
            }
            catch
            {
                sResults = "Exception";
                return bRet;
            }      
        }

        /// <summary>
        /// Uses the caller's ImageInfo as given. Only the ship command is converted, and only when
        /// bUseShipCommand is 1.
        /// </summary>
        public bool GetImage(IntPtr nImageData, int nInputBuffer, out int nNumberRead, ref ImageInfo pImageInfo, ref string sResults, IntPtr pSetRange, IntPtr pSetPos)
        {
            bool bRet = false;
            nNumberRead = 0;

            try
            {
                if (System.IntPtr.Zero != pSetRange)
                {
                    SetRange del = (SetRange)Marshal.GetDelegateForFunctionPointer(pSetRange, typeof(SetRange));
                    del(0, 100);
                }

                this.mDataReceivedMutex.WaitOne();
                int nRet = 0;
                try
                {
                    if (pImageInfo.bUseShipCommand == 1)
                    {
                        // Escapes such as \x1b in the ship command are turned into bytes and a NUL
                        // terminator is appended. The text is then rebuilt with the default code
                        // page. This changes the caller's struct, because it is passed by ref.
                        pImageInfo.strImageShipCommand = System.Text.Encoding.Default.GetString(ConvertStringToByteArray(pImageInfo.strImageShipCommand, true));
                    }

                    nRet = JdkSdkFM204GetImage(m_jdkSerialHandle,
                                           ref pImageInfo,
                                           nImageData,
                                           nInputBuffer,
                                           out nNumberRead,
                                           pSetPos);
                }
                catch (Exception ex)
                {
                    sResults = ex.Message;
                }

                this.mDataReceivedMutex.ReleaseMutex();
                // The native return code is appended to the status text, so a successful call
                // yields something like "1Get image successfully".
                sResults = sResults + nRet;
                if (nRet == 1)
                {
                    bRet = true;
                    sResults = sResults + "Get image successfully";
                }
            }
            catch (Exception ex)
            {
                sResults = sResults + ex.Message;
            }
            return bRet;
        }

        /// <summary>
        /// Get Image from MelleRen
        /// </summary>
        /// <param name="nImageData">[OUT] IntPtr Image data </param>
        /// <param name="nInputBuffer"> [IN]. Size of input buffer </param>
        /// <param name="nNumberRead"> [OUT]. Number of byte read </param>
        /// <param name="imageType"> [IN]. Type of Image </param>
        /// <param name="strShipCommand"> [IN] . String command cmd sent to device which will response the picture data .
        /// </param>
        /// <param name="sResults"></param>
        /// <returns></returns>
        public bool GetImage(IntPtr nImageData, int nInputBuffer, out int nNumberRead, TImageType imageType, string strShipCommand, ref string sResults, IntPtr pSetRange, IntPtr pSetPos)
        {
            // Builds the ImageInfo itself: it always uses a ship command and never requests a new
            // acquisition. JPEG is requested at quality 75.
            try
            {
                ImageInfo pImageInfo = new ImageInfo();
                bool bRet = false;
                nNumberRead = 0;

                pImageInfo.bAcquireImage = 0;
                
                SetRange delSetRange = null;
                if (false == pSetRange.Equals(IntPtr.Zero))
                {
                    delSetRange = (SetRange)Marshal.GetDelegateForFunctionPointer(pSetRange, typeof(SetRange));
                }

                if (imageType == TImageType.BITMAP)
                {
                    pImageInfo.nFormat = ImageFormat.JDK_BITMAP;
                    if (null != delSetRange)
                    {
                        // The progress range depends on device type and format. BITMAP is 0..100
                        // for HHP_IT5385Device and 0..25 otherwise; JPEG is 0..20 and 0..5
                        // respectively.
                        if (mType == TDeviceType.HHP_IT5385Device)
                        {
                            delSetRange(0, 100);
                        }
                        else
                        {
                            delSetRange(0, 25);
                        }
                    }
                }
                else if (imageType == TImageType.JPEG)
                {
                    pImageInfo.nFormat = ImageFormat.JDK_JPEG;
                    pImageInfo.nJpegQuality = 75;
                    if (null != delSetRange)
                    {
                        if (mType == TDeviceType.HHP_IT5385Device)
                        {
                            delSetRange(0, 20);
                        }
                        else
                        {
                            delSetRange(0, 5);
                        }
                    }
                }
                else
                {
                    // Image types other than BITMAP and JPEG return false before anything is sent.
                    return bRet;
                }
                pImageInfo.bUseShipCommand = 1;
                pImageInfo.strImageShipCommand = System.Text.Encoding.Default.GetString(ConvertStringToByteArray(strShipCommand, true));

                this.mDataReceivedMutex.WaitOne();
                int nRet = 0;
                try
                {
                    nRet = JdkSdkFM204GetImage(m_jdkSerialHandle,
                                           ref pImageInfo,
                                           nImageData,
                                           nInputBuffer,
                                           out nNumberRead,
                                           pSetPos);
                }
                catch (Exception ex)
                {
                    sResults = ex.Message;
                }

                this.mDataReceivedMutex.ReleaseMutex();
                sResults = sResults + nRet;
                if (nRet == 1)
                {
                    bRet = true;
                    sResults = sResults + "Get image successfully";
                }
                return bRet;
            }
            catch (Exception ex)
            {
                // -1 marks an exception path, as opposed to 0 for a transfer that returned
                // nothing.
                nNumberRead = -1;
                sResults = sResults + ex.Message;
                return false;
            }
        }

        #endregion

        #region Extended Functions
        /// <summary>
        /// Setup Barcode window.
        /// </summary>
        /// <param name="nDecMode">[In]  Barcode Mode. 0 for Standard 1 for Advanced.</param>
        /// <param name="nLeft">[In]  Left position in pixcel.</param>
        /// <param name="nTop">[In]  Top position in pixcel.</param>
        /// <param name="nRight">[In]  Right position in pixcel.</param>
        /// <param name="nBottom">[In]  Bottom position in pixcel.</param>
        /// <param name="bRam">[In]   Save to RAM or ROM.</param>
        /// <returns></returns>
        public bool SetupBarcodeWindow(int nDecMode, int nLeft, int nTop, int nRight, int nBottom, bool bRam)
        {
            bool bRet;
            string sResults = "";
            string sendMsg;
            int nDecodeWindow;
            string strSave;        // save to ram or nvram
            int nWidth, nHeight;
            string strRez;
            string[] strRezSplit;


            try
            {
                bRet = false;
                if (nDecMode == 1)  // Advanced Mode
                    nDecodeWindow = 3;
                else
                    nDecodeWindow = 0;


                if (bRam == true)
                    strSave = "!";
                else
                    strSave = ".";

                // Width and height come from one combined query. The reply is split on ';', '.'
                // and '!', so element 0 is the width reply and element 1 is the height reply.
                bRet = SendCommand("IMGMXX?;IMGMXY?.", 1000, ref sResults);
                if (bRet == true)
                {
                    strRezSplit = sResults.Split(';', '.','!');
                    // Each reply keeps its text from index 6 and drops its last character.
                    strRez = strRezSplit[0].Substring(6, strRezSplit[0].Length - 1-6);
                    nWidth = Convert.ToInt32(strRez);
                    strRez = strRezSplit[1].Substring(6, strRezSplit[1].Length - 1-6);
                    nHeight = Convert.ToInt32(strRez);

					// Pixels become integer percentages rounded down. For width 640, left 160
					// gives 25 and right 479 gives 74. A zero height or width throws and the
					// method returns false.
					nTop = nTop * 100 / nHeight;
					nLeft = nLeft * 100 / nWidth;
					nRight = nRight * 100 / nWidth;
					nBottom = nBottom * 100 / nHeight;

                    // The window is first reset to the full 0..100 range. The new edges are sent
                    // only if the reset succeeded.
                    sendMsg = "DECWIN" + nDecodeWindow + ";DECLFT0;DECRGT100;DECTOP0;DECBOT100"+strSave;
                    bRet = SendCommand(sendMsg, 1000, ref sResults);
                    if (bRet == true)
                    {
                        sendMsg = "DECLFT" + nLeft + ";DECTOP" + nTop + ";DECRGT" + nRight + ";DECBOT" + nBottom + strSave;
                        bRet = SendCommand(sendMsg, 1000, ref sResults);
                    }
                }                
                return bRet;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Reads back percentages and converts them to pixels. The round trip is lossy: with width
        /// 640, a stored 74 gives 473, not the 479 that was set.
        /// </summary>
        public bool GetBarcodeWindow(ref int nDecMode, ref int nLeft, ref int nTop, ref int nRight, ref int nBottom, bool bRam)
        {
            try
            {
                bool bRet = false;
                string sResults = "";
                string strSave;
                if (bRam == true)
                    strSave = "!";
                else
                    strSave = ".";
                
                // The reply split order must match the query order: mode, left, right, top,
                // bottom, width, height. Changing one requires changing the other.
                string sendMsg = "DECWIN?;DECLFT?;DECRGT?;DECTOP?;DECBOT?;IMGMXX?;IMGMXY?"+strSave;
                bRet = SendCommand(sendMsg, 2000, ref sResults);
                if (bRet == true)
                {
                    string[] strRezSplit = sResults.Split(';', '.', '!');
                    string strRez = strRezSplit[0].Substring(6, strRezSplit[0].Length - 1 - 6);
                    nDecMode = Convert.ToInt32(strRez);

                    strRez = strRezSplit[1].Substring(6, strRezSplit[1].Length - 1 - 6);
                    nLeft = Convert.ToInt32(strRez);

                    strRez = strRezSplit[2].Substring(6, strRezSplit[2].Length - 1 - 6);
                    nRight = Convert.ToInt32(strRez);

                    strRez = strRezSplit[3].Substring(6, strRezSplit[3].Length - 1 - 6);
                    nTop = Convert.ToInt32(strRez);

                    strRez = strRezSplit[4].Substring(6, strRezSplit[4].Length - 1 - 6);
                    nBottom = Convert.ToInt32(strRez);

                    strRez = strRezSplit[5].Substring(6, strRezSplit[5].Length - 1 - 6);
                    int nWidth = Convert.ToInt32(strRez);

                    strRez = strRezSplit[6].Substring(6, strRezSplit[6].Length - 1 - 6);
                    int nHeight = Convert.ToInt32(strRez);

                    // Multiplication comes before division, so small percentages are not truncated
                    // to zero first.
                    nTop = nTop * nHeight / 100;
                    nBottom = nBottom * nHeight / 100;
                    nLeft = nLeft * nWidth / 100;
                    nRight = nRight * nWidth / 100;

                }
                return bRet;
            }
            catch
            {
                return false;
            }
        }


        /// <summary>
        /// Get exposure window.
        /// </summary>
        /// <param name="nExpWin">[Out]  Exposure window. 1,2, or 3 </param>
        /// <param name="nLeft">[Out]  Left position.</param>
        /// <param name="nTop">[Out]  Top position.</param>
        /// <param name="nRight">[Out]  Right position.</param>
        /// <param name="nBottom">[Out]  Bottom position.</param>
        /// <param name="bRam">[In]   Read from RAM or ROM</param>
        /// <returns></returns>
        public bool GetExposureWindow(ref int nExpWin, ref int nLeft, ref int nTop, ref int nRight, ref int nBottom, bool bRam)
        {
            try
            {
                bool bRet = false;
                string sResults = "";
                string strSave;
                if (bRam == true)
                    strSave = "!";
                else
                    strSave = ".";
                // Values are returned as the device reports them, with no scaling. The parse order
                // (left, right, top, bottom, window) follows the query order.
                string sendMsg = "EXPLFT?;EXPRGT?;EXPTOP?;EXPBOT?;EXPUSR?" + strSave;
                bRet = SendCommand(sendMsg, 2000, ref sResults);
                if (bRet == true)
                {
                    string[] strRezSplit = sResults.Split(';', '.', '!');
                    string strRez = strRezSplit[0].Substring(6, strRezSplit[0].Length - 1 - 6);
                    nLeft = Convert.ToInt32(strRez);

                    strRez = strRezSplit[1].Substring(6, strRezSplit[1].Length - 1 - 6);
                    nRight = Convert.ToInt32(strRez);

                    strRez = strRezSplit[2].Substring(6, strRezSplit[2].Length - 1 - 6);
                    nTop = Convert.ToInt32(strRez);

                    strRez = strRezSplit[3].Substring(6, strRezSplit[3].Length - 1 - 6);
                    nBottom = Convert.ToInt32(strRez);

                    strRez = strRezSplit[4].Substring(6, strRezSplit[4].Length - 1 - 6);
                    nExpWin = Convert.ToInt32(strRez);
                }
                return bRet;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Setup Scenario Windows.
        /// </summary>
        /// <param name="nSceneID">[In]  Scenario Windows ID</param>
        /// <param name="nWinWidth">[In]  single exposure window width.</param>
        /// <param name="nWinHeight">[In]  single exposure window height.</param>
        /// <param name="nLeft">[In]  Left position in pixcel.</param>
        /// <param name="nTop">[In]  Top position in pixcel.</param>
        /// <param name="nRows">[In]   Scenario Rows</param>
        /// <param name="nColumns">[In]   Scenario Columns</param>
        /// <param name="nSpaceX">[In]   X direction space between exposure windows</param>
        /// <param name="nSpaceY">[In]   Y direction space between exposure windows</param>
        /// <param name="bEnabled">[In]   Enable or Disable the Scenario Windows</param>
        /// <returns></returns>
        public bool SetupScenarioWindows(int nSceneID, int nWinWidth, int nWinHeight, int nLeft, int nTop, int nRows, int nColumns, int nSpaceX, int nSpaceY, bool bEnabled)
        {
            bool bRet = false;
            try
            {
                string sendMsg;
                string sResults = "";
                // Each value is followed by its letter tag. For example ID 1, 100x80 windows at
                // (10,20), 2 rows, 3 columns, spacing 5 and 6 gives SCEWIN1N100W80H10L20T2R3C5X6Y.
                // bEnabled is not used in the command.
                sendMsg = "SCEWIN" + nSceneID + "N" + nWinWidth + "W" + nWinHeight + "H" + nLeft + "L" + nTop + "T" + nRows + "R" + nColumns + "C" + nSpaceX + "X" + nSpaceY + "Y.";
                bRet = SendCommand(sendMsg, 2000, ref sResults);
            }
            catch
            {
            }
            return bRet;
        }

        public bool GetScenarioWindows(ref string strSceneWindows)
        {
            bool bRet = false;
            try
            {
                // The raw reply is returned unparsed, with a longer 3 s timeout.
                bRet = SendCommand("SCEWIN?", 3000, ref strSceneWindows);
            }
            catch
            {
            }
            return bRet;
        }
        #endregion

        public bool IntermecIscpSetBaudRate(int nBaudRate)
        {
            // Always returns false for this device class.
            return false;
        }
    }
}
