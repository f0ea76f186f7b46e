using System;
using System.IO.Ports;
using System.Text;
using System.Threading;

namespace SsiLite
{
    /// <summary>
    /// This class implements the command/response engine to send commands to a scan engine
    /// over the SSI-lite (binary) protocol.
    /// </summary>
    internal class SsiLiteEngine
    {
        public enum ParameterIds
        {
            PrimaryTriggerMode = 138,
            DebugExposure = 800,
            DebugUseFixedExp = 801,
            ConstantOnIllum = 805
        };

        // MSEC to wait for a response after a command is issued
        private const int MAX_WAIT_MSEC = 20;

        // SSI Opcodes

        #region
        internal const byte SSI_OP_SETDEFAULTS  = 200;
        internal const byte SSI_OP_GETPARAM     = 199;
        internal const byte SSI_OP_SETPARAM     = 198;
        internal const byte SSI_OP_GETREV       = 163;
        internal const byte SSI_OP_STARTSESS    = 228;
        internal const byte SSI_OP_STOPSESS     = 229;
        internal const byte SSI_OP_REFLASH      = 254;
        internal const byte SSI_OP_SETMODE      = 247;
        internal const byte SSI_OP_SYSINFO      = 27;
        internal const byte SSI_OP_CAPREQ       = 211;


        /* OpCodes sent from the device */
        internal const byte SSI_OP_REVRESP      = 164;
        internal const byte SSI_OP_DECDATA      = 243;
        internal const byte SSI_OP_IMGDATA      = 177;
        internal const byte SSI_OP_PARAMDATA    = 198; /* tied to parameter set command. */
        internal const byte SSI_OP_SYSINFORESP  = 28;
        internal const byte SSI_OP_CAPRESP      = 212;
        internal const byte SSI_OP_ACK          = 208;
        internal const byte SSI_OP_NAK          = 209;
        internal const byte SSI_OP_EVENT        = 246;
        #endregion

        #region
        internal const byte SSI_S_CONTINUATION  = 2;
        internal const byte SSI_S_RESEND        = 1;
        internal const byte SSI_S_ISPERM        = 8;
        #endregion

        public enum SsiEventTypes : byte
        {
            SsiEventBootup              = 0x03,
            SsiEventParamDefaults       = 0x0a,
            SsiEventParamError          = 0x07,
            SsiEventParamNumExpected    = 0x0f,
            SsiEventParamStored         = 0x08,
            SsiEventLaserSafetyFault    = 0x14,
        };

        // SSI Serial Parameters

        private SerialPort commPort;
        private EventHandler _decoded;
        private StatusMsgDelegate _statMsgProc;
        private DecoderEventDelegate _eventProc;
        private DataReceivedDelegate _DataReceivedProc;

        public delegate void DecoderEventDelegate(object sender, SsiEventTypes theEvent);
        public event EventHandler Decoded
        {
            add    { _decoded += value; }
            remove { _decoded -= value; }
        }

        public event StatusMsgDelegate OnStatus
        {
            add    { _statMsgProc += value; }
            remove { _statMsgProc -= value; }
        }

        public event DecoderEventDelegate OnDecoderEvent
        {
            add { _eventProc += value; }
            remove { _eventProc -= value; }
        }

        /// <summary>
        /// Event that's fired when a non-SSI message is received, typically over the debug serial port.
        /// </summary>
        public event DataReceivedDelegate OnReceived
        {
            add { _DataReceivedProc += value; }
            remove { _DataReceivedProc -= value; }
        }

        long _BaseTime;
        /// <summary>
        /// This is the elapsed time since Open in microseconds, since a tick is 100 ns. It is used
        /// only as a log timestamp.
        /// </summary>
        private long RelTime { get { return ((DateTime.Now.Ticks - _BaseTime) / 10); } }
        private bool usesOldDebugParams = true;
        private bool sendWakeup = false;
        internal bool isSessionActive = false;
        internal SsiScannerModes currMode;

        public static bool UseFixedParams = false;

        public delegate void StatusMsgDelegate(string msg);
        public delegate void DataReceivedDelegate(string msg);

