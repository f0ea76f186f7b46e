/*
 * Talks to a device over a serial port through CSerialPort: Connect opens the port and counts the
 * link as up only if a revision query gets a reply, and AutoConnect steps through one port, baud,
 * data-bit, parity and stop-bit combination per call. Text commands are sent with a leading '#'
 * and a trailing carriage return, and the reply is collected by polling the port.
 * FlashDeviceInternal turns each line of a text file into a binary record and sends it, waiting
 * for an ACK after each. The constructor subscribes On_DataReceived to the port, and
 * On_DataReceived passes received text on through the public DataReceived event. Every synchronous
 * exchange removes that handler first and adds it back afterwards, so On_DataReceived is not
 * subscribed while the reply is being read. Many of the image, window and camera members return
 * fixed values without touching the port.
 */
using System;
using System.Drawing;
using System.IO;
using System.Drawing.Imaging;
using System.Windows.Forms;
using System.Threading;
using System.Runtime.InteropServices;
using System.Text;

namespace MelleRen
{
	/// <summary>
	/// Fixed COM class ID; with ClassInterfaceType.None, COM clients reach the object only through
	/// the interfaces it implements, such as IDevice.
	/// </summary>
	[Guid("849BE147-F1D2-4901-A4B8-3533D2F464D0")]
	[ClassInterface(ClassInterfaceType.None)]
	public class CJTIProtocol : IDevice
	{
		public enum ParityType
		{
			Parity_NONE = 0,
			Parity_ODD = 1,
			Parity_EVEN = 2,
			Parity_MARK = 3,
			Parity_SPACE= 4, 
			/// <summary>
			/// Equals 5, the count of the values above.
			/// </summary>
			NUM_PARITYS
		};

		public enum BaudRateType
		{
			Baud_115200 = 0,
			Baud_57600  = 1, 
			Baud_38400	= 2,
			Baud_19200	= 3,
			Baud_9600	= 4,
			Baud_4800	= 5,
			Baud_2400	= 6,
			Baud_1200	= 7,
			Baud_600	= 8,
			Baud_300	= 9,
			/// <summary>
			/// Equals 10, the count of the values above.
			/// </summary>
			NUM_BAUD_RATES
		};

		/// <summary>
		/// Buffer sizes in bytes: TWO_K is used for the port itself and TEN_K for the reply buffer
		/// in SendMenuCmd.
		/// </summary>
		private enum SerialPortBufSize
		{
			TWO_K		= 2 * 1024,
			FIVE_K		= 5 * 1024,
			TEN_K		= 10* 1024,
			TWENTY_K	= 20* 1024,
			SIXTY_FOUR_K= 64* 1024,
			FIVE_HUNDRED_K=500* 1024
		};

		// Device Type
		private TDeviceType mType;

		// Serial Port
		protected CSerialPort mSerialPort;
		private const int TYPICAL_BAUD_MAX = 8;
		private const int HIGH_BAUD_MAX = 4;

		// String containing valid choices for baud rate, parity, data bits, and stop bits
		private string [] mBaudRates = {"921600", "460800", "230400", "115200", "57600", "38400", "19200", "9600"};
		/// <summary>
		/// The order of this array and the two below is the order AutoConnect tries them in, so
		/// NONE, 8 data bits and 1 stop bit come first.
		/// </summary>
		private string [] mParity = {"NONE", "ODD", "EVEN"};
		private int [] mDataBits = {8, 7};
		private int [] mStopBits = {1, 2};
		
		// Current port and comm port parameters

		private int m_nCurrentPort = -1;
		/// <summary>
		/// Set only by ParseConnectionString; -1 and ' ' are the values before any parse.
		/// </summary>
		private int m_nCurrentBaud = -1;
		private char m_chCurrentParity = ' ';
		private int m_nCurrentDataBits= -1;
		private int m_nCurrentStopBits = -1;

		// Auto-connect
		private int mAutoConnectPortIdx;
		/// <summary>
		/// These indices persist between AutoConnect calls, so each call tries the combination
		/// after the one that failed last.
		/// </summary>
		private int mAutoConnectParityIdx;
		private int mAutoConnectBaudIdx;
		private int mAutoConnectDataIdx;
		private int mAutoConnectStopIdx;

		/// <summary>
		/// Subscribes On_DataReceived exactly once here; every later removal in this class is
		/// paired with an add, which keeps it at one subscription.
		/// </summary>
		public CJTIProtocol(TDeviceType deviceType)
		{
			mType = deviceType;

			mSerialPort = new CSerialPort((int)SerialPortBufSize.TWO_K);
			// Device Communication delegates
			mSerialPort.DataReceived += new ICommEventHandler(On_DataReceived);

			// Auto-connect
			mAutoConnectPortIdx		= 0;
			mAutoConnectParityIdx	= 0;
			mAutoConnectDataIdx		= 0;
			mAutoConnectBaudIdx		= 0;
			mAutoConnectStopIdx		= 0;
			mAutoConnectBaudIdx		= 0;
		}

