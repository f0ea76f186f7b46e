/*
 * Drives a scanner through the native ISCP plugin library. Connecting writes the requested port
 * number into the plugin's registry key, then initializes and connects the plugin. It then reads
 * back the reader's baud, parity, data-bit and stop-bit settings and accepts the link only when
 * they match the caller's, after which it sends a setup sequence once per instance. Triggering,
 * raw commands, version and settings queries all go through plugin entry points that share one
 * 200-byte string buffer, one 200-byte byte buffer and the status fields. Raw reads and firmware
 * flashing use the CISCPPort serial port directly, then reconnect the plugin or reopen the port,
 * while isInitialized, isConnected and mAutoConnectPortIdx carry state from one call to the next.
 */
using System;
using System.Text;
using System.Runtime.InteropServices; //For DLLImport
using System.Windows.Forms;

namespace MelleRen
{
    public class CEVDevice : CISCPProtocol
    {
        /// <summary>
        /// Every entry point below is loaded from this library by name with the C calling
        /// convention and returns a ushort status; the callers that check it treat 0 as success.
        /// </summary>
        internal const string EVDLLName = "IscpRsPlugin.dll";
        #region DLL function define
        #region Intermec Wrapper functions
        /// <summary>
        /// The parameterless Connect and Disconnect here are distinct from the overrides with
        /// parameters, so calls without arguments inside this class reach the plugin directly.
        /// </summary>
        [DllImport(EVDLLName, CallingConvention = CallingConvention.Cdecl)]
        static extern ushort Connect();

        /// <summary>
        /// Initialize is given the same registry key path that AutoConnectDevice writes the port
        /// number into; pStatus is a 255-capacity builder supplied by each caller.
        /// </summary>
        [DllImport(EVDLLName, CallingConvention = CallingConvention.Cdecl)]
        static extern ushort Initialize(
            [MarshalAs(UnmanagedType.LPStr)] string pszRegistryKey,
            StringBuilder pStatus
        );

        [DllImport(EVDLLName, CallingConvention = CallingConvention.Cdecl)]
        static extern ushort ControlCommand(
            byte[] pInputBuffer,
            uint nBytesInInputBuffer,
            StringBuilder pOutputBuffer,
            uint nSizeOfOutputBuffer,
            out uint pnBytesReturned
        );

        [DllImport(EVDLLName, CallingConvention = CallingConvention.Cdecl)]
        static extern ushort Disconnect();

        [DllImport(EVDLLName, CallingConvention = CallingConvention.Cdecl)]
        static extern ushort GetDllVersion(
               byte[] pOutputBuffer,
               uint nSizeOfOutputBuffer,
               out uint pnBytesReturned
        );
        /// <summary>
        /// SetupWrite and ControlCommand return text in a StringBuilder, while SetupRead,
        /// ParameterRangeRead and StatusRead fill a byte array whose leading bytes the callers here
        /// skip when turning it into text.
        /// </summary>
        [DllImport(EVDLLName, CallingConvention = CallingConvention.Cdecl)]
        static extern ushort SetupWrite(
            byte[] pInputBuffer,
            uint nBytesInInputBuffer,
            StringBuilder pOutputBuffer,
            uint nSizeOfOutputBuffer,
            out uint pnBytesReturned
        );

        [DllImport(EVDLLName, CallingConvention = CallingConvention.Cdecl)]
        static extern ushort SetupRead(
            byte[] pInputBuffer,
            uint nBytesInInputBuffer,
            byte[] pOutputBuffer,
            uint nSizeOfOutputBuffer,
            out uint pnBytesReturned
        );
        [DllImport(EVDLLName, CallingConvention = CallingConvention.Cdecl)]
        static extern ushort ParameterRangeRead(
            byte[] pInputBuffer,
            uint nBytesInInputBuffer,
            byte[] pOutputBuffer,
            uint nSizeOfOutputBuffer,
            out uint pnBytesReturned
        );
        [DllImport(EVDLLName, CallingConvention = CallingConvention.Cdecl)]
        static extern ushort ControlRangeRead(
            byte[] pInputBuffer,
            uint nBytesInInputBuffer,
            byte[] pOutputBuffer,
            uint nSizeOfOutputBuffer,
            out uint pnBytesReturned
        );
        [DllImport(EVDLLName, CallingConvention = CallingConvention.Cdecl)]
        static extern ushort StatusRead(
            byte[] pInputBuffer,
            uint nBytesInInputBuffer,
            byte[] pOutputBuffer,
            uint nSizeOfOutputBuffer,
            out uint pnBytesReturned
        );
        [DllImport(EVDLLName, CallingConvention = CallingConvention.Cdecl)]
        static extern ushort DeviceIOControl(
                    uint controlCode,
                    string pInputBuffer,
                    uint nBytesInInputBuffer,
                    StringBuilder pOutputBuffer,
                    uint nSizeOfOutputBuffer,
                    out uint pnBytesReturned
                );
        /// <summary>
        /// Called once, before the first setup sequence, with the serial port object's window
        /// handle narrowed to 32 bits and the id 1.
        /// </summary>
        [DllImport(EVDLLName, CallingConvention = CallingConvention.Cdecl)]
        static extern ushort MessageIdentify(
            UInt32 handle,
            byte id);
        [DllImport(EVDLLName, CallingConvention = CallingConvention.Cdecl)]
        static extern ushort ConfigurationDialog();

