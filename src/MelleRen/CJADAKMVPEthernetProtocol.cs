/*
 * Drives an Ethernet imaging device through a native ASCII-socket SDK: it connects, sends text
 * commands, triggers reads, moves images and firmware, and sets decode and exposure windows. A 50
 * ms timer polls the socket for unsolicited bytes and raises DataReceived. Calls that exchange
 * data with the device take one shared mutex, so a poll cannot consume bytes that belong to a
 * command's reply. A handle of 0 means there is no connection, and Connect must set a real handle
 * before commands can reach the device. Image width and height are read once from the device and
 * cached, then reused for buffer sizes, progress ranges and full-frame window resets.
 */
using System;
using System.Runtime.InteropServices;
using System.IO;
using System.Text;
using System.Drawing;
using System.Threading;
using System.Timers;

namespace MelleRen
{
	/// <summary>
	/// Each instance owns one SDK socket handle, one polling timer and one mutex. Public methods
	/// report the outcome as a bool, and many also return a message through a ref string instead of
	/// throwing.
	/// </summary>
	public class CJADAKMVPEthernetProtocol: EthernetIDevice
	{
		///File name of the SDK dll.
		const string DLLNAME = "MVPSdkAsciiSocket.dll";

		/// <summary>
		/// generic windows handle to the device, returned from the SDK connect() call
		/// </summary>
        protected UInt32 m_jdkSocketHandle;

		/// <summary>
		/// Set only by ParseConnectionString; -1 until a port has been parsed.
		/// </summary>
		protected int m_nCurrentPort = -1;
		protected string m_strCurrentIpAddr = "";
		/// <summary>
		/// Holds "ip,port" as the SDK echoed it back after the last successful Connect.
		/// </summary>
		protected string m_strConnectionSettings = "";

		/// <summary>
		/// Fixed at construction and only handed back by GetDeviceType.
		/// </summary>
		private TDeviceType mType;
		/// <summary>
		/// Taken by the timer callback and by every call that reads or writes the socket through
		/// the SDK, so a poll and a command never overlap.
		/// </summary>
		private Mutex mDataReceivedMutex;
		/// <summary>
		/// Its Elapsed handler runs on a thread-pool thread, so On_DataReceived runs on a different
		/// thread from the caller. The shared mutex is what keeps the two apart.
		/// </summary>
		protected System.Timers.Timer myTimer;
		/// <summary>
		/// -1 means the size has not been read yet; GetImageSize fills this and nImageHeight.
		/// </summary>
		private int nImageWidth;
		private int nImageHeight;

		/// SDk function to find devices on the ethernet subnet that this code is running on.
		[DllImport(DLLNAME, EntryPoint="JdkSdkMVPFindDevices", CallingConvention = CallingConvention.Cdecl)]
		static extern Int32 JdkSdkMVPFindDevices(out Int32 nNumDevices, StringBuilder deviceInfo);

		///This connects to an ethernet device using the ip address and port as the parameter.
		[DllImport(DLLNAME, EntryPoint="JdkSdkMVPConnect", CallingConvention = CallingConvention.Cdecl)]		
		protected static extern UInt32 JdkSdkMVPConnect(IntPtr pParams, UInt32 nTimeoutMsecs);

		///This is low level SDK call to disconnect from a socket
		[DllImport(DLLNAME, EntryPoint="JdkSdkMVPDisconnect", CallingConvention = CallingConvention.Cdecl)]		
		static extern int JdkSdkMVPDisconnect(UInt32 nHandle);

		///This is low level SDK call to send an ascii command to the device.
		[DllImport(DLLNAME, EntryPoint="JdkSdkMVPSendCommand", CallingConvention = CallingConvention.Cdecl)]
		static extern int JdkSdkMVPSendCommand(UInt32 nHandle, byte[] pszCmd, int nTimeoutMsecs, byte[] pszResponse, int nMaxResponseLen, out int pnResponseLen);

		///Sends raw bytes to the device.
		[DllImport(DLLNAME, EntryPoint="JdkSdkMVPSendBytesToDevice", CallingConvention = CallingConvention.Cdecl)]
		static extern int JdkSdkMVPSendBytesToDevice(UInt32 nHandle, byte[] pInput, int nByteCount, int nTimeoutMsecs);

		///Turns the trigger on.
		[DllImport(DLLNAME, EntryPoint="JdkSdkMVPTriggerOn", CallingConvention = CallingConvention.Cdecl)]
		static extern int JdkSdkMVPTriggerOn(UInt32 nHandle);

		///Turns the trigger off.
		[DllImport(DLLNAME, EntryPoint="JdkSdkMVPTriggerOff", CallingConvention = CallingConvention.Cdecl)]
		static extern int JdkSdkMVPTriggerOff(UInt32 nHandle);

		///Checks whether the device is connected.
		[DllImport(DLLNAME, EntryPoint="JdkSdkMVPIsConnected", CallingConvention = CallingConvention.Cdecl)]
		protected static extern int JdkSdkMVPIsConnected(UInt32 nHandle, int nTimeoutMsecs);

		///Sends data and waits until the given response is received.
		[DllImport(DLLNAME, EntryPoint="JdkSdkMVPSendDataAndWaitForResponse", CallingConvention = CallingConvention.Cdecl)]
		static extern int JdkSdkMVPSendDataAndWaitForResponse(UInt32 nHandle, byte[] pszCmd, string pszWaitResponse, int nTimeoutMsecs, byte[] pszResponse, int nMaxResponseLen, out int pnResponseLen);

		///Triggers the device and waits for the result.
		[DllImport(DLLNAME, EntryPoint="JdkSdkMVPTriggerAndWait", CallingConvention = CallingConvention.Cdecl)]
		static extern int JdkSdkMVPTriggerAndWait(UInt32 nHandle, byte[] pResultBuffer, int nBufferSize, out int pnResultLen, int nTimeoutMsecs);

		///Retrieves an image from the device.
		[DllImport(DLLNAME, EntryPoint="JdkSdkMVPGetImage", CallingConvention = CallingConvention.Cdecl)]
		static extern int JdkSdkMVPGetImage(UInt32 nHandle, ref ImageInfo pImgInfo, IntPtr pResultBuffer, int nBufferSize, out int pnResultLen, IntPtr pSetPosCB);

		///Reads the firmware version of the device.
		[DllImport(DLLNAME, EntryPoint="JdkSdkMVPGetFirmwareVersion", CallingConvention = CallingConvention.Cdecl)]
		static extern int JdkSdkMVPGetFirmwareVersion(UInt32 nHandle, string pszVersionBuffer, int nBufferSize, int nTimeoutMsecs);

		///Loads a firmware file into the device.
		[DllImport(DLLNAME, EntryPoint="JdkSdkMVPLoadFirmware", CallingConvention = CallingConvention.Cdecl)]
		static extern int JdkSdkMVPLoadFirmware(UInt32 nHandle, string pszFilename, char chIsRom, IntPtr pSetPosCB);

		///Loads an image into the device.
		[DllImport(DLLNAME, EntryPoint="JdkSdkMVPLoadImage", CallingConvention = CallingConvention.Cdecl)]
		static extern int JdkSdkMVPLoadImage(UInt32 nHandle, int nPictureId, string strCmd, byte[] pImageBuffer, UInt32 nBufferSize, IntPtr pSetPosCB);

