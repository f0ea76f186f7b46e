/*
 * Drives an HS2 device over a serial link by combining the inherited protocol class with a native
 * serial SDK called through P/Invoke. Every command is preceded by a wake exchange that sends "!"
 * and waits for a "|" reply, and connects are retried. The port is opened and closed through the
 * native handle held in m_jdkSerialHandle, and the open, close and firmware-load calls each run
 * while holding mDataReceivedMutex. The connect string saved on success lets FlashDevice drop and
 * reopen the link before loading a .bin image through the native loader. Image requests report
 * false here.
 */
using Microsoft.Win32;
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.IO.Ports;
using System.Windows.Forms;
using System.Diagnostics;
using System.Threading;
using DraviLix;


namespace MelleRen
{
    public class CHS2Device : CJADAKMVPProtocol
    {
        /// <summary>
        /// ConnectToDevice treats a returned handle of 0 as failure and any other value as the open
        /// port.
        /// </summary>
        [DllImport("FM204SdkSerial.dll", EntryPoint = "JdkCommOpen")]
        private static extern uint JdkSdk204CommOpen(IntPtr pDriverInfo);

        /// <summary>
        /// DisconnectFromDevice counts only a return of 1 as a successful close.
        /// </summary>
        [DllImport("FM204SdkSerial.dll", EntryPoint = "JdkCommClose")]
        private static extern byte JdkSdk204CommClose(uint nHandle);

        /// <summary>
        /// The filename is marshalled as ANSI under the cdecl convention; a return of 1 means
        /// success, and the position callback pointer is handed to it unchanged.
        /// </summary>
        [DllImport("FM204SdkSerial.dll",
            EntryPoint="JdkSdkFM204LoadFirmware",
            CharSet=CharSet.Ansi,
            CallingConvention=CallingConvention.Cdecl)]
        private static extern int JdkSdkFM204LoadFirmware(uint nHandle, string pszFilename, char chIsRom, IntPtr pSetPosCB);

        private void Wakeup()
        {
            Stopwatch sw = new Stopwatch();
            String sResults = "";
            // A one-byte unmanaged buffer receives each reply byte and is freed once the loop
            // ends.
            IntPtr pReplyByte = Marshal.AllocHGlobal(1);
            // EnableDataReceived is called with 0 before the wake exchange and with 1 after it,
            // bracketing the direct reads below.
            EnableDataReceived(0);
            // The base send is called directly, because this class's SendCommand override would
            // run Wakeup again.
            bool bRet = base.SendCommand("!", 0, ref sResults);
            sw.Start();
            // Each read waits up to 500 ms for one byte; the loop ends on a "|" reply or after
            // 5000 ms in total, and the caller is not told which one ended it.
            do
            {
                int nRead = ReadBytesFromDevice(pReplyByte, 0, 1, 500);
            } while ((sw.ElapsedMilliseconds < 5000) && (!Marshal.PtrToStringAnsi(pReplyByte, 1).Equals("|")));
            Marshal.FreeHGlobal(pReplyByte);
            EnableDataReceived(1);
        }

        public override bool SendCommand(string sCommand, int nTimeoutInMs, ref String sResults)
        {
            this.Wakeup();//always wake the device up when talking to hs2

            return base.SendCommand(sCommand, nTimeoutInMs, ref sResults);
        }

        public override bool Connect(string strParams, ref String strResults)
        {
            bool res = base.Connect(strParams, ref strResults);
            // Up to nine retries follow the first attempt, 500 ms apart, so a device that never
            // answers costs ten connect attempts plus about 4.5 s of sleep.
            for (int i = 0; ((res != true) && (i < 9)); i++)
            {
                System.Threading.Thread.Sleep(500);
                res = base.Connect(strParams, ref strResults);
            }
            return res;
        }

        public CHS2Device()
            : base(TDeviceType.HS2_Device)
        {

        }
        