        #endregion
        #endregion DLL function define

        /// <summary>
        /// Routes the serial port's DataReceived to this object's own event and allocates the two
        /// shared reply buffers; nothing is opened or initialized until Connect or AutoConnect
        /// runs.
        /// </summary>
        public CEVDevice() : base(TDeviceType.Intermec_EVDevice)
        {
            mSerialPort = new CISCPPort(TDeviceType.Intermec_EVDevice);
            mSerialPort.DataReceived += new ICommEventHandler(On_DataReceived);
            sPort.CPortReadBufferSize = (int)SerialPortBufSize.FIVE_K;
            pOutputString = new StringBuilder(BUFFERSIZE);
            pOutputByte = new byte[BUFFERSIZE];
            isInitialized = false;
            isConnected = false;
        }      

        //Device's events
        public override event MelleRenEventHandler DataReceived;

        /// <summary>
        /// Re-raises port data on the public event and is also called by SendBytesToDevice with
        /// decoded read replies; with no subscriber the text is dropped.
        /// </summary>
        private void On_DataReceived(string strArgs)
        { 
            if (DataReceived != null)
            { 
                DataReceived(strArgs);
            }
        }

        /// <summary>
        /// Opened under HKEY_LOCAL_MACHINE when storing the port number and passed as-is to
        /// Initialize.
        /// </summary>
        const string ISCP_REGISTRY_KEY = "SOFTWARE\\Intermec\\ISCPRSDLL\\ISCP_RS_APP";
        const string ISCP_PORT_KEY = "Serial Port";
        const string ISCP_BAUD_RATE_KEY = "Baud Rate";

        /// <summary>
        /// Reply buffers reused by every plugin call in this class, each BUFFERSIZE long, so a
        /// reply must be read before the next call overwrites it.
        /// </summary>
        private StringBuilder pOutputString;
        private byte[] pOutputByte;
        /// <summary>
        /// Status and byte count of the most recent plugin call, shared across methods.
        /// </summary>
        private UInt16 uResult;
        private uint pnBytesReturned;
        /// <summary>
        /// Set true once Connect has sent its setup sequence and never cleared, so that sequence
        /// runs once per instance.
        /// </summary>
        private bool isInitialized;
        /// <summary>
        /// True only after ConnectDevice finds matching settings; cleared by a successful
        /// Disconnect.
        /// </summary>
        private bool isConnected;
        /// <summary>
        /// Position in AutoConnect's port list, kept between calls so that each call tries one
        /// port.
        /// </summary>
        private int mAutoConnectPortIdx = 0;

        const int BUFFERSIZE = 200;
        /// <summary>
        /// Upper-cased, space-separated parameters of the last successful ConnectDevice, reused by
        /// ReadBytesFromDevice to open the serial port directly.
        /// </summary>
        private string mConnectSetting;

