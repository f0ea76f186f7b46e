/*
 * Drives a barcode imager through two channels: a socket client that a 200 ms timer polls for
 * unsolicited data, which is passed to DataReceived subscribers, and a native SDK that carries
 * menu commands, triggers, firmware loads and image transfers. Many public methods build text
 * commands and send them through SendCommand, which pauses the poll, calls the SDK and turns the
 * reply bytes into text. Higher-level setup methods chain several such commands and stop at the
 * first failure. The window getters and setters parse replies by cutting a fixed six-character
 * prefix and a trailing terminator from each field. Loading custom defaults needs a fixed order:
 * enter the mode, send each command, then exit the mode.
 */
using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Timers;
using System.Windows.Forms;
using System.Text;

namespace MelleRen
{
    /// <summary>
    /// Implements IDevice over an Ethernet socket plus the native SDK; AutoConnect, the
    /// Image-returning GetImage, the ship-command GetImage and IntermecIscpSetBaudRate return fixed
    /// failure values.
    /// </summary>
    public class CHHP5080EthernetProtocol : IDevice
    {

        protected const string SECRUITY_CHECK_STR = "FENDELIX HW PROTECTION SUCCESS";
		/// <summary>
		/// Set by the constructor and SetDeviceType and returned by GetDeviceType; nothing else in
		/// this class reads it.
		/// </summary>
		private TDeviceType mType;
		
		/// <summary>
		/// Used by Connect, Disconnect, the timer poll and the asynchronous read and flush methods;
		/// none of the SDK calls here take it as an argument.
		/// </summary>
		private SocketClient mSocketClient;

		/// <summary>
		/// Acts as a shared pause switch: almost every SDK call sets Enabled to false before the
		/// call and back to true after it, so the 200 ms poll does not run while the call is in
		/// progress.
		/// </summary>
		private System.Timers.Timer dTimer; 
		/// <summary>
		/// Backing field for the DataReceived event; it is null when nobody is subscribed, and in
		/// that case the poll does not read from the socket at all.
		/// </summary>
		private MelleRenEventHandler DataReceivedHandler;

        #region Fendelix SDK DLLImport
        /// <summary>
        /// Every SDK entry point returns an Int32 status, and each caller in this class treats only
        /// 1 as success; the byte buffers are passed with their sizes so the SDK can report how
        /// many bytes it wrote.
        /// </summary>
        [DllImport("JdkSdkFM204Digi.dll", CallingConvention=CallingConvention.Cdecl)]
        protected static extern System.Int32 JdkSdkGetFirmwareVersionCommand(Byte[] pszVersionBuffer, int nBufferSize, int nTimeoutMsecs);

        [DllImport("JdkSdkFM204Digi.dll", CallingConvention=CallingConvention.Cdecl)]
        protected static extern System.Int32 JdkSdkTriggerOnCommand();

        [DllImport("JdkSdkFM204Digi.dll", CallingConvention=CallingConvention.Cdecl)]
        protected static extern System.Int32 JdkSdkTriggerOffCommand();        

        [DllImport("JdkSdkFM204Digi.dll", CallingConvention=CallingConvention.Cdecl)]
        protected static extern System.Int32 JdkSdkTriggerAndWaitCommand(Byte[] pResultBuffer, int nBufferSize, out System.Int32 pnResultLen, int nTimeoutMsecs);

        [DllImport("JdkSdkFM204Digi.dll", CallingConvention = CallingConvention.Cdecl)]
        protected static extern System.Int32 JdkSdkSendMenuCommand(Byte[] pszCmd, int nTimeoutMsecs, Byte[] pszResponse, int nMaxResponzseLen, out System.Int32 pnResponseLen);

        [DllImport("JdkSdkFM204Digi.dll", CallingConvention = CallingConvention.Cdecl)]
        protected static extern System.Int32 JdkSdkSendRawCommand(Byte[] pszCmd, int nTimeoutMsecs, Byte[] pszResponse, int nMaxResponseLen, out System.Int32 pnResponseLen);

        [DllImport("JdkSdkFM204Digi.dll", CallingConvention=CallingConvention.Cdecl)]
        protected static extern System.Int32 JdkSdkLoadFirmwareCommand(String pszFilename, Char chIsRom, System.IntPtr pSetPosFunc);

        [DllImport("JdkSdkFM204Digi.dll", CallingConvention=CallingConvention.Cdecl)]
        protected static extern System.Int32 JdkSdkTransferPictureBufferCommand(Int32 imageFormat, Int32 bInvert, Int32 nInputImageBufferSize, System.IntPtr addressPicture, out Int32 nOutputBufferSize, Int32 nPictureID);

        [DllImport("JdkSdkFM204Digi.dll", CallingConvention=CallingConvention.Cdecl)]
        protected static extern System.Int32 JdkSdkLoadImageCommand(Int32 nPictureId, Byte[] pImageBuffer, UInt32 nBufferSize);
        #endregion

        #region interface methods
        /// <summary>
        /// Starts the poll at once, before any Connect; until the socket is open, each tick finds
        /// IsOpen false and does nothing.
        /// </summary>
        public CHHP5080EthernetProtocol(TDeviceType deviceType)
        {
            mType = deviceType;
            mSocketClient = new SocketClient();
            dTimer = new System.Timers.Timer();
            dTimer.Interval = 200;
            dTimer.Enabled = true;
            // System.Timers.Timer raises Elapsed on a thread-pool thread, so On_DataReceived and
            // the subscribers it calls run off the caller's thread.
            dTimer.Elapsed += new System.Timers.ElapsedEventHandler(On_DataReceived);
            dTimer.Start();
        }

        /// <summary>
        /// A value of 1 resumes the poll and any other value, including 0 or a negative number,
        /// stops it; the method returns true in every case.
        /// </summary>
        public bool EnableDataReceived(int enabled)
        {            
            if (enabled == 1)
            {
                dTimer.Enabled = true ;
                dTimer.Start() ;                
            }
            else
            {
                dTimer.Enabled = false;
                dTimer.Stop() ;
            }
            return true;
        }

