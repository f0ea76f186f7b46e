/*
 * Runs firmware updates on a serial-attached device through two native libraries: one that opens a
 * command session over RS-232 and one separate firmware loader. Connect only parses and stores the
 * COM settings, then checks that a command session can be opened and closed, and the code treats
 * that success as boot mode. FlashDevice picks a path from the file name. S19 images go through
 * FlashAppCode and FlashXModem over a command session. Other files go through FlashEngineCode,
 * which sends "direct", closes the session and hands the port to the loader library. The native
 * session handle is shared state, so each path opens and closes its own session.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using System.IO.Ports;
using System.Windows.Forms;
using DraviLix;

namespace MelleRen
{
    public class CRalnedexDevice: CSSIProtocol
    {         
        /// <summary>
        /// Takes a pointer to a marshalled RS232Config and a timeout in milliseconds, and returns a
        /// session handle; ConnectToDevice treats a handle of 0 as a failed connection.
        /// </summary>
        [DllImport(DLLNAME, CallingConvention = CallingConvention.Cdecl)]
        protected static extern uint JdkSdkMVPConnect(IntPtr pParams, uint nTimeoutMsecs);     

        /// <summary>
        /// Closes the session for the handle; DisconnectFromDevice counts only a return of 1 as
        /// success.
        /// </summary>
        [DllImport(DLLNAME, CallingConvention = CallingConvention.Cdecl)]
        private static extern int JdkSdkMVPDisconnect(uint nHandle);                           

        /// <summary>
        /// Sends a firmware file over the open session and reports progress through the native
        /// position callback; FlashXModem counts only a return of 1 as success.
        /// </summary>
        [DllImport(DLLNAME, CallingConvention = CallingConvention.Cdecl)]
        private static extern int JdkSdkMVPLoadFirmware128(uint nHandle, string pszFilename, char chIsRom, IntPtr pSetPosCB); 

        /// <summary>
        /// Sends a text command and writes up to nMaxResponseLen characters of the reply into
        /// pszResponse, with the reply length in pnResponseLen.
        /// </summary>
        [DllImport(DLLNAME, CallingConvention = CallingConvention.Cdecl)]
        private static extern int JdkSdkMVPSendCommand(uint nHandle, string pszCmd, int nTimeoutMsecs, StringBuilder pszResponse, int nMaxResponseLen, out int pnResponseLen);

        /// <summary>
        /// Opens the loader library on a plain port number and baud rate, not a session handle;
        /// FlashEngineCode treats a return of 0 as failure.
        /// </summary>
        [DllImport(FM109DLLNAME, CallingConvention = CallingConvention.Cdecl)]
        protected static extern uint JdkSdkFM109Open(int nComport, int nBaud);

        /// <summary>
        /// Takes no handle, so it closes whatever session JdkSdkFM109Open set up.
        /// </summary>
        [DllImport(FM109DLLNAME, CallingConvention = CallingConvention.Cdecl)]
        private static extern int JdkSdkFM109Close();

        /// <summary>
        /// Loads the loader file and the product code file over the port opened by JdkSdkFM109Open;
        /// FlashEngineCode counts only a return of 1 as success.
        /// </summary>
        [DllImport(FM109DLLNAME, CallingConvention = CallingConvention.Cdecl)]
        private static extern int JdkSdkFM109LoadFirmware(string FlashLoaderFile, string ProduceCodeFile, int nChangeBaud, IntPtr pSetPosCB);
        
        private const string DLLNAME = "MVPSdkAsciiSerial.dll";	
        private const string FM109DLLNAME = "JdkSdkFM109Loader.dll";
        /// <summary>
        /// Native session handle: 0 means no open session; ConnectToDevice sets it and
        /// DisconnectFromDevice resets it to 0.
        /// </summary>
        private uint m_jdkSerialHandle = 0;                                     
        /// <summary>
        /// Gates every write to dbg, and dbg is created only in the constructor when this flag is
        /// true, so the two must stay in step.
        /// </summary>
        protected bool bDebug = false;
        System.IO.StreamWriter dbg = null;
        
        /// <summary>
        /// Text gathered by the two log handlers below; each call appends to it and nothing here
        /// clears it.
        /// </summary>
        private string strLogDataReceived = "";
        private string strLogDataSent = "";
        /// <summary>
        /// Set by Connect and cleared by Disconnect; ConnectToDevice and FlashDevice refuse to run
        /// while it is false.
        /// </summary>
        bool bCapturedComSettings = false;
      	   	        
        /// <summary>
        /// CRalnedexDevice Constructor
        /// </summary>
        /// <history>
        ///   1.6.08.25 - default constructor
        /// </history>       
        public CRalnedexDevice():base(TDeviceType.RalnedexDevice)
        {
            if (bDebug)
            {
                // The debug log is created here only, so turning bDebug on after construction
                // would leave dbg null for later writes.
                dbg = System.IO.File.CreateText("c:\\temp\\ILLUMINADEBUG.TXT");
                dbg.AutoFlush = true;
            }
        }


        private void m_UploadEngine_OnLogDataSent(string msg)
        {
            // Appends rather than replaces, so the string keeps growing across calls.
            strLogDataSent += msg;
        }

        private void m_UploadEngine_OnLogDataReceived(string msg)
        {
            strLogDataReceived += msg;
        }

        public override bool Connect(string strParams, ref string Results)
        {
            // Normalises the parameter string the same way ConnectToDevice does:
            // "com3,9600,none,8,1" becomes "COM3 9600 NONE 8 1". The first field gives the port
            // (Substring(3) of "COM3" gives 3) and the second gives the baud rate.
            strParams = strParams.Replace(',', ' ');
            strParams = strParams.ToUpper();
            string[] strArray = strParams.Split(' ');
            nPort = Convert.ToInt32(strArray[0].Substring(3));
            strPort = strArray[0];
            nBaudRate = Convert.ToInt32(strArray[1]);
            strData = "";
            bool bRet = true;
            // Stored so that IsInBootMode and both flash paths can later rebuild the serial
            // session from the same settings.
            strConnectString = strParams;
            // Must be set before IsInBootMode runs, because ConnectToDevice returns false at once
            // while this flag is false; on failure it is cleared again.
            bCapturedComSettings = true;
            if (!IsInBootMode())
            {
                // Results is appended to, not replaced, so any text the caller passed in is kept.
                Results += "Device Not In Boot Mode Or COM Settings Invalid!";
                bCapturedComSettings = false;
                bRet = false;
            }
            else
            {
                Results += "COM Settings Captured; Device In Boot Mode";
            }
            return bRet;
        }

        public override bool Disconnect(ref string Results)
        {
            // Only drops the captured settings; no native session stays open between calls,
            // because each operation closes its own.
            Results = "Disconnected";
            bCapturedComSettings = false;
            return true;
        }

        /// <summary>
        /// Opens a native command session from a five-field string: port, baud, parity word, data
        /// bits and stop bits. Fields must be separated by exactly one comma or one space, because
        /// an extra separator produces an empty field. Returns false with a reason in strResults
        /// when any step fails.
        /// </summary>
        private bool ConnectToDevice(string strParams, ref string strResults)
        {
            try
            {
                if (bDebug)
                {
                    dbg.WriteLine("In ConnectToDevice, checking for captured COM settings");
                }
                // This gate means that no native connection is attempted until Connect has
                // accepted the settings.
                if (!bCapturedComSettings)
                    return false;

                if (bDebug)
                {
                    dbg.WriteLine("In ConnectToDevice, DONE checking for captured COM settings");
                }

                // Default wait in milliseconds for the native connect; at 9600 baud or below it is
                // raised to 6000, so "COM3 9600 NONE 8 1" waits 6 seconds.
                uint timeout = 3000;
                bool bParseError = false;

                // Replace comma with a single space, Make uppper case
                strParams = strParams.Replace(',', ' ');
                strParams = strParams.ToUpper();

                // Split into fields
                string[] strArray = strParams.Split(' ');
                // For example "COM3 115200 NONE 8 1" splits into exactly 5 fields; a string
                // without parity, data bits and stop bits is rejected here.
                if (strArray.Length != 5)
                {
                    strResults = "Invalid Connections Paramaters";
                    return false;
                }
                // Populate the configuration structure
                RS232Config rs232 = new RS232Config();
                // Receive and transmit queue sizes passed to the native library in the
                // configuration structure.
                rs232.nRxQue = 320000;
                rs232.nTxQue = 1000;
                rs232.nPort = Convert.ToUInt32(strArray[0].Substring(3));

                rs232.nBaudRate = Convert.ToUInt32(strArray[1]);
                if (rs232.nBaudRate <= 9600)
                    timeout = 6000;

                // Parity must be a full word; a letter such as "N" sets bParseError. The data-bit
                // and stop-bit fields are still converted below before that error is reported, so
                // a non-numeric field there throws and ends in the catch block instead.
                switch (strArray[2])
                {
                    case "EVEN": rs232.nParity = ParityType.Parity_EVEN; break;
                    case "MARK": rs232.nParity = ParityType.Parity_MARK; break;
                    case "NONE": rs232.nParity = ParityType.Parity_NONE; break;
                    case "ODD": rs232.nParity = ParityType.Parity_ODD; break;
                    case "SPACE": rs232.nParity = ParityType.Parity_SPACE; break;
                    default:
                        bParseError = true;
                        break;
                }

                rs232.nDataBits = Convert.ToUInt32(strArray[3]);
                rs232.nStopBits = Convert.ToUInt32(strArray[4]);

                if (bParseError)
                {
                    strResults = "Parsing error";
                    return false;
                }

                // CTS flow control is turned off and RTS is held enabled for the session.
                rs232.bCtsFlow = 0;
                rs232.nRtsMode = RTSMode.RTSMODE_ENABLE;

                // Build a pointer to the configuration structure to pass to the connect function
                IntPtr pParams = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(RS232Config)));
                // The structure is copied into unmanaged memory because the native connect takes a
                // raw pointer; the block is freed right after the call returns.
                Marshal.StructureToPtr(rs232, pParams, false);

                // Connect
                m_jdkSerialHandle = JdkSdkMVPConnect(pParams, timeout);

                // Free the structure
                Marshal.FreeHGlobal(pParams);

                // Ensure we were connected properly
                if (m_jdkSerialHandle == 0)
                {
                    if (bDebug)
                    {
                        dbg.WriteLine("In ConnectToDevice, JdkSdkMVPConnect call FAILED!");
                    }
                    // A zero handle is the native library's only failure signal here, so the
                    // reason text is fixed.
                    strResults = "handle null";
                    return false;
                }
                else
                {
                    if (bDebug)
                    {
                        dbg.WriteLine("In ConnectToDevice, JdkSdkMVPConnect call SUCCESSFUL!");
                    }
                }

                strResults = "Opened:" + strParams;
            }
            catch (Exception ex)
            {
                strResults = "Exception:" + ex.Message;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Zeroes the handle whatever the native result is, so a later connect always starts from a
        /// closed state; returns true only when the native call returns 1.
        /// </summary>
        private bool DisconnectFromDevice(ref string Results)
        {
            if (bDebug)
            {
                dbg.WriteLine("In DisconnectFromDevice, calling JdkSdkMVPDisconnect");
            }
            int nResult = JdkSdkMVPDisconnect(m_jdkSerialHandle);
            m_jdkSerialHandle = 0;
            if (nResult != 1)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Sends one firmware file over the already open session. When a range callback is
        /// supplied, it is turned into a SetRange delegate and called with 0 and 100 so the
        /// caller's progress bar spans 0 to 100. The position callback pointer is passed straight
        /// to the native loader.
        /// </summary>
        private bool FlashXModem(string sFilename, ref string sResults, IntPtr pSetRange, IntPtr pSetPos)
        {

            if (bDebug)
            {
                dbg.WriteLine("In FlashXModem . . . ");
            }
            try
            {
                bool bSuccess = false;
                int nReturn = 0;
                SetRange setRangeDelegate = null;
                if (pSetRange != IntPtr.Zero)
                {
                    setRangeDelegate = (SetRange)Marshal.GetDelegateForFunctionPointer(pSetRange, typeof(SetRange));
                    setRangeDelegate(0, 100);
                }

                if (bDebug)
                {
                    dbg.WriteLine("In FlashXModem, calling JdkSdkMVPLoadFirmware128 with file \"" + sFilename + "\"");
                }
                // The '.' character is passed as the chIsRom argument for every image sent this
                // way.
                nReturn = JdkSdkMVPLoadFirmware128(m_jdkSerialHandle, sFilename, '.', pSetPos);
                if (nReturn == 1)
                {
                    if (bDebug)
                    {
                        dbg.WriteLine("JdkSdkMVPLoadFirmware128 call SUCCESSFUL!");
                    }
                    // Waits one second after a successful load before returning the power-cycle
                    // message.
                    System.Threading.Thread.Sleep(1000);
                    sResults = "Flash succeed. Please power cycle the scanner";
                    bSuccess = true;
                }
                else
                {
                    if (bDebug)
                    {
                        dbg.WriteLine("JdkSdkMVPLoadFirmware128 call FAILED!");
                    }
                    sResults = "Flash failed";
                }
                return bSuccess;
            }
            catch (System.Exception ex)
            {
                sResults = "Exception: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// This function flashes the device with application code.
        /// </summary>
        /// <param name="sFilename">Complete pathname for flash file</param>
        /// <param name="sResults ">Returns text giving more detail of success or failure</param>
        /// <param name="pSetRangeCB ">Pointer to a function that caller can pass in to skip Jclear hosted progress bar. 
        /// Not required but suggest using for better user experience</param>
        /// <param name="pSetPosCB ">Pointer to a function that caller can pass in to skip Jclear hosted progress bar. 
        /// Not required but suggest using for better user experience</param>    
        private bool FlashAppCode(string sFilename, ref string sResults, IntPtr pSetRangeCB, IntPtr pSetPosCB)
        {
            bool bSuccess = false;
            if (bDebug)
            {
                dbg.WriteLine("In FlashAppCode . . . ");
            }
            if (!IsInBootMode())
            {
                if (bDebug)
                {
                    dbg.WriteLine("In FlashAppCode; device is not running boot code!  Bailing!");
                }
                sResults = "DEVICE NOT RUNNING BOOT CODE!";
                return false;
            }
            try
            {
                if (bDebug)
                {
                    dbg.WriteLine("In FlashAppCode; calling ConnectToDevice");
                }
                if (ConnectToDevice(strConnectString, ref sResults))
                {
                    if (bDebug)
                    {
                        dbg.WriteLine("In FlashAppCode; ConnectToDevice call SUCCESSFUL; calling FlashXModem");
                    }
                    // Using Xmodem
                    bSuccess = FlashXModem(sFilename, ref sResults, pSetRangeCB, pSetPosCB);
                    if (bSuccess)
                    {
                        if (bDebug)
                        {
                            dbg.WriteLine("In FlashAppCode; FlashXModem call SUCCESSFUL; sending RUN command");
                        }
                        // After a good load the "run" command is sent with a 0 timeout; its reply
                        // and return value are not checked, so success rests only on FlashXModem.
                        StringBuilder sbReply = new StringBuilder(MelleRenUtil.DEVICE_RESPONSE_BUFFER_LEN);
                        int length;
                        JdkSdkMVPSendCommand(m_jdkSerialHandle, "run", 0, sbReply, sbReply.Capacity, out length);
                    }
                    else
                    {
                        if (bDebug)
                        {
                            dbg.WriteLine("In FlashAppCode; FlashXModem call FAILED!");
                        }
                    }
                    if (bDebug)
                    {
                        dbg.WriteLine("In FlashAppCode; calling DisconnectFromDevice");
                    }
                    // DisconnectFromDevice does not change sResults, so the flash message from
                    // FlashXModem is what the caller receives.
                    DisconnectFromDevice(ref sResults);
                }
            }
            catch (System.Exception ex)
            {
                // Appends, so any message set before the exception is kept.
                sResults += "Exception: " + ex.Message;
            }

            return bSuccess;
        }


        /// <summary>
        /// This function flashes the device with a file.
        /// </summary>
        /// <param name="Port">Port should be COMxx where xx is port no.</param>
        /// <param name="sFilename">Complete pathname for flash file</param>
        /// <param name="isRom">isRom should be false as this is not used with this device</param>
        /// <param name="sResults ">Returns text giving more detail of success or failure</param>
        /// <param name="pSetRangeCB ">Pointer to a function that caller can pass in to skip Jclear hosted progress bar. 
        /// Not required but suggest using for better user experience</param>
        /// <param name="pSetPosCB ">Pointer to a function that caller can pass in to skip Jclear hosted progress bar. 
        /// Not required but suggest using for better user experience</param>    
        public override bool FlashDevice(string Port, string sFilename, bool isRom, ref string sResults, IntPtr pSetRangeCB, IntPtr pSetPosCB)
        {
            //the isRom param is useless for this device, can be false by default
            //sFilename could be s19 or NBPSYFAA.fdl
            bool bSuccess = false;
            if (bDebug)
            {
                dbg.WriteLine("In FlashDevice . . . ");
            }
            // Without a prior successful Connect this returns false and leaves sResults unchanged.
            if (!bCapturedComSettings)
            {
                if (bDebug)
                {
                    dbg.WriteLine("In FlashDevice; no captured COM settings; BAILING!");
                }
                return bSuccess;
            }
            try
            {
                // Chooses the path only from the file name: "app.s19" or "APP.S19" goes to
                // FlashAppCode. Anything else, including a comma-separated pair of .fdl files,
                // goes to FlashEngineCode.
                if ((sFilename.Contains(".s19")) || (sFilename.Contains(".S19")))
                {
                    if (bDebug)
                    {
                        dbg.WriteLine("In FlashAppCode; attempting to flash \"" + sFilename + "\" using FlashAppCode");
                    }
                    bSuccess = FlashAppCode(sFilename, ref sResults, pSetRangeCB, pSetPosCB);
                }
                else
                {
                    if (bDebug)
                    {
                        dbg.WriteLine("In FlashAppCode; attempting to flash \"" + sFilename + "\" using FlashEngineCode");
                    }
                    bSuccess = FlashEngineCode(sFilename, ref sResults, pSetRangeCB, pSetPosCB);
                }
                if (bDebug)
                {
                    dbg.WriteLine("In FlashDevice; flash operation " + (bSuccess?"SUCCESSFUL":"FAILED"));
                }
            }
            catch (System.Exception ex)
            {
                sResults = sResults + "Exception: " + ex.Message;
            }
            return bSuccess;
        }

        /// <summary>
        /// Counts the device as being in boot mode when a command session can be opened with the
        /// stored settings. Disconnect runs even when the connect failed, which also leaves the
        /// handle at 0.
        /// </summary>
        private bool IsInBootMode()
        {
            string sDummy = "";
            bool bSuccess = ConnectToDevice(strConnectString, ref sDummy);
            DisconnectFromDevice(ref sDummy);
            return bSuccess;
        }

        /// <summary>
        /// Flash the boot, scanner engine or other *.fdl firmware
        /// </summary>
        /// <param name="sFilename">Firmware files separated by comma, must include proper extenion</param>
        private bool FlashEngineCode(string sFilename, ref string sResults, IntPtr pSetRangeCB, IntPtr pSetPosCB)
        {
            bool bSuccess = false;
            int nReturn = 0;
            if (bDebug)
            {
                dbg.WriteLine("In FlashEngineCode . . . ");
            }

            //When this prodcodeFile, which is the os.fdl file is present, locked scanner will be unlocked automatically

            string sLoaderFile, sProdCodeFile;

            string[] filesToCheck = sFilename.Split(',');
            if (filesToCheck.Length < 2)
            {
                sResults = "File not valid, should contain two files seperated by comma";
                return false;
            }

            // The first of the two names that contains the marker text becomes the loader file and
            // the other becomes the product code file. For example, with "a.fdl,b.fdl" where only
            // b.fdl has the marker, the loader is b.fdl and the product code is a.fdl.
            if (filesToCheck[0].Contains("NBRSYFA"))
            {
                sProdCodeFile = filesToCheck[1];
                sLoaderFile = filesToCheck[0];
            }
            else
                if (filesToCheck[1].Contains("NBRSYFA"))
                {
                    sProdCodeFile = filesToCheck[0];
                    sLoaderFile = filesToCheck[1];
                }
                else
                {
                    sResults = "Invalid Product loader file. Expect NBRSYFAA.fdl"; ;
                    return false;
                }

            try
            {
                //Ensure the loader is running
                if (!IsInBootMode())
                {
                    if (bDebug)
                    {
                        dbg.WriteLine("In FlashEngineCode; device not it boot code; BAILING!");
                    }
                    return false;
                }

                if (bDebug)
                {
                    dbg.WriteLine("In FlashEngineCode; calling ConnectToDevice");
                }
                //Connect transparent protocol 
                if (!ConnectToDevice(strConnectString, ref sResults))
                {
                    if (bDebug)
                    {
                        dbg.WriteLine("In FlashEngineCode; ConnectToDevice call FAILED; BAILING!");
                    }
                    return bSuccess;
                }
                if (bDebug)
                {
                    dbg.WriteLine("In FlashEngineCode; ConnectToDevice call SUCCESSFUL!");
                }
                //FDL set is to adopt a faster download solution and the command is to switch to transparent mode
                StringBuilder sbReply = new StringBuilder(MelleRenUtil.DEVICE_RESPONSE_BUFFER_LEN);
                if (bDebug)
                {
                    dbg.WriteLine("In FlashEngineCode; sending DIRECT command");
                }
                // Switches the device to direct mode before the command session is closed; the
                // reply is not checked, and nReturn is overwritten later by the load result.
                JdkSdkMVPSendCommand(m_jdkSerialHandle, "direct", 0, sbReply, sbReply.Capacity, out nReturn);
                //Close JProtocol serial
                if (bDebug)
                {
                    dbg.WriteLine("In FlashEngineCode; disconnecting JProtocol");
                }
                // The command session must be closed before JdkSdkFM109Open, because both
                // libraries use the same COM port.
                DisconnectFromDevice(ref sResults);

                //Reconnect scanner
                if (JdkSdkFM109Open(nPort, nBaudRate) == 0)
                {
                    if (bDebug)
                    {
                        dbg.WriteLine("In FlashEngineCode; JdkSdkFM109Open call FAILED!");
                    }
                    sResults = "Cannot reconnect to scanner";
                    return false;
                }
                if (bDebug)
                {
                    dbg.WriteLine("In FlashEngineCode; JdkSdkFM109Open call SUCCESSFUL!");
                }

                //Flash the pro code
                SetRange setRangeDelegate = null;
                if (pSetRangeCB != IntPtr.Zero)
                {
                    setRangeDelegate = (SetRange)Marshal.GetDelegateForFunctionPointer(pSetRangeCB, typeof(SetRange));
                    setRangeDelegate(0, 100);
                }
                if (bDebug)
                {
                    dbg.WriteLine("In FlashEngineCode; calling JdkSdkFM109LoadFirmware");
                }
                // A nChangeBaud argument of 0 is passed; the range callback was already set to 0
                // to 100 above, and the position callback goes straight to the loader.
                nReturn = JdkSdkFM109LoadFirmware(sLoaderFile, sProdCodeFile, 0, pSetPosCB);

                if (bDebug)
                {
                    dbg.WriteLine("In FlashEngineCode; returned from JdkSdkFM109LoadFirmware; calling JdkSdkFM109Close");
                }
                // Closed before the result is checked, so the port is released on both success and
                // failure.
                JdkSdkFM109Close();

                if (nReturn == 1)
                {
                    if (bDebug)
                    {
                        dbg.WriteLine("In FlashEngineCode; FLASH SUCCESSFUL!");
                    }
                    sResults = "Flash succeed. Please wait 2 seconds and then reconnect to the scanner";
                    bSuccess = true;
                }
                else
                {
                    if (bDebug)
                    {
                        dbg.WriteLine("In FlashEngineCode; FLASH FAILED!");
                    }
                    // The numeric status from the loader is included so a failed load can be told
                    // apart from other errors.
                    sResults = "Flash failed, status = " + nReturn;
                }
            }
            catch (System.Exception ex)
            {
                sResults = "Exception: " + ex.Message;
                return false;
            }
            return bSuccess;
        }

    }

}