        /// <summary>
        /// Expects five tokens in the order GetCurrentCommSetting reports them (port, baud, parity,
        /// data bits, stop bits); for example "com3,9600,n,8,1" becomes "COM3 9600 N 8 1". The link
        /// is accepted only if the reader's own settings equal tokens 1 to 4, so a setting the
        /// reader is not using is refused rather than applied.
        /// </summary>
        private bool ConnectDevice(string sParams, ref string sResults)
        {
            string[] realParams;
            byte baudIdx;
            try
            {
                sParams = sParams.Replace(',', ' ');
                sParams = sParams.ToUpper();

                realParams = sParams.Split(' ');
                if (realParams.Length != 5)
                {
                    sResults = "Invalid Connections Paramaters";
                    return false;
                }

                // A non-numeric baud token makes Convert.ToInt32 throw into the catch below; an
                // index above 10 is rejected as an unsupported rate.
                baudIdx = GetBaudRateIndex(Convert.ToInt32(realParams[1]));
                if (baudIdx > 10)
                {
                    sResults = "Invalid baud rate";
                    return false;
                }

                // Drops any existing plugin link and clears isConnected, because AutoConnectDevice
                // returns early while isConnected is true and would otherwise skip
                // re-initializing.
                if (isConnected)
                {
                    Disconnect();
                }
                isConnected = false;

                if (!AutoConnectDevice(realParams[0], ref sResults))
                {
                    sResults = "Fail to connect";
                    return false;
                }

                string[] con;
                // sResults now holds "port baud parity databits stopbits"; if
                // GetCurrentCommSetting failed it is empty, con has one element, con[1] throws and
                // the result becomes an Exception message.
                con = sResults.Split(' ');
                if (realParams[1] == con[1] && realParams[2].ToUpper() == con[2].ToUpper()
                    && realParams[3] == con[3] && realParams[4] == con[4])
                {
                    isConnected = true;
                    if (!isInitialized)
                    {
                        // Registers the port's window handle with the plugin, only before the
                        // first setup sequence.
                        MessageIdentify((UInt32)(mSerialPort.GethHwnd()).ToInt32(), 1);
                    }
                    mConnectSetting = sParams;
                    return true;
                }
                else
                {
                    // On a mismatch the plugin link opened by AutoConnectDevice is closed again
                    // and isConnected stays false.
                    Disconnect();
                    sResults = "Fail to connect";
                    return false;
                }
            }
            catch (Exception e) 
            {
                sResults = "Exception:" + e.Message;
                sParams = e.Message;
                return false; 
            }
        }

        /// <summary>
        /// Runs ConnectDevice and then, on the first success for this instance, sends one
        /// ControlCommand and four SetupWrite commands, each three bytes taken from a four-byte
        /// array; the result depends only on ConnectDevice.
        /// </summary>
        public override bool Connect(string sParams, ref string sResults)
        {
            try
            {
                if (!ConnectDevice(sParams, ref sResults))
                {
                    return false;
                }
                byte[] command = new byte[4];

                if (!isInitialized)
                {
                    command[0] = (byte)'P';
                    command[1] = (byte)'@';
                    command[2] = 0x00;
                    ControlCommand(command,
                        3,
                        pOutputString,
                        BUFFERSIZE,
                        out pnBytesReturned);

                    // Each SetupWrite sends 's', a sub-code letter and the value 1; the reply text
                    // left in pOutputString is not used.
                    command[0] = (byte)'s';
                    command[1] = (byte)'@';
                    command[2] = 0x01;
                    SetupWrite(command,
                        3,
                        pOutputString,
                        BUFFERSIZE,
                        out pnBytesReturned);

                    command[0] = (byte)'s';
                    command[1] = (byte)'A';
                    command[2] = 0x01;
                    SetupWrite(command,
                        3,
                        pOutputString,
                        BUFFERSIZE,
                        out pnBytesReturned);

                    command[0] = (byte)'s';
                    command[1] = (byte)'J';
                    command[2] = 0x01;
                    SetupWrite(command,
                        3,
                        pOutputString,
                        BUFFERSIZE,
                        out pnBytesReturned);

                    command[0] = (byte)'s';
                    command[1] = (byte)'K';
                    command[2] = 0x01;
                    SetupWrite(command,
                        3,
                        pOutputString,
                        BUFFERSIZE,
                        out pnBytesReturned);
                    isInitialized = true;
                }

                // The success text echoes the caller's original parameters, because ConnectDevice
                // only changed its own copy.
                sResults = "Connected:" + sParams;
                return true;
            }
            catch (Exception e)
            {
                sResults = "Exception:" + e.Message;
                sParams = e.Message;
                return false;
            }
        }

