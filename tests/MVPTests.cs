/*
 * Tests the device classes through IDevice over four transports: serial, socket, secure serial and
 * secure socket. A transport name picks the device (Create), its connection string (Settings) and
 * the form of its query answers (Reply). Most tests first connect through Connected, then check
 * version reads, triggering, commands, connection search, images, windows and flashing against the
 * values the test sets up with Env. Progress callbacks share the positions list and the setPos
 * delegate. Copy and Write move bytes between unmanaged buffers, arrays and temporary files.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using MelleRen;
using Xunit;

namespace MelleRen.Tests
{
    public class MVPTests : StandInTest
    {
        /// <summary>
        /// Progress callbacks append to this list. xUnit builds a new class instance for each test
        /// case, so it starts empty in each test; FlashAndCheck clears it before each flash.
        /// </summary>
        private readonly List<int> positions = new List<int>();
        /// <summary>
        /// Holds the delegate whose function pointer is handed out. Without a managed reference the
        /// garbage collector could collect it while the device still calls through the pointer.
        /// </summary>
        private SetPos setPos;

        /// <summary>A progress callback recording each position.</summary>
        private IntPtr Progress()
        {
            // Each call replaces the delegate, so the returned pointer belongs to the newest one,
            // and every one of them adds to the same positions list.
            setPos = n => positions.Add(n);
            return Marshal.GetFunctionPointerForDelegate(setPos);
        }

        /// <summary>
        /// Asserts that Connect succeeds, using the returned text as the failure message. It hands
        /// back the same object as T, so callers keep the concrete type, for example CHS1Device.
        /// </summary>
        private static T Connected<T>(T device, string settings) where T : IDevice
        {
            string r = "";
            Assert.True(device.Connect(settings, ref r), r);
            return device;
        }

        /// <summary>
        /// The handler is subscribed before trigger runs, so data that arrives straight after the
        /// trigger is not missed. The wait is capped at 2000 ms, and null comes back if nothing
        /// arrives by then. The trigger's bool result is ignored.
        /// </summary>
        private static string WaitForData(Func<bool> trigger, Action<MelleRenEventHandler> subscribe)
        {
            string data = null;
            ManualResetEvent got = new ManualResetEvent(false);
            subscribe(s => { data = s; got.Set(); });
            trigger();
            got.WaitOne(2000);
            return data;
        }

        private static IDevice Create(string transport)
        {
            // Every name other than the three listed, including "secureSocket", gives the secure
            // Ethernet device.
            switch (transport)
            {
                case "serial": return new CJADAKMVPSerialDevice();
                case "socket": return new CMVPEthernetDevice();
                case "secureSerial": return new CJADAKMVPSecureProtocol(TDeviceType.FENDELIX_MVPSecureSerialDevice);
                default: return new CJADAKMVPSecureEthernet(TDeviceType.FENDELIX_MVPSecureSocketDevice);
            }
        }

        private static string Settings(string transport)
        {
            // "ocket" matches both "socket" and "secureSocket", which get the address and port.
            // "serial" and "secureSerial" get the serial port string.
            return transport.EndsWith("ocket") ? "127.0.0.1,23" : "COM1,115200,NONE,8,1";
        }

        /// <summary>The answer to a query in the transport's reply form.</summary>
        private static string Reply(string transport, string value)
        {
            // Reply("serial", "2.50") gives "#2.50\r\n", while Reply("secureSocket", "2.50") gives
            // " 2.50\r\n".
            return (transport.StartsWith("secure") ? " " : "#") + value + "\r\n";
        }

        [Theory]
        [InlineData("serial")]
        [InlineData("socket")]
        [InlineData("secureSerial")]
        [InlineData("secureSocket")]
        public void ConnectsReadsVersionTriggersAndSendsCommands(string transport)
        {
            Env("STANDIN_VERSION", "2.50");
            Env("STANDIN_LABEL", "MVP-0042");
            IDevice device = Connected(Create(transport), Settings(transport));
            string r = "";
            Assert.True(device.GetVersion(ref r));
            Assert.Equal(Reply(transport, "2.50"), r);
            // r is not empty on entry here. The socket transports are then expected to give back
            // an empty string, while the serial ones still return the version.
            r = "vision";
            Assert.True(device.GetVersion(ref r));
            Assert.Equal(transport.EndsWith("ocket") ? "" : Reply(transport, "2.50"), r);

            Assert.True(device.TriggerAndWait(1000, ref r));
            Assert.Equal("MVP-0042", r);
            device.FlushBuffer();
            Assert.True(device.Trigger());
            // Eight bytes is the length of the label "MVP-0042" set above, so one trigger is
            // expected to leave exactly that label waiting.
            Assert.Equal(8, device.BytesToRead());
            IntPtr buffer = Marshal.AllocHGlobal(16);
            // The 16-byte maximum is larger than what is waiting, so the count returned shows what
            // was actually read.
            Assert.Equal(8, device.ReadBytesFromDevice(buffer, 0, 16, 100));
            Assert.Equal("MVP-0042", Marshal.PtrToStringAnsi(buffer, 8));
            Marshal.FreeHGlobal(buffer);
            // The same label is checked a third time, this time through the DataReceived event
            // instead of a read.
            Assert.Equal("MVP-0042", WaitForData(device.Trigger, h => device.DataReceived += h));
            Assert.True(device.UnTrigger());

            Assert.True(device.SendCommand("EXPTIME 1200.", 500, ref r));
            Assert.True(device.SendCommand("EXPTIME?", 500, ref r));
            Assert.Equal(Reply(transport, "1200"), r);
            // Raw bytes go out with their own framing, and the raw answer comes back as
            // "1200\r\n#", not in the Reply form that SendCommand gives.
            Assert.True(device.SendBytesToDevice("#EXPTIME ?\r", 500, ref r));
            Assert.Equal("1200\r\n#", r);
            // With a wait of 0, the write is checked afterwards through GetAllSettings, which must
            // show the new value 900.
            Assert.True(device.SendBytesToDevice("#EXPTIME 900.\r", 0, ref r));
            Assert.True(device.GetAllSettings(ref r));
            Assert.Contains("EXPTIME 900", r);

            // With the label cleared, TriggerAndWait is expected to fail instead of returning an
            // empty result.
            Env("STANDIN_LABEL", "");
            Assert.False(device.TriggerAndWait(500, ref r));
            Assert.True(device.Disconnect(ref r));
            // After Disconnect, commands must fail.
            Assert.False(device.SendCommand("EXPTIME?", 500, ref r));
        }

        [Theory]
        [InlineData("serial")]
        [InlineData("secureSerial")]
        public void SerialConnectFailsWhereNoDeviceAnswersAndAutoConnectFindsIt(string transport)
        {
            // The test expects the device only on port 4 at 38400. COM3 is the wrong port and COM4
            // at 9600 is the wrong speed, so both connects fail.
            Env("STANDIN_PORT", "4");
            Env("STANDIN_BAUD", "38400");
            IDevice device = Create(transport);
            string r = "";
            Assert.False(device.Connect("COM3,38400,NONE,8,1", ref r));
            Assert.False(device.Connect("COM4,9600,NONE,8,1", ref r));
            TAutoConnectState state;
            int calls = 0;
            // AutoConnect takes one step per call and returns AUTOCONNECT_TRYAGAIN until the
            // search ends.
            do
            {
                state = device.AutoConnect("COM2,COM4", ref r);
                calls++;
            }
            while (state == TAutoConnectState.AUTOCONNECT_TRYAGAIN);
            Assert.Equal(TAutoConnectState.AUTOCONNECT_COMPLETE, state);
            Assert.Equal("Opened:COM4 38400 NONE 8 1", r);
            // The search over "COM2,COM4" is expected to take exactly 8 * 2 * 5 * 2 + 6 = 166
            // calls.
            Assert.Equal(8 * 2 * 5 * 2 + 6, calls);
            // The port cursor stays on the second port; a list of one port starts the search afresh.
            calls = 0;
            // The loop is capped at 50 calls so that a search that never ends fails the assertion
            // instead of hanging the test.
            while ((state = device.AutoConnect("COM4", ref r)) == TAutoConnectState.AUTOCONNECT_TRYAGAIN && ++calls < 50)
            {
            }
            Assert.Equal(TAutoConnectState.AUTOCONNECT_COMPLETE, state);

            // AutoBaud is not on IDevice, so the lambda casts to the concrete class. It captures
            // the variable device, not its value, so after the reassignment below it works on the
            // new device.
            Func<string, TAutoConnectState> autoBaud = transport == "serial"
                ? (Func<string, TAutoConnectState>)(p => ((CJADAKMVPProtocol)device).AutoBaud(p, ref r))
                : p => ((CJADAKMVPSecureProtocol)device).AutoBaud(p, ref r);
            device = Create(transport);
            // On the new device, COM4 is expected to end opened at 38400, and COM2 to end in
            // AUTOCONNECT_FAILED.
            while ((state = autoBaud("COM4")) == TAutoConnectState.AUTOCONNECT_TRYAGAIN)
            {
            }
            Assert.Equal("Opened:COM4 38400 NONE 8 1", r);
            while ((state = autoBaud("COM2")) == TAutoConnectState.AUTOCONNECT_TRYAGAIN)
            {
            }
            Assert.Equal(TAutoConnectState.AUTOCONNECT_FAILED, state);

            Func<string, bool> connectToDevice = transport == "serial"
                ? (Func<string, bool>)(p => ((CJADAKMVPProtocol)device).ConnectToDevice(p, ref r))
                : p => ((CJADAKMVPSecureProtocol)device).ConnectToDevice(p, ref r);
            // ConnectToDevice is called directly with the same wrong-port and right-port strings,
            // once more through the captured variable.
            Assert.False(connectToDevice("COM3,38400,NONE,8,1"));
            Assert.True(connectToDevice("COM4,38400,NONE,8,1"));
            Assert.True(device is CJADAKMVPProtocol ? ((CJADAKMVPProtocol)device).DisconnectFromDevice(ref r)
                : ((CJADAKMVPSecureProtocol)device).DisconnectFromDevice(ref r));
        }

        [Theory]
        [InlineData("socket")]
        [InlineData("secureSocket")]
        public void SocketFindsTheDeviceAndAutoConnectsToIt(string transport)
        {
            // The host setting puts the device on port 2101, so a connect to port 23 fails.
            Env("STANDIN_HOST", "127.0.0.1:2101");
            EthernetIDevice device = (EthernetIDevice)Create(transport);
            string r = "";
            Assert.False(device.Connect("127.0.0.1,23", ref r));
            System.Text.StringBuilder found = new System.Text.StringBuilder(4096);
            // FindDevices returns the count found and fills the builder with
            // address@hardware-address@port.
            Assert.Equal(1, device.FindDevices(found));
            Assert.Equal("127.0.0.1@02:00:7F:00:00:01@2101", found.ToString());
            // An empty list lets AutoConnect use what it finds. It reports the result in the
            // connection string form that Settings uses.
            Assert.Equal(TAutoConnectState.AUTOCONNECT_COMPLETE, device.AutoConnect("", ref r));
            Assert.Equal("127.0.0.1,2101", r);
        }

        [Theory]
        [InlineData("serial")]
        [InlineData("socket")]
        [InlineData("secureSerial")]
        [InlineData("secureSocket")]
        public void ImagesComeAtTheReportedSizeAndUploadsComeBack(string transport)
        {
            IDevice device = Connected(Create(transport), Settings(transport));
            string r = "";
            int width = 0, height = 0;
            // The finally block puts the image size back to 640 x 480 even when an assertion
            // fails, so later tests on the same device start from that size.
            try
            {
                // Two settings are sent in one command, separated by ';'.
                Assert.True(device.SendCommand("IMGMAXX 320.;IMGMAXY 240.", 500, ref r));
                Assert.True(device.GetImageSize(ref width, ref height));
                Assert.Equal(new[] { 320, 240 }, new[] { width, height });
                Image image = null;
                Assert.True(device.GetImage(ref image, TImageType.BITMAP, false, -1, IntPtr.Zero, Progress()));
                Assert.Equal(new Size(320, 240), image.Size);
                // A finished transfer ends with a progress position of 100.
                Assert.Equal(100, positions[positions.Count - 1]);

                IntPtr buffer = Marshal.AllocHGlobal(400000);
                int n;
                // A 1000-byte buffer cannot hold a 320 x 240 bitmap, so the read fails. TIFF fails
                // even with room to spare.
                Assert.False(device.GetImage(buffer, 1000, out n, TImageType.BITMAP, false, -1, ref r, IntPtr.Zero, IntPtr.Zero));
                Assert.False(device.GetImage(buffer, 400000, out n, TImageType.TIFF, false, -1, ref r, IntPtr.Zero, IntPtr.Zero));
                if (transport == "serial")
                {
                    // Only the serial device has this overload, which takes a command string, and
                    // its result must decode as a 320 x 240 image.
                    Assert.True(((CJADAKMVPProtocol)device).GetImage(buffer, 400000, out n, TImageType.BITMAP, "IMGSHP", ref r, IntPtr.Zero, IntPtr.Zero));
                    Assert.Equal(new Size(320, 240), Image.FromStream(new MemoryStream(Copy(buffer, n))).Size);
                }

                // A 3000-byte JPEG upload must come back byte for byte when it is read back as
                // image 1.
                byte[] upload = File.ReadAllBytes(Write("upload.jpg", 3000));
                Assert.True(device.LoadImage(upload, upload.Length, TImageType.JPEG, false, ref r, IntPtr.Zero, IntPtr.Zero));
                Assert.True(device.GetImage(buffer, 400000, out n, TImageType.JPEG, false, 1, ref r, IntPtr.Zero, IntPtr.Zero));
                Assert.Equal(upload, Copy(buffer, n));
                // Only the first 100 bytes are loaded this time. Read back through ImageInfo as
                // image ID 2, the result must be exactly 100 bytes.
                Assert.True(device.LoadImage(upload, 100, TImageType.BITMAP, true, ref r, IntPtr.Zero, IntPtr.Zero));
                ImageInfo info = new ImageInfo();
                info.nImageID = 2;
                info.nFormat = ImageFormat.JDK_JPEG;
                Assert.True(device.GetImage(buffer, 400000, out n, ref info, ref r, IntPtr.Zero, IntPtr.Zero));
                Assert.Equal(100, n);
                Marshal.FreeHGlobal(buffer);

                Assert.True(device.TakePicture(2, 700, true));
                Assert.True(device.SendCommand("IMGSNAP?", 500, ref r));
                // The three TakePicture arguments read back as P, E and L, with true reported as
                // 1.
                Assert.Equal(Reply(transport, "P=2 E=700 L=1"), r);
                string prefix = Path.Combine(Path.GetTempPath(), "mvp-histogram");
                // VerifyHistogram must leave a bitmap at the given prefix with ".bmp" added.
                Assert.True(device.VerifyHistogram(prefix));
                Assert.True(File.Exists(prefix + ".bmp"));
            }
            finally
            {
                device.SendCommand("IMGMAXX 640.;IMGMAXY 480.", 500, ref r);
            }
        }

        [Theory]
        [InlineData("serial")]
        [InlineData("socket")]
        [InlineData("secureSerial")]
        [InlineData("secureSocket")]
        public void WindowsReadBackAsSet(string transport)
        {
            IDevice device = Connected(Create(transport), Settings(transport));
            int mode = 0, left = 0, top = 0, right = 0, bottom = 0, window = 0;
            Assert.True(device.SetupBarcodeWindow(2, 10, 20, 300, 400, true));
            Assert.True(device.GetBarcodeWindow(ref mode, ref left, ref top, ref right, ref bottom, true));
            Assert.Equal(new[] { 2, 10, 20, 300, 400 }, new[] { mode, left, top, right, bottom });
            if (transport == "serial")
            {
                // The next image works with the device's size: 640 x 480 of 409600 bytes, + 10.
                int upper = 0;
                // Only the upper bound the device reports is kept; the test expects 85.
                SetRange setRange = (lower, u) => upper = u;
                IntPtr buffer = Marshal.AllocHGlobal(409600);
                int n;
                string r = "";
                Assert.True(device.GetImage(buffer, 409600, out n, TImageType.BITMAP, false, -1, ref r, Marshal.GetFunctionPointerForDelegate(setRange), IntPtr.Zero));
                Marshal.FreeHGlobal(buffer);
                Assert.Equal(85, upper);
            }
            Assert.True(device.SetupExposureWindow(1, 50, 60, 250, 160, false));
            Assert.True(device.GetExposureWindow(ref window, ref left, ref top, ref right, ref bottom, false));
            Assert.Equal(new[] { 1, 50, 60, 250, 160 }, new[] { window, left, top, right, bottom });
            // A right edge of 641 is accepted by the call, but the stored window keeps its
            // previous right edge of 250.
            Assert.True(device.SetupExposureWindow(1, 0, 0, 641, 100, false));
            Assert.True(device.GetExposureWindow(ref window, ref left, ref top, ref right, ref bottom, false));
            Assert.Equal(250, right);
            // The five-argument overload accepts window 3 and refuses window 5.
            Assert.True(device.SetupBarcodeWindow(3, 1, 2, 3, 4));
            Assert.False(device.SetupBarcodeWindow(5, 1, 2, 3, 4));

            string scenes = "";
            Assert.True(device.SetupScenarioWindows(1, 100, 80, 0, 0, 2, 3, 5, 5, true));
            Assert.True(device.GetScenarioWindows(ref scenes));
            // The raw answer lists the ten values with one-letter tags, true shows as 1E, and it
            // ends in "\r\n#".
            Assert.Equal("1N 100W 80H 0L 0T 2R 3C 5X 5Y 1E\r\n#", scenes);

            int[] roi = { 0, 0, 640, 480 };
            int[][] features = { new[] { 1, 2, 3, 4, 5, -1 } };
            // The library holds one region of interest, one feature row ending in -1, and one
            // name. JTIN00 and JTINUM then read back that name and a count of 1.
            Assert.True(device.SendTubeLibraryToImager(ref roi, 1, ref features, new[] { "RED" }, 900, 300, 4));
            Assert.True(device.SendCommand("JTIN00?", 500, ref scenes));
            Assert.Equal(Reply(transport, "RED"), scenes);
            Assert.True(device.SendCommand("JTINUM?", 500, ref scenes));
            Assert.Equal(Reply(transport, "1"), scenes);
        }

        /// <summary>Flashes a file named after the new version and reads the version back.</summary>
        private void FlashAndCheck(IDevice device, string settings, string file, string transport = "serial")
        {
            string r = "";
            // The list is cleared so the check on the last position covers only this flash.
            positions.Clear();
            // Write makes a 5000-byte file under the given name. The version read back must equal
            // that name without its extension, for example "rfid-2.1" from "rfid-2.1.s19".
            Assert.True(device.FlashDevice("", Write(file, 5000), false, ref r, IntPtr.Zero, Progress()), r);
            Assert.Equal(100, positions[positions.Count - 1]);
            // The test reconnects with settings before reading the version, so the version check
            // runs on a fresh connection after the flash.
            Assert.True(device.Connect(settings, ref r), r);
            Assert.True(device.GetVersion(ref r));
            Assert.Equal(Reply(transport, Path.GetFileNameWithoutExtension(file)), r);
        }

        [Theory]
        [InlineData("serial")]
        [InlineData("socket")]
        [InlineData("secureSerial")]
        [InlineData("secureSocket")]
        public void FlashLoadsTheFileAndChangesTheVersion(string transport)
        {
            // The settings are used twice: once for the first connect, and once by FlashAndCheck
            // to reconnect after the flash.
            FlashAndCheck(Connected(Create(transport), Settings(transport)), Settings(transport), "mvp-" + transport + ".s19", transport);
        }

        [Theory]
        [InlineData(TDeviceType.RenmelioRFIDDevice, "rfid-2.1.s19")]
        [InlineData(TDeviceType.ED40_MVPDevice, "ed40-3.0.ldr")]
        [InlineData(TDeviceType.HS2_Device, "hs2-1.7.bin")]
        [InlineData(TDeviceType.HS1_Device, "hs1-5.0.bin")]
        public void EachClassFlashesItsWay(TDeviceType type, string file)
        {
            // The (IDevice) cast gives the nested conditional expression a common type; the other
            // classes then convert to IDevice implicitly.
            IDevice device = type == TDeviceType.RenmelioRFIDDevice ? new CRenmelioRFIDDevice()
                : type == TDeviceType.ED40_MVPDevice ? new CED40MVPDevice()
                : type == TDeviceType.HS2_Device ? (IDevice)new CHS2Device() : new CHS1Device();
            FlashAndCheck(Connected(device, "COM1,115200,NONE,8,1"), "COM1,115200,NONE,8,1", file);
        }

        [Fact]
        public void HS1TakesImagesOverTheFM204LinkAndHandsTheLinkBack()
        {
            // A 64 x 48 bitmap is encoded and loaded while declared as JPEG. A bitmap read must
            // then decode to 64 x 48, and a JPEG read must return the loaded bytes unchanged.
            CHS1Device device = Connected(new CHS1Device(), "COM1,115200,NONE,8,1");
            string r = "";
            MemoryStream picture = new MemoryStream();
            new Bitmap(64, 48).Save(picture, System.Drawing.Imaging.ImageFormat.Bmp);
            Assert.True(device.LoadImage(picture.ToArray(), (int)picture.Length, TImageType.JPEG, true, ref r, IntPtr.Zero, IntPtr.Zero));
            Image image = null;
            Assert.True(device.GetImage(ref image, TImageType.BITMAP, false, 0, IntPtr.Zero, IntPtr.Zero));
            Assert.Equal(new Size(64, 48), image.Size);
            IntPtr buffer = Marshal.AllocHGlobal(100000);
            int n;
            Assert.True(device.GetImage(buffer, 100000, out n, TImageType.JPEG, true, 0, ref r, IntPtr.Zero, IntPtr.Zero));
            Assert.Equal(picture.ToArray(), Copy(buffer, n));
            ImageInfo info = new ImageInfo();
            info.nFormat = ImageFormat.JDK_BITMAP;
            Assert.True(device.GetImage(buffer, 100000, out n, ref info, ref r, IntPtr.Zero, IntPtr.Zero));
            // The same ImageInfo read that succeeds with 100000 bytes must fail with a 100-byte
            // buffer.
            Assert.False(device.GetImage(buffer, 100, out n, ref info, ref r, IntPtr.Zero, IntPtr.Zero));
            Marshal.FreeHGlobal(buffer);
            // An ordinary command must still succeed after the image transfers.
            Assert.True(device.SendCommand("REVSOFT", 500, ref r));
        }

        [Fact]
        public void FlashFailsOnAMissingFileOrWithoutALink()
        {
            string r = "";
            CJADAKMVPSerialDevice device = Connected(new CJADAKMVPSerialDevice(), "COM1,115200,NONE,8,1");
            // A missing file gives "Flash failed", and an unconnected device gives "Not
            // connected".
            Assert.False(device.FlashDevice("", Path.Combine(Path.GetTempPath(), "none.s19"), false, ref r, IntPtr.Zero, IntPtr.Zero));
            Assert.Equal("Flash failed", r);
            Assert.False(new CRenmelioDevice().FlashDevice("", Write("cf.s19", 10), false, ref r, IntPtr.Zero, IntPtr.Zero));
            Assert.Equal("Not connected", r);
            Assert.False(new CED40MVPDevice().FlashDevice("", Write("ed40.hex", 10), false, ref r, IntPtr.Zero, IntPtr.Zero));
            CHS2Base hs2Base = Connected(new CHS2Base(), "COM1,115200,NONE,8,1");
            // A connected base must still refuse both a ".hex" file and a missing file.
            Assert.False(hs2Base.FlashDevice("", Write("base.hex", 10), false, ref r, IntPtr.Zero, IntPtr.Zero));
            Assert.False(hs2Base.FlashDevice("", Path.Combine(Path.GetTempPath(), "none.s19"), false, ref r, IntPtr.Zero, IntPtr.Zero));
        }

        [Fact]
        public void HS2BaseEntersBootModeFindsItsPortByNameAndFlashes()
        {
            Env("STANDIN_PORT", "5");
            string r = "";
            CHS2Base hs2Base = Connected(new CHS2Base(), "COM5,115200,NONE,8,1");
            // Over the normal link, BASEREV must not give the "\r-\r" answer.
            Assert.True(hs2Base.SendBytesToDevice("#BASEREV\r", 1000, ref r));
            Assert.NotEqual("\r-\r", r);
            // In its loader the base answers on another port, found by its name.
            Env("STANDIN_PORT", "6");
            FlashAndCheck(hs2Base, "COM6,115200,NONE,8,1", "base-4.2.s19");

            // A base that starts in its loader: BASEREV answers "\r-\r", and the probe of REVSOFT
            // finds the loader, so the flash goes straight to the load.
            Env("STANDIN_VERSION", "boot");
            hs2Base = Connected(new CHS2Base(), "COM6,115200,NONE,8,1");
            Assert.True(hs2Base.SendBytesToDevice("#BASEREV\r", 1000, ref r));
            Assert.Equal("\r-\r", r);
            System.Diagnostics.Stopwatch watch = System.Diagnostics.Stopwatch.StartNew();
            FlashAndCheck(hs2Base, "COM6,115200,NONE,8,1", "base-4.3.s19");
            // Starting from the loader, the flash is expected to take between 10 and 14 seconds.
            Assert.InRange(watch.ElapsedMilliseconds, 10000, 14000);
        }

        [Fact]
        public void HS2DeviceWakesTheDeviceBeforeEachCommand()
        {
            string r = "";
            CHS2Device device = Connected(new CHS2Device(), "COM1,115200,NONE,8,1");
            System.Diagnostics.Stopwatch watch = System.Diagnostics.Stopwatch.StartNew();
            Assert.True(device.SendCommand("EXPTIME 50.", 500, ref r));
            Assert.True(device.SendCommand("EXPTIME?", 500, ref r));
            Assert.Equal("#50\r\n", r);
            // Both commands, including whatever the device does before each, must finish within
            // 2000 ms, with no bytes left unread.
            Assert.InRange(watch.ElapsedMilliseconds, 0, 2000);
            Assert.Equal(0, device.BytesToRead());
            // The lower-level connect and disconnect must also work on a device that is already
            // connected.
            Assert.True(device.ConnectToDevice("COM1,115200,NONE,8,1", ref r), r);
            Assert.True(device.DisconnectFromDevice(ref r));
        }

        /// <summary>
        /// Copies the first n bytes of an unmanaged buffer into a new array, for comparing with
        /// uploads or decoding as an image.
        /// </summary>
        private static byte[] Copy(IntPtr buffer, int n)
        {
            byte[] bytes = new byte[n];
            Marshal.Copy(buffer, bytes, 0, n);
            return bytes;
        }

        /// <summary>A temporary file of the given name and size; its bytes follow from the size.</summary>
        private static string Write(string name, int size)
        {
            string path = Path.Combine(Path.GetTempPath(), name);
            byte[] bytes = new byte[size];
            for (int i = 0; i < size; i++)
            {
                // The cast keeps the low byte, so i = 37 gives 259, stored as 3. The same size
                // always yields the same content, and an existing file of that name is
                // overwritten.
                bytes[i] = (byte)(i * 7);
            }
            File.WriteAllBytes(path, bytes);
            return path;
        }
    }
}
