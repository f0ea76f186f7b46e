/*
 * CED40Device exposes one IDevice over two inner device objects, m_ED40MVPDev and
 * m_ED40IntermecDev, and picks one of them when a connection succeeds. Connect and AutoConnect
 * record the choice in m_IntDeviceType and attach On_DataReceived to that object's DataReceived
 * event, so its data reaches subscribers of this class. Nearly every other method checks
 * m_IntDeviceType and forwards its arguments unchanged to the matching object. When no object is
 * selected they return false or 0, or do nothing. Disconnect clears the choice, so a successful
 * Connect or AutoConnect must come before any device operation.
 */
using System;
using System.ServiceProcess;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Imaging;

namespace MelleRen
{
    /// <summary>
    /// m_IntDeviceType is the only routing state. Forwarded results, ref values and event payloads
    /// come straight from whichever inner object it selects.
    /// </summary>
    public class CED40Device : IDevice
    {
	    /// <summary>
	    /// Both inner objects are created once in the constructor and reused by every later
	    /// Connect, AutoConnect and Disconnect. Neither is ever replaced.
	    /// </summary>
	    private CED40IntermecDevice m_ED40IntermecDev;
        private CJADAKMVPSerialDevice m_ED40MVPDev;
        protected uint m_jdkSerialHandle;
        protected int m_nCurrentPort = -1;
        protected int m_nCurrentBaud = -1;
        protected char m_chCurrentParity = ' ';
        protected int m_nCurrentDataBits = -1;
        protected int m_nCurrentStopBits = -1;
        protected string m_strConnectionSettings = "";
        /// <summary>
        /// Set only in the constructor, so GetDeviceType reports ED40Device whichever inner object
        /// is selected.
        /// </summary>
        private TDeviceType mDeviceType;
        /// <summary>
        /// Holds Intermec_ED40Device or ED40_MVPDevice while an inner object is selected.
        /// NUM_DEVICE_TYPES means none is selected, and every forwarding method then takes its
        /// failure path.
        /// </summary>
        private TDeviceType m_IntDeviceType;

        // Define the event handlers.
        public event MelleRenEventHandler DataReceived;

        #region IDevice Implementation

        /// <summary>
        /// Nothing is opened here. The selection starts empty, so every forwarding method fails
        /// until Connect or AutoConnect succeeds.
        /// </summary>
        public CED40Device()
        {
            mDeviceType = TDeviceType.ED40Device;
            m_ED40IntermecDev = new CED40IntermecDevice();
            m_ED40MVPDev = new CJADAKMVPSerialDevice();
            m_IntDeviceType = TDeviceType.NUM_DEVICE_TYPES;
        }

        /// <summary>
        /// The enabled value goes to the selected inner object unchanged. With no selection the
        /// result is false and no event state changes.
        /// </summary>
        public bool EnableDataReceived(System.Int32 enabled)
        {
            if (m_IntDeviceType == TDeviceType.Intermec_ED40Device)
            {
                return this.m_ED40IntermecDev.EnableDataReceived(enabled);
            }
            else if (m_IntDeviceType == TDeviceType.ED40_MVPDevice)
            {
                return this.m_ED40MVPDev.EnableDataReceived(enabled);
            }
            return false;
        }

        /// <summary>
        /// Relays events from the inner device to subscribers of this class; with no subscriber
        /// the event is dropped.
        /// </summary>
        protected void On_DataReceived(string strAgs)
        {
            if (DataReceived != null)
            {
                DataReceived(strAgs);
            }
        }

        /// <summary>
        /// The same strParams is tried on m_ED40MVPDev first and on m_ED40IntermecDev only if that
        /// fails. Because strResults is passed by ref to both attempts, after a double failure it
        /// holds whatever the second attempt left there.
        /// </summary>
        public bool Connect(string strParams, ref string strResults)
        {
            bool bRet = true;
            // Clearing the selection before trying means a failed Connect leaves no device
            // selected, even if one was selected before.
            m_IntDeviceType = TDeviceType.NUM_DEVICE_TYPES;
            // Order matters: if the MVP connect succeeds, the other inner object is never tried
            // with these parameters.
            if (m_ED40MVPDev.Connect(strParams, ref strResults) == true) {
                m_IntDeviceType = TDeviceType.ED40_MVPDevice;
            } else if (m_ED40IntermecDev.Connect(strParams, ref strResults) == true) {
                m_IntDeviceType = TDeviceType.Intermec_ED40Device;
            } else {
                bRet = false;
            }

            // The handler is attached only to the device that connected, and detached first so a
            // second Connect does not relay each event twice.
            if (bRet == true) {
                if (m_IntDeviceType == TDeviceType.Intermec_ED40Device) {
                    m_ED40IntermecDev.DataReceived -= new MelleRenEventHandler(On_DataReceived);
                    m_ED40IntermecDev.DataReceived += new MelleRenEventHandler(On_DataReceived);
                } else if (m_IntDeviceType == TDeviceType.ED40_MVPDevice) {
                    m_ED40MVPDev.DataReceived -= new MelleRenEventHandler(On_DataReceived);
                    m_ED40MVPDev.DataReceived += new MelleRenEventHandler(On_DataReceived);
                }
            }

            return bRet;
        }

