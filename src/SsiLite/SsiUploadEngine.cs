using System;
using System.IO.Ports;
using System.Threading;

namespace SsiLite
{
	/// <summary>
	/// Drives a scan engine's firmware upload over a serial port: SSI commands in standard mode,
	/// STX-framed boot commands in bootloader mode, and a single status byte in reboot mode.
	/// </summary>
	internal class SsiUploadEngine
	{
		internal enum AckNakReasons {
			Ok,
			NakChecksum,
			NakCancel,
		};

		public delegate void LogDataDelegate(string msg);
		public event LogDataDelegate OnLogDataReceived;
		public event LogDataDelegate OnLogDataSent;

		// Packet Constants
		private const int  PACKET_LEN		= 31;
		private const int  MAX_WAIT_MSEC    = 125;  // .125 Seconds...  was 250 msec later reduced to 125 msec

		// Protocol Constants
		internal const byte SSI_OP_REFLASH_OLD	= 0xFE;
		internal const byte SSI_OP_REFLASH		= 0xEE;
		internal const byte SSI_OP_ACK			= 0xD0;
		internal const byte SSI_OP_NAK			= 0xD1;

		internal const byte SSI_S_CONTINUATION	= 0x02;
		internal const byte SSI_S_ISPERM		= 0x08;  // to allow flash to complete before reboot

		// Default common commands
		private static byte[] bootPing = new byte[] {0x02, 6, 0, 5, 0x64, 0x7C, 0x01, 0xFF, 20};
		private static byte[] bootBaud = new byte[] {0x02, 7, 0, 6, 0x64, 0, 7, 3, 0xFF, 133};
		private static byte[] bootBaud115k = new byte[] {0x02, 7, 0, 6, 0x64, 0, 7, 5, 0xFF, 131};

		private static byte[] ssiReflashOld = new byte[] {6, SSI_OP_REFLASH_OLD, 4, 0, 0x46, 0x44, 254, 110};
		private static byte[] ssiReflash = new byte[] {6, SSI_OP_REFLASH, 4, 0, 0x46, 0x44, 254, 126};

		private static byte[] bootLine = new byte[] {35,77,79,84,68,78,76,68,13}; // #MOTDNLD

		// local command operation codes
		private static byte BAD_CMD = 0xFF;

		// Nak Packets
		private static byte[] ssiNAK_Cksum = new byte[] {5, SSI_OP_NAK, 0x04, 0, (byte)AckNakReasons.NakChecksum, 0xFF, 0x25};
		private static byte[] ssiNAK_Cancel = new byte[] {5, SSI_OP_NAK, 0x04, 0, 0x0A, 0xFF, 0x1C};

		// Ack Packet
		private static byte[] ssiACK = new byte[] {4, SSI_OP_ACK, 0x04, 0, 0xFF, 0x28};

		private SerialPort commPort = null;
		private long		 lastRxTime = 0;

		private int			 rxLen = 0;
		private int			 rxIndex = 0;
		private bool         isRxIdle = false;
		private bool		 needSTX = false;

		internal byte		 respOp = 0;
		internal byte		 nakReason = 0;
		private int rxResendCount = 0;
		internal byte lastAckNak = (byte)AckNakReasons.Ok;

		private byte[] rxBuf = new byte[512];
		internal AutoResetEvent haveResp = new AutoResetEvent(false);
		internal AutoResetEvent haveAckNak = new AutoResetEvent(true);
		internal OpModes opMode = OpModes.Standard;

		internal byte lastOp = 0;

		public SsiUploadEngine() : this("COM1", 57600) {}
		public SsiUploadEngine(string portName) : this(portName, 57600) {}

		public SsiUploadEngine(string portName, int baudRate)
		{
			commPort = new System.IO.Ports.SerialPort();
			commPort.DataReceived += new SerialDataReceivedEventHandler(commPort_DataReceived);
			commPort.PortName = portName;
			commPort.BaudRate = baudRate;
		}

		public void EnableRTS(bool bEnabled)
		{
			if (bEnabled)
				commPort.RtsEnable = true;
			else
				commPort.RtsEnable = false;
		}

