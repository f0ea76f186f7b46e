/*
 * Drives a serial barcode scanner through the CJTIProtocol base, adding firmware flashing and a
 * rendered bar image. FlashDevice splits the file argument on commas. A single name goes to
 * FlashDeviceInternal with managed progress delegates, while two or more send the first two to
 * FlashEv15Internal. That method unlocks the device, closes the serial port, runs the native
 * IscpFirmwareDll download and then reopens the port. Both GetImage overloads render a 700 by 150
 * bitmap through GetBitmap, which draws the device's bar widths as stripes, and then encode it as
 * BMP or JPEG. GetBitmap and FlashEv15Internal both take exclusive use of mSerialPort while they
 * run.
 */
using System;
using System.IO;
using System.ServiceProcess;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;


namespace MelleRen
{
    public class CJADAK1415Device : CJTIProtocol
    {
        /// <summary>
        /// Cleared by FlashDevice; SetValue and SetMinMax change it only while it is non-null.
        /// </summary>
        private ProgressBar m_Progress;

        public CJADAK1415Device()
            : base(TDeviceType.FENDELIX_FM1415Device)
        {

        }

        public override bool FlashDevice(string strPort, string sFilename, bool isRom, ref string sResults, 
            IntPtr pSetRangeCB, IntPtr pSetPosCB)
        {

            // A fresh bar is handed by ref to whichever flash routine runs.
            ProgressBar pbProgress = new ProgressBar();
            m_Progress = null;

            SetRange pSetRange = null;
            SetPos pSetPos = null;
            // Delegates are built only when both pointers are non-zero; otherwise both stay null
            // for FlashDeviceInternal. The multi-file path gets the raw pointers instead.
            if (!pSetRangeCB.Equals(IntPtr.Zero) &&
                !pSetPosCB.Equals(IntPtr.Zero))
            {
                pSetRange = (SetRange)Marshal.GetDelegateForFunctionPointer(pSetRangeCB, typeof(SetRange));
                pSetPos = (SetPos)Marshal.GetDelegateForFunctionPointer(pSetPosCB, typeof(SetPos));
            }

            bool bReturn;
            // A name without a comma splits into one element, and the whole string goes to
            // FlashDeviceInternal. Two or more elements choose the native download.
            string[] astrFileList = sFilename.Split(new char[] { ',' });
            if (astrFileList.Length < 2)
            {
                bReturn = FlashDeviceInternal(strPort, sFilename, ref sResults, ref pbProgress, pSetRange, pSetPos);
            }
            else
            {
                bReturn = FlashEv15Internal(strPort, sFilename, ref sResults, ref pbProgress, pSetRangeCB, pSetPosCB);
            }
            return bReturn;
        }

        /// <summary>
        /// DoEvents lets pending window messages run, so the bar can repaint while the calling
        /// thread is busy.
        /// </summary>
        void SetValue(int n)
        {
            if (m_Progress != null)
            {
                m_Progress.Value = n;
                System.Windows.Forms.Application.DoEvents();
            }
        }
        void SetMinMax(int a, int b)
        {
            if (m_Progress != null)
            {
                m_Progress.Minimum = a;
                m_Progress.Maximum = b;
            }
        }

        
        #region EV15 Firmware Download
        /// <summary>
        /// Native entry points using the cdecl convention; InitializeDownload is called before each
        /// DownloadFirmware.
        /// </summary>
        [DllImport("IscpFirmwareDll.dll", EntryPoint="InitializeDownload", CallingConvention = CallingConvention.Cdecl)]
        private static extern void InitializeDownload();

        [DllImport("IscpFirmwareDll.dll", EntryPoint = "DownloadFirmware", CallingConvention = CallingConvention.Cdecl)]
        static extern int DownloadFirmware(int nPort, string m_driverFile, string m_fwFile, IntPtr pSetRangeCB, IntPtr pSetPoscb,
            int nBaud, char chParity, int nStopBits, int nBits, int engineType, bool bVersionOnly, bool bLog);