        /// <summary>
        /// m_IntDeviceType is reset here, so later calls find no device until the next connect.
        /// </summary>
        public bool Disconnect(ref string Results)
        {
            // The selection is copied and cleared before forwarding, so it ends up empty whether
            // or not the inner Disconnect succeeds. Calls made afterwards fail at once.
            TDeviceType intDeviceType = m_IntDeviceType;
            m_IntDeviceType = TDeviceType.NUM_DEVICE_TYPES;
            if (intDeviceType == TDeviceType.Intermec_ED40Device)
            {
                  // Removing the handler stops events from this inner object from reaching
                  // DataReceived after the disconnect.
                  this.m_ED40IntermecDev.DataReceived -= new MelleRenEventHandler(On_DataReceived);
                  return this.m_ED40IntermecDev.Disconnect(ref Results);
            }
            else if (intDeviceType == TDeviceType.ED40_MVPDevice)
            {
                  this.m_ED40MVPDev.DataReceived -= new MelleRenEventHandler(On_DataReceived);
                  return this.m_ED40MVPDev.Disconnect(ref Results);
            }
            // With no selection there is nothing to disconnect, and neither inner object is
            // called.
            return false;
        }

        /// <summary>
        /// Tries three ways in order. First a USB port matched by the first product/vendor pair,
        /// which goes to m_ED40IntermecDev. Then a port matched by the second pair, which goes to
        /// m_ED40MVPDev. Then, if neither is found, serial probing with the caller's sParams.
        /// Unlike Connect, the selection is not cleared first, so a failed AutoConnect leaves any
        /// earlier selection in place.
        /// </summary>
        public TAutoConnectState AutoConnect(
            string sParams,
            ref string sResults)
        {
            TAutoConnectState retState = TAutoConnectState.AUTOCONNECT_FAILED;
            string ComPortNum = "";
            bool isGranitSeries = false;
            string hexIntermecVid = "067E";                            // Intermec vendor ID
            string hexTopazVid = "1A76";                               // Topaz vendor ID
            string hexIntermecPid = "0803";                            // Intermec product ID
            string hexTopazPid = "0020";                               // Topaz product ID
            bool bGranitScan = false;

            // A successful search also fills ComPortNum with the port name that the fixed
            // connection string below is built from.
            if (CSerialPort.FindCommPortByPID(hexIntermecPid, hexIntermecVid, ref ComPortNum) == true) {
                isGranitSeries = true;          // ED80/ED60/Granit
                bGranitScan = true;
            } else if (CSerialPort.FindCommPortByPID(hexTopazPid, hexTopazVid, ref ComPortNum) == true) {
                isGranitSeries = true;          // ED40
                bGranitScan = false;
            } else {
                isGranitSeries = false;         // EA40
            }

            if (isGranitSeries == true)
            {
                // Covers a search that reports success but leaves ComPortNum empty. The result is
                // then failure with a message, and no connect is attempted.
                if (ComPortNum == "") {
                    sResults = "Couldn't find a usb port";
                    return TAutoConnectState.AUTOCONNECT_FAILED;
                }

                // The caller's sParams is replaced on this path. For example, ComPortNum "COM5"
                // gives "COM5,115200,None,8,1", so the caller's settings have no effect.
                sParams = ComPortNum + ",115200,None,8,1";
                // bGranitScan is true only when the first ID pair matched. That decides which
                // inner object receives the fixed settings.
                if (bGranitScan == true) {
                    if (m_ED40IntermecDev.Connect(sParams, ref sResults) == true) {
                        m_IntDeviceType = TDeviceType.Intermec_ED40Device;
                        m_ED40IntermecDev.DataReceived -= new MelleRenEventHandler(On_DataReceived);
                        m_ED40IntermecDev.DataReceived += new MelleRenEventHandler(On_DataReceived);
                        return TAutoConnectState.AUTOCONNECT_COMPLETE;
                    }
                    // A matched USB port that refuses the connection ends the attempt. No other
                    // inner object and no serial probing is tried.
                    return TAutoConnectState.AUTOCONNECT_FAILED;
                }
                    
                if (m_ED40MVPDev.Connect(sParams, ref sResults) == true) {
                    m_IntDeviceType = TDeviceType.ED40_MVPDevice;
                    m_ED40MVPDev.DataReceived -= new MelleRenEventHandler(On_DataReceived);
                    m_ED40MVPDev.DataReceived += new MelleRenEventHandler(On_DataReceived);
                    return TAutoConnectState.AUTOCONNECT_COMPLETE;
                }
                return TAutoConnectState.AUTOCONNECT_FAILED;
            }

            // Reached only when neither USB ID pair was found. AutoBaud is called again for as
            // long as it answers TRYAGAIN. Any other non-complete answer falls through to the
            // m_ED40IntermecDev attempt, which may overwrite sResults.
            do
            {
                retState = m_ED40MVPDev.AutoBaud(sParams, ref sResults);
                if (retState == TAutoConnectState.AUTOCONNECT_COMPLETE)
                {
                    m_IntDeviceType = TDeviceType.ED40_MVPDevice;
                    m_ED40MVPDev.DataReceived -= new MelleRenEventHandler(On_DataReceived);
                    m_ED40MVPDev.DataReceived += new MelleRenEventHandler(On_DataReceived);
                    return TAutoConnectState.AUTOCONNECT_COMPLETE;
                }
            }
            while (retState == TAutoConnectState.AUTOCONNECT_TRYAGAIN);

            // Same retry pattern for m_ED40IntermecDev. Any result other than COMPLETE or TRYAGAIN
            // ends in failure.
            do
            {
                retState = m_ED40IntermecDev.AutoConnect(sParams, ref sResults);
                if (retState == TAutoConnectState.AUTOCONNECT_COMPLETE)
                {
                    m_IntDeviceType = TDeviceType.Intermec_ED40Device;
                    m_ED40IntermecDev.DataReceived -= new MelleRenEventHandler(On_DataReceived);
                    m_ED40IntermecDev.DataReceived += new MelleRenEventHandler(On_DataReceived);
                    return TAutoConnectState.AUTOCONNECT_COMPLETE;
                }
            }
            while (retState == TAutoConnectState.AUTOCONNECT_TRYAGAIN);

            // Both probing loops ended without COMPLETE. sResults holds whatever the last inner
            // call wrote.
            return TAutoConnectState.AUTOCONNECT_FAILED;
        }