		public void EnableDataReceived(bool bEnabled)
		{
			if (bEnabled)
				commPort.DataReceived += new SerialDataReceivedEventHandler(commPort_DataReceived);
			else
				commPort.DataReceived -= new SerialDataReceivedEventHandler(commPort_DataReceived);
		}

		#region Port Methods
		public virtual void Open()
		{
			if (IsOpen)
				return;

			if (!commPort.IsOpen)
			{
				commPort.Open();
				DraviLix.SerialDataReceivedFallback.Watch(commPort);
				isRxIdle = true;
				opMode = OpModes.Standard;
			}
		}

		public void ReOpenAt(int newBaud)
		{
			Close();
			BaudRate = newBaud;
			Open();
		}

		public bool IsOpen
		{
			get
			{
				return (commPort != null) && commPort.IsOpen;
			}
		}

		public virtual void Close()
		{
			if (commPort.IsOpen)
				commPort.Close();
		}

		public int BaudRate
		{
			get
			{
				return commPort.BaudRate;
			}
			set
			{
				if ((value == 115200) || (value == 57600) || (value == 19200) || (value == 38400) || (value == 9600))
					commPort.BaudRate = value;
			}
		}
		#endregion

		#region Interactive Upload-related stuff
		public bool EnterFlashMode(bool bOldFw)
		{
			if (bOldFw)
				IssueCommand(ssiReflashOld);
			else
				IssueCommand(ssiReflash);

            // wait for a moment for the slate to reset...
            ReOpenAt(9600);
            Thread.Sleep(150);
            opMode = OpModes.Bootloader;

			// If the slate is in bootloader then a ping command will get an ack
			byte status = IssueBootCmd(bootPing);
			if (status == (byte)AckNakReasons.Ok)
			{
				// bump baudrate to 57600 for good measure
				status = IssueBootCmd(bootBaud);
				if (status == (byte)AckNakReasons.Ok)
				{
					// Reopening closes and reopens the port, and Open resets opMode to Standard,
					// so Bootloader mode is set again afterwards.
					ReOpenAt(57600);
					opMode = OpModes.Bootloader;
					return true;
				}
			}

			Close();
			return false;
		}

		public bool EnterFlashModeFor4500()
		{
			byte status = 0;
			// For the 4500, we do not wait for the ACK for this packet because the slate
			// timing on the switch to an 115K baudrate incorrectly happens after the slate
			// as sent an ACK here.  The only way to work around this is to not wait for it.
			IssueCommandNoWait(ssiReflash);
			
			// The 4500 takes a few seconds to reset and come back up, and then it starts a 10 second
			// timeout to stay in bootloader.  This needs to enter boot load mode before the timeout
			// expires, so the entire procedure takes 10-15 seconds for WM slates.
			Thread.Sleep(10000);
			ReOpenAt(9600);

            //Clear IO Buffer before anything else!
            commPort.DiscardInBuffer();
            commPort.DiscardOutBuffer();

			opMode = OpModes.Bootloader;
			// The 1000 ms passed here is only the first wait. WaitForAck cuts it to 250 ms after
			// each received byte.
			status = IssueBootCmdAndWait(bootBaud115k, 1000); 

			if (status == (byte)AckNakReasons.Ok)
			{
				// bump baudrate to 115200 for quick programming
				ReOpenAt(115200);
				opMode = OpModes.Bootloader;
				return true;
			}

			Close();
			return false;
		}

		public bool EnterFlashModeForHS1()
		{
			opMode = OpModes.Bootloader;
			return true;
		}

		public bool EnterFlashModeForHS2MOT()
		{
			bool success = false;
			WriteCommand(bootLine);
			// The device answers the download line with '+'. Any other first byte ends the wait
			// with failure.
			success = WaitForChar('+', 12000);
			opMode = OpModes.Bootloader;

			return success;
		}
		#endregion

		#region Process
		public bool WaitOnFlashComplete()
		{
			// In Reboot mode WaitForAck takes a single status byte instead of a framed packet.
			// Only the value 4 counts as a completed flash.
			opMode = OpModes.Reboot;
			// Cleared so a stale code from an earlier command cannot be read back if the wait
			// times out.
			lastAckNak = (byte)AckNakReasons.Ok;
			return WaitForAck(20000);
		}