        public override bool ConnectToDevice(string strParams, ref string strResults)
        {
            bool bError;
            String[] aOptions;
            RS232Config comPortInfo;

            try
            {
                // Any existing link is closed first; if that close fails, no new port is opened.
                if (!Disconnect(ref strResults))
                {
                    return false; // cannot close connection
                }

                bError = false;

                // Update for linux where params come in with commas. 
                // Windows doesn't have commas, only spaces
                strParams = strParams.Replace(',', ' ');
                // Example: "com3,9600,none,8,1" becomes "COM3 9600 NONE 8 1". Because the split is
                // on single spaces, doubled separators produce empty entries and fail the
                // five-field check.
                strParams = strParams.ToUpper();

                // Parse port settings
                aOptions = strParams.Split(' ');
                if (aOptions.Length != 5)
                {
                    strResults = "Invalid Connections Paramaters";
                    return false;
                }
                
                comPortInfo = new RS232Config();
                comPortInfo.nRxQue = 320000; //increase readback buffer exceeding 150Kb
                comPortInfo.nTxQue = 1000;
                // Substring(3) drops the "COM" prefix, so "COM3" yields port 3; text of another
                // form makes Convert throw, and the outer catch reports it with "Exception:".
                comPortInfo.nPort = Convert.ToUInt32(aOptions[0].Substring(3));

                comPortInfo.nBaudRate = Convert.ToUInt32(aOptions[1]);

                switch (aOptions[2])
                {
                    case "EVEN":
                        comPortInfo.nParity = ParityType.Parity_EVEN;
                        break;

                    case "MARK":
                        comPortInfo.nParity = ParityType.Parity_MARK;
                        break;

                    case "NONE":
                        comPortInfo.nParity = ParityType.Parity_NONE;
                        break;

                    case "ODD":
                        comPortInfo.nParity = ParityType.Parity_ODD;
                        break;

                    case "SPACE":
                        comPortInfo.nParity = ParityType.Parity_SPACE;
                        break;

                    default:
                        bError = true;
                        break;
                }

                // Data and stop bits are converted before the parity error is checked, so a bad
                // number is reported as an exception even when the parity is also wrong.
                comPortInfo.nDataBits = Convert.ToUInt32(aOptions[3]);
                comPortInfo.nStopBits = Convert.ToUInt32(aOptions[4]);
               if (bError)
               {
                   strResults = "Parsing error";
                   return false;
               }

                // RS232 specific values
                comPortInfo.bCtsFlow = 0;
                comPortInfo.nRtsMode = RTSMode.RTSMODE_ENABLE;

                // Allocate the COM port
                IntPtr pUnmanagedMemory = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(RS232Config)));
                // The struct is copied into unmanaged memory only for the open call and freed
                // right after it.
                Marshal.StructureToPtr(comPortInfo, pUnmanagedMemory, false);

                m_jdkSerialHandle = 0;

                // The same mutex guards the close and the firmware load, so handle changes and
                // native transfers never overlap.
                mDataReceivedMutex.WaitOne();
                try
                {
                    m_jdkSerialHandle = JdkSdk204CommOpen(pUnmanagedMemory);  // Opening Device
                }
                catch (Exception e)
                {
                    strResults = e.Message;
                }
                mDataReceivedMutex.ReleaseMutex();

                Marshal.FreeHGlobal(pUnmanagedMemory);

                // An open that throws also leaves the handle at 0, so its exception message is
                // replaced by "handle null".
                if (m_jdkSerialHandle == 0)
                {
                    strResults = "handle null"; //to note, 0 is an error.
                    return false;
                }

                // These normalised settings are what FlashDevice reuses to reconnect after sending
                // "#DIRECT".
                m_strConnectionSettings = strParams;
                