        /// <summary>
        /// sResults is left as the caller passed it when no device is selected.
        /// </summary>
        public bool GetVersion(
            ref string sResults)
        {
            bool bRet = false;
            if (m_IntDeviceType == TDeviceType.Intermec_ED40Device)
            {
                return m_ED40IntermecDev.GetVersion(ref sResults);
            }
            else if (m_IntDeviceType == TDeviceType.ED40_MVPDevice)
            {
                return m_ED40MVPDev.GetVersion(ref sResults);
            }
            return bRet;
        }


        /// <summary>
        /// Returns the fixed outer type. Use the routing state, not this value, to know which inner
        /// object is serving calls.
        /// </summary>
        public TDeviceType GetDeviceType()
        {
            return this.mDeviceType;
        }

        /// <summary>
        /// Forwarded as is. With no selection it returns false without contacting any hardware.
        /// </summary>
        public bool Trigger()
        {
            if (m_IntDeviceType == TDeviceType.Intermec_ED40Device)
            {
                return m_ED40IntermecDev.Trigger();
            }
            else if (m_IntDeviceType == TDeviceType.ED40_MVPDevice)
            {
                return m_ED40MVPDev.Trigger();
            }
            return false;
        }

        /// <summary>
        /// Mirrors Trigger: it goes to the same selected object and returns false when none is
        /// selected.
        /// </summary>
        public bool UnTrigger()
        {
            if (m_IntDeviceType == TDeviceType.Intermec_ED40Device)
            {
                return m_ED40IntermecDev.UnTrigger();
            }
            else if (m_IntDeviceType == TDeviceType.ED40_MVPDevice)
            {
                return m_ED40MVPDev.UnTrigger();
            }
            return false;
        }

        /// <summary>
        /// lTimeout and strResults pass straight through. With no selection the method returns
        /// false at once, without waiting.
        /// </summary>
        public bool TriggerAndWait(ulong lTimeout, ref string strResults)
        {
            if (m_IntDeviceType == TDeviceType.Intermec_ED40Device)
            {
                return m_ED40IntermecDev.TriggerAndWait(lTimeout, ref strResults);
            }
            else if (m_IntDeviceType == TDeviceType.ED40_MVPDevice)
            {
                return m_ED40MVPDev.TriggerAndWait(lTimeout, ref strResults);
            }
            return false;
        }