        private static byte[] ssiNAK_Cksum =  { 0x05, SSI_OP_NAK, 0x04, 0x00, 0x01, 0xFF, 0x25 };
        private static byte[] ssiNAK_Cancel = { 0x05, SSI_OP_NAK, 0x04, 0x00, 0x0A, 0xFF, 0x1C };
        private static byte[] ssiACK =        { 0x04, SSI_OP_ACK, 0x04, 0x00, 0xFF, 0x28 };
        private static byte[] wakeupChars = new byte[2];

        internal enum AckNakReasons
        {
            Ok = 0,
            NakChecksum = 0x01,
            NakCancel = 0x02
        }
        #region other command buffers

        private byte[] cmdStart =  { 0x04, SSI_OP_STARTSESS, 0x04, 0x00, 0xFF, 0x14 };
        private byte[] cmdStop =   { 0x04, SSI_OP_STOPSESS, 0x04, 0x00, 0xFF, 0x13 };
        private byte[] cmdParam =  { 0x08, SSI_OP_SETPARAM, 0x04, 0x00, 0xFF, 0xF2, 0x20, 0x00, 0x00, 0x00 };
        #endregion

        private byte[] rxBuf = new byte[257];       // receive buffer
        private long lastRxTime = 0;
        private int rxLen = 0;                      // expected response length
        private int rxIndex = 0;                    // current receipt index
        private bool isRxIdle = true;               // not yet receiving a response
        private int rxResendCount = 0;              // how often Resend flag was set
        internal byte respOp = 0;                   // actual opcode in a response
        internal byte nakReason = 0;                // NAK reason in the response
        internal byte[] paramResp = null;           // response from queried parameter
        private System.IO.MemoryStream paramStream = new System.IO.MemoryStream();

        public SsiLiteEngine() : this("COM1")
        {
        }

        public SsiLiteEngine(String portName) : this(portName, 57600)
        {
        }

        public SsiLiteEngine(String portName, int baudRate)
        {
            this.commPort = new SerialPort();
            this.commPort.PortName = portName;
            this.commPort.BaudRate = baudRate;
        }

        public virtual void Open()
        {
            if (!this.commPort.IsOpen)
            {
                _BaseTime = DateTime.Now.Ticks;
                try
                {
                    this.commPort.Open();
                    DraviLix.SerialDataReceivedFallback.Watch(this.commPort);
                    this.commPort.DataReceived += new SerialDataReceivedEventHandler(this.commPort_DataReceived);
                    this.isRxIdle = true;
                    usesOldDebugParams = true;

                    // Retrieve the firmware version.  In case we don't get a valid response, 
                    // make sure the port is closed before leaving, so we can retry.
                    //
                    FirmwareDecoder fw = new FirmwareDecoder(GetVersion());
                    // The port stays open only for an SE655 or SE625 with a valid version reply.
                    // Any other outcome closes the port so Open can be retried.
                    if (fw.IsValid)
                    {
                        // Set the debug flag accordingly:
                        //
                        if (fw.ProductType == FirmwareDecoder.ProductTypes.SE655)
                        {
                            // On SE655, firmware from version 6 uses the new debug parameter IDs,
                            // except debug builds below build 3 of version 6.
                            if (fw.Version == 6)
                            {
                                if (fw.BuildType == FirmwareDecoder.BuildTypes.Release)
                                    usesOldDebugParams = false;
                                else if (fw.BuildNumber >= 3)
                                    usesOldDebugParams = false;
                            }
                            else if (fw.Version > 6)
                                usesOldDebugParams = false;
                        }
                        else if (fw.ProductType != FirmwareDecoder.ProductTypes.SE625)
                            this.Close();
                    }
                    else
                        this.Close();
                }
                catch
                {
                    // A port that failed its firmware check is not left open.
                    this.Close();
                }
            }
        }

        public bool IsOpen { get { return this.commPort.IsOpen; } }

        public virtual void Close()
        {
            if (this.commPort.IsOpen)
            {
                this.commPort.DataReceived -= new SerialDataReceivedEventHandler(this.commPort_DataReceived);
                this.commPort.Close();
            }
        }
        public int BaudRate
        {
            get { return commPort.BaudRate; }
            set
            {
                // Values other than these listed rates are ignored and the current rate is kept.
                if (value == 57600 || value == 19200 || value == 38400 || value == 9600 || value == 115200)
                {
                    commPort.BaudRate = value;
                }
            }
        }

        public void EnterSleepMode()
        {
            byte[] cmdSleep = { 0x04, 0xeb, 0x04, 0x00, 0xff, 0x0d };
            IssueCommand(cmdSleep);
        }

