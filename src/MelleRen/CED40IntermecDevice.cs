/*
 * Drives a reader over a serial link through the native IntermecFirmwareLoader library. It opens
 * the link from a text parameter string, polls for incoming bytes on a 200 ms timer and raises
 * DataReceived with them. It also triggers reads, queries the firmware version and flashes
 * firmware. One native handle, m_jdkSerialHandle, is shared by every call, and a single mutex
 * keeps the timer poll, Disconnect, ReadBytesFromDevice and the flash from using that handle at
 * the same time. Connect must succeed before device calls mean anything, and because FlashDevice
 * closes the handle, a reconnect such as ReconnectForFlashing must follow it.
 */
using System;
using System.Threading;
using System.Text;
using System.Runtime.InteropServices;
using System.Drawing;
using System.Diagnostics;
using System.Timers;
using DraviLix;
using MelleRen;

namespace MelleRen
{
    public class CED40IntermecDevice : MelleRen.IDevice
    {
        /// <summary>
        /// Native connection handle, where 0 means not connected. Connect sets it, Disconnect
        /// always resets it to 0, and the timer poll skips reading while it is 0.
        /// </summary>
        protected uint m_jdkSerialHandle;

        /// <summary>
        /// Every import here sets Cdecl explicitly. This call receives the serial settings as a
        /// pointer to a marshaled RS232Config and returns the handle; Connect treats 0 as failure.
        /// </summary>
        [DllImport("IntermecFirmwareLoader.dll", EntryPoint = "JdkSdkIntermecConnect",
                CallingConvention = CallingConvention.Cdecl)]
        protected static extern uint JdkSdkIntermecConnect(IntPtr pParams, uint nTimeoutMsecs);

        /// <summary>
        /// Disconnect treats a return of exactly 1 as success.
        /// </summary>
        [DllImport("IntermecFirmwareLoader.dll", EntryPoint = "JdkSdkIntermecDisconnect",
                CallingConvention = CallingConvention.Cdecl)]
        static extern int JdkSdkIntermecDisconnect(uint nHandle);

        [DllImport("IntermecFirmwareLoader.dll", EntryPoint = "JdkSdkIntermecIsConnected",
                CallingConvention = CallingConvention.Cdecl)]
        protected static extern int JdkSdkIntermecIsConnected(uint nHandle,
            int nTimeoutMsecs);

        /// <summary>
        /// The StringBuilder is passed as a writable character buffer of nBufferSize characters,
        /// and callers pass its Capacity. A return of 0 or less is treated as failure.
        /// </summary>
        [DllImport("IntermecFirmwareLoader.dll", EntryPoint = "JdkSdkIntermecGetFirmwareVersion",
                CallingConvention = CallingConvention.Cdecl)]
        static extern int JdkSdkIntermecGetFirmwareVersion(uint nHandle,
            StringBuilder pszVersionBuffer, int nBufferSize, int nTimeoutMsecs);

        [DllImport("IntermecFirmwareLoader.dll", EntryPoint = "JdkSdkIntermecLoadFirmware",
                CallingConvention = CallingConvention.Cdecl)]
        static extern int JdkSdkIntermecLoadFirmware(uint nHandle,
            string pszDriverFile, string pszFirmwareFile, IntPtr pSetPosCB);

        [DllImport("IntermecFirmwareLoader.dll", EntryPoint = "JdkSdkIntermecSetBaudRate",
        CallingConvention = CallingConvention.Cdecl)]
        static extern int JdkSdkIntermecSetBaudRate(uint nHandle,
            int nBaudRate, int nTimeoutMsecs);

        /// <summary>
        /// With the default ANSI marshaling, the char argument crosses as a single byte.
        /// </summary>
        [DllImport("IntermecFirmwareLoader.dll", EntryPoint = "JdkSdkIntermecSetDeviceType",
                CallingConvention = CallingConvention.Cdecl)]
        static extern int JdkSdkIntermecSetDeviceType(char nDeviceType);

