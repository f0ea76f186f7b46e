/*
 * Drives one imaging scanner through the CoreScanner service and its CCoreScannerClass, behind the
 * generic device interface used by the rest of the program. Each public call opens its own short
 * CoreScanner session, acts on the scanner recorded in connectedScannerID, and closes the session
 * again. Connect must therefore succeed before triggering, sending commands, taking pictures or
 * flashing. A BackgroundWorker started by Connect keeps a separate session registered for events.
 * Its handlers fill shared fields (strBarcode, the last-image cache, progBarPos, flashDoneEvent)
 * that polling methods such as TriggerAndWait, ReadBytesFromDevice, GetImage and FlashDevice read.
 * Service helpers start, stop or restart the CoreScanner Windows service, and FlashDevice uses a
 * restart between its retries.
 */
using System;
using Microsoft.Win32;
using System.Diagnostics;
using System.IO;
using System.Xml;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.ServiceProcess;
using System.Drawing;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace MelleRen
{
    partial class CPritatroSNAPIDevice : PritatroIDevice, IDevice
    {
        #region Constants

        /// <summary>
        /// Name of the Windows service that StartOrStopCoreScannerService,
        /// IsCoreScannerSDKInstalled and the constructor look up. The process name below is matched
        /// against module file names when the service won't stop.
        /// </summary>
        private const string CORESCANNERSDK_SERVICE_NAME = "CoreScanner";
        private const string CORESCANNERSDK_PROCESS_NAME = "CoreScanner.exe";
        /// <summary>
        /// FlashDevice retries a failed flash this many times, each after a service restart, so one
        /// call can attempt the flash up to four times in all.
        /// </summary>
        private const int NUM_FLASH_RETRIES = 3;
        /// <summary>
        /// Idle limit for a flash. FlashDevice gives up when no progress increase arrives for this
        /// long, because its timer restarts whenever the reported percentage rises.
        /// </summary>
        private const int FLASH_TIMEOUT_MS = 20 * 1000;

        #endregion Constants

        /// <summary>
        /// Windows networking call that, for a local name such as "Z:", writes the mapped remote
        /// name into remoteName and returns 0 on success; length passes the buffer size in
        /// characters.
        /// </summary>
        [DllImport("mpr.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int WNetGetConnection(
        [MarshalAs(UnmanagedType.LPTStr)] string localName,
        [MarshalAs(UnmanagedType.LPTStr)] StringBuilder remoteName,
        ref int length);

        /// <summary>
        /// Turns a path on a mapped network drive into its UNC form. For example, "Z:\fw\a.bin"
        /// with Z: mapped to "\\srv\share" becomes "\\srv\share\fw\a.bin". Paths not starting with
        /// a letter and colon, and drives the call can't resolve, are returned unchanged.
        /// </summary>
        public static string GetUNCPath(string originalPath)
        {
            // The capacity doubles as the in/out length passed to WNetGetConnection.
            StringBuilder sb = new StringBuilder(512);
            int size = sb.Capacity;

            // look for the {LETTER}: combination ...
            if (originalPath.Length > 2 && originalPath[1] == ':')
            {
                // don't use char.IsLetter here - as that can be misleading
                // the only valid drive letters are a-z && A-Z.
                char c = originalPath[0];
                if ((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z'))
                {
                    // Only the two-character drive part, e.g. "Z:", is looked up.
                    int error = WNetGetConnection(originalPath.Substring(0, 2), sb, ref size);
                    if (error == 0)
                    {
                        DirectoryInfo dir = new DirectoryInfo(originalPath);

                        // Strips the root. For "Z:\fw\a.bin" the root "Z:\" is 3 characters long,
                        // leaving "fw\a.bin" to append to the share name.
                        string path = Path.GetFullPath(originalPath).Substring(Path.GetPathRoot(originalPath).Length);
                        // TrimEnd drops trailing whitespace from the returned share name before
                        // the parts are joined.
                        return Path.Combine(sb.ToString().TrimEnd(), path);
                    }
                }
            }

            return originalPath;
        }

        // try to start or stop the core scanner service
        // return false if bail bad things - e.g. exception has occured
        private static bool StartOrStopCoreScannerService(bool bStart)
        {
            // Starts or stops the service and waits up to 3 seconds for it. A stop that times out
            // falls back to killing the process that loaded CoreScanner.exe and then stopping
            // again. The result is whether the service ends in the target state.
            bool bRet = true;
            // Constructing the controller doesn't check that the service exists; reading Status
            // does, and that first read is outside any try block here, so callers receive its
            // exception.
            ServiceController sc = new ServiceController(CORESCANNERSDK_SERVICE_NAME);
            ServiceControllerStatus targetStatus = (bStart ? ServiceControllerStatus.Running : ServiceControllerStatus.Stopped);

            // Nothing is done when the service is already in the target state, and the final
            // Status check then returns true.
            if (!sc.Status.Equals(targetStatus))
            {
                try
                {
                    if (bStart)
                        sc.Start();
                    else
                        sc.Stop();

                    // A timeout raises System.ServiceProcess.TimeoutException, which is handled
                    // apart from other failures below.
                    sc.WaitForStatus(targetStatus, new TimeSpan(0, 0, 3)); // should happen pretty quick
                }
                catch (System.ServiceProcess.TimeoutException)
                {
                    bRet = false; // yes there was a problem, but we can still try to kill the process (when stopping)
                }
                catch (Exception)
                {
                    return false; // no, wait - this is bad
                }

                // sometimes CoreScanner has issues stopping so we need to kill it directly via the process
                if (!bStart && !bRet)
                {
                    // try to stop it using the process
                    Process[] processlist = Process.GetProcesses();

                    // bRet doubles as the stop flag. It becomes true after the first kill, which
                    // ends both loops.
                    foreach (Process process in processlist)
                    {
                        if (bRet) break;

                        // A process whose modules can't be read (a system process, or one that
                        // has ended) is skipped.
                        try
                        {
                            foreach (ProcessModule module in process.Modules)
                            {
                                if (bRet) break;

                                // FileName holds a full path, so its file name part is compared.
                                if (Path.GetFileName(module.FileName).Equals(CORESCANNERSDK_PROCESS_NAME, StringComparison.OrdinalIgnoreCase))
                                {
                                    process.Kill(); // woooo - target acquired (I know - not very elegant, but it does work)
                                    bRet = true;
                                }
                            }
                        }
                        catch (Exception) { }
                    }

                    // try to stop it one more time for kicks
                    try
                    {
                        // The service is asked to stop once more after the kill, with another
                        // 3-second wait.
                        sc.Stop();
                        sc.WaitForStatus(targetStatus, new TimeSpan(0, 0, 3));
                    }
                    catch (System.ServiceProcess.TimeoutException)
                    {
                        bRet = false;
                    }
                    catch (Exception)
                    {
                        return false; // yes - this is bad
                    }
                }
            }

            // When the kill branch ran, this Status read decides the result; bRet is not returned
            // directly.
            return (sc.Status.Equals(targetStatus));
        }

        /// <summary>
        /// Thin wrappers used by RestartCoreScannerService and IsCoreScannerSDKInstalled.
        /// </summary>
        private static bool StopCoreScannerService()
        {
            return StartOrStopCoreScannerService(false);
        }

        private static bool StartCoreScannerService()
        {
            return StartOrStopCoreScannerService(true);
        }

        // Check for service
        public static bool IsCoreScannerSDKInstalled()
        {
            // Reports whether the CoreScanner service is available, starting it if it is present
            // but not running. Any exception, such as reading Status of a service that doesn't
            // exist, gives false.
            bool bSDKExists = false;
            
            try
            {
                ServiceController sc = new ServiceController(CORESCANNERSDK_SERVICE_NAME);

                if (sc.Status == ServiceControllerStatus.Running)
                {
                    return (true);
                }

                // A stopped service counts as installed only if it reaches Running within the
                // 3-second wait.
                return StartCoreScannerService();
            }
            catch (System.Exception) { }

            return (bSDKExists);
        }
      
        /// <summary>
        /// Stops and restarts the service, then restores the connection and claim held before. The
        /// ID and claim flag are copied first because Disconnect resets them. Returns true only
        /// when the stop, the start and, if needed, the re-claim all succeeded; a failed reconnect
        /// alone doesn't change the result.
        /// </summary>
        private bool RestartCoreScannerService()
        {
            int nLastScannerID = connectedScannerID;
            bool bLastScannerClaimed = bScannerClaimed;
            bool bRestarted = false;
            int status = -1;

            // disconnect and release
            string results = string.Empty;

            // Disconnect releases any claim in its own session and stops the event worker.
            if (nLastScannerID != -1)
                this.Disconnect(ref results);

            bRestarted = StopCoreScannerService();

            // A one-second pause separates the stop from the start.
            Thread.Sleep(1 * 1000);

            bRestarted &= StartCoreScannerService();

            // Connect takes the ID as a string and restarts the event worker. With no earlier
            // connection, nothing is reconnected.
            if (nLastScannerID != -1 &&
                this.Connect(("" + nLastScannerID), ref results))
            {
                if (bLastScannerClaimed)
                {
                    // The claim is made on a fresh session, since ClaimScanner needs an open
                    // CCoreScannerClass to send through.
                    CoreScanner.CCoreScannerClass CoreScanner = new CoreScanner.CCoreScannerClass();

                    CoreScanner.Open(0, scannerTypes, numberOfScannerTypes, out status);
                    bRestarted &= ClaimScanner(ref CoreScanner);
                    CoreScanner.Close(0, out status);
                }
            }

            return bRestarted;
           
        }

        /// <summary>
        /// Flashes the scanner whose GUID matches sn. It connects to that scanner, claims it, runs
        /// FlashDevice, then releases and disconnects, all around one session opened here. When no
        /// scanner matches, only the not-found message is set and false is returned.
        /// </summary>
        public bool FlashDeviceBySerialNumber(String sn, string strPort, string sFilename, bool isRom, ref string sResults, IntPtr pSetRangeCB, IntPtr pSetPosCB)
        {
            bool bFlashed = false;

            CoreScanner.CCoreScannerClass CoreScanner = new CoreScanner.CCoreScannerClass();

            CoreScanner.Open(0, scannerTypes, numberOfScannerTypes, out status);

            int sid = GetScannerIDFromSN(sn);

            if (sid == -1)
            {
                sResults = "NO SCANNER FOUND WITH SERIAL NUMBER " + sn;
            }
            else if (Connect(("" + sid), ref sResults))
            {
                if (ClaimScanner(ref CoreScanner))
                {
                    // FlashDevice opens, claims and releases in a session of its own as well, and
                    // may restart the service and retry before returning.
                    bFlashed = FlashDevice(strPort, sFilename, isRom, ref sResults, pSetRangeCB, pSetPosCB);

                    ReleaseScanner(ref CoreScanner);
                }

                Disconnect(ref sResults);
            }

            CoreScanner.Close(0, out status);

            return bFlashed;
        }

        #region CoreScanner helpers
        private bool SetParameter(ref CoreScanner.CCoreScannerClass cs, String param, String type, String val, bool persistent)
        {
            // Sets one scanner parameter. The ID, datatype code and value are wrapped in the
            // inArgs/cmdArgs/arg-xml/attrib_list/attribute XML CoreScanner expects, and persistent
            // picks SET_PARAMETER_PERSISTENCE over DEVICE_SET_PARAMETERS. Returns true only when
            // ExecCommand reports status 0; no connected scanner or an exception gives false.
            XmlWriterSettings settings = new XmlWriterSettings();
            settings.Indent = true;
            // Fragment conformance lets the writer emit the bare inArgs element without an XML
            // declaration.
            settings.ConformanceLevel = ConformanceLevel.Fragment;

            StringBuilder builder = new StringBuilder();

            // Checked before the XML is built because the scanner ID is written into it.
            if (connectedScannerID == -1) return false;

            using (XmlWriter writer = XmlWriter.Create(builder, settings))
            {
                writer.WriteStartElement("inArgs");
                writer.WriteElementString("scannerID", "" + connectedScannerID);
                writer.WriteStartElement("cmdArgs");
                writer.WriteStartElement("arg-xml");
                writer.WriteStartElement("attrib_list");
                writer.WriteStartElement("attribute");
                writer.WriteElementString("id", param);
                writer.WriteElementString("datatype", type);
                writer.WriteElementString("value", val);
                writer.WriteEndElement(); // attribute
                writer.WriteEndElement(); // attrib list
                writer.WriteEndElement(); // arg xml
                writer.WriteEndElement(); // cmd args
                writer.WriteEndElement(); // inArgs
            }

            String inXML = builder.ToString();
            int status = -1;
            String outXML = "";

            try
            {
                // outXML is not inspected; only the status decides success.
                cs.ExecCommand((int)(persistent ? CoreScannerOpCode.SET_PARAMETER_PERSISTENCE : CoreScannerOpCode.DEVICE_SET_PARAMETERS), ref inXML, out outXML, out status);
            }
            catch (Exception)
            {
                status = -1;
            }

            return (status == 0);
        }

        private bool SetAttribute(ref CoreScanner.CCoreScannerClass cs, String attr, String type, String val, bool persistent)
        {
            // Builds the same XML as SetParameter, but sends ATTR_STORE when persistent and
            // ATTR_SET otherwise. SendCommand uses it for the beep attribute.
            XmlWriterSettings settings = new XmlWriterSettings();
            settings.Indent = true;
            settings.ConformanceLevel = ConformanceLevel.Fragment;

            StringBuilder builder = new StringBuilder();

            if (connectedScannerID == -1) return false;

            using (XmlWriter writer = XmlWriter.Create(builder, settings))
            {
                writer.WriteStartElement("inArgs");
                writer.WriteElementString("scannerID", "" + connectedScannerID);
                writer.WriteStartElement("cmdArgs");
                writer.WriteStartElement("arg-xml");
                writer.WriteStartElement("attrib_list");
                writer.WriteStartElement("attribute");
                writer.WriteElementString("id", attr);
                writer.WriteElementString("datatype", type);
                writer.WriteElementString("value", val);
                writer.WriteEndElement(); // attribute
                writer.WriteEndElement(); // attrib list
                writer.WriteEndElement(); // arg xml
                writer.WriteEndElement(); // cmd args
                writer.WriteEndElement(); // inArgs
            }

            String inXML = builder.ToString();
            int status = -1;
            String outXML = "";

            try
            {
                cs.ExecCommand((int)(persistent ? CoreScannerOpCode.ATTR_STORE : CoreScannerOpCode.ATTR_SET), ref inXML, out outXML, out status);
            }
            catch (Exception)
            {
                status = -1;
            }

            return (status == 0);
        }

        private bool ExecNoArgCommand(ref CoreScanner.CCoreScannerClass cs, CoreScannerOpCode cmd)
        {
            // Sends a command whose only argument is the scanner ID, e.g.
            // <inArgs><scannerID>3</scannerID></inArgs>. It is used for claim, release, trigger,
            // aim, scan enable/disable, defaults and firmware start/abort, and returns true only
            // on status 0.
            XmlWriterSettings settings = new XmlWriterSettings();
            settings.Indent = true;
            settings.ConformanceLevel = ConformanceLevel.Fragment;

            StringBuilder builder = new StringBuilder();

            if (connectedScannerID == -1) return false;

            using (XmlWriter writer = XmlWriter.Create(builder, settings))
            {
                writer.WriteStartElement("inArgs");
                writer.WriteElementString("scannerID", "" + connectedScannerID);
                writer.WriteEndElement(); // inArgs
            }

            String inXML = builder.ToString();
            int status = -1;
            String outXML = "";

            try
            {
                cs.ExecCommand((int)cmd, ref inXML, out outXML, out status);
            }
            catch (Exception)
            {
                status = -1;
            }

            return (status == 0);
        }

        private bool ExecSingleIntArgCommand(ref CoreScanner.CCoreScannerClass cs, CoreScannerOpCode cmd, int intArg)
        {
            // Works like ExecNoArgCommand with one integer added under cmdArgs/arg-int.
            // SendCommand passes the LED number this way.
            XmlWriterSettings settings = new XmlWriterSettings();
            settings.Indent = true;
            settings.ConformanceLevel = ConformanceLevel.Fragment;

            StringBuilder builder = new StringBuilder();

            if (connectedScannerID == -1) return false;

            using (XmlWriter writer = XmlWriter.Create(builder, settings))
            {
                writer.WriteStartElement("inArgs");
                writer.WriteElementString("scannerID", "" + connectedScannerID);
                writer.WriteStartElement("cmdArgs");
                writer.WriteElementString("arg-int", "" + intArg);
                writer.WriteEndElement(); // cmd args
                writer.WriteEndElement(); // inArgs
            }

            String inXML = builder.ToString();
            int status = -1;
            String outXML = "";

            try
            {
                cs.ExecCommand((int)cmd, ref inXML, out outXML, out status);
            }
            catch (Exception)
            {
                status = -1;
            }

            return (status == 0);
        }

        private void RefreshConnectedScannerList(ref CoreScanner.CCoreScannerClass cs)
        {
            // Fills numberOfScanners, connectedScannerIDList and connectedScannerDetailXML from
            // GetScanners; the ID, name, GUID and version readers parse that XML afterwards.
            // Failures are swallowed, so callers then read whatever the fields hold.
            try
            {
                int status = -1;
                cs.GetScanners(out numberOfScanners, connectedScannerIDList, out connectedScannerDetailXML, out status);
            }
            catch (System.Exception)
            {
            }
        }

        private void RegisterForEvents(ref CoreScanner.CCoreScannerClass cs)
        {
            // Subscribes the handlers first and then asks CoreScanner to deliver events to this
            // session. It is called only from the background worker, which keeps that session
            // open.
            cs.BarcodeEvent += OnBarcodeEvent;
            cs.ImageEvent += OnImageEvent;
            cs.PNPEvent += OnPNPEvent;
            cs.ScanRMDEvent += OnScanRMDEvent;
            cs.CommandResponseEvent += OnCommandResponseEvent;

            String inXML = "<inArgs></inArgs>";
            String outXML;
            cs.ExecCommand((int)CoreScannerOpCode.REGISTER_FOR_EVENTS, ref inXML, out outXML, out status);
        }

        private void UnRegisterForEvents(ref CoreScanner.CCoreScannerClass cs)
        {
            // Reverses RegisterForEvents in the opposite order: event delivery is stopped first,
            // then the handlers are detached.
            String inXML = "<inArgs></inArgs>";
            String outXML;
            cs.ExecCommand((int)CoreScannerOpCode.UNREGISTER_FOR_EVENTS, ref inXML, out outXML, out status);

            cs.BarcodeEvent -= OnBarcodeEvent;
            cs.ImageEvent -= OnImageEvent;
            cs.PNPEvent -= OnPNPEvent;
            cs.ScanRMDEvent -= OnScanRMDEvent;
            cs.CommandResponseEvent -= OnCommandResponseEvent;
        }

        private void OnPNPEvent(short eventType, ref String ppnpData)
        {
            // Handles plug-and-play events for the connected scanner only. A detach clears the
            // connection and claim state and stops the event worker. If the XML can't be read, the
            // ID check is skipped and the event type alone decides.
            XmlReader reader = XmlReader.Create(new StringReader(ppnpData));
            int scannerID = -1;

            try
            {
                reader.ReadToFollowing("scannerID");
                scannerID = reader.ReadElementContentAsInt();
                if (connectedScannerID != scannerID) return;
            }
            catch (System.Exception) { }

            if ((PNPEventTypes)eventType == PNPEventTypes.SCANNER_DETACHED) // Disconnect
            {
                connectedScannerID = -1;
                bScannerClaimed = false;

                // The wait pumps messages because RunWorkerCompleted, which sets
                // workerThreadDoneEvent, can be delivered through a thread's message loop.
                if (workerThread.IsBusy)
                {
                    workerThread.CancelAsync();
                    while (!workerThreadDoneEvent.WaitOne(100))
                        Application.DoEvents();
                }
            }
        }

        /// <summary>
        /// -1 means no scanner is connected, and the command methods check for it before sending.
        /// </summary>
        protected int connectedScannerID; // required - to determine if barcode recieved belongs to current scannerID

        /// <summary>
        /// Command responses are received but not used.
        /// </summary>
        private void OnCommandResponseEvent(short status, ref String prspData)
        {
        }

        private void OnBarcodeEvent(short eventType, ref String pscanData)
        {
            // Turns a barcode event into text. The datalabel holds space-separated hex bytes, so
            // "0x41 0x42 0x43" gives "ABC", and each token that doesn't parse appends
            // [BAD_BYTE_PARSE]. Events from other scanner IDs are ignored.
            XmlReader reader = XmlReader.Create(new StringReader(pscanData));
            int scannerID = -1;
            String[] data = null;
            String barcode = "";

            byte b;

            try
            {
                reader.ReadToFollowing("scannerID");
                scannerID = reader.ReadElementContentAsInt();
                if (connectedScannerID != scannerID) return;

                reader.ReadToFollowing("datalabel");
                // RemoveEmptyEntries skips doubled spaces so they don't produce marker text.
                data = reader.ReadElementContentAsString().Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                // convert string data into bytes using hex parse, and append it (this assumes the scanner doesn't just send ascii (who knows))

                foreach (String s in data)
                {
                    // "0x" is stripped because HexNumber parsing doesn't accept the prefix. A
                    // value above FF doesn't fit in a byte and counts as bad.
                    if (!byte.TryParse(s.Replace("0x", ""), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out b))
                        barcode += "[BAD_BYTE_PARSE]";
                    else
                        barcode += (char)b;
                }
            }
            catch (System.Exception exc)
            {
                // A parse failure still reaches the delivery step below, with this message as the
                // barcode.
                barcode = "CAUGHT EXCEPTION: " + exc.Message;
            }

            // When a listener is subscribed and delivery is enabled, the text goes to
            // DataReceived. Otherwise it is left in strBarcode for TriggerAndWait and
            // ReadBytesFromDevice to poll.
            if (DataReceived != null && bEnableDataReceived)
            {
                DataReceived(barcode);
            }
            else
            {
                strBarcode = barcode;
            }
        }

        private void OnImageEvent(short eventType, int size, short imageFormat, ref object sfimageData, ref String pScannerData)
        {
            // Caches an image event. Event type 1 copies the first size bytes into lastImageData
            // and records the format, size and dimensions that GetImage and GetImageSize later
            // read. Any other type sets the size to -1, which those readers treat as no image.
            if (eventType == 0x1)
            {
                nLastImageType = imageFormat;
                nLastImageSize = size;

                byte[] data = sfimageData as byte[];

                lastImageData = new byte[size];

                for (int index = 0; index < size; ++index)
                {
                    lastImageData[index] = data[index];
                }

                MemoryStream memoryStream = new MemoryStream( lastImageData);
                
                // The bytes are decoded only to read width and height; PhysicalDimension gives the
                // pixel size for bitmap images.
                Image image = Image.FromStream(memoryStream);

                nLastImageWidth = (int)image.PhysicalDimension.Width;
                nLastImageHeight = (int)image.PhysicalDimension.Height;
            }
            else
            {
                nLastImageSize = -1; // something went VERY wrong
            }
        }

        private void OnScanRMDEvent(short eventType, ref String prmdData)
        {
            // Tracks a firmware-update session for FlashDevice. Session start records maxcount in
            // numRecords, progress events set progBarPos as a percentage of it, session end flags
            // success, and a status event stores an error code in strData. Both the end event and
            // the status event set flashDoneEvent, which FlashDevice waits on. Malformed XML is
            // ignored.
            try
            {
                XmlReader reader;

                switch ((UpdateFlashEventTypes)eventType)
                {
                    case UpdateFlashEventTypes.SCANNER_UF_SESS_START:
                        progBarPos = 0;

                        // keep track of file size
                        reader = XmlReader.Create(new StringReader(prmdData));

                        reader.ReadToFollowing("maxcount");
                        numRecords = reader.ReadElementContentAsInt();
                        
                        reader.Close();
                        break;
                    case UpdateFlashEventTypes.SCANNER_UF_DL_START:
                        progBarPos = 0;
                        break;
                    case UpdateFlashEventTypes.SCANNER_UF_DL_PROGRESS:
                        reader = XmlReader.Create(new StringReader(prmdData));

                        reader.ReadToFollowing("progress");
                        // For example, progress 300 with maxcount 1200 gives 25. Before a session
                        // start numRecords is int.MaxValue, so the result stays 0.
                        progBarPos = (int)((reader.ReadElementContentAsFloat() / (float)numRecords) * 100.0f);

                        reader.Close();
                        break;
                    case UpdateFlashEventTypes.SCANNER_UF_DL_END:
                        progBarPos = 100;
                        break;
                    case UpdateFlashEventTypes.SCANNER_UF_SESS_END:
                        strData = "Update Flash Completed";
                        bFlashSuccess = true;
                        flashDoneEvent.Set();
                        break;
                    case UpdateFlashEventTypes.SCANNER_UF_STATUS:
                        reader = XmlReader.Create(new StringReader(prmdData));

                        reader.ReadToFollowing("status");
                        // A non-empty strData tells FlashDevice that the flash ended with an error
                        // rather than a timeout, so it skips the abort.
                        strData = "Error Code " + reader.ReadElementContentAsInt();
                        
                        reader.Close();
                        flashDoneEvent.Set();
                        break;
                }
            }
            catch (System.Exception) { }
        }
        #endregion

        /// <summary>
        /// Raised with each barcode when delivery is enabled; see OnBarcodeEvent.
        /// </summary>
        public event MelleRenEventHandler DataReceived;

        protected string strData = "";                      // for write remote mode
        /// <summary>
        /// int.MaxValue keeps the progress percentage at 0 until a session start supplies the real
        /// count.
        /// </summary>
        protected int numRecords = int.MaxValue;  // for updating flash

        private TDeviceType mType;
        /// <summary>
        /// Gates DataReceived. TriggerAndWait turns it off so that barcodes land in strBarcode.
        /// </summary>
        private bool bEnableDataReceived;
        /// <summary>
        /// Holds the last barcode not delivered through DataReceived. The polling methods clear it
        /// to "" and wait for it to change.
        /// </summary>
        private string strBarcode;

         // CoreScanner members
        private short[] scannerTypes = new short[1] { 2 }; // we are only interested in imaging scanner
        private short numberOfScannerTypes = 1;  //Size of the scannerTypes array 
        /// <summary>
        /// The XML readers loop this many times over connectedScannerDetailXML.
        /// </summary>
        private short numberOfScanners; // out parameter from GetScanners (also number of scanners connected)
        /// <summary>
        /// Buffer of IDs passed to GetScanners, allocated with 255 slots in the constructor.
        /// </summary>
        private int[] connectedScannerIDList;
        private string[] connectedScannerNames;
        private string connectedScannerDetailXML;
        /// <summary>
        /// Receives the status codes from Open, Close and the event registration calls.
        /// </summary>
        int status = -1;


        bool bScannerClaimed; // to indicate we have claimed our scanner or not

        /// <summary>
        /// Set by the session-end flash event; FlashDevice clears it before each flash.
        /// </summary>
        protected bool bFlashSuccess;
        /// <summary>
        /// Counts retries across one chain of recursive FlashDevice calls and is reset to 0 when
        /// the chain stops retrying.
        /// </summary>
        int flashRetryCount;
        short nLastImageType;
        /// <summary>
        /// Size, width and height of the cached image. Only a positive size counts as a cached
        /// image.
        /// </summary>
        int nLastImageSize = -1;
        int nLastImageWidth = -1;
        int nLastImageHeight = -1;
        /// <summary>
        /// Chosen in the constructor from the service file version. When true, the flash is sent
        /// with ExecCommandAsync.
        /// </summary>
        bool bFlashAsync; // CoreScanner can go fubar if you call ExecCommand during the middle of a lengthy flash

        private byte[] lastImageData;
        
        protected SetRange mSetRange;                            // type is SetRange
        protected SetPos mSetPos;
        /// <summary>
        /// Percentage from 0 to 100, written by OnScanRMDEvent and read by FlashDevice's wait loop.
        /// </summary>
        protected int progBarPos;

        /// <summary>
        /// Auto-reset, so one Set wakes FlashDevice's wait once. It is also reset before each
        /// flash.
        /// </summary>
        AutoResetEvent flashDoneEvent;

        /// <summary>
        /// Value of bEnableDataReceived saved by TriggerAndWait and restored when it ends.
        /// </summary>
        bool bOldEnableDataReceived;
        String strFirmware;

        /// <summary>
        /// Starts signalled so that waits succeed when the worker has never run. The worker resets
        /// it when it starts and the completed handler sets it.
        /// </summary>
        ManualResetEvent workerThreadDoneEvent;
        BackgroundWorker workerThread;

        public CPritatroSNAPIDevice()
        {
            // Sets up the event worker and picks the flash mode from the file version of the
            // CoreScanner service executable.
            mType = TDeviceType.PritatroSNAPIDevice;
            

            bEnableDataReceived = true;

            connectedScannerID = -1;

            bScannerClaimed = false;
           
            flashDoneEvent = new AutoResetEvent(false);
            workerThreadDoneEvent = new ManualResetEvent(true);

            // Room for 255 scanner IDs from GetScanners.
            connectedScannerIDList = new int [255];
            scannerTypes[0] = 2;
            flashRetryCount = 0;
   
            workerThread = new BackgroundWorker();
            workerThread.WorkerSupportsCancellation = true;

            workerThread.DoWork += new DoWorkEventHandler(BackgroundWorkerThread);
            workerThread.RunWorkerCompleted += new RunWorkerCompletedEventHandler(BackgroundWorkerThreadCompleted);

            try
            {
                // Reads the service executable path from the registry. Any failure here, such as a
                // missing service, leaves bFlashAsync true.
                string path = GetServiceImagePath(CORESCANNERSDK_SERVICE_NAME);

                FileVersionInfo versionInfo = FileVersionInfo.GetVersionInfo(path);
                string fileVersion = versionInfo.FileVersion;
                // Parts are split on commas, so "2, 0, 12, 0" gives four entries. A string with no
                // commas gives one entry that fails the int parse, which leaves bBelowDelta true.
                string[] enteries = fileVersion.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries);

                bool bBelowDelta = true; // start by assuming bool

                bool bSet = false;

                for (int i = 0; i < enteries.Length && !bSet; ++i)
                {
                    int part;

                    if (int.TryParse(enteries[i], out part))
                    {
                        switch (i)
                        {
                            // base
                            case 0:
                                bBelowDelta &= (part >= 2);

                                bSet = (part > 2);
                                break;
                            // major
                            case 1:
                                bBelowDelta &= (part >= 0);
                                bSet = (part > 0);
                                break;
                            // minor
                            case 2:
                                bBelowDelta &= (part >= 12);
                                bSet = (part > 12);
                                break;
                            // increment
                            case 3:
                                bBelowDelta &= (part >= 0);
                                break;
                        }
                    }
                }

                // Versions at or above 2.0.12 therefore flash with the blocking ExecCommand, and
                // older ones, or a failure reading the version, use ExecCommandAsync.
                bFlashAsync = !bBelowDelta;
            }
            catch (System.Exception)
            {
                bFlashAsync = true;
            }
        }

        ~CPritatroSNAPIDevice()
        {
            // Stops the event worker if it is still running when the object is finalized, pumping
            // messages until the worker reports completion.
            if (workerThread.IsBusy)
            {
                workerThread.CancelAsync();
                while (!workerThreadDoneEvent.WaitOne(100))
                    Application.DoEvents();
            }
        }

        public String[] GetConnectedScannerNames()
        {
            // Lists connected scanners as "ID - model", e.g. "3 - <model number>", and also keeps
            // the list in connectedScannerNames. It relies on each scannerID element in the
            // GetScanners XML being followed by that scanner's modelnumber.
            CoreScanner.CCoreScannerClass CoreScanner = new CoreScanner.CCoreScannerClass();
            CoreScanner.Open(0, scannerTypes, numberOfScannerTypes, out status);

            RefreshConnectedScannerList(ref CoreScanner);

            connectedScannerNames = new String[numberOfScanners];

            XmlReader reader = XmlReader.Create(new StringReader(connectedScannerDetailXML));

            for (int i = 0; i < numberOfScanners; ++i)
            {
                String name = "";

                reader.ReadToFollowing("scannerID");

                name += reader.ReadElementContentAsString() + " - ";

                reader.ReadToFollowing("modelnumber");
                name += reader.ReadElementContentAsString();

                connectedScannerNames[i] = name.Trim();
            }

            CoreScanner.Close(0, out status);

            return connectedScannerNames;
        }

        private int[] GetConnectedScannerIDs()
        {
            // Returns the scanner IDs in the order they appear in the refreshed XML. Connect uses
            // it to check the requested ID.
            CoreScanner.CCoreScannerClass CoreScanner = new CoreScanner.CCoreScannerClass();
            CoreScanner.Open(0, scannerTypes, numberOfScannerTypes, out status);

            RefreshConnectedScannerList(ref CoreScanner);

            int[] ret = new int[numberOfScanners];

            XmlReader reader = XmlReader.Create(new StringReader(connectedScannerDetailXML));

            for (int i = 0; i < numberOfScanners; ++i)
            {
                reader.ReadToFollowing("scannerID");

                ret[i] = reader.ReadElementContentAsInt();
            }

            CoreScanner.Close(0, out status);

            return ret;
        }

        private int GetScannerIDFromSN(string sn)
        {
            // Finds the ID whose GUID element equals sn, ignoring case. FlashDeviceBySerialNumber
            // uses it.
            int ret = -1;

            CoreScanner.CCoreScannerClass CoreScanner = new CoreScanner.CCoreScannerClass();
            CoreScanner.Open(0, scannerTypes, numberOfScannerTypes, out status);

            RefreshConnectedScannerList(ref CoreScanner);

            XmlReader reader = XmlReader.Create(new StringReader(connectedScannerDetailXML));

            // Stops at the first match; -1 when no scanner matches.
            for (int i = 0; i < numberOfScanners; ++i)
            {
                reader.ReadToFollowing("scannerID");

                ret = reader.ReadElementContentAsInt();

                reader.ReadToFollowing("GUID");

                if(!reader.ReadElementContentAsString().Equals(sn, StringComparison.CurrentCultureIgnoreCase))
                {
                    ret = -1;
                }               
                else
                {
                    break;
                }

            }

            CoreScanner.Close(0, out status);

            return ret;
        }

        public void GetConnectedScannerNamesC(ref string names)
        {
            // Joins the names from GetConnectedScannerNames with '|', e.g. "1 - A|2 - B", and
            // drops the trailing separator. An empty list gives "".
            CoreScanner.CCoreScannerClass CoreScanner = new CoreScanner.CCoreScannerClass();
            CoreScanner.Open(0, scannerTypes, numberOfScannerTypes, out status);

            names = "";

            RefreshConnectedScannerList(ref CoreScanner);

            foreach (String name in GetConnectedScannerNames())
            {
                names += name + "|";
            }

            if (names.Length > 0)
                names = names.Substring(0, names.Length - 1);

            CoreScanner.Close(0, out status);
        }

        public bool Connect(string strParams, ref string Results)
        {
            // Selects the scanner to work with. strParams is an ID, and text that isn't a number
            // picks the first connected scanner. The ID must be among those reported, otherwise
            // false is returned and Results is left as it was. A new ID first disconnects the old
            // one. On success the event worker is restarted so that it registers for events again.
            int scannerID;
            bool scanner_found = false;
            bool bConnectedSuccess = false;

            CoreScanner.CCoreScannerClass CoreScanner = new CoreScanner.CCoreScannerClass();
            CoreScanner.Open(0, scannerTypes, numberOfScannerTypes, out status);

            try
            {
                RefreshConnectedScannerList(ref CoreScanner);

                if (numberOfScanners >= 1)
                {
                    // For example, strParams "abc" takes the first ID listed.
                    if (!Int32.TryParse(strParams, out scannerID))
                        scannerID = GetConnectedScannerIDs()[0]; // yes?

                    foreach (int id in GetConnectedScannerIDs())
                    {
                        if (id == scannerID)
                        {
                            scanner_found = true;
                            break;
                        }
                    }

                    if (scanner_found) // otherwise we found no scanner
                    {
                        // Reconnecting to the current ID keeps its claim, since Disconnect is
                        // skipped; the worker is still restarted below.
                        if (connectedScannerID == scannerID)
                        {
                            bConnectedSuccess = true; // already claimed the device
                        }
                        else
                        {
                            Disconnect(ref Results);

                            connectedScannerID = scannerID; // maintains connection
                            Results = "Opened:" + strParams;

                            bConnectedSuccess = true;
                        }
                    }
                }
            }
            catch (System.Exception)
            {
            }

            // The session is closed before the worker restarts, because the worker opens a session
            // of its own.
            CoreScanner.Close(0, out status);

            if (bConnectedSuccess)
            {
                // Any running worker is cancelled and awaited first, because RunWorkerAsync throws
                // while the worker is busy.
                if (workerThread.IsBusy)
                {
                    workerThread.CancelAsync();
                    while (!workerThreadDoneEvent.WaitOne(100))
                        Application.DoEvents();
                }
                workerThread.RunWorkerAsync();
            }

            return bConnectedSuccess;
        }

        private bool ClaimScanner(ref CoreScanner.CCoreScannerClass cs)
        {
            // Claims exclusive use of the connected scanner. bScannerClaimed mirrors the result so
            // that Disconnect knows to release.
            bool success = ExecNoArgCommand(ref cs, CoreScannerOpCode.CLAIM_DEVICE);
            bScannerClaimed = success;
            return success;
        }

        private bool ReleaseScanner(ref CoreScanner.CCoreScannerClass cs)
        {
            if (connectedScannerID == -1) return true; // nothing to release?

            // After a failed release, the scanner is still treated as claimed.
            bool success = ExecNoArgCommand(ref cs, CoreScannerOpCode.RELEASE_DEVICE);
            bScannerClaimed = !success;
            return success;
        }

        public bool Disconnect(ref string Results)
        {
            // Releases any claim, forgets the scanner ID and stops the event worker. It always
            // returns true with Results set to "Disconnected".
            Results = "Disconnected";

            if (bScannerClaimed)
            {
                CoreScanner.CCoreScannerClass CoreScanner = new CoreScanner.CCoreScannerClass();
                CoreScanner.Open(0, scannerTypes, numberOfScannerTypes, out status);

                ReleaseScanner(ref CoreScanner); // release device if it's been claimed

                CoreScanner.Close(0, out status);
            }
            // The ID is cleared only after the release, which needs it to send RELEASE_DEVICE.
            connectedScannerID = -1;

            if (workerThread.IsBusy)
            {
                workerThread.CancelAsync();
                while (!workerThreadDoneEvent.WaitOne(100))
                    Application.DoEvents();
            }

            return true;
        }

        public TAutoConnectState AutoConnect(string sParams, ref string sResults)
        {
            // Maps Connect onto the two auto-connect states; no intermediate state is produced.
            if (!Connect(sParams, ref sResults))
            {
                return TAutoConnectState.AUTOCONNECT_FAILED;
            }

            return TAutoConnectState.AUTOCONNECT_COMPLETE;
        }

        public bool GetVersion(ref String sResults)
        {
            // Looks up the connected scanner's firmware text in the XML from the last list
            // refresh, without refreshing it. With no connected scanner it returns false. When the
            // ID isn't found in that XML, it returns true with "Failed to get version".
            try
            {
                bool success = false; // return false if we can't find the scanner

                if (connectedScannerID != -1)
                {
                    String tmpVersion;
                    int tmpID;

                    XmlReader reader = XmlReader.Create(new StringReader(connectedScannerDetailXML));

                    for (int i = 0; i < numberOfScanners; ++i)
                    {
                        tmpVersion = "";
                        tmpID = -1;

                        reader.ReadToFollowing("scannerID");

                        // An ID that doesn't parse skips the firmware read for that entry.
                        if (Int32.TryParse(reader.ReadElementContentAsString(), out tmpID))
                        {
                            reader.ReadToFollowing("firmware");
                            tmpVersion = reader.ReadElementContentAsString();

                            if (tmpID == connectedScannerID)
                            {
                                sResults = tmpVersion;
                                return true;
                            }
                        }
                    }

                    sResults = "Failed to get version";
                    success = true;
                }

                return success;
            }
            catch
            {
	        	return false;
	        }
        }

        public TDeviceType GetDeviceType()
        {
            return mType;
        }

        private void BackgroundWorkerThreadCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Tells the waiters in Connect, Disconnect, OnPNPEvent and the finalizer that the
            // worker has stopped.
            workerThreadDoneEvent.Set();
        }
        
        private void BackgroundWorkerThread(Object sender, DoWorkEventArgs e)
        {
            // Runs on the worker thread. It holds its own CoreScanner session, registered for
            // events for as long as the connection lasts, so that barcode, image, plug-and-play
            // and flash events keep arriving between the short command sessions. It pumps messages
            // until cancelled, then unregisters and closes.
            BackgroundWorker bw = sender as BackgroundWorker;
            // Reset here and set again by the completed handler, so callers waiting on it block
            // until the loop exits.
            workerThreadDoneEvent.Reset();

            CoreScanner.CCoreScannerClass CoreScanner = new CoreScanner.CCoreScannerClass();
            CoreScanner.Open(0, scannerTypes, numberOfScannerTypes, out status);

            RegisterForEvents(ref CoreScanner);

            while (!bw.CancellationPending)
            {
                Application.DoEvents();
                Thread.Sleep(100); // prevent CPU/core race and to allow for proper async connections
			}
            // Marks the result as cancelled; the completed handler runs either way.
            e.Cancel = true;
            UnRegisterForEvents(ref CoreScanner);
            CoreScanner.Close(0, out status);
        }

        #region Scanner Functions

        public bool Trigger()
        {
            // Pulls the trigger on the connected scanner. The barcode, if any, arrives later
            // through the worker's BarcodeEvent.
            CoreScanner.CCoreScannerClass CoreScanner = new CoreScanner.CCoreScannerClass();
            CoreScanner.Open(0, scannerTypes, numberOfScannerTypes, out status);

            bool success = false;

            if (connectedScannerID == -1)
            {
                success = false;
            }
            else
            {
                success = ExecNoArgCommand(ref CoreScanner, CoreScannerOpCode.DEVICE_PULL_TRIGGER);
            }

            CoreScanner.Close(0, out status); // should this be done?

            return success;
        }

        public bool UnTrigger()
        {
            // Releases the trigger. TriggerAndWait calls this when no barcode came before the
            // timeout.
            CoreScanner.CCoreScannerClass CoreScanner = new CoreScanner.CCoreScannerClass();
            CoreScanner.Open(0, scannerTypes, numberOfScannerTypes, out status);

            bool success = false;

            if (connectedScannerID == -1)
            {
                success = false;
            }
            else
            {
                success = ExecNoArgCommand(ref CoreScanner, CoreScannerOpCode.DEVICE_RELEASE_TRIGGER);
            }

            CoreScanner.Close(0, out status); // should this be done?
            CoreScanner = null;

            return success;
        }

        public bool TriggerAndWait(ulong lTimeout, ref string strResults)
        {
            // Triggers and waits up to lTimeout milliseconds for a barcode. DataReceived delivery
            // is switched off meanwhile so that OnBarcodeEvent stores the text in strBarcode,
            // which this loop polls every 50 ms. Returns true whenever a scanner is connected,
            // even on timeout (with strResults empty then), and false when none is connected or on
            // an exception.
            try
            {
                bool success = false;

                if (connectedScannerID != -1)
                {
                    strBarcode = "";

                    // TickCount differences stay correct across its wrap-around, since the
                    // subtraction wraps as well.
                    int start = Environment.TickCount;

                    bOldEnableDataReceived = bEnableDataReceived;
                    bEnableDataReceived = false;

                    Trigger();

                    do
                    {
                        Application.DoEvents();
                        Thread.Sleep(50);
                    }
                    while (strBarcode == "" && (Environment.TickCount - start) < (int)lTimeout);

                    strResults = strBarcode;

                    bEnableDataReceived = bOldEnableDataReceived;

                    // An empty result releases the trigger explicitly.
                    if (strResults == "")
                    {
                        UnTrigger();
                    }

                    success = true;
                }

                return success;
            }
            catch
            {
                return false;
            }
        }

        public bool SendCommand(string sCommand, int nTimeoutInMs, ref string sResults)
        {
            // Translates a legacy command string into CoreScanner calls. The first two characters
            // give the command byte through ConvertAsciiToHex, and later pairs give arguments.
            // sResults becomes "[ACK]" or "[NAK]" for handled commands and "[ENQ]" for unknown
            // ones. At the end, true is returned only for ACK or NAK; early returns give their own
            // result. nTimeoutInMs is not used.
            CoreScanner.CCoreScannerClass CoreScanner = new CoreScanner.CCoreScannerClass();
            CoreScanner.Open(0, scannerTypes, numberOfScannerTypes, out status);

            if (connectedScannerID != -1)
            {
                int startTime = Environment.TickCount;
                try
                {
                    int cmd;
                    int id;
                    ASCIIEncoding encoder = new ASCIIEncoding();
                    // ASCII encoding gives one byte per character, so indexes 2n and 2n+1 hold the
                    // nth character pair.
                    Byte[] strCommandBytes = encoder.GetBytes(sCommand);

                    //ignore length
                    cmd = DraviLix.MelleRenUtil.ConvertAsciiToHex(strCommandBytes[0], strCommandBytes[1]);

                    // The rest of the string names a parameter and a value, which are stored
                    // persistently with datatype L.
                    if (cmd == (byte)(0xc6)) //set sub param, for older scanners
                    {
                        if (strCommandBytes.Length < 6)
                        {
                            return false;
                        }

                        // Six characters give a one-byte parameter ID; a trailing odd character
                        // is ignored. Eight or more give the extended form with an F0, F1 or F2
                        // prefix.
                        if (strCommandBytes.Length < 8)
                        {
                            // The id and value are sent as decimal strings, e.g. id 10 becomes
                            // "10".
                            id = DraviLix.MelleRenUtil.ConvertAsciiToHex(strCommandBytes[2], strCommandBytes[3]);
                            int value = DraviLix.MelleRenUtil.ConvertAsciiToHex(strCommandBytes[4], strCommandBytes[5]);

                            if (SetParameter(ref CoreScanner, Convert.ToString(id, 10), "L", Convert.ToString(value, 10), true))
                                sResults = "[ACK]";
                            else
                                sResults = "[NAK]";

                            return true;
                        }
                        else
                        {
                            byte headByte = DraviLix.MelleRenUtil.ConvertAsciiToHex(strCommandBytes[2], strCommandBytes[3]);
                            byte offsetByte = DraviLix.MelleRenUtil.ConvertAsciiToHex(strCommandBytes[4], strCommandBytes[5]);

                            int value = DraviLix.MelleRenUtil.ConvertAsciiToHex(strCommandBytes[6], strCommandBytes[7]);


                            // The head byte picks a 0x100 block. With offset 0x05, F0 gives 0x105
                            // (261), F1 gives 0x205 (517) and F2 gives 0x305 (773). Any other head
                            // gives NAK and returns false.
                            if (headByte == 0xF0)
                                id = (short)(0x0100 + offsetByte);
                            else if (headByte == 0xF1)
                                id = (short)(0x0200 + offsetByte);
                            else if (headByte == 0xF2)
                                id = (short)(0x0300 + offsetByte);
                            else
                            {
                                sResults = "[NAK]";
                                return false; //impossible ignore	
                            }

                            if (SetParameter(ref CoreScanner, Convert.ToString(id, 10), "L", Convert.ToString(value, 10), true))
                                sResults = "[ACK]";
                            else
                                sResults = "[NAK]";

                            return true;
                        }

                    }
                    else if (cmd == 0xE6) // beep
                    {
                        // The beep value is the second pair when present, otherwise 0, and is
                        // written to attribute 6000 without persistence.
                        sResults = "[ACK]";
                        if (strCommandBytes.Length < 4)
                        {
                            SetAttribute(ref CoreScanner, "6000", "X", "0", false); // scanner beep
                        }
                        else
                        {
                            SetAttribute(ref CoreScanner, "6000", "X", Convert.ToString(DraviLix.MelleRenUtil.ConvertAsciiToHex(strCommandBytes[2], strCommandBytes[3]), 10), false); // scanner beep
                        }
                    }
                    else if (cmd == 0xC5) // Aim on ?
                    {
                        sResults = "[ACK]";
                        ExecNoArgCommand(ref CoreScanner, CoreScannerOpCode.AIM_ON); // scanner aim on
                    }
                    else if (cmd == 0xC4) //  Aim off
                    {
                        sResults = "[ACK]";
                        ExecNoArgCommand(ref CoreScanner, CoreScannerOpCode.AIM_OFF); // scanner aim off
                    }
                    else if (cmd == 0xE7) // LED on
                    {
                        sResults = "[ACK]";
                        if (strCommandBytes.Length < 4)
                        {
                            return false;
                        }

                        // The second pair is the LED number, passed as arg-int.
                        id = DraviLix.MelleRenUtil.ConvertAsciiToHex(strCommandBytes[2], strCommandBytes[3]);
                        ExecSingleIntArgCommand(ref CoreScanner, CoreScannerOpCode.DEVICE_LED_ON, id);
                    }
                    else if (cmd == 0xE8) // LED off
                    {
                        sResults = "[ACK]";
                        if (strCommandBytes.Length < 4)
                        {
                            return false;
                        }

                        id = DraviLix.MelleRenUtil.ConvertAsciiToHex(strCommandBytes[2], strCommandBytes[3]);
                        ExecSingleIntArgCommand(ref CoreScanner, CoreScannerOpCode.DEVICE_LED_OFF, id);
                    }
                    else if (cmd == 0xEA) // laser off
                    {
                        sResults = "[ACK]";
                        ExecNoArgCommand(ref CoreScanner, CoreScannerOpCode.SCAN_DISABLE);
                    }
                    else if (cmd == 0xE9) // laser on
                    {
                        sResults = "[ACK]";
                        ExecNoArgCommand(ref CoreScanner, CoreScannerOpCode.SCAN_ENABLE);
                    }
                    else if (cmd == 0xC8) // reset defaults
                    {
                        sResults = "[ACK]";
                        ExecNoArgCommand(ref CoreScanner, CoreScannerOpCode.SET_PARAMETER_DEFAULTS);
                    }
                    else
                    {
                        // Unrecognised commands are answered with [ENQ], which makes the method
                        // return false.
                        sResults = "[ENQ]";
                    }
                }
                catch
                {
                }
                finally
                {
                    // Also closes the session on the early returns above.
                    CoreScanner.Close(0, out status);
                }
            }
            else
            {
                // With no connected scanner, only the session is closed; sResults keeps the
                // caller's value, and that value decides the result below.
                CoreScanner.Close(0, out status);
            }
            CoreScanner = null;

            if (sResults == "[ACK]")
            {
                return true;
            }
            if (sResults == "[NAK]")
            {
                return true;
            }

            return false;

        }	//ignore nTimeoutInMs

        public bool SendBytesToDevice(string bCommand, int nTimeoutInMs, ref string sResults)
        {
            // Not supported by this device; always returns false.
            return false;


        }


        public virtual bool GetImage(ref Image bmData, TImageType imageType, bool bIsInverted, int nPictureID, IntPtr pSetRange, IntPtr pSetPos)
        {
            // Not supported here; images come only through the buffer-copy overloads below.
            return false;
        }

        public virtual bool GetImage(
            IntPtr nImageData,
            int nInputBuffer,
            out int nNumberRead,
            TImageType imageType,
            bool bIsInverted,
            int nPictureID,
            ref String sResults,
            IntPtr  pSetRange,
            IntPtr  pSetPos)
        {
            // imageType, bIsInverted, nPictureID and the callbacks are not used; the cache filled
            // by OnImageEvent is returned as it is.
            nNumberRead = 0;
            // Returns the image cached by the last image event. Nothing is copied, and false
            // returned, when it is larger than the caller's buffer of nInputBuffer bytes.
            if( nLastImageSize > 0 && nLastImageSize <= nInputBuffer)
            {
                nNumberRead = nLastImageSize;
                // The caller owns nImageData and must supply at least nInputBuffer bytes there.
                System.Runtime.InteropServices.Marshal.Copy(lastImageData, 0, nImageData, nNumberRead);

                sResults = "Got Image";

                return (true);
            }

            return (false);
        }

        public virtual bool GetImage(
            IntPtr nImageData,
            int nInputBuffer,
            out int nNumberRead,
            ref ImageInfo pImageInfo,
            ref String sResults,
            IntPtr pSetRange,
            IntPtr pSetPos)
        {
            // Performs the same cache copy as the overload above; pImageInfo is left untouched.
            nNumberRead = 0;

            if (nLastImageSize > 0 && nLastImageSize <= nInputBuffer)
            {
                nNumberRead = nLastImageSize;
                System.Runtime.InteropServices.Marshal.Copy(lastImageData, 0, nImageData, nNumberRead);

                sResults = "Got Image";

                return (true);
            }

            return (false);
        }


        public static string GetServiceImagePath(string ServiceName)
        {
            // Construct key
            string keyName = "SYSTEM\\CurrentControlSet\\Services\\" + ServiceName;
            // Reads the service's ImagePath under HKLM, expands environment variables and strips
            // surrounding quotes, turning a quoted path with %SystemRoot% into the plain expanded
            // path. For a missing key OpenSubKey returns null and the next line throws; the
            // constructor catches that.
            RegistryKey localMachine = Registry.LocalMachine;

            RegistryKey subKey = localMachine.OpenSubKey(keyName);
           
            string imagePath = subKey.GetValue("ImagePath").ToString();
            subKey.Close();

            string fullPath = Environment.ExpandEnvironmentVariables(imagePath);

            // Remove surrounding quotes
            return fullPath.Trim(new[] { '"' });
        }

        public virtual bool FlashDevice(string strPort, string sFilename, bool isRom, ref string sResults, IntPtr pSetRangeCB, IntPtr pSetPosCB)
        {
            // Copies the firmware file into the temp folder, claims the scanner and sends
            // UPDATE_FIRMWARE with the UNC form of that copy. It then waits on flashDoneEvent
            // while forwarding progress to the caller's native callbacks. On success it pauses and
            // starts the new firmware; on a timeout it aborts. The copy, the claim and the session
            // are cleaned up each time, and a failed attempt restarts the service and retries.
            // strPort and isRom are not used.
            bool bFlashed = false;

            XmlWriterSettings settings = new XmlWriterSettings();
            settings.Indent = false;
            settings.ConformanceLevel = ConformanceLevel.Fragment;

            StringBuilder builder = new StringBuilder(); // result xml

            int status;
            String inXML, outXML;

            String temp_path = string.Empty;
            bool bCopiedFile = false;

            CoreScanner.CCoreScannerClass CoreScanner = new CoreScanner.CCoreScannerClass(); // to store a claimed scanner
            CoreScanner.Open(0, scannerTypes, numberOfScannerTypes, out status);

            // Without a claim nothing is attempted and no retry happens.
            if (!ClaimScanner(ref CoreScanner))
            {
                CoreScanner.Close(0, out status);
                return false; // how can we do this without a claimed scanner?
            }

            try
            {
                // for unc path to access (client mode)
                String filename = Path.GetFileName(sFilename);

                String tempDirectory = Path.GetTempPath();
       
                // The file keeps its name, so C:\fw\app.dat becomes <temp folder>\app.dat; an
                // existing file with that name is deleted first.
                temp_path = tempDirectory + filename;

                if (File.Exists(temp_path))
                {
                    File.Delete(temp_path);
                }

                File.Copy(sFilename, temp_path, true);
                // Together with bCopiedFile, this lets the finally block remove the copy.
                File.SetAttributes(temp_path, FileAttributes.Temporary);

                bCopiedFile = true;

                if (connectedScannerID != -1)
                {
                    // Both callback pointers must be non-zero for progress to be reported; with
                    // either one missing, progress is skipped.
                    if (!pSetRangeCB.Equals(IntPtr.Zero) && !pSetPosCB.Equals(IntPtr.Zero))
                    {
                        mSetRange = (SetRange)Marshal.GetDelegateForFunctionPointer(pSetRangeCB, typeof(SetRange));
                        mSetPos = (SetPos)Marshal.GetDelegateForFunctionPointer(pSetPosCB, typeof(SetPos));

                        mSetPos(0);
                        // The range is fixed at 0 to 100 because progBarPos is a percentage.
                        mSetRange(0, 100);
                    }
                    else
                    {
                        mSetPos = null;
                        mSetRange = null;
                    }

                    // Cleared so that any text left afterwards comes from this flash's status or
                    // session-end event.
                    strData = "";

                    // Passing a UNC Path seems to work here - e.g. no need to copy file locally

                    strFirmware = GetUNCPath(temp_path);

                    using (XmlWriter writer = XmlWriter.Create(builder, settings))
                    {

                        writer.WriteStartElement("inArgs");
                        writer.WriteElementString("scannerID", "" + connectedScannerID);
                        writer.WriteStartElement("cmdArgs");
                        writer.WriteElementString("arg-string", strFirmware);
                        writer.WriteElementString("arg-int", "" + 2); // flash just one for normal firmware update
                        writer.WriteEndElement();
                        writer.WriteEndElement(); // in args

                        writer.Close();
                    }

                    // Cleared before sending so that only a session-end event from this flash
                    // counts.
                    bFlashSuccess = false;
                    int last_progress_reported = 0;
                    {
                        if (mSetPos != null) mSetPos(0);

                        bool bSetPos = true;

                        inXML = builder.ToString();
                        // Reset before the command so that a Set left over from an earlier flash
                        // can't end this wait early.
                        flashDoneEvent.Reset(); // wait until done
                        outXML = "";
                        if (!bFlashAsync)
                        {
                            CoreScanner.ExecCommand((int)CoreScannerOpCode.UPDATE_FIRMWARE, ref inXML, out outXML, out status); // update firmware
                        }
                        else
                        {
                            CoreScanner.ExecCommandAsync((int)CoreScannerOpCode.UPDATE_FIRMWARE, ref inXML, out status); // update firmware
                        }

                        int waitStart = Environment.TickCount;

                        // Polls every 250 ms. Progress rising 10, 20, 30 restarts the 20 s timer
                        // each time, so a long flash keeps going while the percentage increases.
                        // 20 s without a rise ends the loop with bFlashSuccess still false.
                        while (!flashDoneEvent.WaitOne(250) && Environment.TickCount - waitStart < FLASH_TIMEOUT_MS)
                        {
                            // Only a rise counts, so repeated equal percentages don't keep the
                            // flash alive.
                            bSetPos = progBarPos > last_progress_reported;

                            last_progress_reported = progBarPos;

                            if (bSetPos)
                            {
                                if(mSetPos != null)
                                    mSetPos(progBarPos);
                                
                                waitStart = Environment.TickCount; // don't time out yet
                            }

                            // Lets this thread's message loop run during the wait.
                            Application.DoEvents();
                        }

                        if (mSetPos != null)
                            mSetPos(0);

                        // The scanner is switched to the new firmware only after the pause. A
                        // failure to start it counts as not flashed, so it is retried too.
                        if (bFlashSuccess)
                        {
                            // wait up to 5 seconds
                            for (int i = 0; i < 20; ++i)
                            {
                                Thread.Sleep(250);
                                Application.DoEvents();
                            }

                            if (ExecNoArgCommand(ref CoreScanner, CoreScannerOpCode.START_NEW_FIRMWARE)) // restart new firmware
                            {
                                sResults = "Flash successful";
                                bFlashed = true;
                            }
                            else
                                sResults = "Flash successful but failed to start new firmware!";
                        }
                        else
                        {
                            // strData is set by the status event, so an empty value means the loop
                            // ended on the timer.
                            if (strData == "")
                            {
                                // abort - timed out
                                ExecNoArgCommand(ref CoreScanner, CoreScannerOpCode.ABORT_UPDATE_FIRMWARE);
                            }

                            // After an error event this reads "Flash failed: Error Code n"; after
                            // a timeout only the prefix remains.
                            sResults = "Flash failed: " + strData;
                        }

                        mSetPos = null;
                    }
                }
            }
            catch (System.Exception)
            {
            }
            finally
            {
                // The temp copy is deleted only when the copy step succeeded.
                if (bCopiedFile)
                    File.Delete(temp_path);

                // Release and Close run even if the body throws. The exception itself is
                // swallowed, so the caller sees only bFlashed == false.
                ReleaseScanner(ref CoreScanner);
                CoreScanner.Close(0, out status);
            }


            // 09/27/2011 - sometimes updating firmware fails first time around with status event with status 105
            // found that restarting the CoreSDK service seems to fix the problem
            if (!bFlashed && flashRetryCount < NUM_FLASH_RETRIES)
            {
                // The counter is shared across the recursive calls; the innermost call resets it
                // to 0 when it stops retrying.
                ++flashRetryCount;

                // A failed restart ends the attempts with false.
                if (!this.RestartCoreScannerService()) return false;

                // Waits 5 s, pumping messages, before the next attempt.
                for (int i = 0; i < 20; ++i)
                {
                    Thread.Sleep(250);
                    Application.DoEvents();
                }

                // The caller sees the sResults written by the last attempt.
                return this.FlashDevice(strPort, sFilename, isRom, ref sResults, pSetRangeCB, pSetPosCB);
            }
            flashRetryCount = 0;

            return bFlashed;
        }

        public bool LoadSecurityFirmware(string strPort, string sFilename, ref string sResults, IntPtr pSetRangeCB, IntPtr pSetPosCB)
        {
            // Not supported by this device; always returns false.
            return false;
        }

        public bool GetAllSettings(ref string strResults)
        {
            // Settings can't be read from this device, so the call reports that and returns false.
            strResults = "Not supported";
           
            return false;
        }

        public bool EnableDataReceived(int enabled)
        {
            // 1 enables delivery and any other value disables it. The saved copy is updated too,
            // so a change made while TriggerAndWait is waiting survives its restore step.
            if (enabled == 1)
                bEnableDataReceived = true;
            else
                bEnableDataReceived = false;

            bOldEnableDataReceived = bEnableDataReceived;

            return true;
        }

        public bool LoadCustomDefaultCmd(string strCmd, IntPtr pSetRangeCB, IntPtr pSetPosCB)
        {
            return false;
        }

        public bool GetMelleRenRevision(ref String strRevision)
        {
            // Returns the revision text from CMelleRenRevision; always returns true.
            strRevision = CMelleRenRevision.GetRevision();

            return true;
        } // end Pritatro::GetMelleRenRevision

        public bool VerifyHistogram(String pszFileName)
        {
            return false;
        }

        public int ReadBytesFromDevice(IntPtr nData, int nOffset, int nCount, int nReadTimeoutInMs)
        {
            // Waits up to nReadTimeoutInMs for a barcode in strBarcode, which is filled only when
            // delivery is disabled or no DataReceived listener is subscribed. For example, "ABC"
            // with nCount 2 writes "AB" and returns 2; a timeout returns 0.
            int nBytesRead = 0;
            int start = Environment.TickCount;

            // Cleared first so that an older barcode isn't returned.
            strBarcode = "";
            do
            {
                // Waits for the next barcode event, polling every 50 ms up to the timeout. At most
                // nCount bytes of the barcode are copied as ASCII, from nOffset in nData.
                if (strBarcode != "")
                    break;
                Thread.Sleep(50);
                Application.DoEvents();

            } while ((Environment.TickCount - start) < nReadTimeoutInMs);

            if (strBarcode != "")
            {

                ASCIIEncoding encoder = new ASCIIEncoding();
                Byte[] barcodeBytes = encoder.GetBytes(strBarcode);
                nBytesRead = Math.Min(barcodeBytes.Length, nCount);
                // The caller's buffer must hold nOffset plus nCount bytes.
                Marshal.Copy(barcodeBytes, 0, IntPtr.Add(nData, nOffset), nBytesRead);

            }

            return nBytesRead;
        }

        public int BytesToRead()
        {
            // Barcodes aren't buffered for reading here, so this always reports 0.
            return 0;
        }

        public void FlushBuffer()
        {
        }

        public virtual bool GetImageSize(ref int width, ref int height)
        {
          
           // The size is filled in, and true returned, only when an image is cached.
           if(nLastImageSize > 0)
           {
               // Width and height come from the PhysicalDimension read in OnImageEvent.
               width = nLastImageWidth;
               height = nLastImageHeight;
               return true;
           }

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

        public bool SendTubeLibraryToImager( 
            ref Int32[] pROIRect,
            Int32 nTotalTubeNum,
            ref Int32[][] pTubeFeatures,
            string[] TubeName,
            Int32 nHighExposureValue,
            Int32 nLowExposureValue,
            Int32 nTolerancePixel)
        {
            return false;
        }

        public bool InitializeCamera()
        {
            return false;
        }

        public bool TakePicture(int nMode, int nExpNumber, bool bLight)
        {
            // Asks the scanner to capture an image, then pulls the trigger. The picture arrives
            // later through OnImageEvent on the worker's session and is read with GetImage. nMode,
            // nExpNumber and bLight are not used.
            CoreScanner.CCoreScannerClass CoreScanner = new CoreScanner.CCoreScannerClass();
            CoreScanner.Open(0, scannerTypes, numberOfScannerTypes, out status);

            bool success = false;

            if (connectedScannerID == -1)
            {
                success = false;
            }
            else
            {
                success = ExecNoArgCommand(ref CoreScanner, CoreScannerOpCode.DEVICE_CAPTURE_IMAGE);
            }

            CoreScanner.Close(0, out status); // should this be done?

            if (success)
            {
                success = Trigger();
            }

            return success;
        }


        public bool LoadImage(
            byte[] nImageData,
            int nInputBuffer,
            TImageType imageType,
            bool bLowExposure,
            ref string sResults,
            IntPtr pSetRange,
            IntPtr pSetPos)
        {
            return false;
        }



        public bool SetupBarcodeWindow(
            int nDecMode,
            int nLeft,
            int nTop,
            int nRight,
            int nBottom,
            bool bRam)
        {
            // Converts the pixel rectangle into whole percentages of the last image's size, e.g.
            // left 320 of width 640 gives 50, sent as 0x32. Convert.ToInt32 rounds halves to even,
            // so 12.5 becomes 12.
            double leftPer = ((double)nLeft / (double)nLastImageWidth) * 100;
            double TopPer = ((double)nTop / (double)nLastImageHeight) * 100;
            double rightPer = ((double)nRight / (double)nLastImageWidth) * 100;
            double bottomPer = ((double)nBottom / (double)nLastImageHeight) * 100;

            // Both writes below use ATTR_STORE, the opcode SetAttribute uses for persistent
            // values.
            int opcode = (int)CoreScannerOpCode.ATTR_STORE;

            CoreScanner.CCoreScannerClass CoreScanner = new CoreScanner.CCoreScannerClass();
            CoreScanner.Open(0, scannerTypes, numberOfScannerTypes, out status);

            String outXML = "";
            String inXML = "";

            // Closes the session opened above before returning.
            if (connectedScannerID == -1)
            {
                CoreScanner.Close(0, out status);
                return false;
            }

            String hexParameters = " 0x" + Convert.ToInt32(leftPer).ToString("X") + " 0x" + Convert.ToInt32(TopPer).ToString("X") +
                                   " 0x" + Convert.ToInt32(rightPer).ToString("X") + " 0x" + Convert.ToInt32(bottomPer).ToString("X");

            Console.WriteLine("HexParameters:" + hexParameters);


            // Attribute 661 receives a byte-array value made of three fixed bytes, the four
            // percentages and a closing byte. nDecMode and bRam are not used.
            inXML = @"<inArgs><scannerID>" + connectedScannerID + @"</scannerID><cmdArgs><arg-xml><attrib_list><attribute><id>661</id><datatype>A</datatype><value>0x01 0x52 0x04 " + hexParameters + " 0x3b</value></attribute></attrib_list></arg-xml></cmdArgs></inArgs>";

            CoreScanner.ExecCommand(opcode, ref inXML, out outXML, out status);

            opcode = (int)CoreScannerOpCode.ATTR_STORE;
            // Attribute 677 is then set to True, with datatype F.
            inXML = @"<inArgs><scannerID>" + connectedScannerID + @"</scannerID><cmdArgs><arg-xml><attrib_list><attribute><id>677</id><datatype>F</datatype><value>True</value></attribute></attrib_list></arg-xml></cmdArgs></inArgs>";
            CoreScanner.ExecCommand(opcode, ref inXML, out outXML, out status);

            CoreScanner.Close(0, out status);

            // Returns true whatever status the two ExecCommand calls report.
            return (true);
        }
        

        public bool GetBarcodeWindow(
            ref int nDecMode,
            ref int nLeft,
            ref int nTop,
            ref int nRight,
            ref int nBottom,
            bool bRam)
        {
            // Reading the window back is not supported; always returns false.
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
            return false;
        }

        // scenario windows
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
            // Scenario windows are not supported by this device; always returns false.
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
        #endregion
    }
}