        /// <summary>
        /// Fails without calling the plugin if the setup sequence never ran; otherwise the native
        /// Disconnect must return 0. isInitialized stays true, so a later Connect skips the setup
        /// sequence.
        /// </summary>
        public override bool Disconnect(ref string sResults)
        {
            try
            {
                if (!isInitialized || Disconnect() != 0)
                {
                    sResults = "Disconnect failed";
                    return false;
                }

                sResults = "Disconnected";
                isConnected = false;
                return true;
            }
            catch (Exception e)
            {
                sResults = "Exception:" + e.Message;
                return false;
            }
        }

        /// <summary>
        /// Returns true at once while connected, leaving sResults as passed in. Otherwise it stores
        /// the port number, then initializes and connects the plugin; on success sResults becomes
        /// the port name followed by the reader's reported settings. If the registry key cannot be
        /// opened, the port write is skipped and Initialize still runs.
        /// </summary>
        private bool AutoConnectDevice(string port, ref string sResults)
        {
            if (isConnected)
            {
                return true;
            }
            
            UInt32 hKey = 0;
            IntPtr pPort;
            char[] p = new char[2];
            if (CISCPProtocol.RegOpenKeyEx(CISCPProtocol.HKEY_LOCAL_MACHINE,
                ISCP_REGISTRY_KEY, 0, CISCPProtocol.KEY_ALL_ACCESS, out hKey) == CISCPProtocol.ERROR_SUCCESS)
            { //go to the setting directory sucessfully
                // The byte is staged in unmanaged memory because RegSetValueEx is called with an
                // IntPtr data pointer; the block is freed after the key is closed.
                pPort = Marshal.AllocHGlobal(BUFFERSIZE);
                // Takes the number after the first three characters of a name like "COM12" and
                // stores it as a single binary byte, so "COM12" stores 12.
                p[0] = port.ToCharArray()[3];
                byte[] portNumber = new byte[1];
                // A name shorter than four characters, or one with no number after its third
                // character, throws; this method has no catch, so the exception reaches the
                // caller's handler.
                portNumber[0] = (byte)Convert.ToInt32(port.Substring(3));
                Marshal.Copy(portNumber, 0, pPort, 1);
                CISCPProtocol.RegSetValueEx(hKey, ISCP_PORT_KEY, 0, 1, pPort, 1);
                CISCPProtocol.RegCloseKey(hKey);
                Marshal.FreeHGlobal(pPort);
            }

            StringBuilder sOutputBuf = new StringBuilder(255);
            // A non-zero status from Initialize aborts before the plugin's Connect is tried.
            uResult = Initialize(ISCP_REGISTRY_KEY, sOutputBuf);

            if (uResult != 0)
            {
                sResults = "Failed to Initialize protocol";
                return false;
            }

            uResult = Connect();

            if (uResult != 0)
            {
                sResults = "Failed to Connect";
                return false;
            }
            //get the communication setting in ISCP layer

            sResults = port + " ";
            // Appends to the port prefix already in sResults, or blanks the whole string if any
            // read fails.
            GetCurrentCommSetting(ref sResults);

            return true;
        }

        /// <summary>
        /// Issues four SetupRead calls of 'c' with the sub-codes '@', 'C', 'B' and 'D', and takes
        /// the value at offset 2 of each reply. It appends baud, parity, data bits and stop bits,
        /// each followed by a space except the last.
        /// </summary>
        private void GetCurrentCommSetting(ref string sResults)
        { 
            int baudIdx, paritybitIdx;
            byte[] command = new byte[3];

            command[0] = (byte)'c';
            command[1] = (byte)'@';
            if (SetupRead(command, 2, pOutputByte, BUFFERSIZE, out pnBytesReturned) != 0)
            {
                sResults = "";
                return;
            }

            // The reply byte is an index that GetBaudRateFromIndex turns into the baud number
            // written into the string.
            baudIdx = GetBaudRateFromIndex(pOutputByte[2]);
            sResults += baudIdx;
            sResults += " ";

            command[1] = (byte)'C';
            if (SetupRead(command, 2, pOutputByte, BUFFERSIZE, out pnBytesReturned) != 0)
            {
                sResults = "";
                return;
            }
            // The parity and data-bit bytes index the mParity and mDataBits tables; a byte past
            // the end of either table throws to the caller.
            paritybitIdx = pOutputByte[2];
            sResults += mParity[paritybitIdx];
            sResults += " ";

            command[1] = (byte)'B';
            if (SetupRead(command, 2, pOutputByte, BUFFERSIZE, out pnBytesReturned) != 0)
            {
                sResults = "";
                return;
            }
            sResults += mDataBits[pOutputByte[2]];
            sResults += " ";

            command[1] = (byte)'D';
            if (SetupRead(command, 2, pOutputByte, BUFFERSIZE, out pnBytesReturned) != 0)
            {
                sResults = "";
                return;
            }
            // The stop-bit byte has 1 added before it is written, so a reply byte of 0 is reported
            // as 1.
            sResults += pOutputByte[2]+1;
        }