		// ************************************
		//				Low Level Functions
		// ************************************
		public bool SendAsBootCmd(byte[] cmd)
		{
			// build a boot command
			byte[] pkt = new byte[cmd.Length + 4];
			pkt[0] = 0x02;
			pkt[1] = (byte)(cmd.Length + 1);
			cmd.CopyTo(pkt, 2);
			
			// The boot checksum covers the length byte and the command body but not the leading
			// STX.
			ushort chksum = pkt[1];
			foreach (byte b in cmd)
				chksum += b;

			// Two's-complement of the 16-bit sum, so the receiver's sum of length, body and
			// checksum wraps to zero. Example: cmd {0x10,0x20} gives length 3, sum 0x33, checksum
			// 0xFFCD.
			chksum = (ushort)(-chksum);

            pkt[pkt.Length - 2] = (byte)(chksum >> 8);
			pkt[pkt.Length - 1] = (byte)(chksum);

			byte okreply = IssueBootCmd(pkt);
			// Any reply from 0x00 to 0x0F counts as success. A timeout or wrong mode yields 0xFF
			// and fails.
			return ((okreply >= 0) && (okreply <= 0x0F));
		}

		public byte LastCommandStatus
		{
			get { return this.lastAckNak; }
		}

		public bool LastAckNak
		{
			get { return (this.respOp == SSI_OP_ACK); }
		}

		internal byte IssueBootCmd(byte[] cmd)
		{
			return IssueBootCmd(cmd, MAX_WAIT_MSEC * 2);
		}

        //==============================================================================
        /// <summary>
        /// Issues an SSI boot command, and handles waiting for the ack and error handling.
        /// </summary>
        /// <param name="cmd"></param>
        /// <param name="timeoutMs">This is the time to wait for the ACK response with no
        /// other activity on the port</param>
        //==============================================================================
        internal byte IssueBootCmd(byte[] cmd, int timeoutMs)
		{
			if (opMode != OpModes.Bootloader)
				return BAD_CMD;

			if (!IsOpen)
				return BAD_CMD;

			// Reset before writing so a signal left from an earlier reply cannot satisfy this
			// wait. The event is set by the DataReceived handler.
			this.haveAckNak.Reset();
			lock(commPort)
			{
				commPort.Write(cmd, 0, cmd.Length);
			}
			// The result is whatever status byte OnRxPacket stored from the boot reply, or 0xFF on
			// timeout.
			if (this.haveAckNak.WaitOne(timeoutMs, false))
				return this.lastAckNak;
			else
				return BAD_CMD;
		}

		internal void addChecksum(byte[] cmd, int payloadLen)
		{
			// SSI checksum: it starts from payloadLen, which equals cmd[0] for these packets, then
			// adds bytes 1 to payloadLen-1. The 16-bit result goes big-endian into the two bytes
			// after the payload.
			int chksum = payloadLen;
			for (int i = 1; i < payloadLen; i++)
				chksum += cmd[i];

			chksum = -chksum;

			// tack on the checksum
			cmd[payloadLen] = (byte)(chksum >> 8);
			cmd[payloadLen + 1] = (byte)(chksum);
		}

		internal bool IssueCommandWithCksum(byte[] cmd)
		{
			// The last two bytes of cmd are overwritten with the checksum, so the caller must
			// leave room for them.
			addChecksum(cmd, cmd.Length - 2);
			return IssueCommand(cmd, cmd.Length);
		}

		internal bool IssueCommand(byte[] cmd)
		{
			return IssueCommand(cmd, cmd.Length);
		}