        public void Awaken()
        {
            lock(commPort)
            {
                commPort.Write (" ");
                commPort.BaseStream.Flush();
            }
        }

        /// <summary>
        /// Queries the device for the firmware version.  The returned string
        /// format is [Rxx-xx], where:
        /// 
        /// R           a byte set to 'R' that signifies the type of product.
        /// xx          a byte set to 0-25 that represents the firmware version change level.
        /// -
        /// xx          a byte set to 0-25 that represents the firmware version minor revision.
        /// 
        /// </summary>
        /// <returns>Firmware version string.</returns>

        public string GetVersion()
        {
            byte[] cmdRevInfo = {0x04, SSI_OP_GETREV, 0x04, 0x00, 0xFF, 0x55};

            if (! IssueCommand (cmdRevInfo))
                return string.Empty;

            // Response is a zero-byte terminated string.

            if (rxBuf[1] != SSI_OP_REVRESP)
                return string.Empty;

            // Text runs from byte 4 to the end of the payload. rxBuf[0] includes the 4 header
            // bytes, so those are subtracted.
            return System.Text.Encoding.ASCII.GetString (rxBuf, 4, rxBuf [0] - 4);
        }

        public enum SysInfoItems
        {
            SerialNumber,   // just the serial number
            ManufDate,      // just the manufacturing data
            Both            // both, separated by a CRLF
        }

        /// <summary>
        /// Retrieves system-level information from the device, such as a serial
        /// number or manufacturing date.
        /// </summary>
        /// <returns>Information requested</returns>

        public string GetSysInfo (SysInfoItems which)
        {
            byte[] cmdSysInfo = { 0x04, SSI_OP_SYSINFO, 0x04, 0x00, 0xFF, 0xDD };

            if (!IssueCommand (cmdSysInfo))
                return string.Empty;

            // Response is a zero-byte terminated string.

            if (rxBuf[1] != SSI_OP_SYSINFORESP)
                return string.Empty;

            string s = Encoding.ASCII.GetString (rxBuf, 4, rxBuf [0] - 4);
            // The device separates serial number and date with '\n'. If the reply has no newline,
            // the ManufDate and Both requests index past the array and throw.
            string[] ss = s.Split ('\n');

            if (which == SysInfoItems.SerialNumber)
                return ss [0];

            if (which == SysInfoItems.ManufDate)
                return ss [1];

            return string.Format ("SN:{0} [{1}]", ss [0], ss [1]);
        }

        public string GetSysInfo ()
        {
            return GetSysInfo (SysInfoItems.Both);
        }

        /// <summary>
        /// Reflash the scan engine.  This would typically be done after a firmware update has been sent to the device.
        /// </summary>

        public void Reflash()
        {
            // The payload "FD" plus the repeated opcode forms the reflash request. The checksum
            // 0x6E is fixed for exactly these bytes.
            byte[] cmdReflash = { 0x06, SSI_OP_REFLASH, 0x04, 0x00, (byte)'F', (byte)'D', SSI_OP_REFLASH, 0x6e };
            IssueCommand(cmdReflash);
        }

        public void init()
        {
            SsiScannerModes sessType = SsiScannerModes.DecodeMode;

            byte[] cmdMode = { 0x05, SSI_OP_SETMODE, 0x04, 0x00, 0x00, 0x00, 0x00 };
 
            cmdMode[4] = (byte)sessType;
            // The sum of the fixed bytes 05 F7 04 00 is 256, so the checksum is -(256+mode).
            // Example: mode 0 gives FF 00.
            UInt16 chkSum = (UInt16)(-(256 + (UInt16)sessType));
            cmdMode[5] = (byte)(chkSum >> 8);
            cmdMode[6] = (byte)(chkSum);
 
            IssueCommand(cmdMode);

            SetParam(238, 1);
        }

        /// <summary>
        /// Allows a stream of decodes to be received, using pulsed ralnedextion.
        /// </summary>
        /// <param name="sessType">Type of operation: pulsed or constant ralnedextion.</param>

        public void StartSession(SsiScannerModes sessType)
        {
            byte[] cmdMode = { 0x05, SSI_OP_SETMODE, 0x04, 0x00, 0x00, 0x00, 0x00 };
            cmdMode[4] = (byte)sessType;
            UInt16 chkSum = (UInt16)(-(256 + (UInt16)sessType));
            cmdMode[5] = (byte)(chkSum >> 8);
            cmdMode[6] = (byte)(chkSum);

            currMode = sessType;
            IssueCommand(cmdMode);
            IssueCommand(cmdStart);
        }