        /// <summary>
        /// A bool parameter is marshaled as a 4-byte Win32 BOOL by default. Trigger and UnTrigger
        /// treat a return of 0 as failure.
        /// </summary>
        [DllImport("IntermecFirmwareLoader.dll", EntryPoint = "JdkSdkIntermecTrigger",
        CallingConvention = CallingConvention.Cdecl)]
        static extern int JdkSdkIntermecTrigger(uint nHandle, bool bTrigger);

        [DllImport("IntermecFirmwareLoader.dll", EntryPoint = "JdkSdkIntermecTriggerAndWait",
        CallingConvention = CallingConvention.Cdecl)]
        static extern int JdkSdkIntermecTriggerAndWait(uint nHandle, int lTimeout, StringBuilder strResults, int nResultsSize);


		[DllImport("IntermecFirmwareLoader.dll", EntryPoint = "JdkCommFlush",
		CallingConvention = CallingConvention.Cdecl)]
		protected static extern byte JdkCommFlush(uint nHandle, uint nTimeoutMsec);

		/// <summary>
		/// Callers treat the return as the number of bytes written into pInBuffer, with 0 meaning
		/// nothing arrived within the timeout.
		/// </summary>
		[DllImport("IntermecFirmwareLoader.dll", EntryPoint = "JdkCommRead",
		CallingConvention = CallingConvention.Cdecl)]
		protected static extern uint JdkCommRead(uint nHandle, byte[] pInBuffer, uint nBytesRequested, uint nTimeoutMsec);

        /// <summary>
        /// Receives m_nPort, the number parsed from the port field in Connect.
        /// </summary>
        [DllImport("IntermecFirmwareLoader.dll", EntryPoint = "JdkSdkIntermecAutoSetConnectionType",
                CallingConvention = CallingConvention.Cdecl)]
        static extern int JdkSdkIntermecAutoSetConnectionType(int nPort);

		/// <summary>
		/// Only ParseConnectionString fills these, and only a successful AutoConnect calls it;
		/// until then they keep these placeholder values.
		/// </summary>
		protected int m_nCurrentPort = -1;
		protected int m_nCurrentBaud = -1;
		protected char m_chCurrentParity = ' ';
		protected int m_nCurrentDataBits = -1;
		protected int m_nCurrentStopBits = -1;

		/// <summary>
		/// AutoConnect tries these from fastest to slowest. They are strings because they are
		/// pasted straight into a connection string.
		/// </summary>
		protected string[] mBaudRates = { "115200", "57600", "38400", "19200", "9600" };
		/// <summary>
		/// AutoConnect uses only the first entry of mParity, mDataBits and mStopBits, so every
		/// attempt is NONE, 8 data bits, 1 stop bit.
		/// </summary>
		protected string[] mParity = { "NONE", "ODD", "EVEN", "MARK", "SPACE" };
		protected int[] mDataBits = { 8, 7 };
		protected int[] mStopBits = { 1, 2 };
        /// <summary>
        /// mAutoConnectPortIdx selects which field of the AutoConnect parameter string is used as
        /// the port; it advances after the last rate of a port has failed.
        /// </summary>
        protected int mAutoConnectPortIdx = 0;
		/// <summary>
		/// Index into mBaudRates for the next AutoConnect attempt. This index and the port index
		/// persist between calls, which is how the retry sequence advances.
		/// </summary>
		protected int mAutoConnectBaudIdx = 0;

		/// <summary>
		/// Holds the uppercased, space-separated parameter string of the last successful Connect.
		/// ReconnectForFlashing rebuilds its settings from it, so it needs exactly five fields.
		/// </summary>
		protected string m_strConnectionSettings = "";

        private TDeviceType mDeviceType;
        /// <summary>
        /// A Mutex has thread affinity and is re-entrant: the thread that acquires it must release
        /// it, and that thread may acquire it again. This is why a DataReceived handler can call
        /// Disconnect without deadlocking.
        /// </summary>
        private Mutex mDataReceivedMutex;

        /// <summary>
        /// Port number taken from the port field, for example 3 from COM3. FlashDevice passes it to
        /// the native auto-connection call.
        /// </summary>
        int m_nPort = 0;