                strResults = "Opened:" + strParams;
                // The timer starts only after a successful open and is stopped in
                // DisconnectFromDevice.
                myTimer.Start();
                return (true);
            }
            catch (Exception e)
            {
                strResults = "Exception:" + e.Message;
                return (false);
            }
        }


        /// <summary>
        /// The handle is cleared and the timer stopped even if the close fails. Only a return of 1
        /// counts as success. The close is under the mutex, so a timer tick never reads meanwhile.
        /// </summary>
        public override bool DisconnectFromDevice(ref String Results)
        {
            int nRet;
            mDataReceivedMutex.WaitOne();
            try
            {
                nRet=JdkSdk204CommClose(m_jdkSerialHandle);
                m_jdkSerialHandle = 0;
            }
            finally
            {
                mDataReceivedMutex.ReleaseMutex();
            }
            myTimer.Stop();
            if (nRet != 1)
            {
                return (false);
            }
            
            return(true);
        }

        public bool GetImageNet(ref System.Drawing.Image bmData,TImageType imageType, bool bIsInverted, Int32 nPictureID, IntPtr pSetRange, IntPtr pSetPos)
        {
             // Reports failure without using or changing any argument.
             return false;
        }

        /// <summary>
        /// Each image overload on this device sets any read count to 0 and returns false.
        /// </summary>
        public override bool GetImage(IntPtr nImageData, int nInputBuffer, out int nNumberRead, ref ImageInfo pImageInfo, ref string sResults, IntPtr pSetRange, IntPtr pSetPos)
        {
            nNumberRead= 0;
            return false;
        }

        public override bool GetImage(ref System.Drawing.Image bmData, TImageType imageType, bool bIsInverted, int nPictureID, IntPtr pSetRange, IntPtr pSetPos)
        {
            return false;
        }

        public override bool GetImage(IntPtr nImageData, int nInputBuffer, out int nNumberRead, TImageType imageType, bool bIsInverted, int nPictureID, ref string sResults, IntPtr pSetRange, IntPtr pSetPos)
        {
            nNumberRead = 0;
            return false;
        }

        #region Flashing methods
        Boolean Flash5080Device(String strPort, String sFilename, Boolean isRom, ref String sResults, IntPtr pSetRange, IntPtr pSetPos)
        {
            try
            {
                Boolean bRet = false;
                int nloadFWRet = 0;
                char chIsRom = '.';
                if (!isRom)
                    chIsRom = '!'; // At time of flashing (not in utility method), Jdk will change from !FM0->1 (i.e. remove the '!' for API users)
                // Start progress bar
                SetRange theSetRangeCB = null;
                // The range callback is optional; when given, it is set to 0..100 before loading,
                // while position updates go straight to the native loader through pSetPos.
                if (!pSetRange.Equals(IntPtr.Zero))
                {
                    theSetRangeCB = (SetRange)Marshal.GetDelegateForFunctionPointer(pSetRange, typeof(SetRange));
                    theSetRangeCB(0, 100);
                }

                // Flash ...
                nloadFWRet = 0;

                // The result starts at 0, so if the native call throws, the check below still
                // fails and the exception message is replaced by "Flash failed".
                mDataReceivedMutex.WaitOne();
                try
                {
                    nloadFWRet = JdkSdkFM204LoadFirmware(m_jdkSerialHandle, sFilename, chIsRom, pSetPos);
                }
                catch (Exception e)
                {
                    sResults = e.Message;
                }
                mDataReceivedMutex.ReleaseMutex();

                if (nloadFWRet == 1)
                {
                    sResults = "Flash succeed";
                    return (true);
                }
                else
                {
                    sResults = "Flash failed";
                }

                return false;
            }
            catch (Exception e)
            {
                sResults = "Exception: " + e.Message;
                return (false);
            }
        }

        public override Boolean FlashDevice(String strPort, String sFilename, Boolean isRom, ref String sResults, IntPtr pSetRangeCB, IntPtr pSetPosCB)
        {
            Boolean bRetVal = false;
            // Wakeup runs before both paths, including the inherited flash routine.
            Wakeup();
            try
            {
                // Any filename containing ".bin" anywhere, such as "fw.bin.old", takes the native
                // path; every other name goes to the inherited flash routine.
                if (sFilename.Contains(".bin"))
                {
                    // Sends "#DIRECT\r", then closes and reopens the link with the settings saved
                    // by the last successful ConnectToDevice, so this path needs a prior connect.
                    SendBytesToDevice("#DIRECT\r", 1000, ref sResults);
                    Disconnect(ref sResults);
                    if (ConnectToDevice(m_strConnectionSettings, ref sResults))
                    {
                        // If the reconnect fails, no flash is attempted and false is returned with
                        // the connect message left in sResults.
                        bRetVal = Flash5080Device(strPort, sFilename, isRom, ref sResults, pSetRangeCB, pSetPosCB);
                    }
                }
                else
                {
                    bRetVal = base.FlashDevice(strPort, sFilename, isRom, ref sResults, pSetRangeCB, pSetPosCB);
                }
            }
            catch (Exception e)
            {
                sResults = "Exception: " + e.Message;
                return (false);
            }

            return (bRetVal);    
            
        }

        #endregion

    }
}