		///Low level call to open an ethernet channel.
		[DllImport(DLLNAME, EntryPoint="JdkCommOpenEthernet", CallingConvention = CallingConvention.Cdecl)]
		protected static extern UInt32 JdkCommOpenEthernet(IntPtr pDriverInfo);

		///Low level call to close an ethernet channel.
		[DllImport(DLLNAME, EntryPoint="JdkCommCloseEthernet", CallingConvention = CallingConvention.Cdecl)]
		static extern byte JdkCommCloseEthernet(UInt32 nHandle);

		///Low level call to read from an ethernet channel.
		[DllImport(DLLNAME, EntryPoint="JdkCommReadEthernet", CallingConvention = CallingConvention.Cdecl)]
		protected static extern UInt32 JdkCommReadEthernet(UInt32 nHandle, byte[] pInBuffer, UInt32 nBytesRequested, UInt32 nTimeoutMsec);

		///Low level call to get the number of bytes waiting on an ethernet channel.
		[DllImport(DLLNAME, EntryPoint="JdkCommGetDataAvailableCountEthernet", CallingConvention = CallingConvention.Cdecl)]
		protected static extern UInt32 JdkCommGetDataAvailableCountEthernet(UInt32 nHandle);

		///Low level call to flush an ethernet channel.
		[DllImport(DLLNAME, EntryPoint="JdkCommFlushEthernet", CallingConvention = CallingConvention.Cdecl)]
		protected static extern byte JdkCommFlushEthernet(UInt32 nHandle, UInt32 nTimeoutMsec);

		public CJADAKMVPEthernetProtocol(TDeviceType deviceType)
		{
			mType = deviceType;
			mDataReceivedMutex = new Mutex();
			myTimer = new System.Timers.Timer();
			// Polling starts here, before any connection exists; On_DataReceived does nothing
			// while the handle is 0.
			myTimer.Elapsed += new ElapsedEventHandler(On_DataReceived);
			myTimer.Interval = 50;
			myTimer.Enabled = true;
			nImageWidth = -1;
			nImageHeight = -1;
		}

		///Raised when unsolicited data arrives from the device.
		public event MelleRenEventHandler DataReceived;

		/// <summary>
		/// An argument of 1 starts polling and any other value stops it. It always returns true,
		/// and an exception from the timer is ignored.
		/// </summary>
		public bool EnableDataReceived(int enabled)
		{
			// Taken so the timer is not switched in the middle of a poll.
			mDataReceivedMutex.WaitOne();
			try
			{
				if (enabled == 1)
				{
					myTimer.Enabled = true;
					myTimer.Start();
				}
				else
				{
					myTimer.Enabled = false;
					myTimer.Stop();
				}
			}
			catch (Exception)
			{
			}
			mDataReceivedMutex.ReleaseMutex();
			return true;
		}

		/// <summary>
		/// Asks the SDK how many bytes are waiting and reads exactly that many with a 200 ms
		/// timeout. It converts them with the ALL_NONPRINTABLE_TO_HEX_EXCEPT_CR format and hands
		/// the string to DataReceived.
		/// </summary>
		protected void On_DataReceived(object sender, ElapsedEventArgs e)
		{
			mDataReceivedMutex.WaitOne();
			try
			{
				// Nothing is read unless someone listens, so with no subscriber the bytes stay
				// queued for a later command or read.
				if (DataReceived != null && m_jdkSocketHandle != 0)
				{
					int nCount = (int)JdkCommGetDataAvailableCountEthernet(m_jdkSocketHandle);
					if (nCount > 0)
					{
						byte[] buffer = new byte[nCount];
						// Only the count actually read is converted, so a short read leaves the
						// tail of the buffer out.
						nCount = (int)JdkCommReadEthernet(m_jdkSocketHandle, buffer, (UInt32)nCount, 200);
						string strData = DraviLix.MelleRenUtil.ByteArrayToString(buffer, nCount, DraviLix.MelleRenUtil.BYTE_ARRAY_TO_STRING_FORMAT.ALL_NONPRINTABLE_TO_HEX_EXCEPT_CR);
						DataReceived(strData);
					}
				}
			}
			catch
			{
			}
			mDataReceivedMutex.ReleaseMutex();
		}

		/// <summary>
		/// Expects the IP and port as two tokens, joined by one comma or one space. The port must
		/// fit in 16 bits, so a value over 65535 throws and ends in the outer catch as
		/// "Exception:&lt;message&gt;". On success the port text is in strResults and polling is
		/// restarted.
		/// </summary>
		public bool Connect(string strParams, ref string strResults)
		{
			try
			{
				// The old connection is closed first, and Connect goes on only when Disconnect
				// reports success.
				if (!Disconnect(ref strResults))
				{
					return false;
				}

				strParams = strParams.Replace(',', ' ');
				strParams = strParams.ToUpper();
				// Splitting on one space means doubled separators, such as ", ", yield empty
				// tokens, and then the count of two fails.
				string[] parts = strParams.Split(new char[] { ' ' });
				if (parts.Length != 2)
				{
					strResults = "Invalid Connections Paramaters";
					return false;
				}

				SocketConfig config = new SocketConfig();
				config.nType = SocketType.TCP_CLIENT;
				config.strIpAddr = parts[0];
				config.nPort = Convert.ToUInt16(parts[1]);

				// The SDK takes the config by pointer, so it is copied to unmanaged memory here
				// and freed after the call whether the connect succeeded or not.
				IntPtr pConfig = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(SocketConfig)));
				Marshal.StructureToPtr(config, pConfig, false);

				m_jdkSocketHandle = 0;
				// Held during the connect so a timer poll cannot read the handle while it is being
				// replaced.
				mDataReceivedMutex.WaitOne();
				try
				{
					// The timeout is 5000 ms; a return of 0 means no connection.
					m_jdkSocketHandle = JdkSdkMVPConnect(pConfig, 5000);
					// Read back after the call so the stored settings show what the SDK left in
					// the struct.
					config = (SocketConfig)Marshal.PtrToStructure(pConfig, typeof(SocketConfig));
				}
				catch (Exception ex)
				{
					strResults = ex.Message;
				}
				mDataReceivedMutex.ReleaseMutex();
				Marshal.FreeHGlobal(pConfig);

				if (m_jdkSocketHandle == 0)
				{
					// This replaces any exception message set just above.
					strResults = "handle null";
					return false;
				}