        private void On_DataReceived(object myObject, ElapsedEventArgs myEventArgs)
        {
            string sResults = "";
            // Read once, so the last handler removed on another thread leaves no null to call.
            MelleRenEventHandler handler = DataReceivedHandler;
            if (handler != null)
            {
                if (mSocketClient.IsOpen())
                {
                    // Reads exactly the number of bytes the socket reports as waiting, with a 2000
                    // ms timeout, so a tick with nothing pending costs only the BytesToRead check.
                    int datalength = mSocketClient.BytesToRead();
                    if (datalength > 0)
                    {
                        bool bResult = mSocketClient.Read(ref sResults, 0, datalength, 2000) > 0;
                        // The handler receives sResults as Read left it, whatever count Read
                        // returned.
                        handler(sResults);
                    }
                }
            }
        }

		/// <summary>
		/// sParams goes unchanged to the socket client; the poll is paused during the open and
		/// re-enabled whether or not the open succeeded.
		/// </summary>
		public bool Connect(string sParams, ref string sResults)
		{
            dTimer.Enabled = false ;
            bool bResult = mSocketClient.Open(sParams, ref sResults);
            dTimer.Enabled = true;
            return bResult;
		}

		/// <summary>
		/// sResults is not written; the timer keeps running, and afterwards the poll reads only
		/// while IsOpen reports true.
		/// </summary>
		public bool Disconnect(ref string sResults)
		{
            return mSocketClient.Close();                       
		}

        public TAutoConnectState AutoConnect(string sParams, ref string sResults)
        {
            return TAutoConnectState.AUTOCONNECT_FAILED;
        }

        public bool GetVersion(ref string sResults) 
        {
            // The 200-byte size is passed to both SDK calls; the firmware branch converts all 200
            // bytes and trims trailing NULs, so a buffer holding "1.2" followed by 197 NULs
            // becomes "1.2".
            Byte[] psFirmwareVersion = new Byte[200];
            dTimer.Enabled = false;
            int nResult;

            // The incoming value of sResults selects the query: "vision" sends the REVVCS menu
            // command and keeps only nLen bytes, while any other value uses the firmware-version
            // call and keeps the text before the NULs.
            if (sResults == "vision")
            {
                int nLen;
                nResult = JdkSdkSendMenuCommand(CHHPProtocol.ConvertStringToByteArray("REVVCS", true), 2000, psFirmwareVersion, 200, out nLen);
                if (nResult == 1)
                {
                    sResults = CISCPProtocol.byteToAscii(ref psFirmwareVersion, 0, nLen);
                    dTimer.Enabled = true;
                    return true;
                }
            }
            else
            {
                nResult = JdkSdkGetFirmwareVersionCommand(psFirmwareVersion, 200, 2000);
                if (nResult == 1)
                {
                    sResults = CISCPProtocol.byteToAscii(ref psFirmwareVersion, 0, psFirmwareVersion.Length).TrimEnd('\0');
                    dTimer.Enabled = true;
                    return true;
                }
            }

            // Reached when either branch's SDK call returns something other than 1; sResults then
            // still holds the value the caller passed in.
            dTimer.Enabled = true;                    
            return false;
        }
        
        public TDeviceType GetDeviceType()
        {
            return mType;
        }

        public void SetDeviceType(TDeviceType deviceType)
        {
            mType = deviceType;
        }

		/// <summary>
		/// Pauses the poll only for the trigger-on call and maps the SDK status to true only when
		/// it equals 1.
		/// </summary>
		public bool Trigger()
		{
            dTimer.Enabled = false;
            int nResult = JdkSdkTriggerOnCommand();
            dTimer.Enabled = true;
            if (nResult == 1)
            {
                return true;
            } 
            else
            {
                return false ;
            }
		}

		/// <summary>
		/// Counterpart of Trigger: pauses the poll only for the trigger-off call and returns true
		/// only for status 1.
		/// </summary>
		public bool UnTrigger()
		{
            dTimer.Enabled = false;
            int nResult = JdkSdkTriggerOffCommand();
            dTimer.Enabled = true;
            if (nResult == 1)
            {
                return true;
            }
            else
            {
            return false;
            }
		}

		/// <summary>
		/// The ulong timeout is cast to int with its upper bits dropped, so 4294967296 becomes 0
		/// and 4294967295 becomes -1; on failure strResults keeps the caller's value.
		/// </summary>
		public bool TriggerAndWait(UInt64 lTimeout, ref string strResults)
		{
			
            Byte[] pResultBuffer = new Byte[DraviLix.MelleRenUtil.DEVICE_RESPONSE_BUFFER_LEN];
            dTimer.Enabled = false;
            int nResultLen;
            int nResult = JdkSdkTriggerAndWaitCommand(pResultBuffer, pResultBuffer.Length, out nResultLen, (int)lTimeout);
            if (nResult == 1)
            {
               System.Text.ASCIIEncoding enc = new System.Text.ASCIIEncoding();
               // ASCIIEncoding decodes only the nResultLen bytes the SDK reported, and any byte
               // above 127 becomes '?'.
               strResults = enc.GetString(pResultBuffer, 0, nResultLen);
               dTimer.Enabled = true;
               return true;
            }
            else
            {
                dTimer.Enabled = true;
                return false;
            }
        }