		internal bool IssueCommand(byte[] cmd, int length)
		{
			if (!IsOpen)
				return false;

			// A resend flag left in a shared command by an earlier retry is cleared, so the first
			// send is not marked as a retransmission.
			if ((cmd[3] & 1) != 0)
			{
				cmd[3] &= 0xFE;
				addChecksum(cmd, length - 2);
			}

			// Up to two attempts, each waiting 300 ms for OnRxPacket to signal an ACK or NAK. A
			// NAK also counts as a response.
			for (int dex = 0; dex < 2; dex++)
			{
				lock (this)
				{
					this.haveResp.Reset();
					WriteCommand(cmd, length);
					if (this.haveResp.WaitOne(300, false))
						return true;

					// On retry, bit 0 of byte 3 is set once (the retransmit flag) and the checksum
					// is recomputed. The caller's array is changed in place, and the flag is
					// cleared again at the next call.
					if ((cmd[3] & 1) == 0)
					{
						cmd[3] |= 1;
						addChecksum(cmd, length - 2);
					}
				}
			}
			return false;
		}

		//==============================================================================
		/// <summary>
		/// This will wait for an ACK
		/// </summary>
		/// <param name="nTimeout">Timeout in milliseconds</param>
		//==============================================================================
		public bool WaitForAck(int nTimeout)
		{
			bool bReturn = false;

			try
			{
				rxIndex = 0;
				needSTX = true;  // Boot Load Packet is expecting the first packet to be STX
				isRxIdle = true;
				rxLen = 0;

				int tickTimeout = Environment.TickCount;
				while (commPort.IsOpen && ((Environment.TickCount - tickTimeout) < nTimeout))
				{
					if (commPort.BytesToRead > 0)
					{
						tickTimeout = Environment.TickCount;
						// Once data flows, the deadline becomes an inter-byte gap. A slow but
						// steady stream is never cut off.
						nTimeout = 250;

                        int nRxByte = commPort.ReadByte();

                        if (isRxIdle)
						{
							if (opMode == OpModes.Bootloader)
							{
								if (needSTX)
								{
									if (nRxByte == 0x02)
									{
										needSTX = false;
										continue;
									}
								}
								else
								{
									// should have len here
									isRxIdle = false;
									// The length byte counts the body without the checksum, so 2
									// is added. The STX is not stored, so rxBuf begins at the
									// length byte.
									rxLen = nRxByte + 2;
									// drop through to store all
								}
							}
							else if (opMode == OpModes.Reboot)
							{
								lastAckNak = (byte) nRxByte;
								opMode = OpModes.Standard;

								if (lastAckNak == 4)
								{
									return true;
								}
                                else
								{
									return false;
								}
	                        }
							else
							{
								// should have len here
								rxLen = nRxByte + 2;
								isRxIdle = false;
							}
						}

						if (!isRxIdle)
						{
							rxBuf[rxIndex++] = (byte) nRxByte;
							if (rxIndex == rxLen)
							{
								// a complete packet has been received
								// validate the packet before doing anything
								ushort chksum = 0;
								for (int dex = 0; dex < rxLen - 2; dex++)
									chksum += rxBuf[dex];

								chksum = (ushort)(-chksum);
                                ushort chkrx = (ushort)((rxBuf[rxLen-2] << 8) | (rxBuf[rxLen-1]));
                                
								if (chkrx == chksum)
								{
									// Both are cleared before processing, so a packet that does
									// not set them leaves a 0 status.
									respOp = lastAckNak = 0;
									{
										bReturn = ProcessRxPacket(rxBuf, rxLen - 2);
										rxResendCount = 0;
									}
								}
								else if (opMode == OpModes.Standard)
								{
									// A damaged ACK or NAK is never NAKed back, since that could
									// loop. The wait just ends with true, with no response code,
									// so it counts as neither ACK nor NAK.
									if ((rxBuf[1] != SSI_OP_ACK) &&
										(rxBuf[1] != SSI_OP_NAK))
									{
										// At most two checksum NAKs are sent before the peer's
										// retransmits are ignored.
										if (++rxResendCount < 3)
											SendAckNak(AckNakReasons.NakChecksum);
									}
									else
									{
										respOp = 0;
										bReturn = true;
									}
								}

								// rxBuf holds 512 bytes and rxLen can reach 257, so the terminator
								// write stays in bounds.
								rxBuf[rxLen] = 0;

								break;
							}
						}
					}
				}

				if (OnLogDataReceived != null)
				{
					int frameTick = Environment.TickCount;

					if (rxLen > 0)
					{
						string szData = frameTick + ":";
						OnLogDataReceived(szData);

						szData = BitConverter.ToString(rxBuf, 0, rxLen);
						szData = szData.Replace("-", " ");
						OnLogDataReceived(szData);
						OnLogDataReceived("U");
					}
					else
					{
                   		string szData = frameTick + ":timeout";
						OnLogDataReceived(szData);
					}
				}
			}
			catch (Exception Ex)
			{
				if (OnLogDataReceived != null)
					OnLogDataReceived(Ex.Message);
			}

			return bReturn;
		}