        /// <summary>
        /// Returns true only when DownloadFirmware returns 1; the reopen attempts afterwards do not
        /// change the result. Any exception, including a non-numeric strPort in Convert.ToInt32,
        /// puts its message in sResults and returns false.
        /// </summary>
        bool FlashEv15Internal(string strPort, string sFilename, ref string sResults, ref ProgressBar progress,
            IntPtr pSetRangeCB, IntPtr pSetPosCB)
        {
            string sDrvFile, sfwFile;

            try
            {
                bool bRes = false;
                string[] astrFile = sFilename.Split(new char[] { ',' });
                // Only the first two names are used. If the first contains bin in lower case it is
                // the firmware and the second is the driver file; otherwise the order is driver,
                // then firmware.
                if (astrFile[0].ToLower().Contains("bin"))
                {
                    sfwFile = astrFile[0];
                    sDrvFile = astrFile[1];
                }
                else
                {
                    sDrvFile = astrFile[0];
                    sfwFile = astrFile[1];
                }

                mSerialPort.Write("#EV15DLD\r"); // Send command to unlock update flash
                Thread.Sleep(1500);

                int nBaud;
                string strComm = "";
                // Settings are read before the port is closed, because they supply both the
                // download baud rate and the string used to reopen the port.
                mSerialPort.SendICommCommand(ICommCommand.GET_COMM_SETTINGS, ref strComm);
                // Commas become spaces and exactly five fields are required. A reply such as
                // COM3,115200,N,8,1 puts COM3 in field 0 and the baud 115200 in field 1.
                strComm = strComm.Replace(',', ' ');
                strComm = strComm.ToUpper();
                string[] astrParams = strComm.Split(' ');
                if (astrParams.Length != 5)
                {
                    return false; // Invalid parameters
                }
                nBaud = Convert.ToInt32(astrParams[1]);

                // Closed before the native download, which is given only the port number and line
                // settings.
                mSerialPort.Close();

                InitializeDownload();
                // strPort must hold a plain number. The download uses the baud read above with no
                // parity, one stop bit and eight data bits.
                int nReturn = DownloadFirmware(Convert.ToInt32(strPort.ToString()), sDrvFile, sfwFile, pSetRangeCB, pSetPosCB,
                    nBaud, 'N', 1, 8, 0, false, true);
                
                if (nReturn == 1)
                {
                    sResults = "Flashing succeed";
                    bRes = true;
                }
                else
                    sResults = "Error in flashing";

                string strErrMessage = "";
                // A 5 s pause comes before reopening on every port except COM1.
                if (astrParams[0] != "COM1")
                           Thread.Sleep(5000);
                // Up to five reopen attempts with the saved settings, stopping at the first that
                // leaves the port open; each failed attempt is followed by a 2 s pause.
                for (int i = 0; i < 5; i++)
                {
                    mSerialPort.Open(strComm, ref strErrMessage);
                    if (mSerialPort.IsOpen())
                        break;
                    System.Windows.Forms.Application.DoEvents();
                    Thread.Sleep(2000);
                }

                return bRes;
            }
            catch(Exception ex)
            {
                sResults = ex.Message;
                return false;
            }
        }
        #endregion

