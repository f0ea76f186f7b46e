namespace MelleRen
{
    using System;
    using System.Drawing;
    using System.Diagnostics;
    using System.Runtime.InteropServices;
    using System.IO.Ports;
    using System.Text;
    using System.Windows.Forms;

    /// <summary>
    /// Base for serial-link devices. It owns the port objects and the downloader helpers, and most
    /// device calls return failure until a derived class overrides them.
    /// </summary>
    public class CISCPProtocol : IDevice
    {
        #region ENUM
        /// <summary>
        /// Receive-buffer sizes in bytes. The constructor uses TEN_K (10240).
        /// </summary>
        protected enum SerialPortBufSize
        {
            TWO_K = 2 * 1024,
            FIVE_K = 5 * 1024,
            TEN_K = 10 * 1024,
            TWENTY_K = 20 * 1024,
            FIVE_HUNDRED_K = 500 * 1024
        };

        /// <summary>
        /// The enum values are array positions in ISCPBaudRate, fastest first. They are not the
        /// index sent by GetBaudRateIndex, which counts the other way.
        /// </summary>
        public enum ISCPBaudRateType
        {
            Baud_115200 = 0,
            Baud_57600 = 1,
            Baud_38400 = 2,
            Baud_19200 = 3,
            Baud_9600 = 4,
            Baud_4800 = 5,
            Baud_2400 = 6,
            Baud_1200 = 7,
            Baud_600 = 8,
            Baud_300 = 9,
            Baud_150 = 10,
            Baud_75 = 11,
            /// <summary>
            /// Equals ISCPBaudRate.Length. Keep both in step when adding a rate.
            /// </summary>
            NUM_BAUD_RATES = 12     // number of baud rate
        }

        #endregion

        #region Constant

        /// <summary>
        /// Predefined registry root handle value for the advapi32 calls below.
        /// </summary>
        protected const uint HKEY_LOCAL_MACHINE = 0x80000002;
        const uint SYNCHRONIZE = 0x00100000;
        const uint STANDARD_RIGHTS_ALL = 0x001F0000;
        const uint KEY_QUERY_VALUE = 0x00000001;
        const uint KEY_SET_VALUE = 0x00000002;
        const uint KEY_CREATE_LINK = 0x00000020;
        const uint KEY_CREATE_SUB_KEY = 0x00000004;
        const uint KEY_ENUMERATE_SUB_KEYS = 0x00000008;
        const uint KEY_EVENT = 0x00000001;
        const uint KEY_NOTIFY = 0x00000010;
        const uint READ_CONTROL = 0x00020000;
        const uint STANDARD_RIGHTS_READ = READ_CONTROL;
        const uint STANDARD_RIGHTS_WRITE = READ_CONTROL;
        /// <summary>
        /// Full registry access mask passed as the sam argument of RegOpenKeyEx.
        /// </summary>
        protected const uint KEY_ALL_ACCESS = 0xF003F;
        /// <summary>
        /// RegOpenKeyEx's result on success.
        /// </summary>
        protected const int ERROR_SUCCESS = 0;

        private const UInt32 FLASH_START_ADDRESS = 0x20000000;

        // Downloader " Magic numbers"
        // Detect what's on the other side of the wire...
        private const byte AUTO_DETECT = 0x00;
        // Reply of AUTO_DETECT
        private const byte BAUD_RATE_DETECTED_EA = 0x71;
        // Reply of AUTO_DETECT
        private const byte BAUD_RATE_DETECTED_EV = 0x70;

        // Download Data
        private const byte START_DOWNLOAD = 0xAA;
        private const byte NB_BLOCKS_RQ = 0x88;
        private const byte BLOCK_RQ = 0x80;
        private const byte CHK_RQ = 0x7F;
        private const byte DRV_DOWNLOAD_OK = 0xBB;

        // Size in bytes of data blocks
        private const int BLOCK_SIZE = 0x100;

        // From downloader.c
        private const int FIRMWARE_VERSION = 19;
        /// <summary>
        /// The downloader command codes below are the cmd byte of the private SendCommand frame.
        /// </summary>
        private const byte ACK_MODE = 0x10;
        private const byte DOWNLOAD_INIT = 0x11;
        /// <summary>
        /// This is an int, not a byte. It still matches a byte cmd in the switch because 0x12 fits
        /// in a byte.
        /// </summary>
        private const int REMOVE_DRIVER = 0x12;
        private const byte ERASE_ALL = 0x14;
        private const byte READ_BLOCK = 0x15;
        private const byte WRITE_BLOCK = 0x16;
        private const byte WRITE_SAME_BYTE = 0x17;

        /// <summary>
        /// Reply bytes read back after a command frame. CMD_NACK and READ_BLOCK share 0x15, so a
        /// cmd of 0x15 takes the CMD_NACK case.
        /// </summary>
        private const byte CMD_ACK = 0x32;
        private const byte CMD_NACK = 0x15;
        private const byte CMD_DONE = 0x31;

        /// <summary>
        /// Reply timeout in milliseconds for ReadByte inside SendCommand.
        /// </summary>
        private const int TIME_OUT = 2000;
        private TDeviceType mType;                          // FGM type for client/server app

        #endregion
        /// <summary>
        /// Used by BytesToRead and FlushBuffer. The constructor does not set it, so it must be
        /// assigned before those are called.
        /// </summary>
        protected CISCPPort mSerialPort;
        /// <summary>
        /// Created in the constructor. All private read and write helpers go through this port.
        /// </summary>
        protected CSerialPort sPort;
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
        protected static extern int RegOpenKeyEx(UInt32 hKey, string subKey, UInt32 options, UInt32 sam, out UInt32 phkResult); 

        [DllImport("advapi32.dll", SetLastError = true)]
        protected static extern int RegSetValueEx(UInt32 hKey, string lpValueName, UInt32 Reserved, UInt32 dwType, IntPtr lpData, UInt32 cbData);

        [DllImport("advapi32.dll", SetLastError = true)]
        protected static extern int RegCloseKey(UInt32 hKey);

        [DllImport("advapi32.dll", EntryPoint = "RegQueryValueExW", CharSet = CharSet.Unicode, SetLastError = true)]
        protected static extern int RegQueryValueEx(UInt32 hKey, string lpValueName, UInt32 lpReserved, out UInt32 lpType, IntPtr lpData, ref UInt32 lpcbData);

        protected int[] ISCPStopBits = { 1, 2 };
        protected string[] mParity = { "NONE", "EVEN", "ODD" };
        protected int[] mDataBits = { 7, 8 };

        /// <summary>
        /// Fastest first. Position 0 is 115200 and position 11 is 75.
        /// </summary>
        protected static int[] ISCPBaudRate = { 115200, 57600, 38400, 19200, 9600, 4800, 2400, 1200, 600, 300, 150, 75};

        /// <summary>
        /// Only the device type and the 10K-buffered sPort are set up here. The port is not opened.
        /// </summary>
        public CISCPProtocol(TDeviceType deviceType)
        {
            mType = deviceType;
            sPort = new CSerialPort((int)SerialPortBufSize.TEN_K);
        }

        [DllImport("IscpFirmwareDll.dll", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        protected static extern void InitializeDownload();

        [DllImport("IscpFirmwareDll.dll", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        protected static extern bool DownloadFirmware(int nPort, string m_driverFile, string m_fwFile,
                    IntPtr pSetRangeCB, IntPtr pSetPoscb,
                    int nBaud, char chParity, int nStopBits, int nBits, int engineType, bool bVersionOnly, bool bLog);

    #region virtual function
        #region Device functions

        /// <summary>
        /// Returns success or failure, in sResults the resolution results are returned.
        /// </summary>
        /// <param name="sParams">e.g. "COM4,9600,8,N,1,1,3"
        /// COM port name and options.  The comma delimited options are in the order from right to left
        ///  - comPort e.g. COM4
        ///  - baudRate
        ///  - dataBits
        ///  - parity
        ///  - stopBits
        ///  - hand shaking 1=DTR, 2 = DTR+RTS, 3=Xon/Xoff
        ///  - time out in seconds</param>
        /// <param name="sResults"></param>
        /// <returns></returns>
        public virtual bool Connect(string sParams, ref string sResults)
        {
            return false;
        }

        /// <summary>
        /// Returns true if success, and puts they way the decoder responds to code on in sResults (ResponseWhenDecode)
        /// </summary>
        /// <param name="sResults"></param>
        /// <returns></returns>
        public virtual bool Disconnect(ref string sResults)
        {
            return false;
        }
        public virtual TAutoConnectState AutoConnect(string sParams, ref string sResults)
        {
            return TAutoConnectState.AUTOCONNECT_FAILED;
        }

        /// <summary>
        /// FIRMHW:FirmwareVersion:Hardware/Board Version:DSP_Type/LogicVersion:HardwareSN
        /// e.g. FIRMHW:HW3.30/CPU4.02,19006-D4,D300200033
        /// Gets the firmware and hardware version (includes decoder and imager).
        /// </summary>
        /// <param name="sResults"></param>
        /// <returns></returns>
        public virtual bool GetVersion(ref string sResults)
        {
            return false;
        }

        /// <summary>
        /// client/server app neeed device type
        /// </summary>
        /// <returns>FGM type enum</returns>
        public TDeviceType GetDeviceType()
        {
            return mType;
        }

        public void SetDeviceType(TDeviceType deviceType)
        {
            mType = deviceType;
        }

        public virtual bool Trigger()
        {
            return false;
        }

        public virtual bool UnTrigger()
        {
            return false;
        }
        /// <summary>
        /// Ignores its arguments and always reports failure, and it cannot be overridden.
        /// </summary>
        public bool TriggerAndWait(ulong lTimeout, ref string strResults)
        {
            return false;
        }

        public  bool SendCommand(string sCommand, ref string sResults)
        {
            return false;
        }
        public  bool SendCommand(string sCommand, int nTimeoutInMs, ref string sResults)
        {
            return false;
        }

        /// <summary>
        /// Sends bytes to the device.  Interretes characters between '[]' as ascii decimal values.   Example "[2]18|RESTART[3]"
        /// will send [STX]18|RESTART[ETX] where [STX] = 2 and [ETX] = 3.
        /// The response is returns in sResults.
        /// </summary>
        /// <param name="sCommand">command to send</param>
        /// <returns>true on success, with results in strResult otherwise false</returns>
        public virtual bool SendBytesToDevice(string sCommand, int nTimeoutInMs, ref string sResults)
        {
            return false;
        }

        /// <summary>
        /// Flashes the device. This may be an iScan, Hecate, Adrastea .... etc.
        /// </summary>
        /// <param name="strPort">e.g. "COM8,38400"</param>
        /// <param name="sFilename">File Name</param>
        /// <param name="isRom">True if it is a ROM file, otherwise false if a firmware file</param>
        /// <param name="sResults">Results of operation</param>
        /// <returns>true if success, results returned in sResults otherwise false</returns>
        public virtual bool FlashDevice(string strPort, string sFilename, bool isRom, ref string sResults, IntPtr pSetRangeCB, IntPtr pSetPosCB)
        {
            return false;
        }
        public virtual bool LoadSecurityFirmware(string strPort, string sFilename, ref string sResults, IntPtr pSetRangeCB, IntPtr pSetPosCB)
        {
            return false;
        }
        #endregion

        #region Callback stubs
        protected void dummyFunc1(int n)
        {
        }

        protected void dummyFunc2(int a, int b)
        {
        }
        #endregion
    #endregion

        #region private function

        /// <summary>
        /// Converts one ASCII hex digit to 0..15. '0'-'9' (48-57) subtract 48, 'A'-'F' (65-70)
        /// subtract 55, and 'a'-'f' (97-102) subtract 87. Any other byte gives 0 and false.
        /// </summary>
        private bool AutoHex(byte Number, out byte Binary)
        {
            bool isHexDigit = true;

            int m_Char = Number;

            if ((m_Char > 47) && (m_Char < 58))
            {
                Binary = (byte)(m_Char - 48);
            }
            else if ((m_Char > 64) && (m_Char < 71))
            {
                Binary = (byte)(m_Char - 55);
            }
            else if ((m_Char > 96) && (m_Char < 103))
            {
                Binary = (byte)(m_Char - 87);
            }
            else
            {
                Binary = 000;
                isHexDigit = false;
            }
            return isHexDigit;
        }

        /// <summary>
        /// Combines the digits at id1 (high nibble) and id2 (low nibble), so "3F" gives 0x3F. Byte
        /// stays 0 when either digit is not hex.
        /// </summary>
        private bool AsciiToByte(ref byte[] Ascii, out byte Byte, int id1, int id2)
        {
            byte Byte1;
            byte Byte2;
            bool AscByte;

            AscByte = false;
            Byte = 0;
            if (AutoHex(Ascii[id1], out Byte1) && AutoHex(Ascii[id2], out Byte2))
            {
                Byte = (byte)(((Byte1) << 4) | (Byte2));
                AscByte = true;
            }

            return AscByte;
        }
        /// <summary>
        /// Reads only Ascii[0..3] as four hex digits, high byte first: "12AB" gives 0x12AB. The
        /// array must hold at least four bytes.
        /// </summary>
        private bool AsciiToWord(ref byte[] Ascii, out UInt16 Word)
        {
            byte W1;
            byte W2;
            bool AscWord;

            AscWord = false;
            Word = 0;
            if (AsciiToByte(ref Ascii, out W1, 0, 1) && AsciiToByte(ref Ascii, out W2, 2, 3))
            {
                Word = (UInt16)(((W1) << 8)|(W2));
                AscWord = true;
            }
            return AscWord;
        }

        /// <summary>
        /// Polls the port every 50 ms. It keeps going while bytes arrive, and stops once three
        /// polls in a row find nothing or nTimeOut has passed, so a quiet line costs about 150 ms.
        /// </summary>
        private int ReadBuffer(ref byte[] data, int nBytesToRead, int nTimeOut)
        {
            int numTimesEmpty = 0;
            int totalNumBytesRead = 0;

            int availableBytes = sPort.BytesToRead();

            // For a Symbol Stopscan OCR-W device, the number of bytes to
            // read may be 0, in which case we're going to read until the
            // buffer is empty or the timeout has elapsed
            // For other devices, nBytesToRead must be non-zero

            int bytesToRead = (nBytesToRead < availableBytes ? nBytesToRead : availableBytes);
            // Counts down by each chunk read. Reaching zero ends the loop.
            int requestedNumBytes = nBytesToRead;
            // Starts with the bytes already queued and adds every later BytesToRead result.
            int currentNumBytes = availableBytes;

            int startTickCount = System.Environment.TickCount;

            // Data already waiting always keeps the loop alive, even after the timeout.
            while ((availableBytes > 0) || ((numTimesEmpty < 3) && (System.Environment.TickCount - startTickCount) < nTimeOut))
            {
                // If there's no bytes available, keep track and go to sleep
                if (availableBytes == 0)
                { 
                    numTimesEmpty++;
                }
                else
                {
                    // Otherwise read the bytes into the request buffer
                    sPort.Read(ref data, totalNumBytesRead, bytesToRead, sPort.CPortReadTimeout);

                    totalNumBytesRead += bytesToRead;
                    requestedNumBytes -= bytesToRead;
                    
                    if (requestedNumBytes <= 0) 
                        break;
                }

                // Sleeps after every pass, including ones that read data, so each chunk adds 50
                // ms.
                System.Threading.Thread.Sleep( 50 );
                
                // Update what's available

                availableBytes = sPort.BytesToRead();
                currentNumBytes += availableBytes;

                // Max out at the requested amount
                bytesToRead = (requestedNumBytes < availableBytes ? requestedNumBytes : availableBytes);
            }
            return totalNumBytesRead;
        }

        /// <summary>
        /// Reads from Gryphon USB device - single character at a time
        /// </summary>
        /// <param name="pReadBuffer">Pointer to buffer to receive read data.</param>
        /// <param name="dwReadBufferSize">Pointer to length in characters of data read</param>
        /// <param name="dwTimeOutMSec">Timeout in milliseconds</param>
        /// <returns></returns>
        private int Read(ref byte[] pReadBuffer, ref int dwReadBufferSize, int dwTimeOutMSec)
        {
            int    iRetVal = 0;
            int    i, nStart, nEnd, nDiffTime;
            bool   bTimeOut = false;
            int    dwMaxBytesToRead;
            int    dwNumBytesRead = 0;
            int    dwBytesInQueue;

            dwMaxBytesToRead = dwReadBufferSize;
            dwReadBufferSize = 0;

            for (i = 0; i < dwMaxBytesToRead; i++)
            {
                nStart = System.Environment.TickCount;
                // Returns -1 only when the first byte times out. A timeout after some bytes
                // returns 0 with the partial count.
                iRetVal = 0;      // default: success (exception: timeout occured)

                // Polls the queue without sleeping until a byte is queued or the per-byte timeout
                // passes.
                do
                {
                    nEnd = System.Environment.TickCount;
                    nDiffTime = nEnd - nStart;

                    // Check queues
                    dwBytesInQueue = sPort.BytesToRead();

                    if (nDiffTime > dwTimeOutMSec)
                    {
                        bTimeOut = true;
                        if (dwReadBufferSize == 0)
                            iRetVal = -1;
                        break;
                    }
                } 
                while (dwBytesInQueue <= 0);

                // Process chars in read buffer
                if (!bTimeOut)
                {
                    // Read char from queue and add it to output buffer
                    sPort.Read(ref pReadBuffer, dwReadBufferSize, 1, sPort.CPortReadTimeout);
                    dwBytesInQueue = 0;
                    dwReadBufferSize++;
                }

                if (bTimeOut == true)
                    break;
            }
            return iRetVal;
        }

        /// <summary>
        /// Waits 50 ms, then polls until one byte arrives in data[0] or nTimeOut ms have passed.
        /// Returns false on timeout or on any exception.
        /// </summary>
        private bool ReadByte(ref byte[] data, int nTimeOut)
        {
            bool    dataNotAvail = true;

            try
            {
                int    availableBytes = 0;
                int    tickCount = System.Environment.TickCount;

                System.Threading.Thread.Sleep( 50 );

                int TickCurrent;
                do
                {
                    TickCurrent = System.Environment.TickCount;
                    availableBytes = sPort.BytesToRead();
                    
                    if (availableBytes > 0)
                    {
                        sPort.Read(ref data, 0, 1, sPort.CPortReadTimeout);
                        dataNotAvail = false;
                    }
                } while ((availableBytes <= 0) && (TickCurrent - tickCount <= nTimeOut));

                return !dataNotAvail;
            }
            catch (Exception ex)
            {
                return false;
            }
        }

        /// <summary>
        /// Sends a 14-byte frame: a 0x00 lead byte, cmd, eight parameters, then a 4-byte big-endian
        /// weighted sum. It then waits for one reply byte.
        /// </summary>
        private bool SendCommand(byte cmd, byte param1, byte param2, byte param3, byte param4, byte param5, 
                                byte param6, byte param7, byte param8, out byte bDone)
        {
            byte[] dwByte = new byte[1];
            bDone = 0;

            try
            {
                bool    done = false;
                UInt32  tot;

                // Only one attempt is made (nTries < 1), so a missing ACK returns false at once.
                for (int nTries = 0; !done && (nTries < 1); nTries++)
                {
                    bDone = 0;
                    // The leading 0x00 equals AUTO_DETECT and starts every frame.
                    dwByte[0] = 0x00;
                    sPort.Write(dwByte, 0, 1);

                    dwByte[0] = cmd;
                    sPort.Write(dwByte, 0, 1);

                    dwByte[0] = param1;
                    sPort.Write(dwByte, 0, 1);

                    dwByte[0] = param2;
                    sPort.Write(dwByte, 0, 1);

                    dwByte[0] = param3;
                    sPort.Write(dwByte, 0, 1);

                    dwByte[0] = param4;
                    sPort.Write(dwByte, 0, 1);
 
                    dwByte[0] = param5;
                    sPort.Write(dwByte, 0, 1);

                    dwByte[0] = param6;
                    sPort.Write(dwByte, 0, 1);

                    dwByte[0] = param7;
                    sPort.Write(dwByte, 0, 1);

                    dwByte[0] = param8;
                    sPort.Write(dwByte, 0, 1);

                    // Weights run 9 for cmd down to 1 for param8. With cmd 0x11 and all parameters
                    // 0, the sum is 17*9 = 153, sent as 00 00 00 99. The maximum is 255*45 =
                    // 11475, so the top two bytes are always zero.
                    tot = (UInt32)(cmd * 9) + (UInt32)(param1 * 8) + (UInt32)(param2 * 7) + (UInt32)(param3 * 6)+ (UInt32)(param4 * 5)
                                + (UInt32)(param5 * 4) + (UInt32)(param6 * 3) + (UInt32)(param7 * 2)+ (UInt32)(param8);

                    dwByte[0] = (byte)(tot >> 24);
                    sPort.Write(dwByte, 0, 1);

                    dwByte[0] = (byte)((tot >> 16) & 0xFF);
                    sPort.Write(dwByte, 0, 1);

                    dwByte[0] = (byte)((tot >> 8) & 0xFF);
                    sPort.Write(dwByte, 0, 1);

                    dwByte[0] = (byte)(tot & 0xFF);
                    sPort.Write(dwByte, 0, 1);
                    // Gives the device 100 ms before ReadByte starts waiting for the reply.
                    System.Threading.Thread.Sleep(100);

                    // The reply overwrites dwByte[0]. On timeout it still holds param8's low sum
                    // byte, so only a byte that was read counts as the ACK.
                    bool bRead = ReadByte(ref dwByte, TIME_OUT);

                    if (bRead && dwByte[0] == CMD_ACK)
                    {
                        switch( cmd )
                        {
                            // REMOVE_DRIVER expects a second byte. bDone becomes 1 only when that
                            // byte is CMD_DONE, but the call succeeds after the ACK either way.
                            case REMOVE_DRIVER:
                                    ReadByte(ref dwByte, TIME_OUT);
                                    if( dwByte[0] == CMD_DONE )
                                        bDone = 1;

                                    done = true;
                                    break;
                            case DOWNLOAD_INIT:
                            case FIRMWARE_VERSION:
                            case CMD_NACK:
                            case WRITE_BLOCK:
                                    done = true;
                                    break;
                            // Any other cmd, such as ERASE_ALL or READ_BLOCK, leaves done false,
                            // so the method returns false even after an ACK.
                            default:
                                break;
                        }
                    }
                }

                return done;
            }

            catch (Exception ex)
            {
                return false;
            }
        }
        #region GetImage Section
        /// <summary>
        /// Gets the raw image, if an image flag of TImageType is passed in, the image will be augemented with a .bmp header
        /// </summary>
        /// <param name="nImageData"></param>
        /// <param name="nInputBuffer"></param>
        /// <param name="nNumberRead"></param>
        /// <param name="imageType">Either raw or bmp</param>
        /// <param name="bIsInverted">Either low or high exposure image</param>
        /// <param name="nPictureID">for future</param>

        /// <param name="pSetRange">for future</param>
        /// <param name="pSetPos">for future</param>
        /// <returns></returns>
        public virtual bool GetImage(IntPtr nImageData, int nInputBuffer, out int nNumberRead, 
                TImageType imageType,  bool bIsInverted, int nPictureID, ref string sResults, IntPtr pSetRange, IntPtr pSetPos)
        {
            nNumberRead = 0;
            return false;
        }

        /// <summary>
        /// Fills in a Bitmap structure with the image data from the device
        /// </summary>
        /// <param name="bmData"></param>
        /// <returns></returns>
        public virtual bool GetImage(ref Image bmData, TImageType imageType, bool bIsInverted, int nPictureID, IntPtr pSetRange, IntPtr pSetPos)
        {
            return false;
        }
        #endregion


         public string Read(int nLength)
        {
            return "";
        }
        #endregion


        #region IDevice implementation
        public virtual event MelleRenEventHandler DataReceived;
        #endregion

        /// <summary>
        /// Only 1 enables. Any other value, including 0 and 2, sends the disable command.
        /// </summary>
        public bool EnableDataReceived(int enabled)
        {
            string strResults = "";

            if (enabled == 1)
                return mSerialPort.SendICommCommand(ICommCommand.ENABLE_DATA_RECEIVED, ref strResults);
            else
                return mSerialPort.SendICommCommand(ICommCommand.DISABLE_DATA_RECEIVED, ref strResults);
        }

        /// <summary>
        /// Index counts up from the slowest rate: 75 gives 0 and 115200 gives 11. A rate not in the
        /// table also gives 0, the same as 75.
        /// </summary>
        protected byte GetBaudRateIndex(int baudrate)
        {
            for (int i = 0; i < ISCPBaudRate.Length; i++)
            {
                if (ISCPBaudRate[i] == baudrate)
                {
                    // return greater indices for slower baudrates
                    return ((byte)(ISCPBaudRate.Length - (i + 1)));
                }
            }
            return 0;
        }

        /// <summary>
        /// Inverse of GetBaudRateIndex: 0 gives 75 and 11 gives 115200. Indices 12 and above give
        /// 0. A byte is never negative, so only the upper bound matters.
        /// </summary>
        protected int GetBaudRateFromIndex(byte bdId)
        {
            int nIndex = (int)bdId;
            if (nIndex < 0 || nIndex >= ISCPBaudRate.Length)
            {
                return 0;
            }
            return (ISCPBaudRate[ISCPBaudRate.Length - (nIndex+1)]);
        }

        public static byte[] StrToByteArray(string str)
        {
            System.Text.ASCIIEncoding encoding = new System.Text.ASCIIEncoding();
            return encoding.GetBytes(str);
        }
        /// <summary>
        /// Formats cnt bytes from startIndex as two uppercase hex digits plus a space each. {0x0A,
        /// 0xFF} gives "0A FF ", with a trailing space. An empty range gives "".
        /// </summary>
        protected static string byteToString(ref byte[] byteArray, int startIndex, int cnt)
        {
            string retStr = "";
            for (int index = startIndex; index < cnt + startIndex; index++)
            {
                // Parsing the decimal text back only widens the byte to int. The value does not
                // change.
                int convNum = int.Parse(byteArray[index].ToString());
                retStr += convNum.ToString("X").PadLeft(2, '0');
                retStr += " ";
            }

            return retStr;
        }

        /// <summary>
        /// ASCII decoding turns bytes above 0x7F into '?'.
        /// </summary>
        public static string byteToAscii(ref byte[] byteArray, int startIndex, int cnt)
        {
            System.Text.ASCIIEncoding encoding = new System.Text.ASCIIEncoding();
            return encoding.GetString(byteArray, startIndex, cnt);
        }
        /// <summary>
        /// Writes the digit into the high nibble and clears the low nibble, so call it before
        /// SetLowBit.
        /// </summary>
        protected bool SetHighBit(ref byte dest, byte src)
        {
            int hexNum;
            if (!getHexNum(src, out hexNum))
            {
                return false;
            }

            // With 'A' this gives 0xA0. dest is left unchanged when src is not a hex digit.
            dest = (byte)((hexNum << 4) & 0xf0);
            return true;
        }

        protected bool SetLowBit(ref byte dest, byte src)
        {
            // set the lower nibble
            int hexNum;
            if (!getHexNum(src, out hexNum))
            {
                return false;
            }

            // Keeps the high nibble set by SetHighBit. After 'A', the digit '5' gives 0xA5.
            dest = (byte)((dest & 0xf0) + ((byte)hexNum & 0x0f));
            return true;
        }

        /// <summary>
        /// Same mapping as AutoHex, but returns the value as an int.
        /// </summary>
        protected bool getHexNum(byte num, out int hexNum)
        {
            int convNum = num;

            if (convNum <= '9' && convNum >= '0')
            {
                hexNum = (convNum - '0');
                return true;
            }
            else if (convNum >= 'A' && convNum <= 'F')
            {
                hexNum = (convNum - 'A' + 10);
                return true;
            }
            else if (convNum >= 'a' && convNum <= 'f')
            {
                hexNum = (convNum - 'a' + 10);
                return true;
            }
            hexNum = 0;
            return false;
        }


        public bool GetMelleRenRevision(ref string strRevision)
        {
            strRevision = CMelleRenRevision.GetRevision();
            return true;
        }

        #region PossibleUnusedFunction
        public virtual bool GetAllSettings( ref string strResults )
        {
            return false;
        }

        public virtual bool LoadCustomDefaultCmd(string strCmd, IntPtr pSetRangeCB, IntPtr pSetPosCB)
        {
            return false;
        }

        /// <summary>
        /// Always true whatever file is named. No file is read.
        /// </summary>
        public bool VerifyHistogram(string pszFileName)
        {
            return true;
        }

        /// <summary>
        /// Reads the specified number of bytes from the device
        /// </summary>
        /// <param name="nData">Pointer to receive buffer</param>
        /// <param name="nOffset">Buffer index where data should be placed</param>
        /// <param name="nCount">Number of bytes to read</param> 
        /// <param name="nReadTimeoutInMs">Maximum amount of time to enqueue a bytes: 1000 = 1 second</param>  
        /// <returns>Number of bytes read</returns>
        public virtual int ReadBytesFromDevice(IntPtr nData, int nOffset, int nCount, int nReadTimeoutInMs)
        {
            return 0;
        }

        public int BytesToRead()
        {
            return mSerialPort.BytesToRead();
        }
        /// <summary>
        /// Clears both receive and transmit buffers of mSerialPort. The sPort buffers are not
        /// touched.
        /// </summary>
        public void FlushBuffer()
        {
            mSerialPort.FlushRxBuffer();
            mSerialPort.FlushTxBuffer();
        }

        public virtual bool GetImageSize( ref int width, ref int height)
        {
            return false;
        }
        #endregion

        public bool SetupBarcodeWindow(int nWindow, int nLeft, int nTop, int nWidth, int nHeight)
        {
            return false;
        }

        public bool SetupExposureWindow( int nExpWin, int nLeft, int nTop, int nRight, int nBottom, bool bRam )
        {
            return false;
        }
        public bool SendTubeLibraryToImager( ref int[] pROIRect, int nTotalTubeNum, ref int[][] pTubeFeatures, string[] TubeName, int nHighExposureValue, int nLowExposureValue, int nTolerancePixel )
        {
            return false;
        }

        /// <summary>
        /// Always reports success without touching the device.
        /// </summary>
        public bool InitializeCamera()
        {
            return true;
        }

        public bool TakePicture(int nMode, int nExpNumber, bool bLight)
        {
            return false;
        }

        public bool LoadImage(byte[] nImageData, int nInputBuffer, TImageType imageType, bool bLowExposure, ref string sResults, IntPtr pSetRange, IntPtr pSetPos)
        {
            return false;
        }

        public bool GetImage(IntPtr nImageData, int nInputBuffer, out int nNumberRead, 
                TImageType imageType, string strShipCommand, ref string sResults, IntPtr pSetRange, IntPtr pSetPos)
        {
            nNumberRead = 0;
            return false;
        }

        public bool GetImage(IntPtr nImageData, int nInputBuffer, out int nNumberRead, ref ImageInfo pImageInfo, ref string sResults, 
                            IntPtr pSetRange, IntPtr pSetPos)
        {
            nNumberRead = 0;
            return false;
        }

        /// <summary>
        /// Unlike the five-argument overload, this one reports success without doing anything.
        /// </summary>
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

        public bool SetupScenarioWindows(int nSceneID, int nWinWidth, int nWinHeight, int nLeft, int nTop, int nRows, int nColumns, int nSpaceX, int nSpaceY, bool bEnabled)
        {
            return false;
        }

        public bool GetScenarioWindows(ref String strSceneWindows)
        {
            return false;
        }

        public bool IntermecIscpSetBaudRate(int nBaudRate)
        {
            return false;
        }
    }
}