        /// <summary>
        /// Without a synchronizing object, a System.Timers.Timer raises Elapsed on thread-pool
        /// threads. Ticks can therefore overlap each other and calls from other threads, and the
        /// mutex is what orders them.
        /// </summary>
        protected System.Timers.Timer myTimer;

        /// <summary>
        /// Polling starts here, before any connection exists. Ticks read nothing until there is a
        /// handle and a subscribed handler.
        /// </summary>
        public CED40IntermecDevice()
        {
            mDeviceType = TDeviceType.Intermec_ED40Device;
            mDataReceivedMutex = new Mutex();
            mAutoConnectPortIdx = 0;
            mAutoConnectBaudIdx = 0;

            myTimer = new System.Timers.Timer();
            myTimer.Elapsed += new ElapsedEventHandler(On_DataReceived);
            myTimer.Interval = 200;
            myTimer.Enabled = true;
        }

		private MelleRenEventHandler DataReceivedEvent;
		/// <summary>
		/// Add and remove update the delegate field without a lock. Each reads the current list,
		/// builds a new one, and installs it with CompareExchange only if the field still holds
		/// what was read. If another thread changed the field in between, the returned value
		/// becomes the new starting point and the loop retries, so no subscription is lost.
		/// </summary>
		public event MelleRenEventHandler DataReceived
		{
			add
			{
				MelleRenEventHandler handler = DataReceivedEvent;
				MelleRenEventHandler assumed;

				do
				{
					assumed = handler;
					MelleRenEventHandler newEvent = (MelleRenEventHandler)Delegate.Combine(assumed, value);
					handler = System.Threading.Interlocked.CompareExchange(ref DataReceivedEvent, newEvent, assumed);
				} while (handler != assumed);
			}
			// Removing a handler that is not subscribed leaves the list unchanged, since
			// Delegate.Remove then returns the original list.
			remove
			{
				MelleRenEventHandler handler = DataReceivedEvent;
				MelleRenEventHandler assumed;

				do
				{
					assumed = handler;
					MelleRenEventHandler newEvent = (MelleRenEventHandler)Delegate.Remove(assumed, value);
					handler = System.Threading.Interlocked.CompareExchange(ref DataReceivedEvent, newEvent, assumed);
				} while (handler != assumed);
			}
		}

		/// <summary>
		/// Any value other than 1 stops polling, and the method returns true even if changing the
		/// timer threw. Taking the mutex makes the call wait until a poll that already holds it has
		/// finished.
		/// </summary>
		public bool EnableDataReceived(int enabled)
		{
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
            catch (Exception e)
            {
            }

            mDataReceivedMutex.ReleaseMutex();
            return true;
		}

        /// <summary>
        /// Reads one byte at a time with a 10 ms timeout until a read returns nothing or 1000 bytes
        /// are collected. It then passes the bytes as one string, with non-printable bytes other
        /// than CR shown in hex. With 1200 bytes waiting, a tick delivers the first 1000 and leaves
        /// the rest for the next tick. Handlers run on the pool thread while the mutex is held, and
        /// any exception, including one from a handler, is caught so the mutex is still released.
        /// </summary>
        protected void On_DataReceived(object sender, ElapsedEventArgs e)
        {
            mDataReceivedMutex.WaitOne();
            try
            {
                // With no subscriber nothing is read, so incoming bytes stay queued for
                // ReadBytesFromDevice instead.
                if (DataReceivedEvent != null)
                {
                    if (m_jdkSerialHandle != 0)
                    {
                        string response;

                        byte[] byteRead = new byte[1];
                        byte[] responseBuffer = new byte[1000];
                        int count = 0;
                        uint nRetReadBytes = 0;
                        do
                        {
                            nRetReadBytes = MelleRen.CED40IntermecDevice.JdkCommRead(m_jdkSerialHandle, byteRead, 1, 10);

                            if (nRetReadBytes > 0)
                            {
                                responseBuffer[count] = byteRead[0];
                                count++;

                                // The cap equals the buffer length, so the write index never
                                // passes 999.
                                if (count >= 1000)
                                {
                                    break;
                                }
                            }
                        } while (nRetReadBytes > 0);

                        if (count > 0)
                        {
                            response = MelleRenUtil.ByteArrayToString(responseBuffer, count, MelleRenUtil.BYTE_ARRAY_TO_STRING_FORMAT.ALL_NONPRINTABLE_TO_HEX_EXCEPT_CR);
                            DataReceivedEvent(response);
                        }
                    }
                }
            }
            catch
            {
            }
            mDataReceivedMutex.ReleaseMutex();
        }