		/// <summary>
		/// Only 1 enables; any other value, such as 0, 2 or -1, sends the disable command.
		/// </summary>
		public bool EnableDataReceived(int enabled)
		{
			string	szResult = "";
			if (enabled == 1)
			{
				return mSerialPort.SendICommCommand(ICommCommand.ENABLE_DATA_RECEIVED, ref szResult);
			}
			return mSerialPort.SendICommCommand(ICommCommand.DISABLE_DATA_RECEIVED, ref szResult);
		}

		public event MelleRenEventHandler DataReceived;
		/// <summary>
		/// The null check skips raising the event when nobody has subscribed.
		/// </summary>
		protected void On_DataReceived(string strArgs)
		{
			if( DataReceived!=null )
				DataReceived(strArgs);
		}

		/// <summary>
		/// The reply counts as a connection only if it is longer than 2 characters. On a timeout,
		/// SendMenuCmd leaves results as "", so this returns false.
		/// </summary>
		bool isConnected()
		{
			string results = "";
			SendCommand("revsoft", ref results);
			if (results.Length > 2)
			{
				return true;
			}
			return false;
		}

		/// <summary>
		/// On success strResults is replaced by the connection string that worked. When Open fails,
		/// strResults keeps whatever Open wrote and the result is false.
		/// </summary>
		public bool Connect(string strParams, ref string strResults)
		{
			try
			{
				bool bRetVal = false;
				if (this.mSerialPort.Open(strParams, ref strResults))
				{
					if (isConnected())
					{
						strResults = strParams;
						bRetVal = true;
					}
					else
					{
						strResults = "connection fails";
						bRetVal = false;
					}
				}
				return bRetVal;
			}
			catch (Exception e)
			{
				strResults = "Exception: " + e.ToString();
				return false;
			}
		}

		/// <summary>
		/// Results is not written; the return value is CSerialPort.Close's result.
		/// </summary>
		public bool Disconnect(ref string Results)
		{
			return this.mSerialPort.Close();
		}

		/// <summary>
		/// Makes one connection attempt per call and leaves the indices pointing at the next
		/// combination. Baud changes fastest, then data bits, parity, stop bits and finally port,
		/// giving 8 × 2 × 3 × 2 = 96 tries per port. sParams lists port names separated by commas
		/// or spaces.
		/// </summary>
		public TAutoConnectState  AutoConnect(string sParams, ref string sResults)
		{
			string	sConnectionString = "";
			int	nBaudMax = mBaudRates.Length;

			try
			{
				// Commas and spaces both separate port names, and names are upper-cased, so
				// "com1,com2" tries COM1 and then COM2.
				sParams = sParams.Replace(',', ' ');
				sParams = sParams.ToUpper();
				string[] splitParams = sParams.Split(' ');

				try
				{
					// Builds "port,baud,parity,databits,stopbits" from the current indices, e.g.
					// "COM3,115200,NONE,8,1" on the first try. An index past the end of splitParams
					// throws, and the inner catch then goes back to the first port and falls
					// through to TRYAGAIN.
					sConnectionString = splitParams[mAutoConnectPortIdx] + "," + mBaudRates[mAutoConnectBaudIdx] +","+ mParity[mAutoConnectParityIdx] + "," + mDataBits[mAutoConnectDataIdx].ToString() + "," + mStopBits[mAutoConnectStopIdx];

					// On success the indices are not reset, so a later call starts from this same
					// working combination. sResults gets the string with spaces, e.g. "COM3 921600
					// NONE 8 1".
					if( Connect( sConnectionString, ref sResults) )
					{
						sResults = sResults.Replace(",", " ");
						return TAutoConnectState.AUTOCONNECT_COMPLETE;
					}
					else
					{
						//set new auto connect settings
						if(mAutoConnectBaudIdx < nBaudMax-1)
						{
							mAutoConnectBaudIdx++;
							return TAutoConnectState.AUTOCONNECT_TRYAGAIN;
						}
						else
						{
							// The baud list is exhausted, so it starts again and data bits step
							// on, like an odometer. For example, after COM3,9600,NONE,8,1 fails,
							// the next call tries COM3,921600,NONE,7,1.
							mAutoConnectBaudIdx = 0;

							if(mAutoConnectDataIdx < (mDataBits.Length - 1))
							{
								mAutoConnectDataIdx++;
								return TAutoConnectState.AUTOCONNECT_TRYAGAIN;
							}
							else
							{
								mAutoConnectDataIdx = 0;

								if(mAutoConnectParityIdx < mParity.Length - 1)
								{
									mAutoConnectParityIdx++;
									return TAutoConnectState.AUTOCONNECT_TRYAGAIN;
								}
								else
								{
									mAutoConnectParityIdx = 0;

									if(mAutoConnectStopIdx < mStopBits.Length - 1)
									{
										mAutoConnectStopIdx++;
										return TAutoConnectState.AUTOCONNECT_TRYAGAIN;
									}
									else
									{
										mAutoConnectStopIdx = 0;
										if(mAutoConnectPortIdx < splitParams.Length - 1)
										{
											mAutoConnectPortIdx++;
											return TAutoConnectState.AUTOCONNECT_TRYAGAIN;
										}
										else
										{
											// Every combination on every listed port has failed;
											// the other indices are already 0, so the next call
											// starts over from the first combination.
											mAutoConnectPortIdx = 0;
											return TAutoConnectState.AUTOCONNECT_FAILED;				
										}
									}
								}
							}
						}
					}

				}
				catch (Exception ex)
				{
					// sParams is a local copy, so the message goes no further and the caller gets
					// the fixed text below.
					sParams = ex.Message;
					mAutoConnectPortIdx = 0;
				}
			}
			catch(Exception e)
			{
				// Reached when sParams is null, because Replace throws; the null then concatenates
				// as an empty string.
				sResults = "Device AutoConnect Exception For: " + sParams + "\r\n" + e.Message;

				return TAutoConnectState.AUTOCONNECT_FAILED;
			}

			// Only reached when the inner catch swallowed an exception. The caller is told to try
			// again, from the first port.
			sResults = "AutoConnect Failed";
			return TAutoConnectState.AUTOCONNECT_TRYAGAIN;
		}