		//==============================================================================
		/// <summary>
		/// Wait for <char> within <timeout> milliseconds
		/// </summary>
		//==============================================================================
        public bool WaitForChar(char nChar, int nTimeout)
        {
			bool bReturn = false;

			try
			{
				rxIndex = 0;
				rxLen = 0;

				int tickTimeout = Environment.TickCount;
				while (commPort.IsOpen && ((Environment.TickCount - tickTimeout) < nTimeout))
				{
					if (commPort.BytesToRead > 0)
					{
						tickTimeout = Environment.TickCount;
						nTimeout = 250;

						int nRxByte = commPort.ReadByte();
						if (nRxByte == (int)nChar)
						{
                            // found the char we are looking for so get out...
                            bReturn = true;
							break;
						}
						else
						{
							// found a char we are not expecting so get out...
							// (could happen other time if program does not exist...)
							break;
						}
					}
				}
			}
			catch (Exception Ex)
			{
				if (OnLogDataReceived != null)
					OnLogDataReceived(Ex.Message);
			}

			return bReturn;
        }

		internal bool ProcessRxPacket(byte[] rxBuf, int msglen)
		{
			bool bReturn = true;

			if (opMode == OpModes.Standard)
			{
				lastOp = rxBuf[1];

				// Process the Ack or Nak
				if (rxBuf[1] == SSI_OP_ACK)
				{
					respOp = rxBuf[1];
				}
				else if (rxBuf[1] == SSI_OP_NAK)
				{
					respOp = rxBuf[1];
					nakReason = rxBuf[4];
				}
				else
				{
					bReturn = false;
				}
			}
			else
			{
				// Boot replies carry the echoed opcode, with bit 7 masked off, at offset 5 and the
				// status at offset 6.
				lastOp = (byte)(rxBuf[5] & 0x7F);
				lastAckNak = rxBuf[6];
			}

			return bReturn;
		}
		#endregion

		public bool SendAsBootCmdAndWait(byte[] cmd)
		{
			// build a boot command
			byte[] pkt = new byte[cmd.Length + 4];
			pkt[0] = 0x02;
			pkt[1] = (byte)(cmd.Length + 1);
			cmd.CopyTo(pkt, 2);
			
			ushort chksum = pkt[1];
			foreach (byte b in cmd)
				chksum += b;

			chksum = (ushort)(-chksum);

            pkt[pkt.Length - 2] = (byte)(chksum >> 8);
			pkt[pkt.Length - 1] = (byte)(chksum);

			// The whole packet is sent in chunks before any ACK is read, and the 20 s covers
			// device-side processing.
			byte okreply = IssueBootCmdAndWait2(pkt, 20000);  // allow 20 seconds
			return ((okreply >= 0) && (okreply <= 0x0F));
		}

		//==============================================================================
		/// <summary>
		/// // Caller is responsible for the ack/nak...
		/// </summary>
		/// <param name="cmd"></param>
		/// <param name="timeout">This is the time to wait for the ACK response with no
		/// other activity on the port</param>
		/// <returns></returns>
		//==============================================================================
		internal byte IssueBootCmdAndWait(byte[] cmd, int timeout)
		{
			if (opMode != OpModes.Bootloader)
				return BAD_CMD;

			if (!IsOpen)
				return BAD_CMD;

			if (OnLogDataSent != null)
			{
				int frameTick = Environment.TickCount;
				string szData = frameTick + "-";
				OnLogDataSent(szData);
			}

			// return immediately when ack received
			//
			lock (commPort)
			{
				commPort.Write(cmd, 0, cmd.Length);
				commPort.BaseStream.Flush();
			}
			
			if (OnLogDataSent != null)
			{
				int frameTick = Environment.TickCount;
				string szData = frameTick + ":";
				szData = BitConverter.ToString(cmd);
				szData = szData.Replace("-", " ");
				OnLogDataSent(szData);
				OnLogDataSent("U");
			}

			if (WaitForAck(timeout))
				return this.lastAckNak;
			else
			{
				this.lastAckNak = BAD_CMD;
				return BAD_CMD;
			}
		}