		/// <summary>
		/// Accepts five fields separated by commas or single spaces. For example,
		/// com3,9600,none,8,1 becomes COM3 9600 NONE 8 1, giving port 3, baud 9600 and a 6000 ms
		/// connect timeout. The port field loses its first three characters before parsing. A
		/// separator such as ", " leaves empty fields, so there are more than five and the string
		/// is rejected. Any existing connection is closed first, and Connect fails at once if that
		/// Disconnect reports failure.
		/// </summary>
		public bool Connect(string strParams, ref string strResults)
		{
			try
			{
				if ( !Disconnect(ref strResults) )
				{
					return false;
				}

                uint nTimeoutMsecs = 3000;

                bool bParsingError = false;

				strParams = strParams.Replace(',',' ');
				strParams = strParams.ToUpper();
				string[] sParams = strParams.Split(' ');
                if (sParams.Length != 5)
                {
                    strResults = "Invalid Connections Paramaters";
                    return false;
                }
                RS232Config rConfig = new RS232Config();
                rConfig.nRxQue = 320000;
                rConfig.nTxQue = 1000;
				rConfig.nPort = Convert.ToUInt32(sParams[0].Substring(3));
                m_nPort = Convert.ToInt32(sParams[0].Substring(3));
				rConfig.nBaudRate = Convert.ToUInt32(sParams[1]);
                // Rates at or below 9600 double the connect timeout to 6000 ms.
                if (rConfig.nBaudRate <= 9600)
                {
                    nTimeoutMsecs = 6000;
                }

                switch(sParams[2])
                {
                    case "EVEN":
                        rConfig.nParity = ParityType.Parity_EVEN;
                        break;
                    case "MARK":
                        rConfig.nParity = ParityType.Parity_MARK;
                        break;
                    case "NONE":
                        rConfig.nParity = ParityType.Parity_NONE;
                        break;
                    case "ODD":
                        rConfig.nParity = ParityType.Parity_ODD;
                        break;
                    case "SPACE":
                        rConfig.nParity = ParityType.Parity_SPACE;
                        break;
                    default:
                        {
                            bParsingError = true;
                            break;
                        }
                }


				// An unknown parity is reported only after these two conversions. A bad number
				// here therefore surfaces as the exception message rather than as "Parsing error".
				rConfig.nDataBits = Convert.ToUInt32(sParams[3]);
				rConfig.nStopBits = Convert.ToUInt32(sParams[4]);

                if (bParsingError)
                {
                    strResults = "Parsing error";
                    return false;
                }

				rConfig.bCtsFlow = 0;
				rConfig.nRtsMode = RTSMode.RTSMODE_ENABLE;
				// The settings are copied into unmanaged memory for the native call and freed as
				// soon as it returns.
				IntPtr pParams = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(RS232Config)));
				Marshal.StructureToPtr(rConfig,pParams,false);

				m_jdkSerialHandle = JdkSdkIntermecConnect(pParams, nTimeoutMsecs);	
				Marshal.FreeHGlobal(pParams);

				if (m_jdkSerialHandle == 0)
				{
					strResults = "handle null";
					return false;
				}

                // A version query with a 1000 ms timeout confirms the device answers. Without a
                // reply, the new handle is closed again and the call fails.
                if (GetVersionWithTimeout(ref strResults, 1000))
                {
                    // The stored string is the normalized, space-separated form, which
                    // ReconnectForFlashing splits on spaces.
                    m_strConnectionSettings = strParams;

                    strResults = "Opened:" + strParams;
                    return true;
                }
                Disconnect(ref strResults);
                strResults = "Fail to connect";
			}
			catch(Exception ex)
			{
                strResults = "Exception:" + ex.Message;
			}