        // Send any command to the device manually
        public bool SendCommand(string sCommand, int nTimeoutInMs, ref string sResults)
        {
            if (m_IntDeviceType == TDeviceType.Intermec_ED40Device)
            {
                return m_ED40IntermecDev.SendCommand(sCommand, nTimeoutInMs, ref sResults);
            }
            else if (m_IntDeviceType == TDeviceType.ED40_MVPDevice)
            {
                return m_ED40MVPDev.SendCommand(sCommand, nTimeoutInMs, ref sResults);
            }
            return false;
        }

        /// <summary>
        /// The command arrives as a string and is forwarded unchanged. Any conversion to bytes
        /// belongs to the inner object.
        /// </summary>
        public bool SendBytesToDevice(string bCommand, int nTimeoutInMs, ref string sResults)
        {
            if (m_IntDeviceType == TDeviceType.Intermec_ED40Device)
            {
                return m_ED40IntermecDev.SendBytesToDevice(bCommand, nTimeoutInMs, ref sResults);
            }
            else if (m_IntDeviceType == TDeviceType.ED40_MVPDevice)
            {
                return m_ED40MVPDev.SendBytesToDevice(bCommand, nTimeoutInMs, ref sResults);
            }
            return false;
        }

        /// <summary>
        /// bmData keeps the caller's value when no device is selected.
        /// </summary>
        public bool GetImage(ref Image bmData, TImageType imageType, bool bIsInverted, int nPictureID, IntPtr pSetRange, IntPtr pSetPos)
        {
            if (m_IntDeviceType == TDeviceType.Intermec_ED40Device)
            {
                return m_ED40IntermecDev.GetImage(ref bmData, imageType, bIsInverted, nPictureID, pSetRange, pSetPos);
            }
            else if (m_IntDeviceType == TDeviceType.ED40_MVPDevice)
            {
                return m_ED40MVPDev.GetImage(ref bmData, imageType, bIsInverted, nPictureID, pSetRange, pSetPos);
            }
            return false;
        }

        public bool GetImage(IntPtr nImageData, int nInputBuffer, out int nNumberRead, TImageType imageType, bool bIsInverted, int nPictureID, ref string sResults, IntPtr pSetRange, IntPtr pSetPos)
        {
            // An out parameter must be assigned on every path, including the no-device return, so
            // it starts at zero.
            nNumberRead = 0;
            if (m_IntDeviceType == TDeviceType.Intermec_ED40Device)
            {
                return m_ED40IntermecDev.GetImage(nImageData, nInputBuffer, out nNumberRead, imageType, bIsInverted, nPictureID, ref sResults, pSetRange, pSetPos);
            }
            else if (m_IntDeviceType == TDeviceType.ED40_MVPDevice)
            {
                return m_ED40MVPDev.GetImage(nImageData, nInputBuffer, out nNumberRead, imageType, bIsInverted, nPictureID, ref sResults, pSetRange, pSetPos);
            }
            return false;
        }

        /// <summary>
        /// Maps a baud rate to the index form used by IntermecIscpSetBaudRate. For example, 115200
        /// gives 11 and 460800 gives 15. Rates below 9600 or not in the list, such as 4800 or
        /// 14400, give -1.
        /// </summary>
        private int GetBaudIndex(System.Int32 nBaud)
        {
            Int32 nIndex = -1;
            switch (nBaud)
            {
                case 460800:
                    nIndex = 15;
                    break;

                case 256000:
                    nIndex = 14;
                    break;

                case 230400:
                    nIndex = 13;
                    break;

                case 128000:
                    nIndex = 12;
                    break;

                case 115200:
                    nIndex = 11;
                    break;

                case 57600:
                    nIndex = 10;
                    break;

                case 38400:
                    nIndex = 9;
                    break;

                case 19200:
                    nIndex = 8;
                    break;

                case 9600:
                    nIndex = 7;
                    break;

                default:
                    nIndex = -1;
                    break;
            }
            return nIndex;
        }