        /// <summary>
        /// Instruct the device to return the most recently acquired decode.  This command works
        /// only when a session is not active, which in turn depends on the device mode as well
        /// as whether StartSession and StopSession commands were invoked.
        /// </summary>

        public void GetLastAcq ()
        {
            if (isSessionActive)
                return;

            byte[] cmdLastAcq = { 0x05, SSI_OP_SETMODE, 0x04, 0x00, 0x09, SSI_OP_REFLASH, 0xF7 };
            IssueCommand (cmdLastAcq);
        }

        /// <summary>
        /// Stop an active decoding session.
        /// </summary>

        public void StopSession()
        {
            IssueCommand(cmdStop);
            currMode = SsiScannerModes.DecodeMode;
        }

        // Defaults options

        /// <summary>
        /// Request that the device reset all of its settings to factory defaults.
        /// </summary>
        /// <param name="permanent">True if the settings are to be written to non-volatile memory,
        /// false if to be restored at power-up.</param>

        public void SetDefaults(bool permanent)
        {
            byte[] cmdDefaults =  { 0x04, SSI_OP_SETDEFAULTS, 0x04, 0x00, 0xFF, 0x00 };
            // Status 8 marks the defaults as permanent. The checksum byte changes by the same 8
            // (48 to 40) so it stays valid.
            cmdDefaults[3] = (permanent == true) ? SSI_S_ISPERM : (byte)0;
            cmdDefaults[5] = (permanent == true) ? (byte)40 : (byte)48;
            IssueCommand(cmdDefaults);
            if (_statMsgProc != null)
                _statMsgProc (string.Format ("[{0:d8}] >SetDefaults()", RelTime));
        }

        /// <summary>
        /// Build a buffer with the supplied Ids (in 'words') and values and send to the device
        /// as a parameter-setting command.  The commands generated are in the form:
        /// id: optional single byte.  valid values 2(0x200),1(0x100), 3(0x300)
        /// offsetbyte: single byte
        /// value:  usually a single byte value for the parameter.
        /// Built as a multibyte command, with offset and value.  Note that we assume that all
        /// parameters are single byte values we will ever see.
        /// 
        /// Note that we currently use the *debug* parameters because they are the only ones
        /// that we are able to overwrite.
        /// 
        /// </summary>
        /// <param name="id">Enumeration of parameter Ids.</param>
        /// <param name="value">Value to write to the parameter.</param>

        public void SetParam(ParameterIds id, int value)
        {
            SetParam ((int)id, value);
        }

        public void SetParam(int id, int value)
        {
            // Verify if the parameter set we're using works or if it contains differing ids.

            if (!usesOldDebugParams && 800 <= id && id <= 810)
                id = id - 800 + 1008;

            // Status bit 0x08 (SSI_S_ISPERM) asks for the value to be stored permanently.
            cmdParam [3] = (byte) (UseFixedParams ? SSI_S_ISPERM : 0x00);

            int ix = 5;
            // IDs of 0x100 and above are sent as a prefix byte (F0, F1 or F2) followed by the low
            // byte. Example: 1008 (0x3F0) is sent as F2 F0, and 138 is sent as the single byte 8A.
            if (id >= 0x300)
                cmdParam [ix++] = 0xF2;
            else if (id >= 0x200)
                cmdParam [ix++] = 0xF1;
            else if (id >= 0x100)
                cmdParam [ix++] = 0xF0;
            cmdParam[ix++] = (byte)id;
            cmdParam[ix++] = (byte)value;
            // The length byte must be set before addChecksum, which adds it into the sum. The
            // packet sent is ix bytes plus the 2-byte checksum.
            cmdParam[0] = (byte)ix;
            addChecksum(cmdParam, ix);
            IssueCommand(cmdParam, ix + 2);
        }

        /// <summary>
        /// Builds a command buffer to ask the device to return all of its parameters.  The response is
        /// processed and stored in private device members.  The get can be called to return
        /// the requested items as part of the DeviceInfo structure.
        /// </summary>
        /// <returns>Zero if successful, otherwise -1.</returns>