        /// <summary>
        /// Tries one port per call, re-splitting the comma- or space-separated list each time and
        /// attempting entry mAutoConnectPortIdx. For "COM1,COM2", a first call that fails on COM1
        /// moves the index to 1 and returns TRYAGAIN; a second call that fails on COM2 resets it to
        /// 0 and returns FAILED. A full scan therefore takes repeated calls until COMPLETE or
        /// FAILED.
        /// </summary>
        public override TAutoConnectState AutoConnect(string sParams, ref string sResults)
        {
            try
            {
                sParams = sParams.Replace(',', ' ');
                sParams = sParams.ToUpper();

                string[] portlist;
                portlist = sParams.Split(' ');
                try
                {
                    // Connects with the reader's own settings, so the setup commands run and the
                    // link counts as connected.
                    if (AutoConnectDevice(portlist[mAutoConnectPortIdx], ref sResults) && Connect(sResults, ref sResults))
                    {
                        return TAutoConnectState.AUTOCONNECT_COMPLETE;
                    }
                    if (mAutoConnectPortIdx < (portlist.Length - 1))
                    {
                        mAutoConnectPortIdx++;
                        return TAutoConnectState.AUTOCONNECT_TRYAGAIN;
                    }
                    else
                    {
                        mAutoConnectPortIdx = 0;
                        return TAutoConnectState.AUTOCONNECT_FAILED;
                    }
                }
                catch (Exception e)
                {
                    // An entry that throws, such as a name shorter than four characters, counts as
                    // a failed port; an index past the end of a shorter list starts that list
                    // again. Either way the final block reports TRYAGAIN unless the list is done.
                    sParams = e.Message;
                    if (mAutoConnectPortIdx >= portlist.Length)
                    {
                        mAutoConnectPortIdx = 0;
                    }
                    else if (mAutoConnectPortIdx < (portlist.Length - 1))
                    {
                        mAutoConnectPortIdx++;
                    }
                    else
                    {
                        mAutoConnectPortIdx = 0;
                        return TAutoConnectState.AUTOCONNECT_FAILED;
                    }
                }

            }
            catch (Exception e)
            {
                // Reached only for exceptions outside the inner try, such as a null sParams in
                // Replace; it reports FAILED and leaves the index where it was.
                sResults = String.Format("Device AutoConnect Exception For: {0}\r\n{1}",
                    sParams, e.Message);
                return TAutoConnectState.AUTOCONNECT_FAILED;
            }
            {
                sResults = "AutoConnect Failed";
                return TAutoConnectState.AUTOCONNECT_TRYAGAIN;
            }
        }

        /// <summary>
        /// The input "vision" returns empty text and true without touching the plugin. Otherwise
        /// the plugin is initialized if the setup sequence never ran, and the DLL version is read.
        /// When connected, the firmware text from a StatusRead reply is appended, giving "DLL
        /// Version: " plus the DLL text, then ", FW: " plus the firmware text.
        /// </summary>
        public override bool GetVersion(ref string sResults)
        {
            StringBuilder sOutputBuf = new StringBuilder(255);
            if (sResults == "vision")
            {
                sResults = "";
                return true;
            }

            if (!isInitialized)
            {
                uResult = Initialize(ISCP_REGISTRY_KEY, sOutputBuf);

                if (uResult != 0)
                {
                    sResults = "Failed to Initialize protocol";
                    return false;
                }
            }

            int result;
            result = GetDllVersion(pOutputByte, BUFFERSIZE, out pnBytesReturned);
            if (result != 0)
            {
                sResults = "Failed to get the version";
                return false;
            }
            // byteToAscii reads pnBytesReturned bytes from offset 0 of the shared byte buffer.
            sResults = "DLL Version: " + byteToAscii(ref pOutputByte, 0, (int)pnBytesReturned);
            if (!isConnected)
            {
                return true;
            }

            byte[] cmd = new byte[2];
            cmd[0] = (byte)'0';
            cmd[1] = 0xc0;

            result = StatusRead(cmd, 2, pOutputByte, BUFFERSIZE, out pnBytesReturned);
            sResults += ", FW: ";
            // The firmware text starts at offset 4 of the status reply, so a 20-byte reply yields
            // 16 bytes of text.
            sResults += byteToAscii(ref pOutputByte, 4, (int)pnBytesReturned - 4);
            return true;
        }