        /// <summary>
        /// sFilename is a comma-separated list. Each part is sorted by the extension it contains,
        /// and the set of files needed depends on the selected inner object. The files are passed
        /// on in lowercase. Returns false with sResults untouched for a duplicate kind, a missing
        /// required file, or no selection.
        /// </summary>
        public bool FlashDevice(string strPort, string sFilename, bool isRom, ref string sResults, IntPtr pSetRangeCB, IntPtr pSetPosCB)
        {
            bool bRet = false;
            string[] parts;
            string sDRXFilename, sBINFilename, sLDRFilename, sFlashFilename;
            try
            {
                // A null sFilename throws here, and the catch below turns that into a message in
                // sResults.
                parts = sFilename.Split(',');
                sDRXFilename = "";
                sBINFilename = "";
                sLDRFilename = "";
                sFlashFilename = "";
                for (int i = 0; i < parts.Length; i++)
                {
                    // The match is on a substring anywhere in the lowercased part, so "A.BIN" and
                    // "x.bin.old" both count as a .bin file. A part with none of the extensions is
                    // ignored.
                    string sLowerPart = parts[i].ToLower();
                    if (sLowerPart.Contains(".bin") || sLowerPart.Contains(".raw"))
                    {
                        // A second file of the same kind ends the call at once. For example,
                        // "a.bin,b.raw" returns false, because .bin and .raw share one slot.
                        if (sBINFilename != "") {
                            return false;
                        }
                        sBINFilename = sLowerPart;
                    }
                    else if (sLowerPart.Contains(".drx"))
                    {
                        if (sDRXFilename != "") {
                            return false;
                        }
                        sDRXFilename = sLowerPart;
                    }
                    else if (sLowerPart.Contains(".ldr"))
                    {
                        if (sLDRFilename != "") {
                            return false;
                        }
                        sLDRFilename = sLowerPart;
                    }
                }

                // flashing ED80, ED60, EA40
                if (m_IntDeviceType == TDeviceType.Intermec_ED40Device)
                {
                    // This path needs both a .bin/.raw file and a .drx file. Any .ldr file is
                    // ignored.
                    if (sBINFilename == "" || sDRXFilename == "")
                        return false;

                    // The pair is rebuilt in a fixed order, so "b.drx,a.bin" is sent as
                    // "a.bin,b.drx".
                    sFlashFilename = sBINFilename + "," + sDRXFilename;

                    // Always index 11, from the 115200 case.
                    Int32 nBaudIndex = this.GetBaudIndex(115200);
                    // The device is switched to the new rate before reconnecting at that rate. If
                    // this step fails, the call returns false without a message in sResults.
                    bRet = this.m_ED40IntermecDev.IntermecIscpSetBaudRate(nBaudIndex);
                    if (bRet == true) {
                        // this could take up to a second and half to disconnect and re-connect
                        bRet = this.m_ED40IntermecDev.ReconnectForFlashing();
                        if (bRet == true) {
                            bRet = this.m_ED40IntermecDev.FlashDevice(strPort, sFlashFilename, isRom, ref sResults, pSetRangeCB, pSetPosCB);
                        } else {
                            // Only the reconnect failure writes its own message. A failed baud
                            // change leaves sResults as it was.
                            sResults = "Failed to re-connect at 115200 baud for flashing!";
                        }
                    }
                }
                // flashing ED40
                else if (m_IntDeviceType == TDeviceType.ED40_MVPDevice)
                {
                    // This path needs only the .ldr file. Any .bin, .raw or .drx names are
                    // ignored.
                    if (sLDRFilename == "")
                        return false;

                    bRet = this.m_ED40MVPDev.FlashDevice(strPort, sLDRFilename, isRom, ref sResults, pSetRangeCB, pSetPosCB);
                }
            }
            catch (Exception e)
            {
                // Any exception from parsing or from the inner calls becomes a message in
                // sResults. bRet is returned as it was last assigned.
                sResults = e.Message;
                return bRet;
            }

            return bRet;
        }

        public bool LoadSecurityFirmware(string strPort, string sFilename, ref string sResults, IntPtr pSetRangeCB, IntPtr pSetPosCB)
        {
            // No inner object is called, and the result is false for every input.
            return false;
        }


        /// <summary>
        /// With no selection, strResults keeps the caller's value and the result is false.
        /// </summary>
        public bool GetAllSettings(ref string strResults)
        {
            if (m_IntDeviceType == TDeviceType.Intermec_ED40Device)
            {
                return m_ED40IntermecDev.GetAllSettings(ref strResults);
            }
            else if (m_IntDeviceType == TDeviceType.ED40_MVPDevice)
            {
                return m_ED40MVPDev.GetAllSettings(ref strResults);
            }
            return false;
        }

        /// <summary>
        /// The command and both progress callback pointers are forwarded unchanged. With no
        /// selection none of them is used.
        /// </summary>
        public bool LoadCustomDefaultCmd(string strCmd, IntPtr pSetRangeCB, IntPtr pSetPosCB)
        {
            if (m_IntDeviceType == TDeviceType.Intermec_ED40Device)
            {
                return m_ED40IntermecDev.LoadCustomDefaultCmd(strCmd, pSetRangeCB, pSetPosCB);
            }
            else if (m_IntDeviceType == TDeviceType.ED40_MVPDevice)
            {
                return m_ED40MVPDev.LoadCustomDefaultCmd(strCmd, pSetRangeCB, pSetPosCB);
            }
            return false;
        }