        public int GetAllParams ()
        {
            byte[] cmdGetParams = { 0x05, SSI_OP_GETPARAM, 0x04, 0x00, 0xFE, 0x00, 0x00 };
            addChecksum (cmdGetParams, 5);

            if (! IssueCommand (cmdGetParams, 7))
                return -1;

            return 0;
        }

        /// <summary>
        /// Retrieves a parameter from the device.  The technique is to build a packet with
        /// the parameter ID and then issue it to the device.  The response is generated by one
        /// or more responses, which we conveniently eat here and generate one response for
        /// the client to consume.
        /// </summary>
        /// <param name="id">Parameter ID of the requested item.</param>
        public int GetParam (int id)
        {
            byte[] cmdGetParams = { 0x05, SSI_OP_GETPARAM, 0x04, 0x00, 0x00, 0x00, 0x00, 0x00 };
            int ix = 0x4;
            if (id >= 0x300)
                cmdGetParams [ix++] = 0xF2;
            else if (id >= 0x200)
                cmdGetParams [ix++] = 0xF1;
            else if (id >= 0x100)
                cmdGetParams [ix++] = 0xF0;
            cmdGetParams[ix++] = (byte)id;
            cmdGetParams[0] = (byte)(ix);
            addChecksum (cmdGetParams, ix);

            if (! IssueCommand (cmdGetParams, ix + 2))
                return -1;

            if (respOp != SSI_OP_PARAMDATA || paramResp == null)
                return -1;

            // No response bytes means 'not supported'.

            if (paramResp.Length == 0)
                return -1;

            // With no prefix byte, the reply holds ID then value. With a prefix, it holds prefix,
            // ID then value, so the value is read from index 2.
            return (ix == 5 ? paramResp[1] : paramResp[2]);
        }

        /// <summary>
        /// Calls the device-specific implementation of the SetDefaults function, passing 'false' as the permanence value.
        /// The default settings are restored, but only until power is cycled.
        /// </summary>

        public void SetDefaults()
        {
            SetDefaults(false);
        }

        internal void addChecksum(byte[] cmd, int payloadLen)
        {
            int s = payloadLen;
            for (int i = 1; i < payloadLen; i++)
                s += cmd[i];
            // Negating the sum makes the 16-bit total of payload plus checksum come to zero. Bytes
            // are summed from index 1 and the length byte is added as payloadLen, so byte 0 must
            // already hold payloadLen.
            s = -s;
            cmd[payloadLen] = (byte)(s >> 8);
            cmd[payloadLen+1] = (byte)s;
        }

        /// <summary>
        /// Gets the normally-fixed response length from the command, adds the computed checksum on to the end
        /// of the buffer and subsequently issues the command to the device.
        /// </summary>
        /// <param name="cmd">Buffer to be filled, the length of which is assumed to match the appropriate command layout.</param>
        /// <returns>True if a response has successfully been received.</returns>

        internal bool IssueCommandWithCksum(byte[] cmd)
        {
            addChecksum(cmd, cmd.Length - 2);
            return IssueCommand(cmd, cmd.Length);
        }

		/// <summary>
		/// Issue a command to the device using the message contained in the buffer.  The port is
		/// locked during the time a command is issued and the unit is begun.  A flag is also set
		/// to indicate that a response must be SSI_OP_ACK or SSI_OP_NAK before continuing.  If no response was
		/// received within a (short) waiting period, then (if necessary) the command is reissued.
		/// </summary>
		/// <param name="cmd">Command buffer to be sent to device.  The length byte is assumed to be correctly stored as byte 0.</param>
		/// <returns>True if the buffer has been successfully sent and ACK or NAK received.</returns>

        internal bool IssueCommand(byte[] cmd)
        {
            return IssueCommand(cmd, cmd.Length);
        }

        public void SendBytes(byte[] cmd, int nLength)
        {
            WriteCommand(cmd, nLength);
        }