		/// <summary>
		/// On large commands, some slates will choke on receiving too many bytes at once,
		/// so this version of the function breaks into packets...
		/// </summary>
		/// <param name="cmd">ssi command to issue as a boot command</param>
		/// <param name="timeout">waiting time for ack response</param>
		/// <returns>last ack code received</returns>
		internal byte IssueBootCmdAndWait2(byte[] cmd, int timeout)
		{
			if (opMode != OpModes.Bootloader)
				return BAD_CMD;

			if (!IsOpen)
				return BAD_CMD;

			int startOfs = 0;
			// maximum commands...
			int unsentBytes = cmd.Length;
			// Writes of at most 31 bytes with a flush after each. Example: a 70-byte packet goes
			// out as 31, 31 and 8.
			int toSend = (unsentBytes > PACKET_LEN) ? PACKET_LEN : unsentBytes;

			// return immediately when ack received
			//
			lock (commPort)
			{
				do
				{
					if (OnLogDataSent != null)
					{
						int frameTick = Environment.TickCount;
						string szData = frameTick + "-";
						OnLogDataSent(szData);
					}

					commPort.Write(cmd, startOfs, toSend);
					commPort.BaseStream.Flush();

					if (OnLogDataSent != null)
					{
						int frameTick = Environment.TickCount;
						string szData = frameTick + ":";
						szData = BitConverter.ToString(cmd);
						szData = szData.Replace("-", " ");
						OnLogDataSent(szData);
						OnLogDataSent("U");
					}

					startOfs += toSend;
					unsentBytes -= toSend;
					toSend = (unsentBytes < PACKET_LEN) ? unsentBytes : PACKET_LEN;

				} while (unsentBytes > 0);
			}
			
			if (WaitForAck(timeout))
				return lastAckNak;
			else
			{
				lastAckNak = BAD_CMD;
				return BAD_CMD;
			}
		}

		internal bool IssueCommandAndWait(byte[] cmd, int nTimeout)
		{
			if (!IsOpen)
				return false;

			int length = cmd.Length;

			for (int dex = 0; dex < 2; dex ++)
			{
				WriteCommand(cmd, length);

				// The port is reopened at the same baud only after the first send, which discards
				// anything already received before the ACK is awaited.
				if (dex == 0)
					ReOpenAt(BaudRate);

				if (WaitForAck(nTimeout))
				{
					if (respOp == SSI_OP_ACK)
						return true;
					else
						return false;
				}
				else
				{
					if ((cmd[3] & 1) == 0)
					{
						cmd[3] |= 1;
						addChecksum(cmd, length - 2);
					}
				}
			}

			return false;
		}

		internal bool IssueCommandNoWait(byte[] cmd)
		{
			if (!IsOpen)
				return false;

			int length = cmd.Length;

			for (int dex = 0; dex < 2; dex ++)
			{
				WriteCommand(cmd, length);

				if (dex == 0)
					ReOpenAt(BaudRate);

				// No reply is read. Each send is followed by a fixed one-second pause.
				Thread.Sleep(1000);

				if ((cmd[3] & 1) == 0)
				{
					cmd[3] |= 1;
					addChecksum(cmd, length - 2);
				}
			}

			return true;
		}

		private void WriteCommand(byte[] cmd)
		{
			WriteCommand(cmd, cmd.Length);
		}

		private void WriteCommand(byte[] cmd, int length)
		{
			lock (commPort)
			{
				commPort.Write(cmd, 0, length);
				commPort.BaseStream.Flush();
			}
		}

		internal void SendAckNak(AckNakReasons reason)
		{
			switch(reason)
			{	
				case AckNakReasons.Ok:
					WriteCommand(ssiACK);
					break;
				case AckNakReasons.NakChecksum:
					WriteCommand(ssiNAK_Cksum);
					break;
				case AckNakReasons.NakCancel:
					WriteCommand(ssiNAK_Cancel);
					break;
			}
		}