        /// <summary>
        /// Needs no connected device and returns true for every call.
        /// </summary>
        public bool GetMelleRenRevision(ref string strRevision)
        {
            strRevision = CMelleRenRevision.GetRevision();
            return true;
        }

        /// <summary>
        /// The file name passes to the selected inner object. With no selection the result is
        /// false.
        /// </summary>
        public bool VerifyHistogram(string pszFileName)
        {
            if (m_IntDeviceType == TDeviceType.Intermec_ED40Device)
            {
                return m_ED40IntermecDev.VerifyHistogram(pszFileName);
            }
            else if (m_IntDeviceType == TDeviceType.ED40_MVPDevice)
            {
                return m_ED40MVPDev.VerifyHistogram(pszFileName);
            }
            return false;
        }

        /// <summary>
        /// Returns 0 with no selection, which looks the same as a read that returned no bytes.
        /// </summary>
        public System.Int32 ReadBytesFromDevice(IntPtr nData, int nOffset, int nCount, int nReadTimeoutInMs)
        {
            if (m_IntDeviceType == TDeviceType.Intermec_ED40Device)
            {
                return m_ED40IntermecDev.ReadBytesFromDevice(nData, nOffset, nCount, nReadTimeoutInMs);
            }
            else if (m_IntDeviceType == TDeviceType.ED40_MVPDevice)
            {
                return m_ED40MVPDev.ReadBytesFromDevice(nData, nOffset, nCount, nReadTimeoutInMs);
            }
            return 0;
        }

        /// <summary>
        /// Also 0 with no selection, so callers cannot tell an idle port from no device.
        /// </summary>
        public int BytesToRead() {
            if (m_IntDeviceType == TDeviceType.Intermec_ED40Device)
            {
                return m_ED40IntermecDev.BytesToRead();
            }
            else if (m_IntDeviceType == TDeviceType.ED40_MVPDevice)
            {
                return m_ED40MVPDev.BytesToRead();
            }
            return 0;
        }

        /// <summary>
        /// Does nothing when no device is selected.
        /// </summary>
        public void FlushBuffer() {
            if (m_IntDeviceType == TDeviceType.Intermec_ED40Device)
            {
                m_ED40IntermecDev.FlushBuffer();
            }
            else if (m_IntDeviceType == TDeviceType.ED40_MVPDevice)
            {
                m_ED40MVPDev.FlushBuffer();
                return;
            }
        }

        /// <summary>
        /// width and height keep the caller's values when the result is false because no device is
        /// selected.
        /// </summary>
        public bool GetImageSize(ref int width, ref int height)
        {
            if (m_IntDeviceType == TDeviceType.Intermec_ED40Device)
            {
                return m_ED40IntermecDev.GetImageSize(ref width, ref height);
            }
            else if (m_IntDeviceType == TDeviceType.ED40_MVPDevice)
            {
                return m_ED40MVPDev.GetImageSize(ref width, ref height);
            }
            return false;
        }

        // Setup barcode window - used for Scenario Mode
        public bool SetupBarcodeWindow(
            int nWindow,
            int nLeft,
            int nTop,
            int nWidth,
            int nHeight)
        {
            // This overload takes a width and a height. The six-argument overload further down
            // takes right and bottom edges plus bRam.
            if (m_IntDeviceType == TDeviceType.Intermec_ED40Device)
            {
                return m_ED40IntermecDev.SetupBarcodeWindow(nWindow, nLeft, nTop, nWidth, nHeight);
            }
            else if (m_IntDeviceType == TDeviceType.ED40_MVPDevice)
            {
                return m_ED40MVPDev.SetupBarcodeWindow(nWindow, nLeft, nTop, nWidth, nHeight);
            }
            return false;

        }

        public bool SetupExposureWindow(
            int nExpWin,
            int nLeft,
            int nTop,
            int nRight,
            int nBottom,
            bool bRam)
        {
            // Coordinates are edges (right, bottom), not sizes, and bRam is forwarded unchanged.
            if (m_IntDeviceType == TDeviceType.Intermec_ED40Device)
            {
                return m_ED40IntermecDev.SetupExposureWindow(nExpWin, nLeft, nTop, nRight, nBottom, bRam);
            }
            else if (m_IntDeviceType == TDeviceType.ED40_MVPDevice)
            {
                return m_ED40MVPDev.SetupExposureWindow(nExpWin, nLeft, nTop, nRight, nBottom, bRam);
            }
            return false;
        }