        /// <summary>
        /// Sends a menu command. A return code of 1 means success, and any other code is treated as
        /// failure. The nResultLen bytes of the reply are converted to text. If an exception is
        /// thrown, the timer stays disabled because the catch block does not re-enable it.
        /// </summary>
        public bool SendCommand(string sCommand, int nTimeoutInMs, ref string sResults)
        {
            try
            {
                Byte[] pResultBuffer = new Byte[DraviLix.MelleRenUtil.DEVICE_RESPONSE_BUFFER_LEN];
                dTimer.Enabled = false;
                int nResultLen;
                // The command text is converted to bytes by the shared CHHPProtocol helper, and
                // the whole response buffer length is offered to the SDK as the maximum reply
                // size.
                int nResult = JdkSdkSendMenuCommand(CHHPProtocol.ConvertStringToByteArray(sCommand, true), nTimeoutInMs, pResultBuffer, pResultBuffer.Length, out nResultLen);
                if (nResult == 1)
                {
                    sResults = CISCPProtocol.byteToAscii(ref pResultBuffer, 0, nResultLen);
                    dTimer.Enabled = true;
                    return true;
                }
                else
                {
                    if (pResultBuffer.Length > 0)
                    {
                        // On a failed status the partial reply is still decoded, so the caller
                        // sees "fail: " followed by the nResultLen bytes the SDK returned.
                        sResults = "fail: " + CISCPProtocol.byteToAscii(ref pResultBuffer, 0, nResultLen);
                    }
                    else
                    {
                        sResults = "fail with no reply";
                    }
                    dTimer.Enabled = true;
                    return false;
                }                        
            }
            catch (Exception ex)
            {
                // The exception text replaces sResults, and because this block does not touch
                // dTimer the poll stays paused.
                sResults = "Exception: " + ex.Message;
                return false;
            }
        }
        /// <summary>
        /// Sends the command through the raw SDK entry point instead of the menu one; the command
        /// bytes are built by the same helper SendCommand uses.
        /// </summary>
        public bool SendBytesToDevice(string sCommand, int nTimeoutInMs, ref string sResults)
        {
            try
            {
                
                Byte[] pResultBuffer = new Byte[DraviLix.MelleRenUtil.DEVICE_RESPONSE_BUFFER_LEN];
                int nResultLen = 0;
                Byte[] pCommand = CHHPProtocol.ConvertStringToByteArray(sCommand, true);
                dTimer.Enabled = false;
                int nResult = JdkSdkSendRawCommand(pCommand, nTimeoutInMs, pResultBuffer, pResultBuffer.Length, out nResultLen);
                
                if (nResult == 1)
                {
                    // A success with zero reply bytes leaves sResults as the caller passed it.
                    if (nResultLen > 0)
                    {
                        sResults = CISCPProtocol.byteToAscii(ref pResultBuffer, 0, nResultLen);
                    }
                    dTimer.Enabled = true;
                    return true;
                }
                else
                {
                    sResults = "Send raw command fail";
                    dTimer.Enabled = true;
                    return false;
                }                
            }
            catch (Exception ex)
            {
                // The exception text is appended to the caller's sResults instead of replacing it,
                // and the poll stays paused.
                sResults = sResults + "SendRawCommand Exception: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Loads a firmware file through the SDK. isRom selects the single flag character, and
        /// progress goes through the two optional native callbacks.
        /// </summary>
        public bool FlashDevice(string strPort, String sFilename, bool isRom, ref string sResults, System.IntPtr pSetRangeCB, IntPtr pSetPosCB)
        {
            try
            {
                // '.' is sent for a ROM load and '!' for any other load.
                char isRomChar = '.';
                int nResult = 0;

                if (!isRom)
                {
                    isRomChar = '!';
                }
                
                SetRange DelegateSetRange = null;
                // The range callback is called once, with 0 and 100, before the load starts;
                // pSetPosCB is handed unchanged to the SDK load call.
                if (!pSetRangeCB.Equals(System.IntPtr.Zero)) 
                {
                    DelegateSetRange = (SetRange)Marshal.GetDelegateForFunctionPointer(pSetRangeCB, typeof(SetRange));
                    DelegateSetRange(0, 100);
                }

                // The poll is paused only around the native load, and it stays paused if an
                // exception escapes from that call.
                dTimer.Enabled = false;
                nResult = JdkSdkLoadFirmwareCommand(sFilename, isRomChar, pSetPosCB);
                dTimer.Enabled = true;
                if (nResult == 1)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch
            {
                return false;
            }
        }


        /// <summary>
        /// Probes the device with three query commands and reports true only if all three succeed;
        /// it stops at the first failure, so a dead link costs at most one 2000 ms timeout.
        /// </summary>
        private bool DeviceConnected()
        {
            string[] commands;
            string results = "";
            bool bConnected = true;

            commands = new string[3]{"TRGMOD?!", "DECMOD?!", "DECWIN?!"};
            foreach (string command in commands)
            {
                if (!SendCommand(command, 2000, ref results))
                {
                    bConnected = false;
                    break;
                }
            }
            return bConnected;
        }

        /// <summary>
        /// Flashes a non-ROM image, sends a raw command, waits, and then treats any successful
        /// probe within about five seconds as proof that the device came back.
        /// </summary>
        public virtual bool LoadSecurityFirmware(string strPort, String sFilename, ref string sResults, IntPtr pSetRangeCB, IntPtr pSetPosCB)
        {
            bool bResult = false;

            try
            {
                bResult = FlashDevice(strPort, sFilename, false, ref sResults, pSetRangeCB, pSetPosCB);

                if (bResult)
                {
                    // The escape text goes to SendBytesToDevice as written, with a timeout of -1;
                    // its result is not checked, but its reply or error text may land in sResults.
                    string strCmd = "\\x16d\\x0d.";
                    bResult = false;
                    SendBytesToDevice(strCmd, -1, ref sResults);
                    // Fixed 15-second wait before the first probe.
                    Thread.Sleep(15000);

                    System.Int32 nStartTickCount = System.Environment.TickCount;
                    // check if any command response, if yes, indicat it succeed
                    do
                    {
                        if (DeviceConnected())
                        {                            
                            return true;
                        }
                        Thread.Sleep(300);
                    }
                    while ((System.Environment.TickCount - nStartTickCount) < 5000);
                }
                // False here when the flash failed or when no probe succeeded before the deadline.
                return bResult;
            }
            catch (Exception ex)
            {
                sResults = sResults + "LoadSecurityFirmware Exception: " + ex.Message;
                return false;
            }            
        }

		public bool GetAllSettings(ref string strResults)
		{
			try
			{
                // Sends the bare query "?!" with a 20-second timeout, far longer than the 2000 ms
                // used elsewhere.
                if (SendCommand("?!", 20000, ref strResults))
				{
                    // Adds a line break after each separator, so "AAA1;BBB2." becomes
                    // "AAA1;\r\nBBB2.".
                    strResults = strResults.Replace(";", ";\r\n");
                    return true;
				}
				strResults = "Get Settings Failed:" + strResults;
				return false;
			}
			catch( Exception ex)
			{
                strResults = "Get Settings Exception:" + ex.Message;
				return false;
			}            
		}
        /// <summary>
        /// Always returns false and leaves bmData unchanged.
        /// </summary>
        public bool GetImage(ref Image bmData, TImageType imageType, bool bIsInverted, int nPictureID, System.IntPtr pSetRange, System.IntPtr pSetPos)
        {
            return false;
        }

        public bool GetImage(IntPtr nImageData, int nInputBuffer, out int nNumberRead, TImageType imageType, bool bIsInverted, int nPictureID, ref string sResults, System.IntPtr pSetRange, IntPtr pSetPos)
		{
            
            try
            {
                int nResult = 0;
                nNumberRead = 0;
                Int32 nResultImageType;
                // BITMAP maps to SDK format 0 and RAW to 1; any other type fails before the SDK is
                // called and sets sResults.
                if (imageType == TImageType.BITMAP)
                {
                    nResultImageType = 0;
                }
                else if (imageType == TImageType.RAW)
                {
                    nResultImageType = 1;
                }
                else
                {
                    sResults = "Invalid image type";
                    return false;
                }

                Int32 nResultInvert;
                if (bIsInverted)
                {
                    nResultInvert = 1;
                }
                else
                {
                    nResultInvert = 0;
                }
                dTimer.Enabled = false;
                // nPictureID goes unchanged to the SDK, and nNumberRead is whatever count the SDK
                // writes back; sResults is not set on this path.
                nResult = JdkSdkTransferPictureBufferCommand(nResultImageType, nResultInvert, nInputBuffer, nImageData, out nNumberRead, nPictureID);
                dTimer.Enabled = true;
                if (nResult == 1)
                {
                    return true;                    
                }
                else
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                sResults = "Exception: " + ex.Message;
                nNumberRead = 0;
                return false;
            }
		}

		#endregion

		#region event

		/// <summary>
		/// Custom accessors update DataReceivedHandler without a lock, so subscribers can be added
		/// or removed from any thread while the poll is running.
		/// </summary>
		public event MelleRenEventHandler DataReceived
		{
			add
			{
				MelleRenEventHandler handlers = DataReceivedHandler;
				MelleRenEventHandler handlersPriorToChange;
				do
				{
					handlersPriorToChange = handlers;
					MelleRenEventHandler handlersAfterChange = (MelleRenEventHandler)System.Delegate.Combine(handlersPriorToChange, value);
					// CompareExchange stores the new list only if the field still holds the list
					// read before; if another thread changed it in between, the loop rebuilds from
					// the fresh value and tries again.
					handlers = System.Threading.Interlocked.CompareExchange<MelleRenEventHandler>(ref DataReceivedHandler, handlersAfterChange, handlersPriorToChange);
				} while (handlers != handlersPriorToChange);
			}
			remove
			{
				MelleRenEventHandler handlers = DataReceivedHandler;
				MelleRenEventHandler handlersPriorToChange;
				do
				{
					handlersPriorToChange = handlers;
					// Delegate.Remove drops the last matching entry; removing a handler that is
					// not subscribed leaves the list as it was, and removing the only one stores
					// null.
					MelleRenEventHandler handlersAfterChange = (MelleRenEventHandler)System.Delegate.Remove(handlersPriorToChange, value);
					handlers = System.Threading.Interlocked.CompareExchange<MelleRenEventHandler>(ref DataReceivedHandler, handlersAfterChange, handlersPriorToChange);
				} while (handlers != handlersPriorToChange);
			}
		}

		#endregion

        /// <summary>
        /// Always returns true with the revision text from CMelleRenRevision.
        /// </summary>
        public bool GetMelleRenRevision(ref string strRevision)
        {
            strRevision = CMelleRenRevision.GetRevision();
            return true;
        }

        /// <summary>
        /// Enters custom-default mode: one command switches the mode, then a second command is
        /// sent, and it is retried once if it fails.
        /// </summary>
        private bool EnterCustomDefaultMode()
        {
            bool bResult = false;
            try
            {
                string strResults = "";
                if (SendCommand("DDCPRV1!", 2000, ref strResults))
                {
                    if (SendCommand("DEFOVR.", 5000, ref strResults))
                    {
                        bResult = true;
                    }
                    else if (SendCommand("DEFOVR.", 5000, ref strResults))
                    {
                        bResult = true;
                    }

                }

                return bResult;
            }
            catch
            {
                return bResult;
            }
        }

        /// <summary>
        /// Normalises one command before sending: a single trailing '.' or '!' is removed, '@' is
        /// added if missing, and '.' is appended, so "ABC!" and "ABC@" both become "ABC@." and ""
        /// becomes "@.".
        /// </summary>
        private bool SendPrvCmd(string cmd)
        {
            bool bResult = false;
            string results = "";

            try
            {
                if (cmd.EndsWith(".") || cmd.EndsWith("!"))
                {
                    cmd = cmd.Remove(cmd.Length - 1, 1);
                }
                if (!cmd.EndsWith("@"))
                {
                    cmd = cmd + "@";
                }
                cmd = cmd + ".";
                if (SendCommand(cmd, 5000, ref results))
                {
                    bResult = true;
                }
                return bResult;
            }
            catch
            {
                return bResult;
            }
        }
        /// <summary>
        /// Sends a comma-separated list of commands inside custom-default mode and reports progress
        /// on a scale of the command count plus 4: 2 steps for entering the mode, 1 per command and
        /// 2 for leaving it.
        /// </summary>
        public bool LoadCustomDefaultCmd(string strCmd, IntPtr pSetRangeCB, IntPtr pSetPosCB)
        {
            bool bResult = false;
            try
            {
                string[] cmds = strCmd.Split(',');
                // A string with no comma, such as "ABC", yields one entry and returns false
                // without contacting the device.
                if (cmds.Length < 2)
                {
                    return bResult;
                }

                int nPos = 0;
                SetRange SetRangeCB = null;
                SetPos SetPosCB = null;

                // Progress is reported only if both callback pointers are non-zero; with just one
                // of them, no progress callback is made.
                if (!pSetRangeCB.Equals(System.IntPtr.Zero) && !pSetPosCB.Equals(System.IntPtr.Zero))
                {
                    SetRangeCB = (SetRange)Marshal.GetDelegateForFunctionPointer(pSetRangeCB, typeof(SetRange));
                    // For "A,B,C" the range is 0 to 7, and positions 0, 2, 3, 4, 5 and 7 are
                    // reported in turn.
                    SetRangeCB(0, (cmds.Length + 4));
                    SetPosCB = (SetPos)Marshal.GetDelegateForFunctionPointer(pSetPosCB, typeof(SetPos));
                    SetPosCB(nPos);
                }
                if (EnterCustomDefaultMode())
                {
                    nPos+=2;
                    if (SetPosCB != null)
                    {
                        SetPosCB(nPos);
                    }
                    for (int i = 0; i < cmds.Length; i++)
                    {
                        nPos++;
                        // Stops at the first failed command, after leaving custom-default mode.
                        if (!SendPrvCmd(cmds[i]))
                        {
                            ExitCustomDefaultMode();
                            return bResult;
                        }
                        if (SetPosCB != null)
                        {
                            SetPosCB(nPos);
                        }
                    }
                    // The overall result is that of leaving the mode; a failure there returns
                    // false even though every command was sent.
                    bResult = ExitCustomDefaultMode();
                    nPos+=2;
                    if (SetPosCB != null)
                    {
                        SetPosCB(nPos);
                    }
                }
                return bResult;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Leaves custom-default mode with two commands in order; true only if both succeed, and
        /// any exception gives false.
        /// </summary>
        private bool ExitCustomDefaultMode()
        {
            bool bResult = false;
            try
            {
                string strResults = "";
                if (SendCommand("DDCPRV0!", 2000, ref strResults))
                {
                    if (SendCommand("DEFALT.", 5000, ref strResults))
                    {
                        bResult = true;
                    }
                }

                return bResult;
            }
            catch
            {
                return bResult;
            }
        }

        /// <summary>
        /// Captures a picture, pulls it as a bitmap into an unmanaged buffer, and passes the
        /// decoded image to the histogram check; it returns true only when every step succeeds and
        /// the image is not reported as bad.
        /// </summary>
        public bool VerifyHistogram(string pszFileNamePrefix)
        {
            bool bResult = false;
            IntPtr ptrImageData = IntPtr.Zero;
            try
            {
                // Capture mode 2 with exposure 1000 and no light builds the command
                // "IMGSNP2P1000E.".
                bResult = TakePicture(2, 1000, false);
                if (bResult)
                {
                    Image bmImageData;
                    // Fixed unmanaged buffer of 371200 bytes, offered to the SDK as the maximum
                    // image size.
                    int nInputBuffer = 371200;
                    int nNumberRead=0;
                    string strResults = "";

                    ptrImageData = System.Runtime.InteropServices.Marshal.AllocHGlobal(nInputBuffer);
                    // Picture id -1 and no progress callbacks are passed to the SDK transfer.
                    bResult = GetImage(ptrImageData, nInputBuffer, out nNumberRead, TImageType.BITMAP, false, -1, ref strResults, IntPtr.Zero, IntPtr.Zero);
                    if (bResult)
                    {
                        Byte[] byTempBuffer = new Byte[nNumberRead];
                        System.Runtime.InteropServices.Marshal.Copy(ptrImageData, byTempBuffer, 0, nNumberRead);
                        MemoryStream MemStr = new MemoryStream(byTempBuffer);
                        // Image.FromStream needs its stream to stay open for the image's lifetime,
                        // which is why the image is disposed before MemStr.
                        bmImageData = Image.FromStream(MemStr);
                        // The check result is inverted, so bResult becomes true when IsBadImage
                        // reports false.
                        bResult = !DraviLix.MelleRenUtil.IsBadImage((Bitmap)bmImageData, pszFileNamePrefix);
                        // A non-empty prefix also saves the image as prefix plus ".bmp"; an empty
                        // prefix skips the save, but it is still passed to IsBadImage.
                        if (pszFileNamePrefix != "")
                        {
                            bmImageData.Save(pszFileNamePrefix + ".bmp");
                        }
                        bmImageData.Dispose();
                        MemStr.Dispose();
                    }
                    // The unmanaged buffer is freed here, or in the catch if an exception is thrown
                    // between allocation and this line.
                    System.Runtime.InteropServices.Marshal.FreeHGlobal(ptrImageData);
                }
                return bResult;
            }
            catch
            {
                // Frees the buffer when an exception occurs after the allocation.
                System.Runtime.InteropServices.Marshal.FreeHGlobal(ptrImageData);
                return bResult;
            }
        }



        #region hand-held

        #region asyn interface

        /// <summary>
        /// Reads straight from the socket client without pausing the timer; while the poll is
        /// enabled it reads from the same client, and EnableDataReceived(0) stops it.
        /// </summary>
        public int ReadBytesFromDevice(IntPtr nData, int nOffset, int nCount, int nReadTimeoutInMs)
        {
            return mSocketClient.Read(nData, nOffset, nCount, nReadTimeoutInMs);
        }

        public int BytesToRead()
        {
            return mSocketClient.BytesToRead();
        }

        /// <summary>
        /// Clears both the receive and transmit buffers of the socket client.
        /// </summary>
        public void FlushBuffer()
        {
            mSocketClient.FlushRxBuffer();
            mSocketClient.FlushTxBuffer();
        }

        #endregion

        #region synch interface


        /// <summary>
        /// Requires a successful DeviceConnected probe before querying the width and height;
        /// exceptions from the parsing are not caught here and reach the caller.
        /// </summary>
        public bool GetImageSize(ref int width, ref int height)
        {
            string strResults="";
            string strValue;
            bool bResult = false;

            if ( DeviceConnected() && SendCommand("IMGMXX?", 2000, ref strResults) )
            {
                // Drops a six-character prefix and the last two characters, so an 11-character
                // reply yields the three characters at indexes 6 to 8.
                strValue = strResults.Substring(6, strResults.Length-8);
                width = System.Convert.ToInt32(strValue);
                
                strResults = "";
                if (SendCommand("IMGMXY?", 2000, ref strResults) )
                {
                    strValue = strResults.Substring(6, strResults.Length-8);
                    height = System.Convert.ToInt32(strValue);

                    bResult = true;
                }
            }

            return bResult;                  
        }
        
		public bool SetupBarcodeWindow(int nWindow, int nLeft, int nTop, int nWidth, int nHeight)
		{
            // Only window numbers 1 to 4 are accepted; out-of-range numbers return false before
            // the device is probed.
            if ((nWindow <= 0) || (nWindow > 4))
            {
                return false;
            }
            if (!DeviceConnected())
            {
                return false;
            }

            int[] nRect = new int[4];
            string strResults = "";
            nRect[0] = nLeft;
            nRect[1] = nTop;
            nRect[2] = nWidth;
            nRect[3] = nHeight;
            // For window 2 the command starts "BARWN2", followed by left, top, width and height
            // formatted by JDKROI2String.
            string strCmd = "BARWN" + System.Convert.ToString(nWindow) + DraviLix.MelleRenUtil.JDKROI2String(nRect, false);

            return SendCommand(strCmd, 2000, ref strResults);
 		}

        /// <summary>
        /// Sets an exposure window in two steps: first to the full image, then to the requested
        /// rectangle. The terminator is '!' when bRam is true and '.' otherwise.
        /// </summary>
        public bool SetupExposureWindow(int nExpWin, int nLeft, int nTop, int nRight, int nBottom, bool bRam)
		{
            try
            {
                bool bResult = false;
                string strResults = "";
                string strFarRight;                        
                string strFarBottom;                        
                string strCmd;
                string strTerminator;
            
                if (bRam)
                {
                    strTerminator = "!";
                }
                else
                {
                    strTerminator = ".";
                }

                int nImageWidth = 0, nImageHeight = 0;
                
                // the following checking is important , otherwise, the device is disconnected 
                if (GetImageSize(ref nImageWidth, ref nImageHeight))
                {
                    // Right and bottom must be below the image width and height, so on a 752 by
                    // 480 image the largest accepted right is 751 and the largest bottom is 479.
                    if ((nLeft < 0) || (nTop < 0) || (nRight >= nImageWidth) || (nBottom >= nImageHeight))
                    {
                        return false;
                    }
                    nImageWidth--;
            
                    // Set To Fake Window First
                    strFarRight = "EXPRGT" + nImageWidth + ";";
                    // For a 752 by 480 image in RAM mode, the first command is
                    // "EXPRGT751;EXPBOT479;EXPLFT0;EXPTOP0!".
                    nImageHeight--;
                    strFarBottom = "EXPBOT" + nImageHeight + ";";                        
                    strCmd = strFarRight + strFarBottom + "EXPLFT0;EXPTOP0" + strTerminator;
                    bResult = SendCommand(strCmd, 2000, ref strResults);
                    if (!bResult)
                    {
                        return false;
                    }
                    // Set To Correct Parameter
                    strCmd = "EXPUSR" + nExpWin + ";EXPLFT" + nLeft + ";EXPTOP" + nTop + ";EXPRGT" + nRight + ";EXPBOT" + nBottom + strTerminator;
                    // With window 1 and the rectangle 10, 20, 300, 200 in RAM, the command sent is
                    // "EXPUSR1;EXPLFT10;EXPTOP20;EXPRGT300;EXPBOT200!".
                    bResult = SendCommand(strCmd, 2000, ref strResults);
                    if (!bResult)
                    {
                        return false;
                    }
                }
                // Still false here if GetImageSize failed, because no command was sent.
                return bResult ;
            }
            catch
            {
                return false;
            }
		}

		/// <summary>
		/// Uploads a tube library in a fixed order: region, high exposure, low exposure, tolerance,
		/// then a feature command and a name command per tube, and finally the tube count.
		/// </summary>
		public bool SendTubeLibraryToImager(ref int[] pROIRect, int nTotalTubeNum, ref int[][] pTubeFeatures, string[] TubeName, int nHighExposureValue, int nLowExposureValue, int nTolerancePixel)
		{
            bool bResult = false;
            string strResults = "";
            string cmd;
            // A count of zero skips the upload and goes straight to the reset at the end.
            if (nTotalTubeNum != 0)
            {
                cmd = "JTIROI" + DraviLix.MelleRenUtil.JDKROI2String(pROIRect, false);
                bResult = SendCommand(cmd, 2000, ref strResults);
                if (bResult)
                {
                    cmd = "JTIHEO" + nHighExposureValue;
                    bResult = SendCommand(cmd, 2000, ref strResults);
                    if (bResult)
                    {
                        cmd = "JTILEO" + nLowExposureValue;
                        bResult = SendCommand(cmd, 2000, ref strResults);
                        if (bResult)
                        {
                            cmd = "JTITOL" + nTolerancePixel;
                            bResult = SendCommand(cmd, 2000, ref strResults);
                            if (bResult)
                            {
                                int nMSB, nLSB;
                                for (int i = 0; i < nTotalTubeNum; i++)
                                {
                                    // Builds a two-part index from i / 10 and i % 10: tube 12
                                    // gives "JTIF12" and "JTIN12", and tube 105 gives "105".
                                    nMSB = i / 10;
                                    nLSB = i % 10;
                                    cmd = "JTIF" + System.Convert.ToString(nMSB) + System.Convert.ToString(nLSB) + DraviLix.MelleRenUtil.JDKFeatures2String(pTubeFeatures[i]);
                                    bResult = SendCommand(cmd, 2000, ref strResults);
                                    if (!bResult)
                                    {
                                        break;
                                    }
                                    cmd = "JTIN" + System.Convert.ToString(nMSB) + System.Convert.ToString(nLSB) + TubeName[i];
                                    bResult = SendCommand(cmd, 2000, ref strResults);
                                    if (!bResult)
                                    {
                                        break;
                                    }
                                }

                                if (bResult)
                                {
                                    // The count is sent only after every tube has been sent, and
                                    // its result is returned directly.
                                    cmd = "JTINUM" + nTotalTubeNum;
                                    bResult = SendCommand(cmd, 2000, ref strResults);
                                    return bResult;
                                }
                            }
                        }
                    }
                }
            } 

            // Reached for zero tubes or after any failed step; the returned value is that of this
            // reset command, not of the step that failed.
            cmd = "JTINUM0.";
            bResult = SendCommand(cmd, 2000, ref strResults);
            return bResult;
		}

        /// <summary>
        /// Sends two fixed setup commands in order; true only if both succeed.
        /// </summary>
        public bool InitializeCamera()
        {
            bool bResult = false;
            string strResults = "";

            // Initialize VGA mode
            if (SendCommand("IMGVGA0.", 2000, ref strResults))
            {
                if (SendCommand("IMGWNR751.", 2000, ref strResults))
                {
                    bResult = true;
                }
            }
            return bResult;
        }

        public bool TakePicture(int nMode, int nExpNumber, bool bLight)
        {
            bool bResult = false;
            try
            {
                // Mode 1, exposure 500 and light on give "IMGSNP1P500E1L."; without light the "1L"
                // is left out.
                string strCmd = "IMGSNP" + nMode + "P" + nExpNumber + "E";
                if (bLight)
                {
                    strCmd = strCmd + "1L";
                }
                strCmd = strCmd + ".";

                string strResults = "";
                bResult = SendCommand(strCmd, 2000, ref strResults);

                return bResult;
            }
            catch
            {
                return bResult;
            }
        }

        /// <summary>
        /// Maps the image type and exposure flag to an SDK format code: BITMAP gives 2 for low
        /// exposure and 3 otherwise, and any other type gives 0 or 1 in the same way.
        /// </summary>
        public bool LoadImage(Byte[] nImageData, int nInputBuffer, TImageType imageType, bool bLowExposure, ref string sResults, IntPtr pSetRange, IntPtr pSetPos)
        {
            bool bResult = false;
            try
            {
                Int32 nResultImageType;

                SetRange DelegateSetRange = null;
                if (!pSetRange.Equals(System.IntPtr.Zero))
                {
                    DelegateSetRange = (SetRange)Marshal.GetDelegateForFunctionPointer(pSetRange, typeof(SetRange));
                    // The range callback is set to 0 to 100 before the load, as in FlashDevice.
                    DelegateSetRange(0, 100);
                }

                if (imageType == TImageType.BITMAP)
                {
                    if (bLowExposure)
                    {
                        nResultImageType = 2;
                    }
                    else
                    {
                        nResultImageType = 3;
                    }
                }
                else
                {
                    if (bLowExposure)
                    {
                        nResultImageType = 0;
                    }
                    else
                    {
                        nResultImageType = 1;
                    }
                }
                dTimer.Enabled = false;
                // The buffer size is cast to UInt32, so a negative nInputBuffer such as -1 reaches
                // the SDK as 4294967295.
                int nResult = JdkSdkLoadImageCommand(nResultImageType, nImageData, (System.UInt32)nInputBuffer);
                dTimer.Enabled = true;
                if (nResult == 1)
                {
                    bResult = true;
                    sResults = "Load image successfully";
                }
                else
                {
                    sResults = "Load image fails";
                }

                return bResult;
            }
            catch
            {
                sResults = "Exception";
                return bResult;
            }
        }

        /// <summary>
        /// Transfers a picture using the format, invert flag and id from pImageInfo; sResults is
        /// built by appending to the caller's text, never by replacing it.
        /// </summary>
        public bool GetImage(IntPtr nImageData, int nInputBuffer, out int nNumberRead, ref ImageInfo pImageInfo, ref string sResults, IntPtr pSetRange, IntPtr pSetPos)
        {
            bool bResult = false;
            nNumberRead = 0;

            try
            {
                SetRange DelegateSetRange = null;
                if (!pSetRange.Equals(System.IntPtr.Zero))
                {
                    DelegateSetRange = (SetRange)Marshal.GetDelegateForFunctionPointer(pSetRange, typeof(SetRange));
                    DelegateSetRange(0, 100);
                }

                dTimer.Enabled = false;
                int nResult = JdkSdkTransferPictureBufferCommand((int)pImageInfo.nFormat, pImageInfo.bInvert, nInputBuffer, nImageData, out nNumberRead, pImageInfo.nImageID);
                dTimer.Enabled = true;
                // The raw SDK status is appended first, so a success that starts from "" produces
                // "1Get image successfully".
                sResults = sResults + nResult;
                if (nResult == 1)
                {
                    bResult = true;
                    sResults = sResults + "Get image successfully";
                }
            }
            catch (Exception ex)
            {
                sResults = sResults + ex.Message;
            }
            return bResult;
        }

        /// <summary>
        /// Always returns false with nNumberRead set to 0.
        /// </summary>
        public bool GetImage(IntPtr nImageData, int nInputBuffer, out int nNumberRead, TImageType imageType, string strShipCommand, ref string sResults, System.IntPtr pSetRange, IntPtr pSetPos)
        {
            nNumberRead = 0;
            return false;
        }

		/// <summary>
		/// Sets the decode window from pixel coordinates by converting them to percentages of the
		/// image size; decode mode 1 sends 3 and any other mode sends 0.
		/// </summary>
		public bool SetupBarcodeWindow(int nDecMode, int nLeft, int nTop, int nRight, int nBottom, bool bRam)
		{
            try
            {
		        bool bResult = false;
                string strResults = "";
                string strCmd;
                string strTerminator;
                int nDecModeValue;

                if (nDecMode == 1)
                {
                    nDecModeValue = 3;
                }
                else
                {
                    nDecModeValue = 0;
                }

                if (bRam)
                {
                    strTerminator = "!";
                }
                else
                {
                    strTerminator = ".";
                }
                // Both sizes are queried in one command, and the reply is split into fields.
                bResult = SendCommand("IMGMXX?;IMGMXY?.", 1000, ref strResults);
                if (bResult)
                {
                    string[] results = strResults.Split(new char[] { ';', '.', '!' });
                    // Each field drops a six-character prefix and its final character, so a
                    // 10-character field yields the three characters at indexes 6 to 8.
                    string width = results[0].Substring(6, results[0].Length - 1 - 6);
                    int imgw = System.Convert.ToInt32(width);

                    string height = results[1].Substring(6, results[1].Length - 1 - 6);
                    int imgh = System.Convert.ToInt32(height);

                    // Integer percentages truncate: on a 752-pixel-wide image, left 376 becomes 50
                    // and left 377 also becomes 50. An image size of 0 throws, and the catch
                    // returns false.
                    nTop = (nTop * 100) / imgh;
                    nLeft = (nLeft * 100) / imgw;
                    nRight = (nRight * 100) / imgw;
                    nBottom = (nBottom * 100) / imgh;

                    // The window is first widened to the full 0 to 100 range and then narrowed to
                    // the requested one.
                    strCmd = "DECWIN" + nDecModeValue + ";DECLFT0;DECRGT100;DECTOP0;DECBOT100" + strTerminator;
                    bResult = SendCommand(strCmd, 1000, ref strResults);
                    if (bResult)
                    {
                        strCmd = "DECLFT" + nLeft + ";DECTOP" + nTop + ";DECRGT" + nRight + ";DECBOT" + nBottom + strTerminator;
                        bResult = SendCommand(strCmd, 1000, ref strResults);
                    }
                }
                return bResult;
            }
            catch
            {
                return false;
            }
		}

        /// <summary>
        /// Reads the decode window in one combined query and converts its percentages back to
        /// pixels using the image size returned in the same reply.
        /// </summary>
        public bool GetBarcodeWindow(ref int nDecMode, ref int nLeft, ref int nTop, ref int nRight, ref int nBottom, bool bRam)
        {
            try
            {
                bool bResult = false;
                string strResults = "";
                string strCmd;
                if (bRam)
                {
                    strCmd = "!";
                }
                else
                {
                    strCmd = ".";
                }

                strCmd = "DECWIN?;DECLFT?;DECRGT?;DECTOP?;DECBOT?;IMGMXX?;IMGMXY?" + strCmd;

                bResult = SendCommand(strCmd, 2000, ref strResults);
                if (bResult)
                {
                    // The fields arrive in query order: mode, left, right, top, bottom, width,
                    // height; each parse assumes the same six-character prefix and single trailing
                    // character.
                    string[] results = strResults.Split(new char[] { ';', '.', '!' });
                    string value = results[0].Substring(6, results[0].Length - 1 - 6);
                    nDecMode = System.Convert.ToInt32(value);
                    value = results[1].Substring(6, results[1].Length - 1 - 6);
                    nLeft = System.Convert.ToInt32(value);
                    value = results[2].Substring(6, results[2].Length - 1 - 6);
                    nRight = System.Convert.ToInt32(value);
                    value = results[3].Substring(6, results[3].Length - 1 - 6);
                    nTop = System.Convert.ToInt32(value);
                    value = results[4].Substring(6, results[4].Length - 1 - 6);
                    nBottom = System.Convert.ToInt32(value);
                    value = results[5].Substring(6, results[5].Length - 1 - 6);
                    int imgw = System.Convert.ToInt32(value);
                    
                    value = results[6].Substring(6, results[6].Length - 1 - 6);
                    int imgh = System.Convert.ToInt32(value);

                    // On a 752-pixel-wide image, 50 percent becomes 376, so a window set with left
                    // 377 reads back as 376.
                    nTop = (nTop * imgh) / 100;
                    nBottom = (nBottom * imgh) / 100;
                    nLeft = (nLeft * imgw) / 100;
                    nRight = (nRight * imgw) / 100;
                }
                return bResult;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Reads the exposure window in one combined query; unlike the decode window, the values
        /// are returned as sent by the device, without percentage scaling.
        /// </summary>
        public bool GetExposureWindow(ref int nExpWin, ref int nLeft, ref int nTop, ref int nRight, ref int nBottom, bool bRam)
        {
            try
            {
                bool bResult = false;
                string strResults = "";
                string strCmd;
                if (bRam)
                {
                    strCmd = "!";
                }
                else
                {
                    strCmd = ".";
                }

                strCmd = "EXPLFT?;EXPRGT?;EXPTOP?;EXPBOT?;EXPUSR?" + strCmd;
                bResult = SendCommand(strCmd, 2000, ref strResults);
                if (bResult)
                {
                    // The fields are parsed in query order: left, right, top, bottom, then the
                    // user window number.
                    string[] results = strResults.Split(new char[] { ';', '.', '!' });
                    string value = results[0].Substring(6, results[0].Length - 1 - 6);
                    nLeft = System.Convert.ToInt32(value);
                    value = results[1].Substring(6, results[1].Length - 1 - 6);
                    nRight = System.Convert.ToInt32(value);
                    value = results[2].Substring(6, results[2].Length - 1 - 6);
                    nTop = System.Convert.ToInt32(value);
                    value = results[3].Substring(6, results[3].Length - 1 - 6);
                    nBottom = System.Convert.ToInt32(value);
                    value = results[4].Substring(6, results[4].Length - 1 - 6);
                    nExpWin = System.Convert.ToInt32(value);
                }
                return bResult;
            }
            catch
            {
                return false;
            }
        }

        public bool SetupScenarioWindows(int nSceneID, int nWinWidth, int nWinHeight, int nLeft, int nTop, int nRows, int nColumns, int nSpaceX, int nSpaceY, bool bEnabled)
        {
            bool bResult = false;
            try
            {
                string strCmd;
                string strResults = "";
                // Scene 1 with 100 by 50 windows at 10, 20, 2 rows, 3 columns and spacing 5, 6
                // gives "SCEWIN1N100W50H10L20T2R3C5X6Y.".
                strCmd = "SCEWIN" + nSceneID + "N" + nWinWidth + "W" + nWinHeight + "H" + nLeft + "L" + nTop + "T" + nRows + "R" + nColumns + "C" + nSpaceX + "X" + nSpaceY + "Y.";
                bResult = SendCommand(strCmd, 2000, ref strResults);
            }
            catch
            {

            }
            return bResult;
        }

        public bool GetScenarioWindows(ref string strSceneWindows)
        {
            bool bResult = false;
            try
            {
                // The device reply is returned unparsed in strSceneWindows; exceptions are
                // swallowed, and the method then returns false.
                bResult = SendCommand("SCEWIN?", 3000, ref strSceneWindows);
            }
            catch
            {

            }
            return bResult;
        }

        #endregion

        #endregion
        /// <summary>
        /// Always returns false without contacting the device.
        /// </summary>
        public bool IntermecIscpSetBaudRate(int nBaudRate)
        {
            return false;
        }
    }

}