		/// <summary>
		/// sResults is also an input: "vision" is cleared and returns true with no port traffic.
		/// Otherwise the reply to "#revsoft\r" is returned in sResults.
		/// </summary>
		public bool GetVersion(ref string sResults)
		{
			try
			{
				if(sResults=="vision")
				{
					sResults = "";
					return true;
				}

				//check for Successful communication
				if(SendCommand("#revsoft", ref sResults))
					return true;
			}
			catch(Exception e)
			{
				sResults = "Exception: " + e.Message;
				return false;
			}

			return false;
		}

		public TDeviceType GetDeviceType()
		{
			return mType;
		}

		/// <summary>
		/// Writes strInput, then polls every 50 ms for up to nTimeOut/50 checks for the first byte.
		/// It then keeps reading while data arrives with gaps under 50 ms and decodes the bytes as
		/// ASCII. For example, 2000 ms gives 40 checks. A timeout under 50 gives 0 checks and
		/// returns false. With no reply or a closed port, strResult is left unchanged.
		/// </summary>
		private bool SendMenuCmd(string strInput, ref string strResult, int nTimeOut)
		{
			ASCIIEncoding encoding = new ASCIIEncoding();
			bool bRetVal = false;
			int nReadSoFar = 0;

			int	nStringLen = strInput.Length;

			byte[] nBuffer = new byte[(int)SerialPortBufSize.TEN_K];

			try
			{
				// Make sure Port is open
				//
				if (this.mSerialPort.IsOpen())
				{
					// This alias is used only for its CPortReadTimeout.
					CSerialPort pPort = this.mSerialPort;

					// Send command
					//
					this.mSerialPort.Write(strInput);

					// Wait for response
					//
					int nPollsToWait = nTimeOut/50;
					int i = 0;
					while(i++<nPollsToWait && this.mSerialPort.BytesToRead() == 0)
					{
						Thread.Sleep(50);
					}

					// If got a response, read it
					if(i<nPollsToWait)
					{
						// Each pass reads exactly the count BytesToRead reported, then waits 50
						// ms; the first quiet interval ends the reply.
						int nNumAvailable = this.mSerialPort.BytesToRead();
		
						// read as long as there is data to read
						while (nNumAvailable > 0)
						{
							//Read the data
							this.mSerialPort.Read(ref nBuffer, nReadSoFar, nNumAvailable, pPort.CPortReadTimeout);

							//Increment the num read so far
							nReadSoFar += nNumAvailable;

							// Wait for all data to arrive
							Thread.Sleep(50);

							// See if more data is available
							nNumAvailable = this.mSerialPort.BytesToRead();
						}
						bRetVal = true;
						strResult = encoding.GetString(nBuffer, 0, nReadSoFar);
					}
				}

				// Return status of command
				return bRetVal;
			}
			catch(Exception e)
			{
				strResult = "Send Menu Command Exception: " + e.Message;
				return false;
			}
		}

		/// <summary>
		/// The command text goes unchanged to CHHPProtocol.ConvertStringToByteArray, which produces
		/// the bytes written. A timeout of -1 means no reply is read, so the result only reflects
		/// whether the port was open.
		/// </summary>
		public bool Trigger()
		{
			string strCommand = "#TRGON\\0d";
			string strResults = "";
			
			return SendBytesToDevice(strCommand, -1, ref strResults);
		}

		public bool UnTrigger()
		{
			string strCommand = "#TRGOFF\\0d";
			string strResults = "";
			
			return SendBytesToDevice(strCommand, -1, ref strResults);
		}