        /// <summary>
        /// The arrays are passed by ref, so the selected inner object can replace them and the
        /// caller sees the change.
        /// </summary>
        public bool SendTubeLibraryToImager(ref int[] pROIRect, int nTotalTubeNum, ref int[][] pTubeFeatures, string[] TubeName, int nHighExposureValue, int nLowExposureValue, int nTolerancePixel)
        {
            if (m_IntDeviceType == TDeviceType.Intermec_ED40Device)
            {
                return m_ED40IntermecDev.SendTubeLibraryToImager(ref pROIRect, nTotalTubeNum, ref pTubeFeatures, TubeName, nHighExposureValue, nLowExposureValue, nTolerancePixel);
            }
            else if (m_IntDeviceType == TDeviceType.ED40_MVPDevice)
            {
                return m_ED40MVPDev.SendTubeLibraryToImager(ref pROIRect, nTotalTubeNum, ref pTubeFeatures, TubeName, nHighExposureValue, nLowExposureValue, nTolerancePixel);
            }
            return false;
        }

        /// <summary>
        /// With no selection the result is false and no camera is touched.
        /// </summary>
        public bool InitializeCamera()
        {
            if (m_IntDeviceType == TDeviceType.Intermec_ED40Device)
            {
                return m_ED40IntermecDev.InitializeCamera();
            }
            else if (m_IntDeviceType == TDeviceType.ED40_MVPDevice)
            {
                return m_ED40MVPDev.InitializeCamera();
            }
            return false;
        }

        /// <summary>
        /// nMode, nExpNumber and bLight pass through unchanged.
        /// </summary>
        public bool TakePicture(int nMode, int nExpNumber, bool bLight)
        {
            if (m_IntDeviceType == TDeviceType.Intermec_ED40Device)
            {
                return m_ED40IntermecDev.TakePicture(nMode, nExpNumber, bLight);
            }
            else if (m_IntDeviceType == TDeviceType.ED40_MVPDevice)
            {
                return m_ED40MVPDev.TakePicture(nMode, nExpNumber, bLight);
            }
            return false;
        }

        /// <summary>
        /// The byte array and its length pass straight through. This class does no size check.
        /// </summary>
        public bool LoadImage(byte[] nImageData, int nInputBuffer, TImageType imageType, bool bLowExposure, ref string sResults, IntPtr pSetRange, IntPtr pSetPos)
        {
            if (m_IntDeviceType == TDeviceType.Intermec_ED40Device)
            {
                return m_ED40IntermecDev.LoadImage(nImageData, nInputBuffer, imageType, bLowExposure, ref sResults, pSetRange, pSetPos);
            }
            else if (m_IntDeviceType == TDeviceType.ED40_MVPDevice)
            {
                return m_ED40MVPDev.LoadImage(nImageData, nInputBuffer, imageType, bLowExposure, ref sResults, pSetRange, pSetPos);
            }
            return false;
        }

        public bool GetImage(IntPtr nImageData, int nInputBuffer, out int nNumberRead, ref ImageInfo pImageInfo, ref string sResults, IntPtr pSetRange, IntPtr pSetPos)
        {
            bool bRet = false;
            // Assigned first so the out value is defined on the no-device path as well.
            nNumberRead = 0;
            if (m_IntDeviceType == TDeviceType.Intermec_ED40Device)
            {
                return m_ED40IntermecDev.GetImage(nImageData, nInputBuffer, out nNumberRead, ref pImageInfo, ref sResults, pSetRange, pSetPos);
            }
            else if (m_IntDeviceType == TDeviceType.ED40_MVPDevice)
            {
                return m_ED40MVPDev.GetImage(nImageData, nInputBuffer, out nNumberRead, ref pImageInfo, ref sResults, pSetRange, pSetPos);
            }
            return bRet;
        }

        public bool GetImage(IntPtr nImageData, int nInputBuffer, out int nNumberRead, TImageType imageType, string strShipCommand, ref string sResults, IntPtr pSetRange, IntPtr pSetPos)
        {
            bool bRet = false;
            // Same zeroing as the other buffer overloads. strShipCommand is forwarded unchanged.
            nNumberRead = 0;
            if (m_IntDeviceType == TDeviceType.Intermec_ED40Device)
            {
                return m_ED40IntermecDev.GetImage(nImageData, nInputBuffer, out nNumberRead, imageType, strShipCommand, ref sResults, pSetRange, pSetPos);
            }
            else if (m_IntDeviceType == TDeviceType.ED40_MVPDevice)
            {
                return m_ED40MVPDev.GetImage(nImageData, nInputBuffer, out nNumberRead, imageType, strShipCommand, ref sResults, pSetRange, pSetPos);
            }
            return bRet;
        }