		internal virtual bool OnRxPacket(byte[] rxBuf, int msglen)
		{
			bool bReturn = true;

			if (opMode == OpModes.Standard)
			{
				lastOp = rxBuf[1];

				// Process the Ack or Nak
				if (rxBuf[1] == SSI_OP_ACK)
				{
					respOp = rxBuf[1];
					haveResp.Set();
				}
				else if (rxBuf[1] == SSI_OP_NAK)
				{
					respOp = rxBuf[1];
					nakReason = rxBuf[4];
					haveResp.Set();
				}
				else
				{
					bReturn = false;
				}
			}
			else
			{
				lastOp = (byte)(rxBuf[5] & 0x7F);
				lastAckNak = rxBuf[6];
				haveAckNak.Set();
			}

			return bReturn;
		}

		internal enum OpModes {
			Standard,
			Bootloader,
			Reboot,
		};

		private bool IdleTooLong() {
			// DateTime ticks are 100 ns, so 1,250,000 ticks is 125 ms.
			const long MinGapTicks = 1250000; // 125 msec
			return (DateTime.Now.Ticks - lastRxTime) > MinGapTicks;
		}

		private void commPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
		{
			SerialPort sp = sender as SerialPort;
			if (sp == null)
				return;

            // EnSuRe that We reset the RxState to idle if required
            if (!isRxIdle && IdleTooLong()) {
                isRxIdle = needSTX = true;
            }

			while (sp.IsOpen && (sp.BytesToRead > 0)) {

				int nRxByte = sp.ReadByte();

				if (isRxIdle) {
					if (opMode == OpModes.Bootloader)
					{
						if (needSTX)
						{
							if (nRxByte == 0x02)
							{
								// STX is simply a frame start indicator, not scanned so
								// throw it away...  could add to received buffer, but could also
								// cause endless timeout if don't complete reception...
							    needSTX = false;
							}
						}
						else
						{
							// should have len here
							isRxIdle = false;
							rxLen = nRxByte + 2;
							rxIndex = 0;
							// drop through to store it...
						}
					}
					else if (opMode == OpModes.Reboot)
					{
						lastAckNak = (byte) nRxByte;
						opMode = OpModes.Standard;
						haveAckNak.Set();
					}
					else
					{
						// should have len here
						rxLen = nRxByte + 2;
						isRxIdle = false;
						rxIndex = 0;
						// drop through to store it...
					}
				}

				// first check if you are a junk frame...
				if (!isRxIdle && rxLen < 6) // no commands should be less than 6 bytes
				{
					// bad command ignore...  look for new STX...
					isRxIdle = needSTX = true;
				}

				if (!isRxIdle) {
				  rxBuf[rxIndex++] = (byte) nRxByte;
				  if (rxIndex == rxLen) {
				    // a complete packet has been received
				    // validate the packet before doing anything
				    ushort chksum = 0;
				    for (int dex = 0; dex < rxLen - 2; dex ++)
				      chksum += rxBuf[dex];

				    chksum = (ushort)(-chksum);
				    ushort chkrx = (ushort)((rxBuf[rxLen-2] << 8) | (rxBuf[rxLen-1]));

				    if (chkrx == chksum)
				    {
				      OnRxPacket(rxBuf, rxLen - 2);
				      // a good one was received so reset receive counter to 0
				      rxResendCount = 0;
				        
				    } else if ((opMode == OpModes.Standard) &&
				        (rxBuf[1] != SSI_OP_ACK) &&
				        (rxBuf[1] != SSI_OP_NAK))
				    {
				      // The same limit applies as in WaitForAck: at most two checksum NAKs, and
				      // the counter resets on any good packet.
				      if (++rxResendCount < 3)
				      SendAckNak(AckNakReasons.NakChecksum);
				    }
				    isRxIdle = needSTX = true;
				  }
				}
            }
            // Stamped after every burst, so IdleTooLong measures the gap since the last received
            // data.
            lastRxTime = DateTime.Now.Ticks;
		}
    }
}
