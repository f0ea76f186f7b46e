/*
 * Drives an FM109 scanner, whose flashing goes through a native loader library instead of the SSI
 * protocol of its base class. Every image method returns false, so this device offers no image
 * capture. FlashDevice picks the firmware and image files out of a comma-separated pair and drops
 * the protocol connection. It then opens the port natively with the base class's port and baud
 * fields, loads both files, and closes the native session before reporting.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Drawing;
using System.IO;
//
using SsiLite;
using IxviRio;
//
namespace MelleRen
{
    public class CFM109Device : MelleRen.CSSIProtocol
    {
        #region ** Imports **

        /// <summary>
        /// Native loader entry points using the C calling convention. Open is treated as failed
        /// when it returns 0, and only a LoadFirmware return of 1 counts as success.
        /// </summary>
        [DllImport("JdkSdkFM109Loader.dll", CallingConvention = CallingConvention.Cdecl)]
        protected static extern uint JdkSdkFM109Open(int nComport, int nBaud);        
        [DllImport("JdkSdkFM109Loader.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int JdkSdkFM109Close();
        [DllImport("JdkSdkFM109Loader.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int JdkSdkFM109LoadFirmware(string FlashLoaderFile, string ProduceCodeFile, int nChangeBaud, IntPtr pSetPosCB);

        #endregion

        public CFM109Device()
            : base(TDeviceType.FM109Device)
        {

        }
        /// <summary>
        /// No image support: each image method reports failure, with any out-count set to 0.
        /// </summary>
        public override bool GetImageSize(ref int width, ref int height)
        {
            return false;
        }
        public override bool GetImage(IntPtr nImageData, int nInputBuffer, out int nNumberRead, ref ImageInfo pImageInfo, ref string sResults, IntPtr pSetRange, IntPtr pSetPos)
        {
            nNumberRead = 0;
            return false;
        }
        public override bool GetImage(IntPtr nImageData, int nInputBuffer, out int nNumberRead, TImageType imageType, bool bIsInverted, int nPictureID, ref string sResults, IntPtr pSetRange, IntPtr pSetPos)
        {
            nNumberRead = 0;
            return false;
        }
        public override bool GetImage(ref Image bmData, TImageType imageType, bool bIsInverted, int nPictureID, IntPtr pSetRange, IntPtr pSetPos)
        {
            return false;
        }
        
        /// <summary>
        /// sFilename holds two paths joined by a comma. The one containing "NBRSYFA"
        /// (case-sensitive) is the flash loader, passed first to the loader; the other is the
        /// product code. So "NBRSYFA01.fdl,app.bin" gives sFirmwareFile "NBRSYFA01.fdl" and
        /// sImageFile "app.bin". Entries after the second are ignored.
        /// </summary>
        public override bool FlashDevice(string strPort, string sFilename, bool isRom, ref string sResults, IntPtr pSetRange, IntPtr pSetPos)
        {
            try
            {
                bool bFlashResult = false;
                int retValue = 0;
             
                 // Two files should be separated by ',' in one string
                string sImageFile;
                string sFirmwareFile;
                string[] sFileList = sFilename.Split(',');
                if (sFileList.Length < 2)
                {
                    sResults = "File not valid, should contain two files seperated by comma";
                    return false;
                }
                else
                {
                    if (sFileList[0].Contains("NBRSYFA"))
                    {
                        sImageFile = sFileList[1];
                        sFirmwareFile = sFileList[0];
                    }
                    else if (sFileList[1].Contains("NBRSYFA"))
                    {
                        sImageFile = sFileList[0];
                        sFirmwareFile = sFileList[1];
                    }
                    else
                    {
                        sResults = "Invalid Product loader file. Expect NBRSYFA*.fdl";
                        return false;
                    }
                }

                // The protocol connection is closed first so the native loader can open the same
                // port; the message it writes is overwritten later.
                Disconnect(ref sResults);
                if (JdkSdkFM109Open(nPort, nBaudRate) == 0)
                {
                    sResults = "Cannot reconnect to scanner";
                    return false;
                }

                
                // Set GUI 
                SetRange setGUIRange;
                if (!pSetRange.Equals(IntPtr.Zero))
                {
                    // Only the range is set here; pSetPos goes straight to the native loader as a
                    // raw function pointer.
                    setGUIRange = (SetRange)Marshal.GetDelegateForFunctionPointer(pSetRange, typeof(SetRange));
                    setGUIRange(0, 100);
                }

                retValue = JdkSdkFM109LoadFirmware(sFirmwareFile, sImageFile, 1, pSetPos);
                // The native session is closed after each load call that returns, whatever its
                // result.
                JdkSdkFM109Close();

                if (retValue == 1)
                {
                    sResults = "Flash succeed. Please wait 2 seconds and then reconnect to the scanner";
                    bFlashResult = (retValue == 1);
                }
                else
                {
                    sResults = "Flash failed, status = " + retValue;
                }

                return bFlashResult;
            }
            catch (Exception ex)
            {
                sResults = "Exception: " + ex.Message;
                return false;
            }
        }
    }
}