        #region GetImage
        /// <summary>
        /// Asks the scanner for its bar widths and draws them as alternating black and white
        /// stripes onto the given bitmap. The DataReceived handler is unhooked so that the normal
        /// data handler does not consume the reply. It is rehooked on every path, and an error is
        /// reported in sResults.
        /// </summary>
        public bool GetBitmap(ref Bitmap barcodeImage, bool bIsInverted, ref string sResults)
        {
            try
            {
                bool bRet = false;

                int nWidth, nHeight;
                nWidth = barcodeImage.Width;
                nHeight = barcodeImage.Height;

                // Unhooked before the command is written, so the reply is read here and not by the
                // normal handler.
                mSerialPort.DataReceived -= this.On_DataReceived;
                mSerialPort.Write("#GETBARS 1\r");
                byte[] abBarcodeData = new byte[1000];

                // Wait 1 second to get barcode bar code
                int nBytesRead = 0;
                // Collects whatever arrives during a fixed 1000 ms, polling every 10 ms, then
                // drains once more for bytes that arrived at the very end.
                int nStartTime = Environment.TickCount;
                while(Environment.TickCount - nStartTime < 1000)
                {
                    int nUnread = mSerialPort.BytesToRead();
                    if(nUnread > 0)
                        nBytesRead += mSerialPort.Read(ref abBarcodeData, nBytesRead, nUnread, mSerialPort.CPortReadTimeout);
                    Thread.Sleep(10);
                }
                
                int nUnread2 = mSerialPort.BytesToRead();
                if(nUnread2 > 0)
                    nBytesRead += mSerialPort.Read(ref abBarcodeData, nBytesRead, nUnread2, mSerialPort.CPortReadTimeout);

                // Fewer than 4 bytes is not a full header, so the call fails with the handler
                // restored.
                if(nBytesRead < 4)
                {
                    mSerialPort.DataReceived += this.On_DataReceived;
                    return bRet;
                }

                // The header is two big-endian 16-bit values: the segment count, then a flag for
                // the first bar's colour. Bytes 00 03 00 01 give 3 segments starting black.
                UInt32 unSegmentNumber = (UInt32)((abBarcodeData[0] << 8) + abBarcodeData[1]);
                UInt32 unColorBegin = (UInt32)((abBarcodeData[2] << 8) + abBarcodeData[3]);
                // The total starts at 1, so it is one more than the sum of the widths.
                UInt32 unTotalWidth = 1;
                List<tSegment> cSegmentList = new List<tSegment>();
                float fTemp = 0.0f;
                // Each width is another big-endian pair from byte 4 on. The loop ends at the
                // segment count or when the received bytes run out.
                for(UInt32 unCount=0; unCount < unSegmentNumber && (unCount*2+4) < nBytesRead; unCount++)
                {                    
                    tSegment s = new tSegment();

                    s.nWidth = (UInt32)((abBarcodeData[4+unCount*2] << 8) + abBarcodeData[5+unCount*2]);
                    unTotalWidth += s.nWidth;

                    cSegmentList.Add(s);

                    if(fTemp > 1.0f)
                        fTemp -= (int)fTemp;
                }

                Brush WhiteBrush = new SolidBrush(Color.White);
                Brush BlackBrush = new SolidBrush(Color.Black);
                // A non-zero colour flag starts with a black bar, and the colour flips after each
                // segment.
                bool bColor = true;
                if(unColorBegin == 0)
                    bColor = false;

                System.Drawing.Graphics gbarcodeImage = Graphics.FromImage(barcodeImage);
                // The whole image is painted white first, so margins and white bars show as
                // background.
                gbarcodeImage.FillRectangle(WhiteBrush, 0, 0, nWidth, nHeight);

                // The bars start at x = 10, with their widths scaled to the rectangle's width.
                Rectangle rectBarcode = new Rectangle(10, 10, nWidth - 20, nHeight - 20);
                UInt32 unCurrentPos = (UInt32)rectBarcode.Left;
                fTemp = 0.0f;
                for(UInt32 unCount=0; unCount < cSegmentList.Count; unCount++)
                {
                    // Scales each bar to image pixels with rounding. For example, a 680 px wide
                    // rectangle, a width of 5 and a total of 101 give 34 px. Zero is raised to 1 so
                    // that every bar stays visible.
                    UInt32 nTmpWidth = (UInt32)((rectBarcode.Width * cSegmentList[(int)unCount].nWidth)/(double)unTotalWidth + 0.5);
                    if(nTmpWidth == 0)
                        nTmpWidth = 1;

                    // Bars start at y = 10 and are nHeight - 40 tall, which is 110 px for the 150
                    // px image.
                    if(bColor)
                        gbarcodeImage.FillRectangle(BlackBrush, unCurrentPos, 10, nTmpWidth, nHeight - 40);
                    else
                        gbarcodeImage.FillRectangle(WhiteBrush, unCurrentPos, 10, nTmpWidth, nHeight-40);

                    bColor = !bColor;
                    unCurrentPos += nTmpWidth;                  
                }
                
                // Rotate180FlipX equals a vertical flip, so the bars keep their left-to-right
                // order and only the image turns upside down.
                if(bIsInverted)
                    barcodeImage.RotateFlip(RotateFlipType.Rotate180FlipX);

                bRet = true;
                mSerialPort.DataReceived += this.On_DataReceived;
                return bRet;
            }
            catch (Exception ex)
            {
                // The error is reported and the handler hooked again, once.
                sResults = ex.Message;
                mSerialPort.DataReceived -= this.On_DataReceived;
                mSerialPort.DataReceived += this.On_DataReceived;
                return false;
            }
        }