        /// <summary>
        /// Sends the ControlCommand ' ', '@', 1; a non-zero plugin status or any exception gives
        /// false.
        /// </summary>
        public override bool Trigger()
        {
            try
            {
                byte[] command = new byte[3];
                command[0] = (byte)' ';
                command[1] = (byte)'@';
                command[2] = 0x01;

                if (ControlCommand(command,
                        3,
                        pOutputString,
                        BUFFERSIZE,
                        out pnBytesReturned) != 0)
                {
                    return false;
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
        /// <summary>
        /// Same command as Trigger with the value 0 in place of 1.
        /// </summary>
        public override bool UnTrigger()
        {
            try
            {
                byte[] command = new byte[3];
                command[0] = (byte)' ';
                command[1] = (byte)'@';
                command[2] = 0x00;

                if (ControlCommand(command,
                        3,
                        pOutputString,
                        BUFFERSIZE,
                        out pnBytesReturned) != 0)
                {
                    return false;
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// The command is hex text: backslashes are removed and letters upper-cased, the first two
        /// digits choose the plugin call and the rest form the payload. The type byte is matched
        /// against ASCII letters: 0x41 'A' goes to SetupWrite, 0x40 '@' to SetupRead, 0x46 'F' to
        /// ParameterRangeRead, 0x42 'B' to ControlCommand and 0x43 'C' to StatusRead.
        /// </summary>
        public override bool SendBytesToDevice(string sCommand, int nTimeoutInMs, ref string sResults)
        {
            //convert the command from string to byte array
            byte[] hexCommand, sentCommand;
            byte cmdType;
            int idxHex, idxCmd;
            try
            {
                sCommand = sCommand.Replace("\\", "");
                hexCommand = CISCPProtocol.StrToByteArray(sCommand.ToUpper());
                // hexCommand holds one entry per digit, so n entries give n/2 - 1 payload bytes
                // after the two type digits; six entries give two. With an odd count such as five,
                // the loop indexes past the payload array and the catch reports the exception.
                sentCommand = new byte[(hexCommand.Length / 2) - 1];
                cmdType = 0;
                SetHighBit(ref cmdType, hexCommand[0]);
                SetLowBit(ref cmdType, hexCommand[1]);
                idxHex = 2;
                idxCmd = 0;
                while (idxHex < hexCommand.Length)
                {
                    // SetHighBit and SetLowBit return false for a digit they reject, which ends
                    // the call with the format message before any plugin call.
                    if (!SetHighBit(ref sentCommand[idxCmd], hexCommand[idxHex])
                        || !SetLowBit(ref sentCommand[idxCmd], hexCommand[idxHex + 1]))
                    {
                        sResults = "Invalid command string format, should have hex input";
                        return false;
                    }
                    idxHex += 2; idxCmd ++ ;
                }

                // A failed plugin call returns false, so output left in the shared buffers by an
                // earlier call is never reported.
                switch(cmdType)
                {
                    case (byte)'A':
                        if (SetupWrite(sentCommand,
                            (uint) sentCommand.Length,
                            pOutputString,
                            BUFFERSIZE,
                            out pnBytesReturned) != 0)
                        {
                            sResults = "Command failed";
                            return false;
                        }
                        sResults = pOutputString.ToString();
                        break;
                    case (byte)'@':
                        if (SetupRead(sentCommand,
                            (uint)sentCommand.Length,
                            pOutputByte,
                            BUFFERSIZE,
                            out pnBytesReturned) != 0)
                        {
                            sResults = "Command failed";
                            return false;
                        }
                        // Byte replies drop their first two bytes, so a 10-byte reply yields 8
                        // bytes of text, which is also raised on DataReceived; text replies from
                        // SetupWrite and ControlCommand are returned whole and not raised.
                        sResults = byteToString(ref pOutputByte, 2, (int)pnBytesReturned - 2);
                        On_DataReceived(sResults);
                        break;
                    case (byte)'F':
                        if (ParameterRangeRead(sentCommand,
                            (uint)sentCommand.Length,
                            pOutputByte,
                            BUFFERSIZE,
                            out pnBytesReturned) != 0)
                        {
                            sResults = "Command failed";
                            return false;
                        }
                        sResults = byteToString(ref pOutputByte, 2, (int)pnBytesReturned - 2);
                        On_DataReceived(sResults);
                        break;
                    case (byte)'B':
                        if (ControlCommand(sentCommand,
                            (uint)sentCommand.Length,
                            pOutputString,
                            BUFFERSIZE,
                            out pnBytesReturned) != 0)
                        {
                            sResults = "Command failed";
                            return false;
                        }
                        sResults = pOutputString.ToString();
                        break;
                    case (byte)'C':
                        if (StatusRead(sentCommand,
                            (uint)sentCommand.Length,
                            pOutputByte,
                            BUFFERSIZE,
                            out pnBytesReturned) != 0)
                        {
                            sResults = "Command failed";
                            return false;
                        }
                        sResults = byteToString(ref pOutputByte, 2, (int)pnBytesReturned - 2);
                        On_DataReceived(sResults);
                        break;
                    default:
                        sResults = "Unknown commands";
                        return false;

                }
                return true;
            }
            catch (Exception e)
            {
                sResults = "Exception: " + e.Message;
                return false;
            }
        }

        /// <summary>
        /// Reads one setup group by sending SetupRead the group letter and 0, then appends the
        /// reply after its first two bytes, plus CRLF. A failing call or an empty reply appends
        /// nothing, so the next label continues on the same line.
        /// </summary>
        private void GetSetting(byte SG, ref string strResults)
        {
            byte[] cmd = new byte[2];
            cmd[0] = SG; cmd[1] = 0x00;
            if((SetupRead(cmd, 2, pOutputByte, BUFFERSIZE, out pnBytesReturned)==0) && (pnBytesReturned>0))
                strResults += byteToString(ref pOutputByte, 2, (int)pnBytesReturned - 2)+"\r\n";
        }

        /// <summary>
        /// Returns false with strResults untouched when not connected. Otherwise it rebuilds
        /// strResults as labelled lines, one GetSetting call per group letter, with the serial
        /// interface line taking groups 'c' and 'a' back to back. Any exception replaces the whole
        /// text with the exception message.
        /// </summary>
        public override bool GetAllSettings(ref string strResults)
        {
            try
            {
                if (!isConnected)
                {
                    return false;
                }
                // Get all the parameters information
                strResults = "Codebar: ";
                GetSetting((byte)'@', ref strResults);
                strResults += "Codablock: ";
                GetSetting((byte)'M', ref strResults);
                strResults += "Code 11: ";
                GetSetting((byte)'J', ref strResults);
                strResults += "Code 39: ";
                GetSetting((byte)'B', ref strResults);
                strResults += "Code 93: ";
                GetSetting((byte)'A', ref strResults);
                strResults += "Code 128: ";
                GetSetting((byte)'C', ref strResults);
                strResults += "Code I2/5: ";
                GetSetting((byte)'D', ref strResults);
                strResults += "Matrix 2/5: ";
                GetSetting((byte)'E', ref strResults);
                strResults += "MSI Code: ";
                GetSetting((byte)'F', ref strResults);
                strResults += "PDF 417: ";
                GetSetting((byte)'L', ref strResults);
                strResults += "Plessey Code: ";
                GetSetting((byte)'G', ref strResults);
                strResults += "Standard 2 of 5: ";
                GetSetting((byte)'H', ref strResults);
                strResults += "Telepen: ";
                GetSetting((byte)'I', ref strResults);
                strResults += "UPC/EAN: ";
                GetSetting((byte)'K', ref strResults);
                strResults += "Message format: ";
                GetSetting((byte)'`', ref strResults);
                strResults += "Data editing: ";
                GetSetting((byte)'e', ref strResults);
                strResults += "Decode security: ";
                GetSetting((byte)'q', ref strResults);
                strResults += "Beep/Led indicator: ";
                GetSetting((byte)'r', ref strResults);
                strResults += "Triggering setting: ";
                GetSetting((byte)'p', ref strResults);
                strResults += "Setup configuration: ";
                GetSetting((byte)'t', ref strResults);
                strResults += "Serial interface: ";
                GetSetting((byte)'c', ref strResults);
                GetSetting((byte)'a', ref strResults);
                strResults += "ISCP parameters: ";
                GetSetting((byte)'s', ref strResults);
                return true;
            }
            catch (Exception e)
            {
                strResults = "Get Settings Exception:" + e.Message;
                return false;
            }
        }

        /// <summary>
        /// Steps around the plugin to read raw bytes. The native Disconnect frees the link, the
        /// port is opened with mConnectSetting and read into nData, then the port is closed and the
        /// native Connect restores the link. The handler is detached for the read so these bytes
        /// are not raised on DataReceived. The method returns the count read, 0 if the port won't
        /// open, and 0 when an exception skips the remaining steps.
        /// </summary>
        public override int ReadBytesFromDevice(IntPtr nData, int nOffset, int nCount, int nReadTimeoutInMs)
        {
            try
            {
                string sResults = "";
                int bytesRead=0;

                //Before reading bytes, we need to disconnect ISCP first;
                Disconnect();

                mSerialPort.DataReceived -= new ICommEventHandler(On_DataReceived);
                if (mSerialPort.Open(mConnectSetting,ref sResults))
                {
                    bytesRead = mSerialPort.Read(nData, nOffset, nCount, nReadTimeoutInMs);
                }                
                
                mSerialPort.DataReceived += new ICommEventHandler(On_DataReceived);
                mSerialPort.Close();
                //regain the connection after the read finished
                Connect();
                return bytesRead;
            }
            catch
            {
                return 0;
            }

        }

        /// <summary>
        /// Takes a comma-separated pair of files: if the first name contains "bin" in any case it
        /// is the ROM and the second is the boot file, otherwise the reverse. So "app.bin,boot.hex"
        /// and "boot.hex,app.bin" both give ROM app.bin. With a single name fns[1] throws, and
        /// nothing in this method catches it.
        /// </summary>
        public override bool FlashDevice(string strPort, string sFilename, bool isRom, ref string sResults,
            IntPtr pSetRangeCB, IntPtr pSetPosCB)
        {
            //must return true or false;
            ProgressBar pb = new ProgressBar();
            string[] fns = sFilename.Split(new char[] { ',' });
            string romFn, bootFn;
            if (fns[0].ToLower().Contains("bin"))
            {
                romFn = fns[0];
                bootFn = fns[1];
            }
            else
            {
                bootFn = fns[0];
                romFn = fns[1];
            }

            bool result = false;
            string OldSettings = "";
            // Saves the current port settings and closes the port before DownloadFirmware is given
            // the port number; afterwards the port is reopened with the saved settings whatever
            // the download result.
            mSerialPort.SendICommCommand(ICommCommand.GET_COMM_SETTINGS, ref OldSettings);
            mSerialPort.Close();

            InitializeDownload();
            // strPort must be a bare number such as "3", since Convert.ToInt32 throws on "COM3".
            // The download always uses 57600 baud, parity 'N' and flow control 0, regardless of
            // the saved settings.
            result = DownloadFirmware(Convert.ToInt32(strPort.ToString()),
                                    bootFn,
                                    romFn,
                                    pSetRangeCB, pSetPosCB,
                                    57600,                'N',              1,               8,
                                    0,                   //flowcontrol none, none, rts/cts, xon/xoff, 
                                    false,                                     false);
                                  //GenerateCheckSum, Verbose

		    if(result)
			    sResults="Flashing succeed";
		    else
			    sResults="Error in flashing";
    		
            string sOldResults="";
            mSerialPort.Open(OldSettings, ref sOldResults);

		    return result;
        }
    }

    /// <summary>
    /// Form used as a message sink: each window message goes first to SnapiMsg subscribers, who can
    /// alter it through ref, then to the default Form handling. Exceptions from a subscriber or the
    /// base handler are swallowed, so message processing continues.
    /// </summary>
    public class DeviceMsgHandler : Form
    {
        public delegate void MsgHandler(ref System.Windows.Forms.Message msg);

        public event MsgHandler SnapiMsg;

        protected override void WndProc(ref System.Windows.Forms.Message msg)
        {
            try
            {
                if (SnapiMsg != null)
                {
                    SnapiMsg( ref msg);
                }
                base.WndProc(ref msg);
            }
            catch
            {
            }
        }
    }
}
