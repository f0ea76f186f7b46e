// Stand-in, not the maker's code: the scanner service's COM class CoreScanner.CCoreScannerClass,
// with only what CPritatroSNAPIDevice calls. One simulated service per process, shared by every
// instance: its scanners 1..STANDIN_SCANNERS (serial SN<k>) are the simulated device of
// ../managed/StandinDevice.cs. Events go to the instances registered with REGISTER_FOR_EVENTS
// and are raised on a thread of the stand-in.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Standin;

namespace CoreScanner
{
    public delegate void BarcodeEventHandler(short eventType, ref string pscanData);
    public delegate void ImageEventHandler(short eventType, int size, short imageFormat, ref object sfimageData, ref string pScannerData);
    public delegate void PNPEventHandler(short eventType, ref string ppnpData);
    public delegate void ScanRMDEventHandler(short eventType, ref string prmdData);
    public delegate void CommandResponseEventHandler(short status, ref string prspData);

    public class CCoreScannerClass
    {
        // Status codes: 0 OK; the others are the stand-in's own.
        const int OK = 0, NOT_OPEN = 1, NO_SCANNER = 2, UNKNOWN_OPCODE = 3, FIRMWARE_UNREADABLE = 4;

        static readonly object sync = new object();
        static readonly List<CCoreScannerClass> registered = new List<CCoreScannerClass>();
        static readonly HashSet<int> disabled = new HashSet<int>(), capturing = new HashSet<int>();

        public event BarcodeEventHandler BarcodeEvent;
        public event ImageEventHandler ImageEvent;
        public event PNPEventHandler PNPEvent;
        public event ScanRMDEventHandler ScanRMDEvent;
        public event CommandResponseEventHandler CommandResponseEvent;

        bool open;

        /// <summary>
        /// This stub ignores the application handle and the scanner-type list and always reports
        /// success; the CoreScanner service opens only the listed scanner types and returns an
        /// error status when it cannot open.
        /// </summary>
        public void Open(int appHandle, short[] sfScannerTypesArray, short lengthOfScannerTypesArray, out int status)
        {
            open = true;
            StandinDevice.Connect();
            status = OK;
        }

        public void Close(int appHandle, out int status)
        {
            open = false;
            status = OK;
        }

        public void GetScanners(out short numberOfScanners, int[] sfScannerIDList, out string outXML, out int status)
        {
            XElement xml = new XElement("scanners");
            numberOfScanners = (short)(open ? StandinDevice.Scanners : 0);
            for (int k = 1; k <= numberOfScanners; k++)
            {
                if (k <= sfScannerIDList.Length)
                    sfScannerIDList[k - 1] = k;
                xml.Add(new XElement("scanner", new XElement("scannerID", k), new XElement("modelnumber", "Imager"),
                                     new XElement("GUID", "SN" + k), new XElement("firmware", StandinDevice.Version)));
            }
            outXML = xml.ToString(); // indented, as the service writes it
            status = open ? OK : NOT_OPEN;
        }

        /// <summary>
        /// outXML is always empty in this stub; the service fills it with the reply for commands
        /// that query the scanner.
        /// </summary>
        public void ExecCommand(int opcode, ref string inXML, out string outXML, out int status)
        {
            Thread flash;
            outXML = "";
            status = Exec(opcode, inXML, out flash);
            if (flash != null)
                flash.Join();
        }

        public void ExecCommandAsync(int opcode, ref string inXML, out int status)
        {
            Thread flash;
            status = Exec(opcode, inXML, out flash);
        }