        /// <summary>
        /// Renders the bar image and copies its encoded bytes into the caller's buffer. nNumberRead
        /// is 0 on every failure path and the encoded length on success.
        /// </summary>
        public override bool GetImage(IntPtr imageData, int nInputBuffer, out int nNumberRead, TImageType imageType, bool bIsInverted, int nPictureID,
            ref string sResults, IntPtr pSetRange, IntPtr pSetPos)
        {
            // Fixed size; with the 10 px margins the bars span 680 px.
            int nWidth = 700;
            int nHeight = 150;

            nNumberRead = 0;
            // Only BITMAP and JPEG are produced; other types fail before the device is contacted.
            if(imageType != TImageType.BITMAP &&
                imageType != TImageType.JPEG)
                return false;            

            Bitmap barcodeImage = new Bitmap(nWidth, nHeight);
            if(GetBitmap(ref barcodeImage, bIsInverted, ref sResults))
            {
                MemoryStream pStream = new MemoryStream();
                if (imageType == TImageType.BITMAP)
                    barcodeImage.Save(pStream, System.Drawing.Imaging.ImageFormat.Bmp);
                else
                    barcodeImage.Save(pStream, System.Drawing.Imaging.ImageFormat.Jpeg);
                
                 // An image larger than the caller's buffer is not copied.
                 byte[] b = pStream.ToArray();
                 if (b.Length > nInputBuffer)
                     return false;
                 nNumberRead = b.Length;
                 Marshal.Copy(b, 0, imageData, nNumberRead);

                return true;
            }

            return false;
        }

        /// <summary>
        /// Same rendering as above, but returns a decoded Image. GetBitmap's error text goes to a
        /// local and is not passed back.
        /// </summary>
        public override bool GetImage(ref Image bmData, TImageType imageType, bool bIsInverted, int nPictureID, IntPtr pSetRange, IntPtr pSetPos)
        {
            int nWidth = 700;
            int nHeight = 150;

            if(imageType != TImageType.BITMAP &&
                imageType != TImageType.JPEG)
                return false;

            Bitmap barcodeImage = new Bitmap(nWidth, nHeight);
            string sResults = ""; 
            if(GetBitmap(ref barcodeImage, bIsInverted, ref sResults))
            {
                MemoryStream pStream = new MemoryStream();
                if (imageType == TImageType.BITMAP)
                    barcodeImage.Save(pStream, System.Drawing.Imaging.ImageFormat.Bmp);
                else
                    barcodeImage.Save(pStream, System.Drawing.Imaging.ImageFormat.Jpeg);
                
                 // The stream is left undisposed, which Image.FromStream needs for as long as the
                 // image is in use.
                 bmData = Image.FromStream(pStream);
                return true;
            }

            return false;
            
        }

        #endregion

    }
}