        internal bool IssueCommand(byte[] cmd, int length)
        {
            if (this.IsOpen == false)
                return false;

            if (PrefixCommandsWithWakeup == true)
            {
                // wakeupChars is two zero bytes, sent ahead of the command to wake a sleeping
                // engine. The 10 ms pause gives it time to wake before the real packet.
                commPort.Write(wakeupChars, 0, wakeupChars.Length);
                commPort.BaseStream.Flush();
                Thread.Sleep(10);
            }

            // A resend flag left in a shared command buffer by an earlier retry is cleared, so the
            // first send is not marked as a retransmission.
            if ((cmd[3] & SSI_S_RESEND) != 0)
            {
                cmd[3] &= 0xFE;
                addChecksum(cmd, length - 2);
            }

            for (int i = 0; i < 2; i++)
            {
                // Prepare for response to a (binary) SSI_OP_PARAMDATA command by
                // clearing the memory stream in which we're re-assembling multiple
                // packets.

                if (cmd [1] == SSI_OP_GETPARAM)
                    this.paramStream.SetLength (0L);

                // Locking on this engine serializes commands, so only one command waits on
                // haveResp at a time. Writes themselves lock commPort, which is also used by
                // Awaken and by ACKs from the receive thread.
                lock (this)
                {
                    haveResp.Reset();
                    WriteCommand(cmd, length);
                    
                    // The wait is 300 ms per attempt, and there are two attempts at most.
                    // MAX_WAIT_MSEC is not used here.
                    if (haveResp.WaitOne(300, false))
                        return true;

                    // The SSI_OP_ENTERSLEEP Command isn't responded to by the scanner

                    if (cmd[1] == 0xeb)
                        return true;

                    // If this command hasn't been sent once yet, resend it
                    if ((cmd[3] & SSI_S_RESEND) == 0)
                    {
                        cmd[3] |= SSI_S_RESEND;
                        addChecksum(cmd, length - 2);
                    }
                }
            }
            return false;
        }

        public bool PrefixCommandsWithWakeup
        {
            get { return sendWakeup; }
            set { sendWakeup = value; }
        }

        /// <summary>
        /// The write-a-command function just knows to write it.
        /// </summary>
        /// <param name="cmd">Binary command to write.</param>
        private void WriteCommand(byte[] cmd)
        {
            WriteCommand(cmd, cmd.Length);
        }

        /// <summary>
        /// Logs the command or response in text form to the status-message subscriber.
        /// </summary>
        /// <param name="isRx">True if the packet represents a response, false otherwise.</param>
        /// <param name="pkt">Command or response to invoke in text form.</param>

        internal void LogPacket(bool isRx, byte[] pkt)
        {
            // Handle NAKs first.

            if (pkt[1] == SSI_OP_NAK)
            {
                // The caller must ensure _statMsgProc is set, because LogPacket invokes it without
                // a null check.
                _statMsgProc (string.Format ("[{0:d8}] {3}[{1}]NAK:{2:x}", RelTime, stat2str (pkt [3]), reason2str (pkt [4]), isRx ? '<' : '>'));
            }
            else
            {
                _statMsgProc(string.Format("[{0:d8}] {4}[{2}]{1}({5}):{3:x}", RelTime, op2str(pkt[1], isRx), stat2str(pkt[3]), pkt[4], isRx ? '<' : '>', pkt[0]));
            }
        }

        /// <summary>
        /// Command the device by writing it, but within a lock.  Also, echo the command if 
        /// requested and flush the data to initiate an immediate transmission.
        /// </summary>
        internal void WriteCommand(byte[] cmd, int length)
        {
            lock (commPort)
            {
                if (_statMsgProc != null)
                    LogPacket(false, cmd);						

                this.commPort.Write(cmd, 0, length);
                this.commPort.BaseStream.Flush();
            }
        }

        /// <summary>
        /// Sends an ACK or NAK to the device, as appropriate, and in response to a decode response.
        /// </summary>
        /// <param name="reason">Zero (ack) or reason code for nak.</param>
        internal void SendAckNak(AckNakReasons reason)
        {
            switch (reason)
            {
                case AckNakReasons.Ok:
                    WriteCommand(ssiACK);
                    break;
                case AckNakReasons.NakCancel:
                    WriteCommand(ssiNAK_Cancel);
                    break;
                case AckNakReasons.NakChecksum:
                    WriteCommand(ssiNAK_Cksum);
                    break;
            }
        }
        internal void FireDecoded (DecodeData decdata)
        {
            if (_decoded != null)
                _decoded (this, decdata);
        }

        /// <summary>
        /// Override this method to handle device-specific response located in the 0x80 range.
        /// </summary>
        /// <param name="rxBuf">buffer containing paylo</param>
        /// <param name="msglen">Length of the payload section of the buffer.</param>
        /// <returns>True if packet is handled, false otherwise.</returns>

