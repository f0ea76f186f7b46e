/*
 * Drives the Intermec EA15, ED40 and EV readers, the CINO reader, the FM2350 socket reader and the
 * FM1415 reader through connect, trigger, command, flash and image calls, and checks each bool
 * result and the text left in the ref results string. Each test first calls Input with settings
 * such as PORT, BAUD, VERSION, LABEL, HOST and USB, which decide where a reader answers and what
 * it returns, so every expected value traces back to those settings. Flash tests share a temp
 * folder of small files and a progress list that a native callback pointer fills.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using MelleRen;
using Xunit;

namespace MelleRen.Tests
{
    /// <summary>
    /// Inherits Env from StandInTest. xUnit builds a new instance for each test method, so progress
    /// starts empty and the delegates are fresh in every test.
    /// </summary>
    public class IntermecTests : StandInTest
    {
        /// <summary>
        /// No-op range callback that JADAK1415TwoFileFlashUnlocksAndLoads passes to FlashDevice as
        /// a function pointer. It is held in a field so the delegate stays reachable while native
        /// code may still call through that pointer.
        /// </summary>
        readonly SetRange setRange = (a, b) => { };
        /// <summary>
        /// Collects every position reported through the Progress pointer. The flash tests check
        /// only the last entry, which must be 100 after a successful flash.
        /// </summary>
        readonly List<int> progress = new List<int>();
        /// <summary>
        /// Assigned in the constructor because a field initializer cannot refer to the instance
        /// field progress. Keeping it in a field keeps the delegate behind Progress alive for the
        /// whole test.
        /// </summary>
        readonly SetPos setPos;
        /// <summary>
        /// Every test uses the same folder path, so File overwrites an earlier file of the same
        /// name rather than adding a new one.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "intermectests");

        public IntermecTests()
        {
            setPos = p => progress.Add(p);
            // CreateDirectory does nothing when the folder already exists, so building the class
            // again for each test is harmless.
            Directory.CreateDirectory(dir);
        }

        void Input(string name, string value)
        {
            // Prefixes the name, so PORT becomes STANDIN_PORT. A null value is how tests remove a
            // setting: in EA15ConnectsReadsVersionAndLabel, clearing LABEL makes the next
            // TriggerAndWait fail.
            Env("STANDIN_" + name, value);
        }

        string File(string name)
        {
            // A path built with Path.Combine(dir, "none.bin") is never written by File, which is
            // how the tests make a flash fail.
            string path = Path.Combine(dir, name);
            // Only the file's existence and name matter to the asserts. After a good flash,
            // GetVersion reports the firmware file name without its extension, for example ed40fw
            // for ed40fw.bin.
            System.IO.File.WriteAllText(path, "image of " + name);
            return path;
        }

        /// <summary>
        /// Converts setPos again on each read. Every pointer refers to the same field-held
        /// delegate, so all of them stay valid for the test's lifetime.
        /// </summary>
        IntPtr Progress => Marshal.GetFunctionPointerForDelegate(setPos);

        [Fact]
        public void EA15ConnectsReadsVersionAndLabel()
        {
            // The reader answers only on port 3, reports version 2.10 and returns EA15-LABEL when
            // triggered.
            Input("PORT", "3"); Input("VERSION", "2.10"); Input("LABEL", "EA15-LABEL");
            IDevice device = CDeviceFactory.Create(TDeviceType.Intermec_EA15Device);
            string results = "";
            // results is passed as the assert message, so a failed Connect shows the device's own
            // reason. Lower-case com3 and none are accepted here.
            Assert.True(device.Connect("com3,115200,none,8,1", ref results), results);
            Assert.True(device.GetVersion(ref results));
            Assert.Equal("2.10", results);
            Assert.True(device.Trigger());
            Assert.True(device.UnTrigger());
            // TriggerAndWait puts the label itself into results, not a status text.
            Assert.True(device.TriggerAndWait(1000, ref results));
            Assert.Equal("EA15-LABEL", results);
            // With LABEL cleared there is nothing to read before the timeout, so TriggerAndWait
            // returns false.
            Input("LABEL", null);
            Assert.False(device.TriggerAndWait(1000, ref results));
            Assert.True(device.Disconnect(ref results));
            // After Disconnect, GetVersion returns false; these calls need an open connection.
            Assert.False(device.GetVersion(ref results));
        }

        /// <summary>
        /// Both Intermec classes must give the same text for each case. A wrong port (COM4 against
        /// PORT 3) and a wrong baud (9600 against BAUD 115200) both give handle null. Four fields
        /// instead of five give the misspelled message exactly as emitted, and an unknown parity
        /// gives Parsing error.
        /// </summary>
        [Theory]
        [InlineData("COM4,115200,NONE,8,1", "handle null")]
        [InlineData("COM3,9600,NONE,8,1", "handle null")]
        [InlineData("COM3,115200,NONE,8", "Invalid Connections Paramaters")]
        [InlineData("COM3,115200,BAD,8,1", "Parsing error")]
        public void IntermecConnectFailsWhereNoReaderAnswers(string settings, string expected)
        {
            Input("PORT", "3"); Input("BAUD", "115200");
            string results = "";
            // The same results string is reused. The second Equal shows that CED40IntermecDevice
            // overwrites it rather than appending.
            Assert.False(new CEA15Device().Connect(settings, ref results));
            Assert.Equal(expected, results);
            Assert.False(new CED40IntermecDevice().Connect(settings, ref results));
            Assert.Equal(expected, results);
        }

        [Fact]
        public void EA15SetBaudRateMovesTheReader()
        {
            Input("BAUD", "9600");
            CEA15Device device = new CEA15Device();
            string results = "";
            Assert.True(device.Connect("COM1,9600,NONE,8,1", ref results));
            // Code 3 is refused. After code 11 succeeds, the reader no longer answers at 9600 but
            // does answer at 115200, as the next two Connect calls show.
            Assert.False(device.IntermecIscpSetBaudRate(3));
            Assert.True(device.IntermecIscpSetBaudRate(11));
            Assert.False(device.Connect("COM1,9600,NONE,8,1", ref results));
            Assert.True(device.Connect("COM1,115200,NONE,8,1", ref results));
            // Clears BAUD only when every earlier assert has passed, because a failing assert
            // throws before this line.
            Input("BAUD", null);
        }

        [Fact]
        public void ED40AutoConnectSweepsPortsAndRaisesLabel()
        {
            // Here the reader sits on COM2 at 38400 and reports version 4.5.
            Input("PORT", "2"); Input("BAUD", "38400"); Input("VERSION", "4.5");
            CED40IntermecDevice device = new CED40IntermecDevice();
            string results = "";
            TAutoConnectState state;
            int calls = 0;
            // Each TRYAGAIN means AutoConnect has more to try, so the loop calls it again until it
            // returns any other state and counts the calls.
            do { state = device.AutoConnect("COM1,COM2", ref results); calls++; }
            while (state == TAutoConnectState.AUTOCONNECT_TRYAGAIN);
            Assert.Equal(TAutoConnectState.AUTOCONNECT_COMPLETE, state);
            // Reaching COM2 at 38400 takes exactly 8 calls. When no port in the list answers,
            // ED40AutoConnectFailsWhereNoReaderAnswers ends in FAILED after 10 calls.
            Assert.Equal(8, calls);
            Assert.True(device.GetVersionWithTimeout(ref results, 500));
            Assert.Equal("4.5", results);

            // LABEL is set after connecting, and the trigger that follows still returns it.
            Input("LABEL", "ED40-LABEL");
            string received = null;
            device.DataReceived += s => received = s;
            Assert.True(device.Trigger());
            // Polls for at most 50 × 100 ms = 5 seconds and stops as soon as the handler has
            // stored the label.
            for (int i = 0; i < 50 && received == null; i++) Thread.Sleep(100);
            Assert.Equal("ED40-LABEL", received);
            // Turning events off with 0 leaves the next triggered label in the buffer, where
            // ReadBytesFromDevice can read it.
            Assert.True(device.EnableDataReceived(0));

            IntPtr buffer = Marshal.AllocHGlobal(64);
            Assert.True(device.Trigger());
            // The read returns a count of 10, the length of ED40-LABEL, even though 64 bytes were
            // allowed.
            Assert.Equal(10, device.ReadBytesFromDevice(buffer, 0, 64, 100));
            // Passing the length reads exactly 10 bytes, whatever follows them in the buffer.
            Assert.Equal("ED40-LABEL", Marshal.PtrToStringAnsi(buffer, 10));
            Assert.True(device.Trigger());
            // FlushBuffer drops the label from the second trigger, so the read after it returns 0.
            device.FlushBuffer();
            Assert.Equal(0, device.ReadBytesFromDevice(buffer, 0, 64, 100));
            Marshal.FreeHGlobal(buffer);
            Assert.True(device.Disconnect(ref results));
        }

        [Fact]
        public void ED40AutoConnectFailsWhereNoReaderAnswers()
        {
            // Port 9 is not in the list COM1,COM2, so the sweep can never succeed.
            Input("PORT", "9");
            CED40IntermecDevice device = new CED40IntermecDevice();
            string results = "";
            TAutoConnectState state;
            int calls = 0;
            do { state = device.AutoConnect("COM1,COM2", ref results); calls++; }
            while (state == TAutoConnectState.AUTOCONNECT_TRYAGAIN);
            Assert.Equal(TAutoConnectState.AUTOCONNECT_FAILED, state);
            Assert.Equal(10, calls);
        }

        [Fact]
        public void ED40FlashChangesVersion()
        {
            Input("BAUD", "9600");
            CED40IntermecDevice device = new CED40IntermecDevice();
            string results = "";
            Assert.True(device.Connect("COM1,9600,NONE,8,1", ref results));
            // The baud is changed with code 11, and ReconnectForFlashing is called again before
            // each FlashDevice attempt.
            Assert.True(device.IntermecIscpSetBaudRate(11));
            Assert.True(device.ReconnectForFlashing());
            // The second argument joins two paths with a comma, firmware first. A missing firmware
            // file fails with Flash fails even though the drv.drx file exists.
            Assert.False(device.FlashDevice("COM1", Path.Combine(dir, "none.bin") + "," + File("drv.drx"), false, ref results, IntPtr.Zero, Progress));
            Assert.Equal("Flash fails", results);
            Assert.True(device.ReconnectForFlashing());
            Assert.True(device.FlashDevice("COM1", File("ed40fw.bin") + "," + File("drv.drx"), false, ref results, IntPtr.Zero, Progress));
            Assert.Equal("Flash successfully", results);
            Assert.Equal(100, progress[progress.Count - 1]);
            // Connecting at 9600 works again after the flash. In EA15SetBaudRateMovesTheReader,
            // code 11 alone made 9600 stop answering.
            Assert.True(device.Connect("COM1,9600,NONE,8,1", ref results));
            Assert.True(device.GetVersion(ref results));
            Assert.Equal("ed40fw", results);
        }

        [Fact]
        public void EVConnectsReadsVersionAndWritesSettings()
        {
            Input("PORT", "3"); Input("BAUD", "19200"); Input("VERSION", "EV3.1");
            IDevice device = CDeviceFactory.Create(TDeviceType.Intermec_EVDevice);
            string results = "";
            Assert.True(device.Connect("COM3,19200,NONE,8,1", ref results), results);
            Assert.True(device.GetVersion(ref results));
            // The EV version text joins a DLL version part and FW: followed by the VERSION
            // setting.
            Assert.Equal("DLL Version: IscpRsPlugin stand-in 1, FW: EV3.1", results);
            Assert.True(device.Trigger());
            Assert.True(device.UnTrigger());
            // On the EV reader, SendBytesToDevice takes a hex string. Bytes sent with the leading
            // 41 are what the leading 40 with the same following bytes reads back as 05.
            Assert.True(device.SendBytesToDevice("41424105", 500, ref results));
            Assert.True(device.SendBytesToDevice("404241", 500, ref results));
            // Replies come back as two hex digits and a space per byte, so one byte 05 becomes "05
            // ".
            Assert.Equal("05 ", results);
            Assert.True(device.SendBytesToDevice("464241", 500, ref results));
            Assert.Equal("00 FF ", results);
            // A leading 47 is rejected, and so is the two-byte string 4142.
            Assert.False(device.SendBytesToDevice("474241", 500, ref results));
            Assert.False(device.SendBytesToDevice("4142", 500, ref results));
            Assert.True(device.GetAllSettings(ref results));
            // Each GetAllSettings line holds a name, a colon, the bytes in the same hex-and-space
            // form, and ends in \r\n.
            Assert.Contains("Code 39: 05 \r\n", results);
            Assert.Contains("ISCP parameters: 01 01 01 01 \r\n", results);
            Assert.True(device.Disconnect(ref results));
            Assert.False(device.GetAllSettings(ref results));
        }

        /// <summary>
        /// Port, baud or parity differing from the reader all give Fail to connect. The rate 115200
        /// gets Invalid baud rate instead, even on the right port.
        /// </summary>
        [Theory]
        [InlineData("4", "COM3,19200,NONE,8,1", "Fail to connect")]
        [InlineData("3", "COM3,9600,NONE,8,1", "Fail to connect")]
        [InlineData("3", "COM3,19200,EVEN,8,1", "Fail to connect")]
        [InlineData("3", "COM3,115200,NONE,8,1", "Invalid baud rate")]
        public void EVConnectFailsWhereReaderDiffers(string port, string settings, string expected)
        {
            Input("PORT", port); Input("BAUD", "19200");
            string results = "";
            Assert.False(new CEVDevice().Connect(settings, ref results));
            Assert.Equal(expected, results);
        }

        [Fact]
        public void EVAutoConnectFindsPortAndFlashes()
        {
            Input("PORT", "3");
            CEVDevice device = new CEVDevice();
            string results = "";
            // Every sweep in this test takes two calls. A list with no answering entry (COM has no
            // number) ends FAILED, while COM1,COM3 ends COMPLETE on COM3.
            Assert.Equal(TAutoConnectState.AUTOCONNECT_TRYAGAIN, device.AutoConnect("COM,COM1", ref results));
            Assert.Equal(TAutoConnectState.AUTOCONNECT_FAILED, device.AutoConnect("COM,COM1", ref results));
            Assert.Equal(TAutoConnectState.AUTOCONNECT_TRYAGAIN, device.AutoConnect("COM1,COM3", ref results));
            Assert.Equal(TAutoConnectState.AUTOCONNECT_COMPLETE, device.AutoConnect("COM1,COM3", ref results));
            Assert.True(device.GetAllSettings(ref results));
            // For the EV reader the port is passed as the bare number 3, without COM.
            Assert.False(device.FlashDevice("3", Path.Combine(dir, "none.bin") + "," + File("boot.dat"), false, ref results, IntPtr.Zero, Progress));
            Assert.Equal("Error in flashing", results);
            Assert.True(device.FlashDevice("3", File("evfw.bin") + "," + File("boot.dat"), false, ref results, IntPtr.Zero, Progress));
            Assert.Equal("Flashing succeed", results);
            Assert.Equal(100, progress[progress.Count - 1]);
            Assert.True(device.GetVersion(ref results));
            Assert.EndsWith("FW: evfw", results);
            Assert.True(device.Disconnect(ref results));
            // After Disconnect, a one-entry list still takes a TRYAGAIN and then a COMPLETE.
            Assert.Equal(TAutoConnectState.AUTOCONNECT_TRYAGAIN, device.AutoConnect("COM3", ref results));
            Assert.Equal(TAutoConnectState.AUTOCONNECT_COMPLETE, device.AutoConnect("COM3", ref results));
            Assert.True(device.Disconnect(ref results));
        }

        [Fact]
        public void EVConnectsOnTwoDigitPort()
        {
            Input("PORT", "12");
            CEVDevice device = new CEVDevice();
            string results = "";
            // Checks that a two-digit port number such as COM12 is parsed and opened.
            Assert.True(device.Connect("COM12,9600,NONE,8,1", ref results), results);
            Assert.True(device.Disconnect(ref results));
        }

        /// <summary>
        /// The ref parameter is needed. A by-value copy would stay null forever, while the ref
        /// reads the captured variable that the handler writes. Waits at most 5 seconds and returns
        /// null if nothing arrived.
        /// </summary>
        static string Received(ref string received)
        {
            for (int i = 0; i < 50 && received == null; i++) Thread.Sleep(100);
            return received;
        }

        [Fact]
        public void CINOConnectsTriggersAndSendsCommands()
        {
            Input("PORT", "5"); Input("LABEL", "CINO-LABEL");
            CCINODevice device = new CCINODevice();
            string results = "", received = null;
            Assert.True(device.Connect("COM5,115200,NONE,8,1", ref results), results);
            Assert.True(device.TriggerAndWait(500, ref results));
            Assert.Equal("CINO-LABEL", results);
            // Subscribed only after TriggerAndWait, so the label that call returned never reaches
            // this handler.
            device.DataReceived += s => received = s;
            Assert.True(device.Trigger());
            Assert.Equal("CINO-LABEL", Received(ref received));
            Assert.True(device.UnTrigger());
            Assert.True(device.EnableDataReceived(0));
            Assert.True(device.SendCommand("BEPLVL3.", 500, ref results));
            Assert.Equal("BEPLVL3\u0006.\r\n#>", results);
            // On CINO, SendBytesToDevice takes plain text. With a zero timeout the reply is left
            // unread for BytesToRead and ReadBytesFromDevice.
            Assert.True(device.SendBytesToDevice("BEPLVL?.", 0, ref results));
            // The count is 13: seven characters of BEPLVL3, plus ACK, full stop, \r\n (two) and #>
            // (two).
            Assert.Equal(13, device.BytesToRead());
            IntPtr buffer = Marshal.AllocHGlobal(64);
            Assert.Equal(13, device.ReadBytesFromDevice(buffer, 0, 64, 100));
            Assert.Equal("BEPLVL3\u0006.\r\n#>", Marshal.PtrToStringAnsi(buffer, 13));
            Marshal.FreeHGlobal(buffer);
            Assert.True(device.Trigger());
            device.FlushBuffer();
            Assert.Equal(0, device.BytesToRead());
            string reply = "";
            bool answered = false;
            received = null;
            // Events add handlers, so this second handler runs alongside the first. It sleeps 500
            // ms and then sends a command from inside the DataReceived callback.
            device.DataReceived += s => { Thread.Sleep(500); answered = device.SendCommand("BEPLVL?.", 500, ref reply); };
            // Passing 1 turns events back on after they were turned off with 0.
            Assert.True(device.EnableDataReceived(1) && device.Trigger());
            Assert.Equal("CINO-LABEL", Received(ref received));
            Assert.True(device.Disconnect(ref results));
            // answered is checked only after Disconnect. The in-handler SendCommand, started half
            // a second after the label, must already have completed and succeeded by then.
            Assert.True(answered);
            Assert.False(device.TriggerAndWait(500, ref results));
            Input("PORT", "6");
            // PORT now points at 6, so COM5 no longer answers.
            Assert.False(device.Connect("COM5,115200,NONE,8,1", ref results));
        }

        [Fact]
        public void FM2350FindsConnectsAndSendsCommands()
        {
            Input("HOST", "127.0.0.1:5050"); Input("VERSION", "2350A"); Input("LABEL", "FM-LABEL");
            CFM2350EthernetDevice device = (CFM2350EthernetDevice)CDeviceFactory.Create(TDeviceType.FM2350_Socket_Device);
            var found = new System.Text.StringBuilder(1000);
            // FindDevices returns the count and writes each reader as ip@mac@port into the
            // builder.
            Assert.Equal(1, device.FindDevices(found));
            Assert.Equal("127.0.0.1@02:00:7F:00:00:01@5050", found.ToString());
            string results = "", received = null;
            Assert.True(device.Connect("127.0.0.1,5050", ref results), results);
            // A second Connect on a connected device still returns true.
            Assert.True(device.Connect("127.0.0.1,5050", ref results), results);
            Assert.True(device.GetVersion(ref results));
            Assert.Equal("2350A", results);
            Assert.True(device.TriggerAndWait(500, ref results));
            Assert.Equal("FM-LABEL", results);
            int events = 0;
            device.DataReceived += s => { received = s; events++; };
            Assert.True(device.Trigger());
            Assert.Equal("FM-LABEL", Received(ref received));
            Thread.Sleep(200);
            // The extra 200 ms wait shows that connecting twice did not double the event: only one
            // event fired.
            Assert.Equal(1, events);
            Assert.True(device.UnTrigger());
            Assert.True(device.EnableDataReceived(0));
            // Several settings can go in one command, separated by semicolons.
            Assert.True(device.SendCommand("BEPLVL3;BEPDUR80.", 500, ref results));
            Assert.True(device.SendCommand("BEPLVL?.", 500, ref results));
            // SendCommand returns the reply without the trailing \r\n#. SendBytesToDevice returns
            // it with the trailer; compare the #> prompt on CINO.
            Assert.Equal("BEPLVL3\u0006.", results);
            Assert.True(device.SendBytesToDevice("BEPLVL?.", 500, ref results));
            Assert.Equal("BEPLVL3\u0006.\r\n#", results);
            Assert.True(device.GetAllSettings(ref results));
            // In GetAllSettings each setting is shown with the ACK, a semicolon and \r\n.
            Assert.Contains("BEPLVL3\u0006;\r\n", results);
            Assert.True(device.Trigger());
            // 8 is the length of FM-LABEL, which the trigger left in the buffer while events were
            // off.
            Assert.Equal(8, device.BytesToRead());
            IntPtr buffer = Marshal.AllocHGlobal(64);
            Assert.Equal(8, device.ReadBytesFromDevice(buffer, 0, 64, 100));
            Assert.Equal("FM-LABEL", Marshal.PtrToStringAnsi(buffer, 8));
            Marshal.FreeHGlobal(buffer);
            Assert.True(device.Trigger());
            device.FlushBuffer();
            Assert.Equal(0, device.BytesToRead());
            // The FM2350 flash takes an empty port and a single path with no comma.
            Assert.False(device.FlashDevice("", Path.Combine(dir, "none.bin"), false, ref results, IntPtr.Zero, Progress));
            Assert.True(device.FlashDevice("", File("fm2350b.bin"), false, ref results, IntPtr.Zero, Progress));
            Assert.Equal(100, progress[progress.Count - 1]);
            Assert.True(device.GetVersion(ref results));
            Assert.Equal("fm2350b", results);
            string reply = "";
            bool answered = false;
            received = null;
            device.DataReceived += s => { Thread.Sleep(500); answered = device.SendCommand("BEPLVL?.", 500, ref reply); };
            Assert.True(device.EnableDataReceived(1) && device.Trigger());
            Assert.Equal("FM-LABEL", Received(ref received));
            Assert.True(device.Disconnect(ref results));
            Assert.True(answered);
        }

        [Fact]
        public void FM2350SetsWindowsAndTakesImage()
        {
            // Uses the protocol class directly, built with its device type, rather than the
            // CFM2350EthernetDevice facade.
            IDevice device = new CFM2350EthernetProtocol(TDeviceType.FM2350_Socket_Device);
            string results = "";
            Assert.True(device.Connect("127.0.0.1,23", ref results), results);
            Assert.True(device.SendCommand("IMGMXX320.", 500, ref results));
            int width = 0, height = 0, win = 0, left = 0, top = 0, right = 0, bottom = 0;
            Assert.True(device.GetImageSize(ref width, ref height));
            // GetImageSize reports 320 × 480 after the IMGMXX320 command.
            Assert.Equal(new[] { 320, 480 }, new[] { width, height });
            Assert.True(device.SetupExposureWindow(2, 10, 20, 300, 400, true));
            Assert.True(device.GetExposureWindow(ref win, ref left, ref top, ref right, ref bottom, true));
            Assert.Equal(new[] { 2, 10, 20, 300, 400 }, new[] { win, left, top, right, bottom });
            Assert.True(device.SetupBarcodeWindow(1, 32, 48, 160, 240, true));
            Assert.True(device.GetBarcodeWindow(ref win, ref left, ref top, ref right, ref bottom, true));
            // The barcode window is read back as number 3 after SetupBarcodeWindow(1, ...), so the
            // first argument is not echoed as given. The four edges do come back unchanged.
            Assert.Equal(new[] { 3, 32, 48, 160, 240 }, new[] { win, left, top, right, bottom });
            Assert.True(device.SetupBarcodeWindow(1, 1, 2, 3, 4));
            // The overload without the last bool accepts window 1 but refuses window 5.
            Assert.False(device.SetupBarcodeWindow(5, 1, 2, 3, 4));
            Assert.True(device.SetupScenarioWindows(1, 10, 20, 30, 40, 2, 3, 5, 6, true));
            Assert.True(device.GetScenarioWindows(ref results));
            // Each argument is followed by one letter in the reply: 1N 10W 20H 30L 40T 2R 3C 5X
            // 6Y. The reply ends with the ACK and a full stop.
            Assert.Equal("SCEWIN1N10W20H30L40T2R3C5X6Y\u0006.", results);
            Assert.True(device.InitializeCamera());
            Assert.True(device.TakePicture(2, 1000, false));
            ImageInfo info = new ImageInfo();
            int read;
            IntPtr image = Marshal.AllocHGlobal(400000);
            // GetImage fills the 400000-byte buffer and sets read to the number of bytes written,
            // which then sizes the managed copy.
            Assert.True(device.GetImage(image, 400000, out read, ref info, ref results, IntPtr.Zero, Progress));
            byte[] bytes = new byte[read];
            Marshal.Copy(image, bytes, 0, read);
            Marshal.FreeHGlobal(image);
            // The bytes must decode as a bitmap whose size matches GetImageSize.
            using (var bitmap = new System.Drawing.Bitmap(new MemoryStream(bytes)))
                Assert.Equal(new[] { 320, 480 }, new[] { bitmap.Width, bitmap.Height });
            Assert.True(device.SendCommand("IMGMXX640.", 500, ref results));
        }

        [Fact]
        public void FM2350AutoConnectFindsHostAndConnectFailsElsewhere()
        {
            Input("HOST", "127.0.0.1:5050"); Input("LABEL", "FM-LABEL");
            CFM2350EthernetProtocol device = new CFM2350EthernetProtocol(TDeviceType.FM2350_Socket_Device);
            string results = "", ip = "", mac = "", port = "";
            Assert.True(device.FindFirstDevice(ref ip, ref mac, ref port));
            Assert.Equal("127.0.0.1 5050", ip + " " + port);
            // With an empty list AutoConnect finds the host itself and leaves ip,port in results,
            // the same form Connect takes.
            Assert.Equal(TAutoConnectState.AUTOCONNECT_COMPLETE, device.AutoConnect("", ref results));
            Assert.Equal("127.0.0.1,5050", results);
            Assert.False(device.Connect("127.0.0.1,5051", ref results));
            Assert.Equal("handle null", results);
            // A failed Connect leaves the device unconnected even though AutoConnect had connected
            // it, so GetVersion fails.
            Assert.False(device.GetVersion(ref results));
            CFM2350EthernetDevice facade = new CFM2350EthernetDevice();
            Assert.Equal(TAutoConnectState.AUTOCONNECT_COMPLETE, facade.AutoConnect("", ref results));
            // A second AutoConnect on the facade also completes, and the single event counted
            // below shows it did not subscribe twice.
            Assert.Equal(TAutoConnectState.AUTOCONNECT_COMPLETE, facade.AutoConnect("", ref results));
            string received = null;
            int events = 0;
            facade.DataReceived += s => { received = s; events++; };
            Assert.True(facade.Trigger());
            Assert.Equal("FM-LABEL", Received(ref received));
            Thread.Sleep(200);
            Assert.Equal(1, events);
            Assert.True(facade.Disconnect(ref results));
        }

        [Fact]
        public void EA15FlashRaisesBaudAndChangesVersion()
        {
            Input("PORT", "4"); Input("BAUD", "9600");
            CEA15Device device = new CEA15Device();
            string results = "";
            Assert.True(device.Connect("COM4,9600,NONE,8,1", ref results));
            // Connected at 9600, the flash still reports 115200. A missing second file fails it.
            Assert.False(device.FlashDevice("4", File("ea15drv.bin") + "," + Path.Combine(dir, "none.dat"), false, ref results, IntPtr.Zero, Progress));
            Assert.Equal("Flash failed @115200", results);
            // After that failed flash the reader answers at 115200.
            Assert.True(device.Connect("COM4,115200,NONE,8,1", ref results));
            Assert.True(device.FlashDevice("4", File("ea15drv.bin") + "," + File("ea15fw.dat"), false, ref results, IntPtr.Zero, Progress));
            Assert.Equal("Flash succeeded @115200", results);
            Assert.Equal(100, progress[progress.Count - 1]);
            Assert.True(device.GetVersion(ref results));
            Assert.Equal("ea15fw", results);
            Input("USB", "067E,0803");
            Assert.True(device.Connect("COM4,9600,NONE,8,1", ref results));
            Assert.True(device.FlashDevice("4", File("ea15drv.bin") + "," + File("ea15fw2.dat"), false, ref results, IntPtr.Zero, Progress));
            // With the USB setting present, the same flash reports 460800 instead of 115200.
            Assert.Equal("Flash succeeded @460800", results);
        }

        [Fact]
        public void ED40FacadeFindsIntermecByUsbAndFlashes()
        {
            Input("PORT", "7"); Input("USB", "067E,0803"); Input("LABEL", "ED40-USB");
            CED40Device device = new CED40Device();
            string results = "", received = null;
            int events = 0;
            device.DataReceived += s => { received = s; events++; };
            // The list names only COM1, yet the reader is opened on COM7, the PORT setting, at
            // 115200.
            Assert.Equal(TAutoConnectState.AUTOCONNECT_COMPLETE, device.AutoConnect("COM1", ref results));
            Assert.Equal("Opened:COM7 115200 NONE 8 1", results);
            // GetAllSettings returns false on a connection made this way.
            Assert.False(device.GetAllSettings(ref results));
            Assert.True(device.Trigger());
            Assert.Equal("ED40-USB", Received(ref received));
            Thread.Sleep(400);
            // The handler was subscribed before AutoConnect; after a further 400 ms it has still
            // fired only once.
            Assert.Equal(1, events);
            // Both files exist, yet this pair is refused.
            Assert.False(device.FlashDevice("COM7", File("ed40a.bin") + "," + File("ed40b.bin"), false, ref results, IntPtr.Zero, Progress));
            Assert.True(device.FlashDevice("COM7", File("ed40new.bin") + "," + File("ed40drv.drx"), false, ref results, IntPtr.Zero, Progress));
            Assert.Equal("Flash successfully", results);
            Assert.True(device.Connect("COM7,115200,NONE,8,1", ref results));
            Assert.True(device.GetVersion(ref results));
            Assert.Contains("ed40new", results);
            Assert.True(device.Disconnect(ref results));
        }

        class ED40Relay : CED40Device
        {
            /// <summary>
            /// Exposes the protected On_DataReceived so a test can raise it directly.
            /// </summary>
            public void Relay(string data) { On_DataReceived(data); }
        }

        [Fact]
        public void ED40FacadeRelaysWithNoSubscriber()
        {
            // Passes as long as raising with no DataReceived subscriber does not throw.
            new ED40Relay().Relay("ED40-LABEL");
        }

        [Fact]
        public void ED40FacadeSweepsToIntermecAfterMvp()
        {
            Input("PORT", "2"); Input("BAUD", "19200");
            CED40Device device = new CED40Device();
            string results = "";
            Assert.Equal(TAutoConnectState.AUTOCONNECT_COMPLETE, device.AutoConnect("COM1,COM2", ref results));
            // The sweep stops at COM2 at 19200, the PORT and BAUD settings.
            Assert.Equal("Opened:COM2 19200 NONE 8 1", results);
            // GetAllSettings returns false after AutoConnect, but returns true after the two
            // explicit Connect calls that follow.
            Assert.False(device.GetAllSettings(ref results));
            Assert.True(device.Disconnect(ref results));
            Input("LABEL", "ED40-MVP");
            string received = null;
            int events = 0;
            device.DataReceived += s => { received = s; events++; };
            Assert.True(device.Connect("COM2,19200,NONE,8,1", ref results));
            Assert.True(device.Connect("COM2,19200,NONE,8,1", ref results));
            Assert.True(device.GetAllSettings(ref results));
            Assert.True(device.Trigger());
            Assert.Equal("ED40-MVP", Received(ref received));
            Thread.Sleep(400);
            // Two Connect calls still give exactly one event per trigger.
            Assert.Equal(1, events);
            Assert.True(device.Disconnect(ref results));
        }

        [Fact]
        public void JADAK1415TwoFileFlashUnlocksAndLoads()
        {
            string results = "";
            // The using block disposes the StandInDevice, built with 7 to match COM7, even when an
            // assert inside fails.
            using (new StandInDevice(7, "jti"))
            {
                IDevice device = CDeviceFactory.Create(TDeviceType.FENDELIX_FM1415Device);
                Assert.True(device.Connect("COM7,115200,NONE,8,1", ref results), results);
                // Only this test passes a non-zero range pointer to FlashDevice.
                IntPtr range = Marshal.GetFunctionPointerForDelegate(setRange);
                Assert.True(device.FlashDevice("7", File("fm1415new.bin") + "," + File("drv.dat"), false, ref results, range, Progress), results);
                Assert.Equal("Flashing succeed", results);
                Assert.Equal(100, progress[progress.Count - 1]);
                Assert.True(device.GetVersion(ref results));
                Assert.Contains("fm1415new", results);
                Assert.False(device.FlashDevice("7", Path.Combine(dir, "none.bin") + "," + File("drv.dat"), false, ref results, range, Progress));
                Assert.Equal("Error in flashing", results);
                // The Disconnect result is not checked; the call only closes the port before
                // disposal.
                device.Disconnect(ref results);
            }
        }

        [Fact]
        public void EVRawReadTakesWhatTheReaderSent()
        {
            Input("PORT", "3"); Input("LABEL", "EV-RAW");
            using (new StandInDevice(3, "iscp"))
            {
                CEVDevice device = new CEVDevice();
                string results = "";
                Assert.True(device.Connect("COM3,9600,NONE,8,1", ref results), results);
                IntPtr buffer = Marshal.AllocHGlobal(64);
                // With no trigger, the first read returns the 6 bytes of EV-RAW, and a second read
                // returns 0, so the label is read once.
                Assert.Equal(6, device.ReadBytesFromDevice(buffer, 0, 64, 300));
                Assert.Equal("EV-RAW", Marshal.PtrToStringAnsi(buffer, 6));
                Assert.Equal(0, device.ReadBytesFromDevice(buffer, 0, 64, 300));
                Marshal.FreeHGlobal(buffer);
                Assert.True(device.GetVersion(ref results));
                Assert.EndsWith("FW: 1.00", results);
                Assert.True(device.Disconnect(ref results));
            }
        }

        [Fact]
        public void EVRaisesLabelAfterTrigger()
        {
            Input("PORT", "3"); Input("LABEL", "EV-LABEL");
            string results = "", received = null;
            CEVDevice first = new CEVDevice();
            Assert.True(first.Connect("COM3,9600,NONE,8,1", ref results) && first.Disconnect(ref results));
            IDevice device = CDeviceFactory.Create(TDeviceType.Intermec_EVDevice);
            // GetVersion succeeds on this new device before its own Connect, after another
            // CEVDevice has connected and disconnected on COM3.
            Assert.True(device.GetVersion(ref results));
            device.DataReceived += s => received = s;
            Assert.True(device.Connect("COM3,9600,NONE,8,1", ref results), results);
            Assert.True(device.Trigger());
            // Runs DoEvents between 20 ms sleeps for at most 50 × 20 ms = 1 second. Pumping
            // messages, rather than only sleeping, lets a handler that is raised through this
            // thread's message queue run.
            for (int i = 0; i < 50 && received == null; i++) { System.Windows.Forms.Application.DoEvents(); Thread.Sleep(20); }
            Assert.Equal("EV-LABEL", received);
            received = null;
            device.EnableDataReceived(0);
            Assert.True(device.Trigger());
            // Pumps for a fixed 200 ms with events turned off. received must stay null, and the
            // loop does not end early.
            for (int i = 0; i < 10; i++) { System.Windows.Forms.Application.DoEvents(); Thread.Sleep(20); }
            Assert.Null(received);
            Assert.True(device.Disconnect(ref results));
        }
    }
}