		/// <summary>
		/// lTimeout is cast to int, so 0 means no reply is read and the call succeeds whenever the
		/// port is open. When the send or the reply fails, the matching off command is sent.
		/// </summary>
		public bool TriggerAndWait(UInt64 lTimeout, ref string strResults)
		{
			try
			{
				string strCommand = "#TRGON\\0d";
			
				// Send command
				bool bSuccess = SendBytesToDevice(strCommand, (int)lTimeout, ref strResults);

				if (!bSuccess)
					UnTrigger();
					
				return bSuccess;
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// The '#' is added only when it is not already the first character: "revsoft" becomes
		/// "#revsoft\r", "#help" becomes "#help\r", and "" becomes "#\r". SendMenuCmd catches its
		/// own exceptions, so the handler is always added back.
		/// </summary>
		public bool SendCommand(string sCommand, int nTimeoutInMs, ref string sResults)
		{
			// Turn off OnData processing

			mSerialPort.DataReceived -= new ICommEventHandler(On_DataReceived);
			if (sCommand.IndexOf('#') != 0)
			{
				sCommand = "#" + sCommand;
			}
			sCommand += "\r";
			// Send command
			bool bSuccess = SendMenuCmd(sCommand, ref sResults, nTimeoutInMs);

			mSerialPort.DataReceived += new ICommEventHandler(On_DataReceived);
            
			return bSuccess;
		}

		/// <summary>
		/// Same as the overload above with a fixed 2000 ms timeout, which is 40 polls.
		/// </summary>
		public bool SendCommand(string sCommand, ref string sResults)
		{
			mSerialPort.DataReceived -= new ICommEventHandler(On_DataReceived);
			if (sCommand.IndexOf('#') != 0)
			{
				sCommand = "#" + sCommand;
			}
			sCommand += "\r";
			bool bSuccess =SendMenuCmd(sCommand, ref sResults, 2000);

			mSerialPort.DataReceived += new ICommEventHandler(On_DataReceived);
            
			return bSuccess;
		}

        /// <summary>
        /// With a closed port nothing is written and the result is false. A timeout of 0 or less
        /// returns true right after the write. Otherwise up to 1000 characters of reply are read
        /// into sResults, and success means Read returned more than 0.
        /// </summary>
        public bool SendBytesToDevice(string sCommand, int nTimeoutInMs, ref string sResults)
		{
			// Is the port open?
			if( mSerialPort.IsOpen() )
			{
				// Send command
				bool bSuccess = true;

				byte[] aCmd = CHHPProtocol.ConvertStringToByteArray(sCommand, false);

				mSerialPort.Write(aCmd, 0, aCmd.Length);	
				
				//Did we require a response to the command
				if(nTimeoutInMs > 0)
				{
					mSerialPort.DataReceived -= new ICommEventHandler(On_DataReceived);

					int nResult = mSerialPort.Read(ref sResults, 0, 1000, nTimeoutInMs);
					if (nResult > 0) 
						bSuccess = true;
					else
						bSuccess = false;

					mSerialPort.DataReceived += new ICommEventHandler(On_DataReceived);
				}

				return bSuccess;	
			}

			return false;
		}

		/// <summary>
		/// Expects exactly five fields, e.g. "COM3,9600,NONE,8,1" gives port 3 (the first three
		/// characters are dropped), baud 9600, parity 'N', 8 and 1. A bad field returns false, but
		/// fields assigned before it keep their new values.
		/// </summary>
		private bool ParseConnectionString(string sParams)
		{
			string[]	sArray;

			try
			{
				sParams = sParams.Replace(',', ' ');
				sParams = sParams.ToUpper();
				sArray = sParams.Split(' ');

				if (sArray.Length != 5)
				{
					return false;
				}

				m_nCurrentPort		= System.Convert.ToInt32( sArray[0].Remove(0,3) );
				m_nCurrentBaud		= System.Convert.ToInt32(sArray[1]);
				m_chCurrentParity	= sArray[2][0];
				m_nCurrentDataBits	= System.Convert.ToInt32(sArray[3]);
				m_nCurrentStopBits	= System.Convert.ToInt32(sArray[4]);

				return true;
			}
			catch
			{
				return false;
			}
		}
		
		public void dummyFunc1(int n)
		{
			// This is needed to handle the weirdness with the FlashDeviceDlg.
			// The demo test program always calls the version of this with SetRange
			// and SetPos as the callbacks, but in the library we were originally
			// designed to take a progress bar as the callback.  Because I don't
			// want the demo test program to have to include System::Windows::Forms,
			// we're leaving SetRange and SetPos as the callbacks.  Because there's
			// this little problem.
		}

		public void dummyFunc2(int a, int b)
		{
			// See above comment
		}
		
		/// <summary>
		/// ASCII ACK and NAK control codes; in the upload, any first reply byte other than ACK
		/// counts as a failed record.
		/// </summary>
		private const byte ACK_CHAR = 0x06;
		private const byte NAK_CHAR = 0x15;
        /// <summary>
        /// A record is sent at most RETRIES + 1 = 4 times before the upload fails.
        /// </summary>
        private const int  RETRIES  = 3;

		/// <summary>
		/// Needs an open port. It sends "#DOWNLDS\r", requires ACK as the first byte of the first
		/// reply within 5 s, and then sends one record per file line. Progress goes to the two
		/// callbacks when both are non-null, otherwise to the ProgressBar. After success it writes
		/// "#", closes the port and blocks for about 10 s in total.
		/// </summary>
		public bool FlashDeviceInternal(string strPort, string sFilename, ref string sResults, ref ProgressBar progress, SetRange pSetRangeCB, SetPos pSetPosCB)
		{
			StreamReader sr = null;
			try
			{
				string sFileLine = "";
				bool bRetVal = false;

				if(!this.mSerialPort.IsOpen())
				{
					sResults = "Port not open";
					return false;
				}

				CSerialPort pPort = this.mSerialPort;

				int nProgressPos = 0;
				sr = new StreamReader(new FileStream(sFilename, FileMode.Open, FileAccess.Read));
				if(sr == null)
				{
					sResults = "Error in reading file";
					bRetVal = false;
				}
				else
				{
					FileInfo fInfo = new FileInfo(sFilename);
					byte[] pszRetMsg = new byte[300];
					byte[] pBuffer = new byte[100];

					// Initialize the progress bar
					if (pSetRangeCB != null && pSetPosCB != null)
					{
						pSetRangeCB(0, (int)fInfo.Length);
						pSetPosCB(0);
					}
					else
					{
						progress.Maximum = (int)(fInfo.Length);
						progress.Minimum = 0;
						progress.Value = 0;
						progress.Step = 1;
					}

					// Turn off OnData processing
					this.mSerialPort.DataReceived -= new ICommEventHandler(On_DataReceived);

					this.mSerialPort.Write("#DOWNLDS\r");

					// Only the first chunk that arrives within 5000 ms is read; its first byte
					// alone decides.
					int nStartTime = Environment.TickCount;
					int nBytesToRead = 0;
					bool bGotAck = false;

					// Wait for ACK data
					while ((Environment.TickCount - nStartTime) < 5000)
					{
						nBytesToRead = this.mSerialPort.BytesToRead();

						if(nBytesToRead > 0)
						{
							this.mSerialPort.Read(ref pszRetMsg, 0, nBytesToRead, pPort.CPortReadTimeout);
							if(pszRetMsg[0] == ACK_CHAR)
							{
								bGotAck = true;
							}
							break;
						}
					}

					// Return if an error occurred
					if (!bGotAck)
					{
						sResults = "Got " + CISCPProtocol.byteToAscii(ref pszRetMsg, 0, nBytesToRead) + ". No ack received from device\r\n";
						this.mSerialPort.DataReceived += new ICommEventHandler(this.On_DataReceived);
						return false;
					}
					else
					{
						// Update the progress bar
						if (pSetPosCB != null)
							pSetPosCB(nProgressPos++);
						else
							progress.PerformStep();
					}

					int nTotalDownloaded = 0;
					int nRetries = 0;
					// ReadLine returns null for an empty file, and the Length check below then
					// throws into the catch, which reports it.
					sFileLine = sr.ReadLine();

					// The loop ends at an empty line, or when ReadLine returns null after an ACK.
					while(sFileLine.Length > 0)
					{
						// The first two characters are copied as they are, the next two hex digits
						// give the data length N, and N hex pairs follow. A line whose characters
						// 2–3 are "03" sends 6 bytes. Since N ≤ 255, 3 + N fits in the 300-byte
						// buffer.
						byte[] sFileInBytes = CISCPProtocol.StrToByteArray(sFileLine);

						pszRetMsg[0] = sFileInBytes[0];
						pszRetMsg[1] = sFileInBytes[1];
						pszRetMsg[2] = (byte)((NibbleToByte(sFileInBytes[2])<<4) + NibbleToByte(sFileInBytes[3])); 
						
						int nDataLength = (int)pszRetMsg[2];
						for(int i=0;i<nDataLength;i++)
							pszRetMsg[3+i] = (byte)((NibbleToByte(sFileInBytes[4+i*2])<<4) + NibbleToByte(sFileInBytes[5+i*2]));

						this.mSerialPort.Write(pszRetMsg, 0, 3 + nDataLength);

						// Progress counts characters per line, not bytes sent, and a resend adds
						// the line again, so the total can pass the file length; the clamp below
						// handles that.
						nTotalDownloaded += sFileLine.Length;

						// Wait for ack or nak
						pBuffer[0] = 0;

						// Waits up to 1000 ms in 10 ms steps for any reply. pBuffer[0] was zeroed
						// just before, so a timeout reads as not-ACK.
						nStartTime = Environment.TickCount;
						while((Environment.TickCount - nStartTime) < 1000)
						{
							nBytesToRead = this.mSerialPort.BytesToRead();

							if(nBytesToRead > 0)
								break;

							Thread.Sleep(10);
						}

						this.mSerialPort.Read(ref pBuffer, 0, nBytesToRead, pPort.CPortReadTimeout);

						// Only an ACK moves on to the next line and resets the retry count.
						if(pBuffer[0] == ACK_CHAR)
						{	// ok
							sFileLine = sr.ReadLine();
							nRetries = 0;
						}
						else
						{
							// no ack: a NAK or a timeout, the record is sent again
							if(nRetries >= RETRIES)
							{
								// nRetries counts resends of the current line; a fourth non-ACK
								// reply for it ends the upload.
								sResults = "Got 0x" + pBuffer[0] + " len ( " + nBytesToRead  + "). Device firmware uploading failed";
								this.mSerialPort.DataReceived += new ICommEventHandler(this.On_DataReceived);

								// Update the progress bar
								if (progress != null)
									progress.Value = 0;
								else if (pSetPosCB != null)
									pSetPosCB(0);

								return false;
							}

							nRetries++;
							continue;
						}

						//Update the progress bar
						if (nTotalDownloaded > (int)fInfo.Length)
						{
							if (pSetPosCB != null)
								pSetPosCB((int)fInfo.Length);
							else
								progress.Value = progress.Maximum;
						}
						else
						{
							if (pSetPosCB != null)
								pSetPosCB(nTotalDownloaded);
							else
								progress.Value = nTotalDownloaded;
						}

						// Upload also ends at end of file.
						if (sFileLine == null)
							break;
					}

					// After the last record the progress is set to the full file length, whatever
					// the count reached.
					if (pSetPosCB != null)
						pSetPosCB((int)fInfo.Length);
					else
						progress.Value = progress.Maximum;

					this.mSerialPort.DataReceived += new ICommEventHandler(this.On_DataReceived);

					sResults = "Device firmware uploading succeed";
					bRetVal = true;

					String strResults = "";
					this.mSerialPort.SendICommCommand(ICommCommand.GET_COMM_SETTINGS, ref strResults);

					try
					{
						// Errors here are swallowed; the caller still gets true.
						System.Threading.Thread.Sleep(1000);
						mSerialPort.Write("#");
						this.mSerialPort.Close();
					}
					catch
					{
						//Port will close when device resets
					}

					//Should not return control until the device resets
					System.Threading.Thread.Sleep(9000);
				}

				return bRetVal;
			}
			catch(Exception e)
			{
				sResults = "Exception: " + e.Message;
				// OnData processing back on, once, wherever the exception came
				this.mSerialPort.DataReceived -= new ICommEventHandler(this.On_DataReceived);
				this.mSerialPort.DataReceived += new ICommEventHandler(this.On_DataReceived);
				return false;
			}
			finally
			{
				// Runs on every path, including the early returns, and closes the reader together
				// with its FileStream.
				if (sr != null)
					sr.Close();
			}
		}

		/// <summary>
		/// The unmanaged pointers become delegates only when both are non-zero; otherwise a new
		/// ProgressBar that is never shown receives the updates.
		/// </summary>
		public virtual bool FlashDevice(string strPort, string sFilename, bool isRom, ref string sResults, IntPtr pSetRangeCB, IntPtr pSetPosCB)
		{
			ProgressBar progress = new ProgressBar();

			SetPos pSetPos = null;
			SetRange pSetRange = null;
			if (!pSetRangeCB.Equals(IntPtr.Zero) && !pSetPosCB.Equals(IntPtr.Zero))
			{
				pSetRange = (SetRange)Marshal.GetDelegateForFunctionPointer(pSetRangeCB, typeof(SetRange));
				pSetPos = (SetPos)Marshal.GetDelegateForFunctionPointer(pSetPosCB, typeof(SetPos));
			}

			bool bRet = this.FlashDeviceInternal(strPort, sFilename, ref sResults, ref progress, pSetRange, pSetPos);
          
			return bRet;
		}

		
		public virtual bool LoadSecurityFirmware(string strPort, string sFilename, ref string sResults, IntPtr pSetRangeCB, IntPtr pSetPosCB)
		{
			return false;
		}

		/*
		Convert an individual byte into a nibble
		*/
		private static byte NibbleToByte(byte nNibble)
		{
			// OR-ing 0x20 turns 'A'–'F' into 'a'–'f' and leaves '0'–'9' unchanged, since they
			// already have that bit. For example, 'B' (0x42) becomes 'b' and gives 11, and '7'
			// gives 7. Any other character gives 0.
			int iRetVal = 0;
			int iVal = (int) nNibble;
			
			//Convert to lower case
			iVal |= 0x20;

			if(iVal >= '0' && iVal <= '9')
			{
				iRetVal = iVal - '0';

			}
			else if ( iVal >= 'a' && iVal <= 'f')
			{
				iRetVal = iVal - 'a' + 10;
			}

			return (byte)iRetVal;
		}

		private void ReadBuffer(ref byte[] data, int nBytesToRead, int nTimeout)
		{
			//NOTE:: nBytesToRead should be less than maximum buffer size.

			// Start out at the beginning of the buffer
			int offset = 0;

			// Check for data
			int nBytesAvailable = this.mSerialPort.BytesToRead();

			//How many to read now
			int nCurrToRead	 = (nBytesToRead < nBytesAvailable)? nBytesToRead : nBytesAvailable;
			int nRemainToRead = nBytesToRead;//keep track of how many btyes left to read

			// nTimeout bounds the whole loop and is also passed to each Read.
			int currTicks = Environment.TickCount;

			if(this.mSerialPort.IsOpen())
			{
				while ((nBytesAvailable > 0) && (Environment.TickCount - currTicks < nTimeout))	
				{
					//If we are reading all data
					if(nCurrToRead > 0)
					{
						//Read data to data in buffer
						this.mSerialPort.Read(ref data, offset, nCurrToRead, nTimeout);
					}
					else
					{	//If we're just going to write out data as available
						
						//Read data to data in buffer
						this.mSerialPort.Read(ref data, offset, nBytesAvailable, nTimeout);
					}
					//Increment the num read so far
					offset += nBytesAvailable;

					//reduce the number we left to read
					nRemainToRead -= nBytesAvailable;

					if(nRemainToRead < 0)
						break;

					System.Threading.Thread.Sleep(50);
					nBytesAvailable = this.mSerialPort.BytesToRead();

					nCurrToRead = (nRemainToRead < nBytesAvailable)? nRemainToRead : nBytesAvailable;										
				}
			}
		}

		public bool GetAllSettings(ref string sResults)
		{
			try
			{
				// SendMenuCmd is called directly here, so the handler removal is done by hand
				// rather than through SendCommand.
				mSerialPort.DataReceived -= new ICommEventHandler(On_DataReceived);
				// Check for Successful communication
				bool bSuccess = SendMenuCmd("#help\r", ref sResults,5000);
				mSerialPort.DataReceived  += new ICommEventHandler(On_DataReceived);

				if(bSuccess)
				{
					// Each bare CR becomes CRLF, e.g. "a\rb" becomes "a\r\nb", so the text breaks
					// lines where Windows controls expect.
					sResults = sResults.Replace("\r", "\r\n");
				}

				return bSuccess;
			}
			catch(Exception e)
			{
				sResults = "Exception: " + e.Message;
				return false;
			}
		}

		// Implement some of functions
		public virtual bool GetImage(IntPtr imageData, int nInputBuffer, out int nNumberRead,  TImageType imageType, bool bIsInverted, int nPictureID, ref string sResults, IntPtr pSetRange, IntPtr pSetPos)
		{
			nNumberRead = 0;
			return false;
		}

		public virtual bool GetImage(ref Image bmData, TImageType imageType, bool bIsInverted, int nPictureID, IntPtr pSetRange, IntPtr pSetPos)
		{
			return false;
		}

		/// <summary>
		/// XORs every byte of the range except the last and compares the result with the last byte.
		/// Bytes 01 02 03 with nCount 3 give 01^02 = 03, which is true. With nCount 1 a byte is
		/// compared with itself, which is true. An index outside the buffer gives false.
		/// </summary>
		private bool ComputeLRC(byte[] nBuffer, int nOffset, int nCount)
		{
			try
			{
				byte nLRC = nBuffer[nOffset];

				for (int i = nOffset + 1; i < nOffset + nCount - 1; i++)
				{
					nLRC ^= nBuffer[i];
				}

				return (nLRC == nBuffer[nOffset + nCount - 1]);
			}
			catch (IndexOutOfRangeException)
			{
				return false;
			}
		}
		
		private void TimerElapsed(object sender, EventArgs e)
		{
			
		}

		//========================================
		// Revision Numbers
		//========================================
		public bool GetMelleRenRevision(ref string strRevision)
		{
			// Comes from CMelleRenRevision alone, with no port traffic; always returns true.
			strRevision = CMelleRenRevision.GetRevision();
			return true;
		}

		/// <summary>
		/// Sends "#JDKPRIV1!\r" through SendCommand. Success only means some reply arrived; its
		/// content is not checked.
		/// </summary>
		protected bool EnterCustomDefaultMode()
		{
			bool bRetVal = false;

			try
			{
				string sResults = "";

				// Check for Successful communication
				if(SendCommand("JDKPRIV1!", 2000, ref sResults))
				{
					bRetVal = true;
				}

				return bRetVal;
			}
			catch
			{
				return bRetVal;
			}
		}

		/// <summary>
		/// Drops one trailing '.' or '!' and then makes sure the command ends in '@'. For example,
		/// "ABC!" is sent as "#ABC@\r" and "ABC@" stays as it is.
		/// </summary>
		private bool SendPrvCmd(string cmd)
		{
			bool bRetVal = false;

			try
			{
				string sResults = "";

				if(cmd.EndsWith(".") || cmd.EndsWith("!") )
				{
					cmd = cmd.Remove(cmd.Length - 1, 1);
				}

				if(!cmd.EndsWith("@"))
				{
					cmd += "@";
				}

				// Check for Successful communication
				if(SendCommand(cmd, 5000, ref sResults))
				{
					bRetVal = true;
				}

				return bRetVal;
			}
			catch
			{
				return bRetVal;
			}
		}

		/// <summary>
		/// strCmd must hold at least one comma. Every field, the first included, is sent through
		/// SendPrvCmd between the enter and exit commands, and the result is that of the exit
		/// command. The progress range is fields + 4: 2 for entering, 1 per field and 2 for
		/// exiting. For example, "A,B,C" gives range 7 and positions 0, 2, 3, 4, 5, 7.
		/// </summary>
		public virtual bool LoadCustomDefaultCmd(string strCmd, IntPtr pSetRangeCB, IntPtr pSetPosCB)
		{
			
			try
			{
                bool	bRetVal = false;
				string[] pszArray = strCmd.Split(',');

				//make sure there is a command
				if(pszArray.Length < 2)
				{
					return bRetVal;
				}

				int currPos = 0;
				SetRange pSetRange = null;
				SetPos pSetPos = null;
				if (!pSetRangeCB.Equals(IntPtr.Zero) && !pSetPosCB.Equals(IntPtr.Zero))
				{
					pSetRange = (SetRange)Marshal.GetDelegateForFunctionPointer(pSetRangeCB, typeof(SetRange));
					pSetRange(0, pszArray.Length + 4);
					pSetPos = (SetPos)Marshal.GetDelegateForFunctionPointer(pSetPosCB, typeof(SetPos));
					pSetPos(currPos);
				}

				if(EnterCustomDefaultMode())
				{
					currPos += 2;
					if (pSetPos != null)
						pSetPos(currPos);

					for(int nx = 0; nx < pszArray.Length; nx++)
					{
						currPos++;
						// The first failed field aborts the load, after leaving custom default
						// mode.
						if(!SendPrvCmd(pszArray[nx]))
						{
							ExitCustomDefaultMode();
							return bRetVal;
						}

						// Update the progress bar
						if (pSetPos != null)
                            pSetPos(currPos);
					}

					bRetVal = ExitCustomDefaultMode();

					currPos += 2;
					if (pSetPos != null)
						pSetPos(currPos);   
				}

				return bRetVal;
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// Sends "#JDKPRIV0!\r"; as with entering, any reply counts as success.
		/// </summary>
		private bool ExitCustomDefaultMode()
		{
			bool bRetVal = false;

			try
			{
				string sResults = "";

				// Check for Successful communication
				if(SendCommand("JDKPRIV0!", 2000, ref sResults))
				{
					bRetVal = true;
				}

				return bRetVal;
			}
			catch
			{
				return bRetVal;
			}
		}

		public bool VerifyHistogram(string pszFileName)
		{
			return true;
		}

		/// <summary>
		/// A closed port returns 0, the same as a read that got nothing.
		/// </summary>
		public int ReadBytesFromDevice(IntPtr nData, int nOffset, int nCount, int nReadTimeoutInMs)
		{
			if (this.mSerialPort.IsOpen())
			{
				int nRead = this.mSerialPort.Read(nData, nOffset, nCount, nReadTimeoutInMs);
				return nRead;
			}

			return 0;
		}

		public int BytesToRead()
		{
			if (this.mSerialPort.IsOpen())
			{
				return this.mSerialPort.BytesToRead();
			}
			return 0;
		}

		/// <summary>
		/// Both buffers are cleared only when the port is open; otherwise nothing happens.
		/// </summary>
		public void FlushBuffer()
		{
			if (this.mSerialPort.IsOpen())
			{
				this.mSerialPort.FlushRxBuffer();
				this.mSerialPort.FlushTxBuffer();
			}
		}			

		public bool GetImageSize(ref int width, ref int height)
		{
			width = height = 0;
			return false;
		}

		public bool SetupBarcodeWindow(Int32 nWindow, Int32 nLeft, Int32 nTop, Int32 nWidth, Int32 nHeight)
		{
			return false;		
		}

		public bool SetupExposureWindow(Int32 nExpWin, Int32 nLeft, Int32 nTop, Int32 nRight, Int32 nBottom, bool bRam)
		{
			return false;
		}

		public bool SendTubeLibraryToImager(ref Int32[] pROIRect, Int32 nTotalTubeNum, ref Int32[][] pTubeFeatures, string[] TubeName, Int32 nHighExposureValue, Int32 nLowExposureValue, Int32 nTolerancePixel)
		{
			return false;
		}

		public bool InitializeCamera()
		{
			return true;
		}

		public bool TakePicture(Int32 nMode, int nExpNumber, bool bLight)
		{
			return false;
		}

		// bLowExposure only a concern when IMAGE_TUBEPROCRESULT is specified.
		public bool LoadImage(byte[] nImageData, Int32 nInputBuffer, TImageType imageType, bool bLowExposure, ref string sResults, IntPtr pSetRange, IntPtr pSetPos)
		{
			return false;
		}

		public bool GetImage(IntPtr nImageData, Int32 nInputBuffer, out Int32 nNumberRead, TImageType imageType, string strShipCommand, ref string sResults, IntPtr pSetRange, IntPtr pSetPos)
		{
			nNumberRead = 0;
			return false;
		}

		public bool GetImage(IntPtr nImageData, Int32 nInputBuffer, out Int32 nNumberRead, ref ImageInfo pImageInfo, ref string sResults, IntPtr pSetRange, IntPtr pSetPos)
		{
			nNumberRead = 0;
			return false;
		}
		#region SCP 0.2 Functions

		public bool SetupBarcodeWindow(Int32 nDecMode, Int32 nLeft, Int32 nTop, Int32 nRight, Int32 nBottom, bool bRam)
		{
			return true;
		}

		public bool GetBarcodeWindow(ref Int32 nDecMode, ref Int32 nLeft, ref Int32 nTop, ref Int32 nRight, ref Int32 nBottom, bool bRam)
		{
			return false;
		}

		public bool GetExposureWindow(ref Int32 nExpWin, ref Int32 nLeft, ref Int32 nTop, ref Int32 nRight, ref Int32 nBottom, bool bRam)
		{
			return false;
		}

		public bool SetupScenarioWindows(Int32 nSceneID, Int32 nWinWidth, Int32 nWinHeight, Int32 nLeft, Int32 nTop, 
										 Int32 nRows, Int32 nColumns, Int32 nSpaceX, Int32 nSpaceY, bool bEnabled)
		{
			return false;
		}

		public bool GetScenarioWindows(ref string strSceneWindows)
		{
			return false;
		}

		#endregion

		public bool IntermecIscpSetBaudRate(Int32 nBaudRate)
		{
			return false;
		}
	}
}