				m_strConnectionSettings = config.strIpAddr + "," + config.nPort;
				strResults = m_strConnectionSettings;
				myTimer.Start();
				return true;
			}
			catch (Exception ex)
			{
				strResults = "Exception:" + ex.Message;
				return false;
			}
		}

		/// <summary>
		/// Always clears the handle and stops polling, even if the SDK call fails. Returns true
		/// only when the SDK returns 1. The socket is closed under the mutex, so a poll never
		/// reads from it while it closes.
		/// </summary>
		public bool Disconnect(ref string Results)
		{
			mDataReceivedMutex.WaitOne();
			try
			{
				int nResult = JdkSdkMVPDisconnect(m_jdkSocketHandle);
				m_jdkSocketHandle = 0;
				myTimer.Stop();
				return nResult == 1;
			}
			finally
			{
				mDataReceivedMutex.ReleaseMutex();
			}
		}

		/// <summary>
		/// Passes the caller's buffer straight to the SDK and returns its device count; the
		/// buffer's capacity must be enough for the SDK's text.
		/// </summary>
		public int FindDevices(StringBuilder deviceInfo)
		{
			int nNumDevices;
			JdkSdkMVPFindDevices(out nNumDevices, deviceInfo);
			return nNumDevices;
		}

		/// <summary>
		/// Applies the same two-token rule as Connect but only stores the results in
		/// m_strCurrentIpAddr and m_nCurrentPort, without connecting. A port that does not fit in
		/// 16 bits, or an empty port, gives false.
		/// </summary>
		protected bool ParseConnectionString(string sParams)
		{
			try
			{
				sParams = sParams.Replace(',', ' ');
				sParams = sParams.ToUpper();
				string[] parts = sParams.Split(new char[] { ' ' });
				if (parts.Length != 2)
				{
					return false;
				}
				m_strCurrentIpAddr = parts[0];
				m_nCurrentPort = Convert.ToUInt16(parts[1]);
				return true;
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// The SDK lists devices separated by '|', and each device has '@'-separated fields in the
		/// order IP, MAC, port. Only the first device is used, and it needs at least three fields.
		/// The ref outputs are left unchanged when nothing is found.
		/// </summary>
		public bool FindFirstDevice(ref string strIP, ref string strMac, ref string strPort)
		{
			StringBuilder deviceInfo = new StringBuilder(4096);
			bool bFound = false;
			try
			{
				char[] deviceSeparator = new char[] { '|' };
				char[] fieldSeparator = new char[] { '@' };
				int nNumDevices;
				JdkSdkMVPFindDevices(out nNumDevices, deviceInfo);
				if (nNumDevices > 0)
				{
					string[] devices = deviceInfo.ToString().Split(deviceSeparator);
					string[] fields = devices[0].Split(fieldSeparator);
					if (fields.Length >= 3)
					{
						strIP = fields[0];
						strPort = fields[2];
						strMac = fields[1];
						bFound = true;
					}
				}
			}
			catch
			{
			}
			return bFound;
		}

		/// <summary>
		/// Connects to the first discovered device, building the "ip,port" string that Connect
		/// parses. sParams is not read, and any failure gives AUTOCONNECT_FAILED.
		/// </summary>
		public TAutoConnectState AutoConnect(string sParams, ref string sResults)
		{
			try
			{
				string strIP = "";
				string strMac = "";
				string strPort = "";
				if (FindFirstDevice(ref strIP, ref strMac, ref strPort))
				{
					string strConnect = strIP + "," + strPort;
					if (Connect(strConnect, ref sResults))
					{
						return TAutoConnectState.AUTOCONNECT_COMPLETE;
					}
				}
			}
			catch (Exception ex)
			{
				sResults = ex.Message;
			}
			return TAutoConnectState.AUTOCONNECT_FAILED;
		}

		public bool GetVersion(ref string sResults)
		{
			try
			{
				// When the caller passes "vision", this returns true with an empty result and
				// sends nothing to the device.
				if (sResults == "vision")
				{
					sResults = "";
					return true;
				}
				// REVSOFT is sent with a 1000 ms timeout; on success sResults holds the device's
				// reply as is.
				if (SendCommand("REVSOFT", 1000, ref sResults))
				{
					return true;
				}
				sResults = "Get Device Version Failed:" + sResults;
				return false;
			}
			catch (Exception ex)
			{
				sResults = "Get Device Version Exception:" + ex.Message;
				return false;
			}
		}

		public TDeviceType GetDeviceType()
		{
			return mType;
		}

		/// <summary>
		/// Trigger and UnTrigger do not take the mutex or check the handle; the SDK's return of 1
		/// means success.
		/// </summary>
		public bool Trigger()
		{
			return JdkSdkMVPTriggerOn(m_jdkSocketHandle) == 1;
		}

		/// <summary>
		/// lTimeout is narrowed to int for the SDK, so values above int.MaxValue wrap. The reply
		/// bytes are decoded as ASCII, and strResults stays unchanged when the device returns no
		/// bytes.
		/// </summary>
		public bool TriggerAndWait(ulong lTimeout, ref string strResults)
		{
			try
			{
				int nResultLen = 0;
				byte[] response = new byte[DraviLix.MelleRenUtil.DEVICE_RESPONSE_BUFFER_LEN];
				ASCIIEncoding encoding = new ASCIIEncoding();
				mDataReceivedMutex.WaitOne();
				try
				{
					if (m_jdkSocketHandle != 0)
					{
						int nResult = JdkSdkMVPTriggerAndWait(m_jdkSocketHandle, response, response.Length, out nResultLen, (int)lTimeout);
						if (nResult == 1)
						{
							if (nResultLen > 0)
							{
								strResults = encoding.GetString(response, 0, nResultLen);
							}
							// The success path releases the mutex here and returns, so the release
							// below runs only on the failure paths.
							mDataReceivedMutex.ReleaseMutex();
							return true;
						}
					}
				}
				catch (Exception ex)
				{
					strResults = ex.Message;
				}
				mDataReceivedMutex.ReleaseMutex();
				return false;
			}
			catch
			{
				return false;
			}
		}

		public bool UnTrigger()
		{
			return JdkSdkMVPTriggerOff(m_jdkSocketHandle) == 1;
		}

		/// <summary>
		/// The command text goes through CHHPProtocol.ConvertStringToByteArray with true before it
		/// is sent. Any nonzero SDK result fills sResults with the reply, converted with
		/// ONLY_REPLACE_NUL. Only a result of exactly 1 counts as success.
		/// </summary>
		public bool SendCommand(string sCommand, int nTimeoutInMs, ref string sResults)
		{
			int nResponseLen;
			int nResult;
			byte[] response = new byte[DraviLix.MelleRenUtil.DEVICE_RESPONSE_BUFFER_LEN];
			mDataReceivedMutex.WaitOne();
			try
			{
				nResult = JdkSdkMVPSendCommand(m_jdkSocketHandle, CHHPProtocol.ConvertStringToByteArray(sCommand, true), nTimeoutInMs, response, response.Length, out nResponseLen);
				if (nResult != 0)
				{
					sResults = DraviLix.MelleRenUtil.ByteArrayToString(response, nResponseLen, DraviLix.MelleRenUtil.BYTE_ARRAY_TO_STRING_FORMAT.ONLY_REPLACE_NUL);
				}
				else
				{
					sResults = "";
				}
			}
			catch (Exception ex)
			{
				nResult = 0;
				sResults = ex.Message;
			}
			mDataReceivedMutex.ReleaseMutex();
			return nResult == 1;
		}

		/// <summary>
		/// With a positive timeout the SDK sends the bytes and collects the reply up to "\r\n#",
		/// and the call succeeds when any reply bytes came back. With 0 or less the bytes are sent
		/// once without the mutex and without waiting, and the call succeeds when the SDK reports a
		/// positive count sent.
		/// </summary>
		public bool SendBytesToDevice(string sCommand, int nTimeoutInMs, ref string sResults)
		{
			int nResponseLen;
			byte[] response = new byte[DraviLix.MelleRenUtil.DEVICE_RESPONSE_BUFFER_LEN];
			ASCIIEncoding encoding = new ASCIIEncoding();
			byte[] command = CHHPProtocol.ConvertStringToByteArray(sCommand, true);

			if (nTimeoutInMs > 0)
			{
				mDataReceivedMutex.WaitOne();
				try
				{
					JdkSdkMVPSendDataAndWaitForResponse(m_jdkSocketHandle, command, "\r\n#", nTimeoutInMs, response, response.Length, out nResponseLen);
				}
				catch (Exception ex)
				{
					// nResponseLen is an out argument, so it has to be given a value here before
					// it is tested below.
					nResponseLen = 0;
					sResults = ex.Message;
				}
				mDataReceivedMutex.ReleaseMutex();
				if (nResponseLen > 0)
				{
					// The reply is decoded as ASCII, unlike SendCommand, which uses the
					// NUL-replacing conversion.
					sResults = encoding.GetString(response, 0, nResponseLen);
					return true;
				}
				return false;
			}

			int nSent = JdkSdkMVPSendBytesToDevice(m_jdkSocketHandle, command, command.Length, nTimeoutInMs);
			return nSent > 0;
		}

		/// <summary>
		/// The progress callback is first told the range 0–100; pSetPos goes to the SDK, which
		/// reports load progress through it. strPort is not read.
		/// </summary>
		public bool FlashDevice(string strPort, string sFilename, bool isRom, ref string sResults, IntPtr pSetRange, IntPtr pSetPos)
		{
			try
			{
				bool bSuccess = false;
				int nResult = 0;
				char chIsRom = isRom ? '!' : '.'; // "." for RAM, and "!" for ROM
				if (!pSetRange.Equals(IntPtr.Zero))
				{
					SetRange setRange = (SetRange)Marshal.GetDelegateForFunctionPointer(pSetRange, typeof(SetRange));
					setRange(0, 100);
				}
				mDataReceivedMutex.WaitOne();
				try
				{
					nResult = JdkSdkMVPLoadFirmware(m_jdkSocketHandle, sFilename, chIsRom, pSetPos);
				}
				catch (Exception ex)
				{
					sResults = ex.Message;
				}
				mDataReceivedMutex.ReleaseMutex();
				if (nResult == 1)
				{
					// After a successful load the connection is closed and sResults is
					// overwritten, so the result of Disconnect is not passed on.
					Disconnect(ref sResults);
					sResults = "Flash succeed. Please wait 30 seconds to reconnect";
					bSuccess = true;
				}
				else
				{
					sResults = "Flash failed";
				}
				return bSuccess;
			}
			catch (Exception ex)
			{
				sResults = "Exception: " + ex.Message;
				return false;
			}
		}

		/// <summary>
		/// Returns false without contacting the device.
		/// </summary>
		public bool LoadSecurityFirmware(string strPort, string sFilename, ref string sResults, IntPtr pSetRangeCB, IntPtr pSetPosCB)
		{
			return false;
		}

		/// <summary>
		/// Sends HELP with a 5000 ms timeout and puts a line break after each ';', so "A1;B2;"
		/// becomes "A1;\r\nB2;\r\n".
		/// </summary>
		public bool GetAllSettings(ref string strResults)
		{
			try
			{
				if (SendCommand("HELP", 5000, ref strResults))
				{
					strResults = strResults.Replace(";", ";\r\n");
					return true;
				}
				strResults = "Get Settings Failed:" + strResults;
				return false;
			}
			catch (Exception ex)
			{
				strResults = "Get Settings Exception:" + ex.Message;
				return false;
			}
		}

		/// <summary>
		/// Sizes an unmanaged buffer from the cached image size, fills it through the nPictureID
		/// overload and decodes the bytes with Image.FromStream. bmData is set only when the read
		/// succeeds.
		/// </summary>
		public bool GetImage(ref Image bmData, TImageType imageType, bool bIsInverted, int nPictureID, IntPtr pSetRange, IntPtr pSetPos)
		{
			IntPtr pBuffer = IntPtr.Zero;
			try
			{
				int nNumberRead = 0;
				string strResults = "";
				// Fetched lazily. If the query fails, both fields can stay at -1, and the size
				// below becomes (-1)(-1)+10240 = 10241 bytes.
				if (nImageWidth < 0 || nImageHeight < 0)
				{
					GetImageSize(ref nImageWidth, ref nImageHeight);
				}
				// The size is one byte per pixel plus 10240 bytes of slack; for 640×480 that is
				// 307200+10240 = 317440. With BITMAP24bpp it is three bytes per pixel:
				// 921600+10240 = 931840.
				int nBufferSize = nImageWidth * nImageHeight + 10240;
				if (imageType == TImageType.BITMAP24bpp)
				{
					nBufferSize = nImageWidth * nImageHeight * 3 + 10240;
				}
				pBuffer = Marshal.AllocHGlobal(nBufferSize);
				bool bSuccess = GetImage(pBuffer, nBufferSize, out nNumberRead, imageType, bIsInverted, nPictureID, ref strResults, pSetRange, pSetPos);
				if (bSuccess)
				{
					byte[] imageBytes = new byte[nNumberRead];
					Marshal.Copy(pBuffer, imageBytes, 0, nNumberRead);
					MemoryStream stream = new MemoryStream(imageBytes, 0, nNumberRead);
					bmData = Image.FromStream(stream);
				}
				// The unmanaged buffer is released whether or not the read succeeded, and by the
				// catch when the bytes do not decode.
				Marshal.FreeHGlobal(pBuffer);
				return bSuccess;
			}
			catch
			{
				// Also runs when the decode throws after the free above succeeded, and when the
				// buffer allocation itself failed, in which case pBuffer is still IntPtr.Zero.
				Marshal.FreeHGlobal(pBuffer);
				return false;
			}
		}

		/// <summary>
		/// Fills the caller's unmanaged buffer of nInputBuffer bytes and sets nNumberRead to the
		/// count the SDK reports. sResults gets the numeric SDK result appended, for example "1Get
		/// image successfully" when it started empty.
		/// </summary>
		public bool GetImage(IntPtr nImageData, int nInputBuffer, out int nNumberRead, TImageType imageType, bool bIsInverted, int nPictureID, ref string sResults, IntPtr pSetRange, IntPtr pSetPos)
		{
			try
			{
				bool bSuccess = false;
				nNumberRead = 0;
				ImageInfo imageInfo = new ImageInfo();
				imageInfo.bAcquireImage = 0;
				imageInfo.bInvert = bIsInverted ? 1 : 0;
				imageInfo.bXmodem = 0;
				imageInfo.nImageID = -1;
				// Only 1 passes this test, and it sets image ID 1 with bXmodem on. A value of 2
				// sets bXmodem with ID -1. Any other value, such as -1, leaves ID -1 and bXmodem
				// off.
				if (nPictureID < 2 && nPictureID > 0)
				{
					imageInfo.nImageID = nPictureID;
					imageInfo.bXmodem = 1;
				}
				else if (nPictureID == 2)
				{
					imageInfo.bXmodem = 1;
				}

				SetRange setRange = null;
				if (!pSetRange.Equals(IntPtr.Zero))
				{
					setRange = (SetRange)Marshal.GetDelegateForFunctionPointer(pSetRange, typeof(SetRange));
					setRange(0, 100);
				}

				// Only BITMAP and JPEG are handled; any other type returns false before the device
				// is touched.
				if (imageType == TImageType.BITMAP)
				{
					imageInfo.nFormat = ImageFormat.JDK_BITMAP;
				}
				else if (imageType == TImageType.JPEG)
				{
					imageInfo.nFormat = ImageFormat.JDK_JPEG;
					if (setRange != null)
					{
						// For JPEG the progress range set to 0–100 above is narrowed to 0–20.
						setRange(0, 20);
					}
				}
				else
				{
					return false;
				}

				mDataReceivedMutex.WaitOne();
				int nResult = 0;
				try
				{
					nResult = JdkSdkMVPGetImage(m_jdkSocketHandle, ref imageInfo, nImageData, nInputBuffer, out nNumberRead, pSetPos);
				}
				catch (Exception ex)
				{
					sResults = ex.Message;
				}
				mDataReceivedMutex.ReleaseMutex();

				sResults = sResults + nResult;
				if (nResult == 1)
				{
					bSuccess = true;
					sResults = sResults + "Get image successfully";
				}
				return bSuccess;
			}
			catch (Exception ex)
			{
				nNumberRead = -1;
				sResults = sResults + ex.Message;
				return false;
			}
		}

		/// <summary>
		/// Returns the library revision from CMelleRenRevision and never fails.
		/// </summary>
		public bool GetMelleRenRevision(ref string strRevision)
		{
			strRevision = CMelleRenRevision.GetRevision();
			return true;
		}

		/// <summary>
		/// Returns false without contacting the device.
		/// </summary>
		public bool LoadCustomDefaultCmd(string strCmd, IntPtr pSetRangeCB, IntPtr pSetPosCB)
		{
			return false;
		}

		/// <summary>
		/// Snaps a mode-2 picture with exposure 1000 and no light, reads it back as a BITMAP with
		/// picture ID -1, and passes if IsBadImage says no. A failed step leaves bSuccess false,
		/// and an exception still returns whatever bSuccess held at that point.
		/// </summary>
		public bool VerifyHistogram(string pszFileNamePrefix)
		{
			bool bSuccess = false;
			try
			{
				Image image = null;
				bSuccess = TakePicture(2, 1000, false);
				if (bSuccess)
				{
					bSuccess = GetImage(ref image, TImageType.BITMAP, false, -1, IntPtr.Zero, IntPtr.Zero);
					if (bSuccess)
					{
						bSuccess = !DraviLix.MelleRenUtil.IsBadImage((Bitmap)image, pszFileNamePrefix);
						if (pszFileNamePrefix != "")
						{
							// The image is saved whether the check passed or not, as long as a
							// prefix is given.
							image.Save(pszFileNamePrefix + ".bmp");
						}
					}
				}
				return bSuccess;
			}
			catch
			{
				return bSuccess;
			}
		}

		/// <summary>
		/// Reads up to nCount bytes into nData at position nOffset and returns the count read in
		/// this call, not counting nOffset. The caller's buffer must hold nOffset+nCount bytes.
		/// </summary>
		public int ReadBytesFromDevice(IntPtr nData, int nOffset, int nCount, int nReadTimeoutInMs)
		{
			int nRead = 0;
			try
			{
				byte[] buffer = new byte[nCount];
				mDataReceivedMutex.WaitOne();
				try
				{
					if (nOffset == 0)
					{
						nRead = (int)JdkCommReadEthernet(m_jdkSocketHandle, buffer, (UInt32)nCount, (UInt32)nReadTimeoutInMs);
						// With no offset all nCount bytes are copied out even after a short read;
						// the bytes past nRead are zeros from the new buffer.
						Marshal.Copy(buffer, 0, nData, nCount);
					}
					else
					{
						// The first nOffset bytes are copied from nData so that writing back the
						// whole span keeps them. For example, with offset 4, count 8 and 5 bytes
						// read, bytes 0–3 stay, 4–8 are new, 9–11 are zero, and 12 bytes are
						// written back.
						byte[] combined = new byte[nCount + nOffset];
						Marshal.Copy(nData, combined, 0, nOffset);
						nRead = (int)JdkCommReadEthernet(m_jdkSocketHandle, buffer, (UInt32)nCount, (UInt32)nReadTimeoutInMs);
						if (nRead > 0)
						{
							Array.Copy(buffer, 0, combined, nOffset, nRead);
							Marshal.Copy(combined, 0, nData, nOffset + nCount);
						}
					}
				}
				catch (Exception)
				{
					nRead = 0;
				}
				mDataReceivedMutex.ReleaseMutex();
				return nRead;
			}
			catch
			{
				return nRead;
			}
		}

		/// <summary>
		/// This and FlushBuffer call the SDK without the mutex, so a timer poll can run at the same
		/// time.
		/// </summary>
		public int BytesToRead()
		{
			return (int)JdkCommGetDataAvailableCountEthernet(m_jdkSocketHandle);
		}

		public void FlushBuffer()
		{
			JdkCommFlushEthernet(m_jdkSocketHandle, 300);
		}

		/// <summary>
		/// Returns the index of the first ASCII digit, or -1 when there is none.
		/// </summary>
		private int FindFirstDigit(string strData)
		{
			for (int i = 0; i < strData.Length; i++)
			{
				char c = Convert.ToChar(strData.Substring(i, 1));
				if (c >= '0' && c <= '9')
				{
					return i;
				}
			}
			return -1;
		}

		/// <summary>
		/// Sends IMGMAXX and then IMGMAXY, taking each value from the first digit up to the first
		/// '\r'. For a reply "X1280\r" the start is 1, the end is 5, and the value is "1280". It
		/// returns true only when the height was parsed.
		/// </summary>
		public bool GetImageSize(ref int width, ref int height)
		{
			try
			{
				string strResponse = "";
				string strValue;
				bool bSuccess = false;
				if (m_jdkSocketHandle != 0 && SendCommand("IMGMAXX", 1000, ref strResponse))
				{
					int nStart = FindFirstDigit(strResponse);
					int nEnd;
					// The test needs a start above 0, so a reply that begins with a digit is not
					// parsed.
					if (nStart > 0)
					{
						nEnd = strResponse.IndexOf('\r');
						// If the reply has no '\r', IndexOf gives -1, Substring throws, and the
						// catch returns false without touching the cache.
						strValue = strResponse.Substring(nStart, nEnd - nStart);
						width = Convert.ToInt32(strValue);
					}
					strResponse = "";
					if (SendCommand("IMGMAXY", 1000, ref strResponse))
					{
						nStart = FindFirstDigit(strResponse);
						if (nStart > 0)
						{
							nEnd = strResponse.IndexOf('\r');
							strValue = strResponse.Substring(nStart, nEnd - nStart);
							height = Convert.ToInt32(strValue);
							bSuccess = true;
						}
					}
				}
				// The cache is written even when parsing failed, so it keeps whatever the ref
				// arguments held.
				nImageWidth = width;
				nImageHeight = height;
				return bSuccess;
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// Only windows 1 to 4 are accepted, and only while connected. The four values are
		/// formatted by JDKROI2String with true after "BARWN&lt;n&gt; ".
		/// </summary>
		public bool SetupBarcodeWindow(int nWindow, int nLeft, int nTop, int nWidth, int nHeight)
		{
			if (nWindow <= 0 || nWindow > 4)
			{
				return false;
			}
			if (m_jdkSocketHandle == 0)
			{
				return false;
			}
			int[] roi = new int[] { nLeft, nTop, nWidth, nHeight };
			string strResponse = "";
			string strCommand = "BARWN" + Convert.ToString(nWindow) + " " + DraviLix.MelleRenUtil.JDKROI2String(roi, true);
			return SendCommand(strCommand, 2000, ref strResponse);
		}

		/// <summary>
		/// Enables the exposure window and then sets X, width, Y and height. bRam picks the '!' or
		/// '.' suffix that ends each command. The width is right minus left and the height is
		/// bottom minus top, so left 10 and right 110 give "EXPROIW 100".
		/// </summary>
		public bool SetupExposureWindow(int nExpWin, int nLeft, int nTop, int nRight, int nBottom, bool bRam)
		{
			try
			{
				bool bSuccess = false;
				string strResponse = "";
				string strSuffix = bRam ? "!" : ".";
				string strCommand = "EXPROIE " + nExpWin + strSuffix;
				bSuccess = SendCommand(strCommand, 2000, ref strResponse);
				if (bSuccess)
				{
					if (nImageWidth < 0 || nImageHeight < 0)
					{
						GetImageSize(ref nImageWidth, ref nImageHeight);
					}
					// The test passes when either dimension is known, so one that is still -1 can
					// reach the bounds check.
					if (nImageWidth > 0 || nImageHeight > 0)
					{
						// A rectangle outside the image returns here after only the enable
						// command, and bSuccess is still true from that command.
						if (nLeft < 0 || nTop < 0 || nRight > nImageWidth || nBottom > nImageHeight)
						{
							return bSuccess;
						}
						// The window is first set to the full frame, 0 to size minus one, and the
						// results of these commands are ignored. The requested rectangle is then
						// applied, stopping at the first failure.
						strCommand = "EXPROIX 0" + strSuffix;
						SendCommand(strCommand, 2000, ref strResponse);
						strCommand = "EXPROIW " + (nImageWidth - 1) + strSuffix;
						SendCommand(strCommand, 2000, ref strResponse);
						strCommand = "EXPROIY 0" + strSuffix;
						SendCommand(strCommand, 2000, ref strResponse);
						strCommand = "EXPROIH " + (nImageHeight - 1) + strSuffix;
						SendCommand(strCommand, 2000, ref strResponse);
					}

					strCommand = "EXPROIX " + nLeft + strSuffix;
					bSuccess = SendCommand(strCommand, 2000, ref strResponse);
					if (bSuccess)
					{
						strCommand = "EXPROIW " + (nRight - nLeft) + strSuffix;
						bSuccess = SendCommand(strCommand, 2000, ref strResponse);
					}
					if (bSuccess)
					{
						strCommand = "EXPROIY " + nTop + strSuffix;
						bSuccess = SendCommand(strCommand, 2000, ref strResponse);
					}
					if (bSuccess)
					{
						strCommand = "EXPROIH " + (nBottom - nTop) + strSuffix;
						bSuccess = SendCommand(strCommand, 2000, ref strResponse);
					}
				}
				return bSuccess;
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// Sends the ROI, high and low exposure and tolerance, then the features and name of each
		/// tube, and finally the tube count. The two arrays must hold nTotalTubeNum entries. With a
		/// count of 0, or when any step fails, it sends "JTINUM 0." and returns that command's
		/// result.
		/// </summary>
		public bool SendTubeLibraryToImager(ref int[] pROIRect, int nTotalTubeNum, ref int[][] pTubeFeatures, string[] TubeName, int nHighExposureValue, int nLowExposureValue, int nTolerancePixel)
		{
			bool bSuccess = false;
			string strCommand;
			string strResponse = "";

			if (nTotalTubeNum != 0)
			{
				strCommand = "JTIROI " + DraviLix.MelleRenUtil.JDKROI2String(pROIRect, true);
				bSuccess = SendCommand(strCommand, 2000, ref strResponse);
				if (bSuccess)
				{
					strCommand = "JTIHEO " + nHighExposureValue;
					bSuccess = SendCommand(strCommand, 2000, ref strResponse);
				}
				if (bSuccess)
				{
					strCommand = "JTILEO " + nLowExposureValue;
					bSuccess = SendCommand(strCommand, 2000, ref strResponse);
				}
				if (bSuccess)
				{
					strCommand = "JTITOL " + nTolerancePixel;
					bSuccess = SendCommand(strCommand, 2000, ref strResponse);
				}
				if (bSuccess)
				{
					for (int i = 0; i < nTotalTubeNum; i++)
					{
						// The index becomes two digits: 7 gives "07" and 12 gives "12"; 123 gives
						// tens 12 and so "123".
						int nTens = i / 10;
						int nOnes = i % 10;
						strCommand = "JTIF" + Convert.ToString(nTens) + Convert.ToString(nOnes) + " " + DraviLix.MelleRenUtil.JDKFeatures2String(pTubeFeatures[i]);
						bSuccess = SendCommand(strCommand, 2000, ref strResponse);
						if (!bSuccess)
						{
							break;
						}
						strCommand = "JTIN" + Convert.ToString(nTens) + Convert.ToString(nOnes) + " " + TubeName[i];
						bSuccess = SendCommand(strCommand, 2000, ref strResponse);
						if (!bSuccess)
						{
							break;
						}
					}
				}
				if (bSuccess)
				{
					strCommand = "JTINUM " + nTotalTubeNum;
					bSuccess = SendCommand(strCommand, 2000, ref strResponse);
					return bSuccess;
				}
			}

			strCommand = "JTINUM 0.";
			bSuccess = SendCommand(strCommand, 2000, ref strResponse);
			return bSuccess;
		}

		public bool InitializeCamera()
		{
			return true;
		}

		/// <summary>
		/// Mode 2 reads the current exposure mode, sets it to 0 in RAM, snaps with the given
		/// exposure and the light flag, and then restores the old mode. Any other mode sends
		/// "IMGSNAP P=1". Only the snap's result is returned.
		/// </summary>
		public bool TakePicture(int nMode, int nExpNumber, bool bLight)
		{
			bool bSuccess = false;
			try
			{
				string strResponse = "";
				string strCommand;
				int nOldExpMode = -1;
				if (nMode == 2)
				{
					SendCommand("EXPMODE%", 1000, ref strResponse);
					if (strResponse.Contains("#"))
					{
						// The old mode is taken from after the first '#' up to the first '\r', for
						// example "#3\r" gives 3. A bad reply throws before "EXPMODE 0!" is sent,
						// so the mode is left as it was.
						int nStart = strResponse.IndexOf('#') + 1;
						int nEnd = strResponse.IndexOf('\r');
						strCommand = strResponse.Substring(nStart, nEnd - nStart);
						nOldExpMode = Convert.ToInt32(strCommand);
					}
					SendCommand("EXPMODE 0!", 1000, ref strResponse);
					if (bLight)
					{
						strCommand = "IMGSNAP P=2 E=" + nExpNumber.ToString() + " L=1";
					}
					else
					{
						strCommand = "IMGSNAP P=2 E=" + nExpNumber.ToString() + " L=0";
					}
					bSuccess = SendCommand(strCommand, 1000, ref strResponse);
					// The mode is restored only when one was parsed; otherwise the device stays in
					// mode 0.
					if (nOldExpMode >= 0)
					{
						strCommand = "EXPMODE " + nOldExpMode + "!";
						SendCommand(strCommand, 1000, ref strResponse);
					}
				}
				else
				{
					strCommand = "IMGSNAP P=1";
					bSuccess = SendCommand(strCommand, 1000, ref strResponse);
				}
				return bSuccess;
			}
			catch
			{
				return bSuccess;
			}
		}

		/// <summary>
		/// Picks the picture slot from the type and exposure: BITMAP uses 2 for low exposure and 3
		/// for high, and any other type uses 0 or 1. The bytes are passed to the SDK with no
		/// command string.
		/// </summary>
		public bool LoadImage(byte[] nImageData, int nInputBuffer, TImageType imageType, bool bLowExposure, ref string sResults, IntPtr pSetRange, IntPtr pSetPos)
		{
			bool bSuccess = false;
			try
			{
				int nPictureId;
				if (!pSetRange.Equals(IntPtr.Zero))
				{
					SetRange setRange = (SetRange)Marshal.GetDelegateForFunctionPointer(pSetRange, typeof(SetRange));
					setRange(0, 100);
				}
				if (imageType == TImageType.BITMAP)
				{
					nPictureId = bLowExposure ? 2 : 3;
				}
				else
				{
					nPictureId = bLowExposure ? 0 : 1;
				}

				int nResult = 0;
				mDataReceivedMutex.WaitOne();
				try
				{
					nResult = JdkSdkMVPLoadImage(m_jdkSocketHandle, nPictureId, null, nImageData, (UInt32)nInputBuffer, pSetPos);
				}
				catch (Exception ex)
				{
					sResults = ex.Message;
				}
				mDataReceivedMutex.ReleaseMutex();

				if (nResult == 1)
				{
					bSuccess = true;
					sResults = "Load image successfully";
				}
				else
				{
					sResults = "Load image fails";
				}
				return bSuccess;
			}
			catch
			{
				sResults = "Exception";
				return bSuccess;
			}
		}

		/// <summary>
		/// Uses an ImageInfo built by the caller, and the SDK may write back into it by ref.
		/// Progress starts at 0–50. For bitmaps it is widened to the image's share of the buffer in
		/// percent: 640×480 into a 614400-byte buffer gives 307200*100/614400 = 50.
		/// </summary>
		public bool GetImage(IntPtr nImageData, int nInputBuffer, out int nNumberRead, ref ImageInfo pImageInfo, ref string sResults, IntPtr pSetRange, IntPtr pSetPos)
		{
			bool bSuccess = false;
			nNumberRead = 0;
			int nRange = 100;
			try
			{
				SetRange setRange = null;
				if (!pSetRange.Equals(IntPtr.Zero))
				{
					setRange = (SetRange)Marshal.GetDelegateForFunctionPointer(pSetRange, typeof(SetRange));
					setRange(0, 50);
				}
				if (pImageInfo.nFormat == ImageFormat.JDK_BITMAP)
				{
					if (nImageWidth < 0 || nImageHeight < 0)
					{
						GetImageSize(ref nImageWidth, ref nImageHeight);
					}
					if (nImageWidth > 0 && nImageHeight > 0)
					{
						// An nInputBuffer of 0 throws DivideByZeroException here, and the catch
						// returns false with the message appended.
						nRange = nImageWidth * nImageHeight * 100 / nInputBuffer;
					}
					else
					{
						nRange = 100;
					}
					if (setRange != null)
					{
						setRange(0, nRange);
					}
				}

				mDataReceivedMutex.WaitOne();
				int nResult = 0;
				try
				{
					nResult = JdkSdkMVPGetImage(m_jdkSocketHandle, ref pImageInfo, nImageData, nInputBuffer, out nNumberRead, pSetPos);
				}
				catch (Exception ex)
				{
					sResults = ex.Message;
				}
				mDataReceivedMutex.ReleaseMutex();

				sResults = sResults + nResult;
				if (nResult == 1)
				{
					bSuccess = true;
					sResults = sResults + "Get image successfully";
				}
			}
			catch (Exception ex)
			{
				sResults = sResults + ex.Message;
			}
			return bSuccess;
		}

		/// <summary>
		/// Asks the SDK to fetch the image with strShipCommand, converted by
		/// ConvertStringToByteArray and read back as a string with Encoding.Default. BITMAP sets a
		/// progress range from the cached size. JPEG sets quality 75 and a range of 0–50. Any other
		/// type returns false.
		/// </summary>
		public bool GetImage(IntPtr nImageData, int nInputBuffer, out int nNumberRead, TImageType imageType, string strShipCommand, ref string sResults, IntPtr pSetRange, IntPtr pSetPos)
		{
			try
			{
				bool bSuccess = false;
				int nRange = 100;
				nNumberRead = 0;
				ImageInfo imageInfo = new ImageInfo();
				imageInfo.bAcquireImage = 0;

				SetRange setRange = null;
				if (!pSetRange.Equals(IntPtr.Zero))
				{
					setRange = (SetRange)Marshal.GetDelegateForFunctionPointer(pSetRange, typeof(SetRange));
				}

				if (imageType == TImageType.BITMAP)
				{
					if (nImageWidth < 0 || nImageHeight < 0)
					{
						GetImageSize(ref nImageWidth, ref nImageHeight);
					}
					if (nImageWidth > 0 && nImageHeight > 0)
					{
						nRange = nImageWidth * nImageHeight * 100 / nInputBuffer;
					}
					else
					{
						nRange = 100;
					}
					if (setRange != null)
					{
						setRange(0, nRange);
					}
				}
				else if (imageType == TImageType.JPEG)
				{
					imageInfo.nFormat = ImageFormat.JDK_JPEG;
					imageInfo.nJpegQuality = 75;
					if (setRange != null)
					{
						setRange(0, 50);
					}
				}
				else
				{
					return false;
				}

				imageInfo.bUseShipCommand = 1;
				imageInfo.strImageShipCommand = Encoding.Default.GetString(CHHPProtocol.ConvertStringToByteArray(strShipCommand, true));

				mDataReceivedMutex.WaitOne();
				int nResult = 0;
				try
				{
					nResult = JdkSdkMVPGetImage(m_jdkSocketHandle, ref imageInfo, nImageData, nInputBuffer, out nNumberRead, pSetPos);
				}
				catch (Exception ex)
				{
					sResults = ex.Message;
				}
				mDataReceivedMutex.ReleaseMutex();

				sResults = sResults + nResult;
				if (nResult == 1)
				{
					bSuccess = true;
					sResults = sResults + "Get image successfully";
				}
				return bSuccess;
			}
			catch (Exception ex)
			{
				nNumberRead = -1;
				sResults = sResults + ex.Message;
				return false;
			}
		}

		/// <summary>
		/// Works like SetupExposureWindow but with WINDEC commands that take right and bottom edges
		/// directly. The full-frame reset uses the image width and height themselves, not those
		/// sizes minus one, and it has no bounds check before the requested edges are sent.
		/// </summary>
		public bool SetupBarcodeWindow(int nDecMode, int nLeft, int nTop, int nRight, int nBottom, bool bRam)
		{
			try
			{
				bool bSuccess = false;
				string strResponse = "";
				string strSuffix = bRam ? "!" : ".";
				string strCommand = "WINDECE " + nDecMode + strSuffix;
				bSuccess = SendCommand(strCommand, 2000, ref strResponse);
				if (bSuccess)
				{
					if (nImageWidth < 0 || nImageHeight < 0)
					{
						GetImageSize(ref nImageWidth, ref nImageHeight);
					}
					if (nImageWidth > 0 || nImageHeight > 0)
					{
						strCommand = "WINDECL 0" + strSuffix;
						SendCommand(strCommand, 2000, ref strResponse);
						strCommand = "WINDECR " + nImageWidth + strSuffix;
						SendCommand(strCommand, 2000, ref strResponse);
						strCommand = "WINDECT 0" + strSuffix;
						SendCommand(strCommand, 2000, ref strResponse);
						strCommand = "WINDECB " + nImageHeight + strSuffix;
						SendCommand(strCommand, 2000, ref strResponse);
					}

					strCommand = "WINDECL " + nLeft + strSuffix;
					bSuccess = SendCommand(strCommand, 2000, ref strResponse);
					if (bSuccess)
					{
						strCommand = "WINDECR " + nRight + strSuffix;
						bSuccess = SendCommand(strCommand, 2000, ref strResponse);
					}
					if (bSuccess)
					{
						strCommand = "WINDECT " + nTop + strSuffix;
						bSuccess = SendCommand(strCommand, 2000, ref strResponse);
					}
					if (bSuccess)
					{
						strCommand = "WINDECB " + nBottom + strSuffix;
						bSuccess = SendCommand(strCommand, 2000, ref strResponse);
					}
				}
				return bSuccess;
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// Queries the decode mode and then the left, right, top and bottom edges, using '%' or '?'
		/// by bRam. Each value is read from the second character up to the first '\r'. Outputs set
		/// before a failing step keep their new values.
		/// </summary>
		public bool GetBarcodeWindow(ref int nDecMode, ref int nLeft, ref int nTop, ref int nRight, ref int nBottom, bool bRam)
		{
			try
			{
				bool bSuccess = false;
				string strResponse = "";
				string strSuffix = bRam ? "%" : "?";
				string strCommand;
				int nEnd;

				strCommand = "WINDECE" + strSuffix;
				bSuccess = SendCommand(strCommand, 1000, ref strResponse);
				if (bSuccess)
				{
					nEnd = strResponse.IndexOf('\r');
					nDecMode = Convert.ToInt32(strResponse.Substring(1, nEnd - 1));
					strCommand = "WINDECL" + strSuffix;
					bSuccess = SendCommand(strCommand, 1000, ref strResponse);
				}
				if (bSuccess)
				{
					nEnd = strResponse.IndexOf('\r');
					nLeft = Convert.ToInt32(strResponse.Substring(1, nEnd - 1));
					strCommand = "WINDECR" + strSuffix;
					bSuccess = SendCommand(strCommand, 1000, ref strResponse);
				}
				if (bSuccess)
				{
					nEnd = strResponse.IndexOf('\r');
					nRight = Convert.ToInt32(strResponse.Substring(1, nEnd - 1));
					strCommand = "WINDECT" + strSuffix;
					bSuccess = SendCommand(strCommand, 1000, ref strResponse);
				}
				if (bSuccess)
				{
					nEnd = strResponse.IndexOf('\r');
					nTop = Convert.ToInt32(strResponse.Substring(1, nEnd - 1));
					strCommand = "WINDECB" + strSuffix;
					bSuccess = SendCommand(strCommand, 1000, ref strResponse);
				}
				if (bSuccess)
				{
					nEnd = strResponse.IndexOf('\r');
					nBottom = Convert.ToInt32(strResponse.Substring(1, nEnd - 1));
				}
				return bSuccess;
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// Reads the exposure window in the order enable, X, Y, width, height. Right and bottom are
		/// rebuilt as X plus width and Y plus height, so X 10 and width 100 give right 110,
		/// matching what SetupExposureWindow sends.
		/// </summary>
		public bool GetExposureWindow(ref int nExpWin, ref int nLeft, ref int nTop, ref int nRight, ref int nBottom, bool bRam)
		{
			try
			{
				bool bSuccess = false;
				string strResponse = "";
				string strSuffix = bRam ? "%" : "?";
				string strCommand;
				int nEnd;

				strCommand = "EXPROIE" + strSuffix;
				bSuccess = SendCommand(strCommand, 1000, ref strResponse);
				if (bSuccess)
				{
					nEnd = strResponse.IndexOf('\r');
					nExpWin = Convert.ToInt32(strResponse.Substring(1, nEnd - 1));
					strCommand = "EXPROIX" + strSuffix;
					bSuccess = SendCommand(strCommand, 1000, ref strResponse);
				}
				if (bSuccess)
				{
					nEnd = strResponse.IndexOf('\r');
					nLeft = Convert.ToInt32(strResponse.Substring(1, nEnd - 1));
					strCommand = "EXPROIY" + strSuffix;
					bSuccess = SendCommand(strCommand, 1000, ref strResponse);
				}
				if (bSuccess)
				{
					nEnd = strResponse.IndexOf('\r');
					nTop = Convert.ToInt32(strResponse.Substring(1, nEnd - 1));
					strCommand = "EXPROIW" + strSuffix;
					bSuccess = SendCommand(strCommand, 1000, ref strResponse);
				}
				if (bSuccess)
				{
					nEnd = strResponse.IndexOf('\r');
					nRight = Convert.ToInt32(strResponse.Substring(1, nEnd - 1)) + nLeft;
					strCommand = "EXPROIH" + strSuffix;
					bSuccess = SendCommand(strCommand, 1000, ref strResponse);
				}
				if (bSuccess)
				{
					nEnd = strResponse.IndexOf('\r');
					nBottom = Convert.ToInt32(strResponse.Substring(1, nEnd - 1)) + nTop;
				}
				return bSuccess;
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// Builds one SCENWIN command from tagged values; scene 1, 100×50, at 0,0, 2 rows, 3
		/// columns, spacing 5,5, enabled gives "SCENWIN 1N 100W 50H 0L 0T 2R 3C 5X 5Y 1E.".
		/// </summary>
		public bool SetupScenarioWindows(int nSceneID, int nWinWidth, int nWinHeight, int nLeft, int nTop, int nRows, int nColumns, int nSpaceX, int nSpaceY, bool bEnabled)
		{
			bool bSuccess = false;
			string strEnabled = "0";
			if (bEnabled)
			{
				strEnabled = "1";
			}
			try
			{
				string strResponse = "";
				string strCommand = "SCENWIN " + nSceneID + "N " + nWinWidth + "W " + nWinHeight + "H " + nLeft + "L " + nTop + "T "
					+ nRows + "R " + nColumns + "C " + nSpaceX + "X " + nSpaceY + "Y " + strEnabled + "E.";
				bSuccess = SendCommand(strCommand, 2000, ref strResponse);
			}
			catch
			{
			}
			return bSuccess;
		}

		public bool GetScenarioWindows(ref string strSceneWindows)
		{
			bool bSuccess = false;
			try
			{
				// Goes through SendBytesToDevice with a 3000 ms timeout, so the reply is collected
				// up to "\r\n#" and decoded as ASCII.
				bSuccess = SendBytesToDevice("#SCENWIN ?\r", 3000, ref strSceneWindows);
			}
			catch
			{
			}
			return bSuccess;
		}

		/// <summary>
		/// Returns false without contacting the device.
		/// </summary>
		public bool IntermecIscpSetBaudRate(int nBaudRate)
		{
			return false;
		}
	}
}