        int Exec(int opcode, string inXML, out Thread flash)
        {
            flash = null;
            if (!open)
                return NOT_OPEN;
            XElement args = XElement.Parse(inXML);
            if (opcode == 1001 || opcode == 1002) // REGISTER_FOR_EVENTS, UNREGISTER_FOR_EVENTS
            {
                lock (sync)
                {
                    registered.Remove(this);
                    if (opcode == 1001)
                        registered.Add(this);
                }
                return OK;
            }
            int id = (int?)args.Element("scannerID") ?? 0;
            if (id < 1 || id > StandinDevice.Scanners)
                return NO_SCANNER;
            lock (sync)
                switch (opcode)
                {
                    case 2011: // DEVICE_PULL_TRIGGER
                        PullTrigger(id);
                        return OK;
                    case 2013: // SCAN_DISABLE
                    case 2014: // SCAN_ENABLE
                        if (opcode == 2013) disabled.Add(id); else disabled.Remove(id);
                        return OK;
                    case 2015: // SET_PARAMETER_DEFAULTS
                        StandinDevice.Defaults();
                        return OK;
                    case 2016: case 2017: case 5004: case 5005: // parameters and attributes
                        foreach (XElement attribute in args.Descendants("attribute"))
                            StandinDevice.Set((int)attribute.Element("id"), (string)attribute.Element("value"));
                        return OK;
                    case 3000: // DEVICE_CAPTURE_IMAGE: the next trigger takes a picture
                        capturing.Add(id);
                        return OK;
                    case 5016: // UPDATE_FIRMWARE
                        string path = (string)args.Descendants("arg-string").FirstOrDefault();
                        flash = Later(0, delegate () { Flash(id, path); });
                        return OK;
                    case 1500: case 1501: case 2001: case 2002: case 2003: case 2009: case 2010: case 2012: case 5014:
                        // claim, release, abort update, aim, LEDs, release trigger, start new firmware
                        return OK;
                }
            return UNKNOWN_OPCODE;
        }

        void PullTrigger(int id)
        {
            if (capturing.Remove(id))
            {
                object picture = StandinDevice.Image();
                byte[] data = (byte[])picture;
                short format = (short)(data != null && data[0] == 0xFF ? 1 : 3); // JPEG 1, BMP 3
                string xml = OutArgs(id);
                if (data != null)
                    Later(50, delegate ()
                    {
                        foreach (CCoreScannerClass c in Registered())
                            if (c.ImageEvent != null)
                                c.ImageEvent(1, data.Length, format, ref picture, ref xml);
                    });
            }
            else if (!disabled.Contains(id) && StandinDevice.Label != null)
            {
                string xml = OutArgs(id, new XElement("datalabel",
                    string.Join(" ", Encoding.ASCII.GetBytes(StandinDevice.Label).Select(b => "0x" + b.ToString("X2")))));
                Later(50, delegate ()
                {
                    foreach (CCoreScannerClass c in Registered())
                        if (c.BarcodeEvent != null)
                            c.BarcodeEvent(1, ref xml);
                });
            }
        }

        /// <summary>
        /// A firmware load as flash events: 11 (maxcount), 12, 13 (progress) a step, 14, 15; or 16 with
        /// the status when the file is missing or empty. Then the command response.
        /// </summary>
        static void Flash(int id, string path)
        {
            int status = OK;
            if (path == null || !StandinDevice.FirmwareReadable(path))
            {
                status = FIRMWARE_UNREADABLE;
                Rmd(16, id, new XElement("status", status));
            }
            else
            {
                Rmd(11, id, new XElement("maxcount", StandinDevice.FirmwareSteps));
                Rmd(12, id);
                // A step every 300 ms: the caller polls progress every 250 ms.
                for (int step = 1; step <= StandinDevice.FirmwareSteps; step++)
                {
                    Thread.Sleep(300);
                    Rmd(13, id, new XElement("progress", step));
                }
                StandinDevice.FirmwareLoaded(path);
                Rmd(14, id);
                Thread.Sleep(300);
                Rmd(15, id);
            }
            string xml = OutArgs(id);
            foreach (CCoreScannerClass c in Registered())
                if (c.CommandResponseEvent != null)
                    c.CommandResponseEvent((short)status, ref xml);
        }

        // An event's XML, indented as the service writes it.
        static string OutArgs(int id, params XElement[] data)
        {
            return new XElement("outArgs", new XElement("scannerID", id), new XElement("arg-xml", data)).ToString();
        }

        static void Rmd(short eventType, int id, params XElement[] data)
        {
            string xml = OutArgs(id, data);
            foreach (CCoreScannerClass c in Registered())
                if (c.ScanRMDEvent != null)
                    c.ScanRMDEvent(eventType, ref xml);
        }

        static CCoreScannerClass[] Registered()
        {
            lock (sync) return registered.ToArray();
        }

        static Thread Later(int delay, ThreadStart raise)
        {
            Thread thread = new Thread(delegate () { Thread.Sleep(delay); raise(); }) { IsBackground = true };
            thread.Start();
            return thread;
        }
    }
}