        internal virtual bool OnRxPacket(byte[] rxBuf, int msglen)
        {
            bool handled = true;
            switch (rxBuf[1])
            {
                case SSI_OP_ACK:
                    respOp = rxBuf[1];
                    haveResp.Set ();
                    break;

                case SSI_OP_DECDATA:
                    SendAckNak(AckNakReasons.Ok);
                    // The packet is ACKed before subscribers run, so a slow handler does not delay
                    // the acknowledgement. Byte 4 is the symbology code and the barcode data
                    // starts at byte 5.
                    if (_decoded != null && msglen >= 5)
                    {
                        byte[] decBuf = new byte[msglen - 5];
                        Array.Copy (rxBuf, 5, decBuf, 0, decBuf.Length);
                        _decoded (this, new DecodeData (rxBuf [4], decBuf));
                    }
                    break;

                case SSI_OP_PARAMDATA:
                    // Parameter data may span several packets. Bytes after the 5-byte header are
                    // appended to paramStream until a packet arrives with the continuation bit
                    // (SSI_S_CONTINUATION) clear.
                    if (rxBuf[0] > 5)
                        paramStream.Write(rxBuf, 5, rxBuf[0] - 5);
                    // The waiting command is released only after the last fragment, so GetParam
                    // sees the whole reassembled reply.
                    if ((rxBuf[3] & SSI_S_CONTINUATION) == 0)
                    {
                        respOp = rxBuf[1];
                        paramResp = paramStream.ToArray();
                        haveResp.Set ();
                    }
                    break;

                case SSI_OP_SYSINFORESP:
                case SSI_OP_REVRESP:
                case SSI_OP_NAK:
                case SSI_OP_CAPRESP:
                    // A NAK also releases the waiting command, so IssueCommand returns true on a
                    // NAK. Callers check respOp and nakReason to tell the two apart.
                    respOp = rxBuf[1];
                    nakReason = rxBuf[4];
                    haveResp.Set ();
                    break;

                case SSI_OP_EVENT:
                    // Events are ACKed just like decode data, so the device does not resend them.
                    SendAckNak(AckNakReasons.Ok);
                    if (_eventProc != null)
                        _eventProc(this, (SsiEventTypes)rxBuf[4]);
                    break;

                default:
                    handled = false;
                    break;
            }
            return handled;
        }

        private bool IdleTooLong()
        {
            // Returns true if idle too long, meaning that we should ignore continuing
            // and terminate the packet.
            return (DateTime.Now.Ticks - lastRxTime > (long)200000);
        }

        /// <summary>
        /// Event-handler for device-based data-received messages.
        /// </summary>
        
        #region RecieveData
        internal System.Threading.AutoResetEvent haveResp = new AutoResetEvent(false);

        private void commPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            bool dumpBuf = false;

            // A partial packet that has sat idle for more than 200000 ticks (20 ms) is dropped, so
            // the next byte is taken as a new length byte.
            if (!isRxIdle && IdleTooLong())
            {
                isRxIdle = true;
                if (_statMsgProc != null)
                {
                   _statMsgProc(string.Format("[{0:d8}] !Timeout on packet receipt [{1:x}H({2})]", RelTime, op2str(rxBuf[1], true), rxLen));
                }
            }