        /// <summary>
        /// Like the other setters, this overload returns false when no device is selected.
        /// </summary>
        public bool SetupBarcodeWindow(
            int nDecMode,
            int nLeft,
            int nTop,
            int nRight,
            int nBottom,
            bool bRam)
        {
            // The arguments are edges, so this overload does not share a signature with the
            // width/height one above.
            if (m_IntDeviceType == TDeviceType.Intermec_ED40Device)
            {
                return m_ED40IntermecDev.SetupBarcodeWindow(nDecMode, nLeft, nTop, nRight, nBottom, bRam);
            }
            else if (m_IntDeviceType == TDeviceType.ED40_MVPDevice)
            {
                return m_ED40MVPDev.SetupBarcodeWindow(nDecMode, nLeft, nTop, nRight, nBottom, bRam);
            }
            return false;
        }

        public bool GetBarcodeWindow(
            ref int nDecMode,
            ref int nLeft,
            ref int nTop,
            ref int nRight,
            ref int nBottom,
            bool bRam)
        {
            // With no selection every ref value keeps the caller's value and the result is false.
            if (m_IntDeviceType == TDeviceType.Intermec_ED40Device)
            {
                return m_ED40IntermecDev.GetBarcodeWindow(ref nDecMode, ref nLeft, ref nTop, ref nRight, ref nBottom, bRam);
            }
            else if (m_IntDeviceType == TDeviceType.ED40_MVPDevice)
            {
                return m_ED40MVPDev.GetBarcodeWindow(ref nDecMode, ref nLeft, ref nTop, ref nRight, ref nBottom, bRam);
            }
            return false;
        }

        public bool GetExposureWindow(
            ref int nExpWin,
            ref int nLeft,
            ref int nTop,
            ref int nRight,
            ref int nBottom,
            bool bRam)
        {
            // Reads back the exposure window into the ref values. These stay unchanged when no
            // device is selected.
            if (m_IntDeviceType == TDeviceType.Intermec_ED40Device)
            {
                return m_ED40IntermecDev.GetExposureWindow(ref nExpWin, ref nLeft, ref nTop, ref nRight, ref nBottom, bRam);
            }
            else if (m_IntDeviceType == TDeviceType.ED40_MVPDevice)
            {
                return m_ED40MVPDev.GetExposureWindow(ref nExpWin, ref nLeft, ref nTop, ref nRight, ref nBottom, bRam);
            }
            return false;
        }

        public bool SetupScenarioWindows(
            int nSceneID,
            int nWinWidth,
            int nWinHeight,
            int nLeft,
            int nTop,
            int nRows,
            int nColumns,
            int nSpaceX,
            int nSpaceY,
            bool bEnabled)
        {
            // All ten layout values are forwarded unchanged. This class does no range or
            // consistency check on rows, columns or spacing.
            if (m_IntDeviceType == TDeviceType.Intermec_ED40Device)
            {
                return m_ED40IntermecDev.SetupScenarioWindows(nSceneID, nWinWidth, nWinHeight, nLeft, nTop, nRows, nColumns, nSpaceX, nSpaceY, bEnabled);
            }
            else if (m_IntDeviceType == TDeviceType.ED40_MVPDevice)
            {
                return m_ED40MVPDev.SetupScenarioWindows(nSceneID, nWinWidth, nWinHeight, nLeft, nTop, nRows, nColumns, nSpaceX, nSpaceY, bEnabled);
            }
            return false;
        }

        public bool GetScenarioWindows(ref string strSceneWindows)
        {
            // With no selection, strSceneWindows keeps the caller's value.
            if (m_IntDeviceType == TDeviceType.Intermec_ED40Device)
            {
                return m_ED40IntermecDev.GetScenarioWindows(ref strSceneWindows);
            }
            else if (m_IntDeviceType == TDeviceType.ED40_MVPDevice)
            {
                return m_ED40MVPDev.GetScenarioWindows(ref strSceneWindows);
            }
            return false;
        }

        /// <summary>
        /// Forwarded to either inner object, not only the one whose name it carries. FlashDevice
        /// gives the inner method an index from GetBaudIndex rather than a raw rate.
        /// </summary>
        public bool IntermecIscpSetBaudRate(int nBaudRate)
        {
            bool bRet = false;
            if (m_IntDeviceType == TDeviceType.Intermec_ED40Device)
            {
                return m_ED40IntermecDev.IntermecIscpSetBaudRate(nBaudRate);
            }
            else if (m_IntDeviceType == TDeviceType.ED40_MVPDevice)
            {
                return m_ED40MVPDev.IntermecIscpSetBaudRate(nBaudRate);
            }
            return bRet;
        }

        #endregion
    }
}