			return false;
		}


		public bool Disconnect(ref string Results)
		{
			// Taken under the poll mutex, so a timer tick never reads with a closing handle.
			mDataReceivedMutex.WaitOne();
			int res = JdkSdkIntermecDisconnect(m_jdkSerialHandle);
			m_jdkSerialHandle = 0;
			mDataReceivedMutex.ReleaseMutex();

			// The handle was already cleared above, so even a failed native disconnect leaves the
			// object treating itself as disconnected.
			if ( res != 1 )
			{
				return false;
			}

			return true;
		}

        /// <summary>
        /// Rebuilds the stored settings with the rate forced to 115200; for example, COM3 9600 NONE
        /// 8 1 becomes COM3,115200,NONE,8,1. It waits two seconds, then retries Connect every 250
        /// ms until three seconds have passed. Elapsed time is checked only before an attempt, so
        /// an attempt begun near the limit still runs to its own timeout. Returns false at once if
        /// the initial Disconnect fails or the stored settings do not have five fields.
        /// </summary>
        public bool ReconnectForFlashing()
        {
            string strResults = "";
            string newConnectionSettings = "";
            if (!Disconnect(ref strResults))
            {
                return false;
            }

            string[] sParams = m_strConnectionSettings.Split(' ');
            if (sParams.Length != 5)
            {
                return false;
            }

            for (int i = 0; i < 5; i++)
            {
                if (i != 1)
                {
                    newConnectionSettings += sParams[i];
                }
                else
                {
                    newConnectionSettings += "115200";
                }

                if (i < 4)
                {
                    newConnectionSettings += ",";
                }
            }

            Stopwatch watch = new Stopwatch();
            System.Threading.Thread.Sleep(2000);
            watch.Start();
            while(watch.ElapsedMilliseconds < 3000)
            {
                if ( Connect(newConnectionSettings, ref strResults) )
                {
                    return true;
                }

                System.Threading.Thread.Sleep(250);
            }

            return false;
        }

		//"CON0 9600 NONE 8 1";
		bool ParseConnectionString(string sParams)
		{
			// Fills the m_nCurrent fields from a five-field string. Parity keeps only its first
			// letter, so NONE is stored as N. On a conversion error it returns false, and any
			// fields already assigned keep their new values.
			try
			{
				sParams = sParams.Replace(',',' ');
				sParams = sParams.ToUpper();
				string[] sfields = sParams.Split(' ');
                if (sfields.Length != 5)
                {
                    return false;
                }

				m_nCurrentPort = Convert.ToInt32(sfields[0].Remove(0,3));
				m_nCurrentBaud = Convert.ToInt32(sfields[1]);
				m_chCurrentParity = sfields[2][0];
				m_nCurrentDataBits = Convert.ToInt32(sfields[3]);
				m_nCurrentStopBits = Convert.ToInt32(sfields[4]);

                return true;
			}
			catch
			{
			}

            return false;
		}

		/// <summary>
		/// Tries one baud rate per call, and the caller repeats the call while it returns TRYAGAIN.
		/// With five rates, each port takes five calls; the last port's fifth returns FAILED. Success
		/// stores the parsed settings in the m_nCurrent fields.
		/// </summary>
		public TAutoConnectState AutoConnect(string sParams, ref string sResults)
		{
			// sParams lists candidate port names, for example COM1,COM3. nRestartIndex is 5, so
			// the wrap happens when the rate index is 4. Calls 1 to 5 try COM1 at 115200 down to
			// 9600. The fifth failure sets the rate index to 0 and the port index to 1, and
			// returns TRYAGAIN. Calls 6 to 10 try COM3, and the tenth resets both indexes and
			// returns FAILED.
			string sConnectString = "";
            int nRestartIndex = mBaudRates.Length;

			try
			{
				sParams = sParams.Replace(',', ' ');
				sParams = sParams.ToUpper();
				string[] sfields = sParams.Split(' ');

				// Connect strips the first three characters of the port field, so each listed port
				// needs a three-letter prefix such as COM.
				sConnectString = sfields[mAutoConnectPortIdx] + ","  + mBaudRates[mAutoConnectBaudIdx] + "," + mParity[0] + "," + mDataBits[0].ToString() + "," + mStopBits[0];
				if (Connect(sConnectString, ref sResults))
				{
					ParseConnectionString(sConnectString);
					return TAutoConnectState.AUTOCONNECT_COMPLETE;
				}

				// After the last rate fails, the next port is tried from 115200; after the last
				// port both indexes go back to zero so the next AutoConnect sequence starts again.
				if (mAutoConnectBaudIdx >= nRestartIndex - 1)
				{
					mAutoConnectBaudIdx = 0;
					if (++mAutoConnectPortIdx < sfields.Length)
					{
						return TAutoConnectState.AUTOCONNECT_TRYAGAIN;
					}
					mAutoConnectPortIdx = 0;
					sResults = "AutoConnect Failed";
					return TAutoConnectState.AUTOCONNECT_FAILED;
				}

                mAutoConnectBaudIdx++;
				return TAutoConnectState.AUTOCONNECT_TRYAGAIN;	
			}
			catch (Exception e)
			{
                // An exception here, such as a port index beyond a shorter list passed on a later
                // call, returns FAILED without resetting either index.
                sResults = e.Message;
			}

			return TAutoConnectState.AUTOCONNECT_FAILED;
		}

        /// <summary>
        /// Uses a fixed 2000 ms timeout; GetVersionWithTimeout makes the same query with the
        /// caller's timeout. A positive native return is success; otherwise sResults is emptied.
        /// </summary>
        public bool GetVersion(ref string sResults)
        {
            bool bStatus = false;
            
            StringBuilder firmwareVersion = new StringBuilder(5000);
            int nRetValue = JdkSdkIntermecGetFirmwareVersion(m_jdkSerialHandle, firmwareVersion, firmwareVersion.Capacity, 2000);
            if ( nRetValue <= 0 )
            {
                sResults = "";
                return false;
            }

            sResults = firmwareVersion.ToString();
            bStatus = true;
            return bStatus;
        }

        public bool GetVersionWithTimeout(ref string sResults, int nTimeout)
        {
            bool bStatus = false;

            StringBuilder firmwareVersion = new StringBuilder(5000);
            int nRetValue = JdkSdkIntermecGetFirmwareVersion(m_jdkSerialHandle, firmwareVersion, firmwareVersion.Capacity, nTimeout);
            if (nRetValue <= 0)
            {
                sResults = "";
                return false;
            }

            sResults = firmwareVersion.ToString();
            bStatus = true;
            return bStatus;
        }

        public TDeviceType GetDeviceType()
        {
            return mDeviceType;
        }

		/// <summary>
		/// Any nonzero native return counts as success.
		/// </summary>
		public bool Trigger()
		{
            if (JdkSdkIntermecTrigger(m_jdkSerialHandle, true) == 0)
            {
				return false;
			}

			return true;
		}

		public bool UnTrigger()
		{
            if (JdkSdkIntermecTrigger(m_jdkSerialHandle, false) == 0)
            {
				return false;
			}

			return true;
		}

		/// <summary>
		/// The timeout is cast unchecked from ulong to int, so values above int.MaxValue keep only
		/// their low 32 bits; for example, 4294967295 becomes -1. Whatever the native call wrote is
		/// returned in strResults even when it reports failure.
		/// </summary>
		public bool TriggerAndWait(ulong lTimeout, ref string strResults)
		{
			bool bStatus = false;
            StringBuilder results = new StringBuilder(MelleRenUtil.DEVICE_RESPONSE_BUFFER_LEN);

            if (JdkSdkIntermecTriggerAndWait(m_jdkSerialHandle, (int) lTimeout, results, results.Capacity) == 0)
            {
				bStatus = false;
			}
			else
			{
				bStatus = true;
			}

            strResults = results.ToString();
			return bStatus;

		}

		public bool SendCommand(string sCommand, int nTimeoutInMs, ref string sResults)
		{
			return false;
		}

        public bool SendBytesToDevice(string bCommand, int nTimeoutInMs, ref string sResults)
		{
			return false;
		}

		public bool GetImage(ref System.Drawing.Image bmData, TImageType imageType, bool bIsInverted, int nPictureID, IntPtr pSetRange, IntPtr pSetPos)
		{
			return false;
		}

        public bool GetImage(System.IntPtr nImageData, int nInputBuffer, out int nNumberRead, TImageType imageType, bool bIsInverted, int nPictureID, ref string sResults, IntPtr pSetRange, IntPtr pSetPos)
		{
			nNumberRead = 0;
            return false;
		}

		/// <summary>
		/// sFilename must hold two comma-separated paths in either order. If the first contains
		/// .bin or .raw, ignoring case, it is the firmware and the second is the driver; otherwise
		/// the first is the driver. For example, driver.dat,fw.bin gives firmware fw.bin. The three
		/// native steps run in order, and each needs a positive return before the next runs. The
		/// mutex is held throughout, so polling and reads pause during the flash.
		/// </summary>
		public bool FlashDevice(string strPort, string sFilename, bool isRom, ref string sResults, IntPtr pSetRangeCB, IntPtr pSetPosCB)
		{
			bool bStatus = false;
            
			string[] pFiles = sFilename.Split(',');
			string firmwarePath;
			string driverPath;
            if ((pFiles[0].ToLower().Contains(".bin") || pFiles[0].ToLower().Contains(".raw")))
            {
                firmwarePath = pFiles[0];
                driverPath = pFiles[1];
            }
            else
            {
                driverPath = pFiles[0];
                firmwarePath = pFiles[1];
            }

            mDataReceivedMutex.WaitOne();
            try
            {
                if (JdkSdkIntermecSetDeviceType('\u0002') > 0)
                {
                    if (JdkSdkIntermecAutoSetConnectionType(m_nPort) > 0)
                    {
                        if (JdkSdkIntermecLoadFirmware(m_jdkSerialHandle, driverPath, firmwarePath, pSetPosCB) > 0)
                        {
                            bStatus = true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                sResults = ex.Message;
            }
            mDataReceivedMutex.ReleaseMutex();

            // The handle is always closed and cleared after a flash attempt, whether it succeeded
            // or failed. The caller must reconnect, for example with ReconnectForFlashing.
            Disconnect(ref sResults);

            // Any earlier message, including an exception's, is replaced by one of these two fixed
            // strings.
            if (bStatus == true)
            {
                sResults = "Flash successfully";
            }
            else
            {
                sResults = "Flash fails";
            }

			return bStatus;
		}

		public bool LoadSecurityFirmware(string strPort, string sFilename, ref string sResults, IntPtr pSetRangeCB, IntPtr pSetPosCB)
		{
			return false;
		}

		public  bool GetAllSettings(ref string strResults)
		{
            strResults = "NA";
			return false;
		}

        public bool LoadCustomDefaultCmd(string strCmd, IntPtr pSetRangeCB, IntPtr pSetPosCB)
		{
			return false;
		}

		public  bool GetMelleRenRevision(ref string strRevision)
		{
            strRevision = CMelleRenRevision.GetRevision();
			return true;
		}		

        public bool VerifyHistogram(string pszFileName)
		{
			return false;
		}

        /// <summary>
        /// Reads up to nCount bytes into nData after the nOffset bytes already there, so nData
        /// needs room for nOffset + nCount bytes. Returns only the count read by this call. At
        /// offset 0, all nCount bytes are copied out even if fewer arrived, and the rest are zeros.
        /// At an offset, the existing bytes are copied out, the new ones appended, and everything
        /// written back only if something was read. With nOffset 4, nCount 10 and 6 bytes read, 14
        /// bytes go back, the last 4 being zero. Holding the mutex keeps the timer poll from
        /// consuming bytes meanwhile.
        /// </summary>
        public int ReadBytesFromDevice(System.IntPtr nData, int nOffset, int nCount, int nReadTimeoutInMs)
        {
            int nNumberRead = 0;
            try
            {
                byte[] responseBuffer = new byte[nCount];
                nNumberRead = 0;

                mDataReceivedMutex.WaitOne();
                try
                {
                    if (nOffset == 0)
                    {
                        nNumberRead = (int)MelleRen.CED40IntermecDevice.JdkCommRead(m_jdkSerialHandle, responseBuffer, (uint)nCount, (uint)nReadTimeoutInMs);
                        Marshal.Copy(responseBuffer, 0, nData, nCount);
                    }
                    else
                    {
                        byte[] preResponseBuffer = new byte[nCount + nOffset];

                        // copy preexisting bytes to buffer
                        Marshal.Copy(nData, preResponseBuffer, 0, nOffset);

                        // get response from device
                        nNumberRead = (int)MelleRen.CED40IntermecDevice.JdkCommRead(m_jdkSerialHandle, responseBuffer, (uint)nCount, (uint)nReadTimeoutInMs);

                        if (nNumberRead > 0)
                        {
                            // copy device response to end of the preexisting bytes
                            Array.Copy(responseBuffer, 0, preResponseBuffer, nOffset, nNumberRead);

                            // put everything back in the output buffer
                            Marshal.Copy(preResponseBuffer, 0, nData, nOffset + nCount);
                        }
                    }
                }
                catch (Exception ex)
                {
                }
                mDataReceivedMutex.ReleaseMutex();
                return nNumberRead;
            }
            catch
            {
            }

            return nNumberRead;
        }

        public int BytesToRead()
        {
            return 0;
        }

        /// <summary>
        /// Discards pending input with a 300 ms timeout; the native result is ignored.
        /// </summary>
        public void FlushBuffer()
        {
            MelleRen.CED40IntermecDevice.JdkCommFlush(m_jdkSerialHandle, 300);
        }

		public bool GetImageSize(ref int width, ref int height)
		{
			return false;
		}

        public bool SetupBarcodeWindow(int nWindow, int nLeft, int nTop, int nWidth, int nHeight)
        {
            return false;
        }

		public bool SetupExposureWindow(int nExpWin, int nLeft, int nTop, int nRight, int nBottom, bool bRam)
		{
			return false;
		}

        public bool SendTubeLibraryToImager(ref int[] pROIRect, int nTotalTubeNum, ref int[][] pTubeFeatures, string[] TubeName, int nHighExposureValue, int nLowExposureValue, int nTolerancePixel)
        {
            return false;
        }

        public bool InitializeCamera()
		{
			return false;
		}

        public bool TakePicture(int nMode, int nExpNumber, bool bLight)
		{
			return false;
		}

		public bool LoadImage(byte[] nImageData, int nInputBuffer, TImageType imageType, bool bLowExposure, ref string sResults, IntPtr pSetRange, IntPtr pSetPos)
		{
			return false;
		}

        public bool GetImage(System.IntPtr nImageData, int nInputBuffer, out int nNumberRead, ref ImageInfo pImageInfo, ref string sResults, IntPtr pSetRange, IntPtr pSetPos)
		{
			nNumberRead = 0;
			return false;
		}

        public bool GetImage(IntPtr nImageData, int nInputBuffer, out int nNumberRead, TImageType imageType, string strShipCommand, ref string sResults, IntPtr pSetRange, IntPtr pSetPos)
		{
			nNumberRead = 0;
			return false;
		}     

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
 
        public bool GetScenarioWindows(ref string strSceneWindows)
		{		
			return false;
		}	
  
         /// <summary>
         /// Changes the device rate through the native call with a 1000 ms timeout;
         /// m_strConnectionSettings still holds the old rate afterwards.
         /// </summary>
         public bool IntermecIscpSetBaudRate(int nBaudRate)
        {
            bool bStatus = false;

            if (JdkSdkIntermecSetBaudRate(m_jdkSerialHandle, nBaudRate, 1000) > 0)
            {
                bStatus = true;
            }
            return bStatus;
        }
	}
}