            while (commPort.IsOpen && commPort.BytesToRead > 0)
            {
                int ch = commPort.ReadByte();

                // Note the first byte is taken to be the packet length, even if
                // some number of resend-request preceded it.

                if (isRxIdle)
                {
                    // The length byte counts itself, the opcode, source, status and data but not
                    // the checksum, so two bytes are added. A first byte below 4 cannot start a
                    // valid packet and marks the input as plain text, such as debug output.
                    rxLen = ch + 2; // len + 2-byte checksum
                    isRxIdle = false;
                    rxIndex = 0;

                    // A packet shorter than six bytes is not treated as SSI. The bytes are
                    // collected and handed to OnReceived once the loop ends.
                    if (rxLen < 6) // bump out of the loop
                        dumpBuf = true;
                }

                rxBuf[rxIndex++] = (byte)ch;

                // Plain text stops at a full buffer; the rest stays in the port for the next pass.
                if (dumpBuf && rxIndex == rxBuf.Length)
                    break;

                if (!dumpBuf && rxIndex == rxLen)
                {
                    ushort chk = 0x00;
                    for (int ix = 0; ix < rxLen - 2; ix++)
                        chk += (ushort)rxBuf[ix];
                    // The checksum is the two's complement of the 16-bit sum of the length byte
                    // and payload, sent high byte first. Example: for a 4-byte ACK packet 04 D0 04
                    // 00 the sum is 0xD8, so the trailer is FF 28.
                    chk = (ushort)-chk;

                    UInt16 cs = (UInt16)((UInt16)rxBuf[rxLen - 2] << 8 | (UInt16)rxBuf[rxLen - 1]);

                    // This response is ready for prime-time analysis.
                    if (cs == chk)
                    {
                        if (_statMsgProc != null)
                            LogPacket(true, rxBuf);						

                        OnRxPacket(rxBuf, rxLen - 2);
                        rxResendCount = 0;
                    }
                    else if (rxBuf[1] != SSI_OP_ACK && rxBuf[1] != SSI_OP_NAK)
                    {
                        // A bad checksum is NAKed so the device resends, at most twice in a row.
                        // ACK and NAK packets are never NAKed, since that would start a NAK
                        // exchange.
                        if (++rxResendCount < 3)
                            SendAckNak(AckNakReasons.NakChecksum);
                        else if (_statMsgProc != null)
                            _statMsgProc(string.Format("[{0:d8}] !BadChksum > 3 times: abort", RelTime));
                    }
                    // The state returns to idle whether or not the checksum matched, so the next
                    // byte always starts a new packet.
                    isRxIdle = true;
                }
            }

            if (dumpBuf)
            {
                if (_DataReceivedProc != null)
                {
                    byte[] msgBuf = new byte[rxIndex];
                    Array.Copy (rxBuf, msgBuf, msgBuf.Length);
                    _DataReceivedProc (Encoding.ASCII.GetString(msgBuf));
                }

                isRxIdle = true;
            }
            // The time is stamped after every batch of bytes, including one that ends a packet, so
            // IdleTooLong measures the gap since the last byte arrived.
            lastRxTime = DateTime.Now.Ticks;
        }
        #endregion
       

        #region string converters for trace
        private string reason2str(byte reason)
        {
            switch (reason)
            {
                case 2: return "BadMsg";
                case 1: return "BadChk";
                case 10: return "Cancel";
                case 6: return "NotNow";
                default: return string.Format("?{0:x}H?", reason);
            }
        }

        private string stat2str(byte stat)
        {
            switch (stat)
            {
                case 0x01: return "--R";
                case 0x02: return "-M-";
                case 0x03: return "-MR";
                case 0x08: return "P--";
                case 0x09: return "P-R";
                case 0x0a: return "PM-";
                case 0x0b: return "PMR";
                default: return "---";
            }
        }

        private string op2str(byte op, bool isRx)
        {
            switch (op)
            {
                case SSI_OP_SETDEFAULTS: return "SSI_OP_SETDEFAULTS";
                case SSI_OP_GETPARAM:    return "SSI_OP_GETPARAM";
                case SSI_OP_SETPARAM:    return (isRx) ? "SSI_OP_PARAMDATA" : "SSI_OP_SETPARAM";
                case SSI_OP_GETREV:      return "SSI_OP_GETREV";
                case SSI_OP_STARTSESS:   return "SSI_OP_STARTSESS";
                case SSI_OP_STOPSESS:    return "SSI_OP_STOPSESS";
                case SSI_OP_SYSINFO:     return "SSI_OP_SYSINFO";
                case SSI_OP_REVRESP:     return "SSI_OP_REVRESP";
                case SSI_OP_IMGDATA:     return "SSI_OP_IMGDATA";
                case SSI_OP_SYSINFORESP: return "SSI_OP_SYSINFORESP";
                case SSI_OP_ACK:         return "SSI_OP_ACK";
                case SSI_OP_NAK:         return "SSI_OP_NAK";

                case SSI_OP_REFLASH:     return "SSI_OP_REFLASH";
                case SSI_OP_SETMODE:     return "SSI_OP_SETMODE";
                case SSI_OP_DECDATA:     return "SSI_OP_DECDATA";
                case SSI_OP_EVENT:       return "SSI_OP_EVENT";
                default:                 return "?Unknown?";
            }
        }
        #endregion

    }
}
