using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using MelleRen;
using Xunit;
using GdiFormat = System.Drawing.Imaging.ImageFormat;

namespace MelleRen.Tests
{
    // The USB scanner through the SNAPI wrapper: under Mono the scanner service is never reported
    // running, so CSNAPIorCoreScannerDevice takes this path.
    public class SNAPITests : StandInTest
    {
        /// <summary>
        /// Collects every value passed to setPos. The image and flash tests check that it contains
        /// 100 or that its last entry is 100. Adds are locked so that a callback on another thread
        /// can't interleave with one on the test's thread.
        /// </summary>
        readonly List<int> positions = new List<int>();
        /// <summary>
        /// Ignores its bounds and only gives the device a real function pointer to call. Holding
        /// the delegate in a field keeps it reachable for as long as the pointer made from it may
        /// be called.
        /// </summary>
        readonly SetRange setRange = delegate (int lower, int upper) { };
        readonly SetPos setPos;

        /// <summary>
        /// Built in the constructor because a C# field initializer cannot refer to the instance
        /// field positions.
        /// </summary>
        public SNAPITests() { setPos = delegate (int pos) { lock (positions) positions.Add(pos); }; }

        /// <summary>
        /// Environment variables are process-wide, so a label or scanner count left behind here
        /// would change the outcome of the next test.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();
            foreach (string name in new[] { "STANDIN_LABEL", "STANDIN_IMAGE", "STANDIN_VERSION", "STANDIN_SCANNERS" })
                Environment.SetEnvironmentVariable(name, null);
        }

        /// <summary>
        /// Connects with an empty parameter string and fails the test at once if Connect returns
        /// false, so callers always start from a live device.
        /// </summary>
        static CSNAPIorCoreScannerDevice Connected()
        {
            CSNAPIorCoreScannerDevice device = new CSNAPIorCoreScannerDevice();
            string results = "";
            Assert.True(device.Connect("", ref results));
            return device;
        }

        [Fact]
        public void ConnectReadsVersionAndTriggeredLabel()
        {
            Environment.SetEnvironmentVariable("STANDIN_LABEL", "AB12");
            Environment.SetEnvironmentVariable("STANDIN_VERSION", "2.07");
            CSNAPIorCoreScannerDevice device = new CSNAPIorCoreScannerDevice();
            string results = "";
            // On the "USB" port, AutoConnect finishes in a single call and writes back the fixed
            // settings string checked on the next line.
            Assert.Equal(TAutoConnectState.AUTOCONNECT_COMPLETE, device.AutoConnect("USB", ref results));
            Assert.Equal("USB,115200,N,8,1", results);
            Assert.True(device.GetVersion(ref results));
            // Only the start is checked: the version text opens with "Software Revision : ", then
            // the STANDIN_VERSION value and a newline, and further lines may follow.
            Assert.StartsWith("Software Revision : 2.07" + Environment.NewLine, results);
            Assert.True(device.TriggerAndWait(3000, ref results));
            Assert.Equal("AB12", results);
            // At once again, while the last trigger's worker might still wait for its reply.
            Assert.True(device.TriggerAndWait(3000, ref results));
            Assert.Equal("AB12", results);
            // After Disconnect, GetVersion returns false, which shows these calls need an open
            // connection.
            Assert.True(device.Disconnect(ref results));
            Assert.False(device.GetVersion(ref results));
        }

        [Fact]
        public void TriggerSendsLabelToDataReceivedOrReadBytes()
        {
            Environment.SetEnvironmentVariable("STANDIN_LABEL", "XY9");
            CSNAPIorCoreScannerDevice device = Connected();
            string received = null;
            device.DataReceived += delegate (string data) { received = data; };
            Assert.True(device.Trigger());
            // The event is raised asynchronously, so this polls up to 30 times at 100 ms, about 3
            // s, before asserting.
            for (int i = 0; i < 30 && received == null; i++)
                Thread.Sleep(100);
            Assert.Equal("XY9", received);
            Assert.True(device.UnTrigger());

            // EnableDataReceived(0) moves delivery from the DataReceived event to
            // ReadBytesFromDevice. The next trigger's "XY9" is then read into the buffer, and the
            // call returns a count of 3.
            Assert.True(device.EnableDataReceived(0));
            IntPtr buffer = Marshal.AllocHGlobal(16);
            Assert.True(device.Trigger());
            Assert.Equal(3, device.ReadBytesFromDevice(buffer, 0, 16, 3000));
            // The explicit length of 3 reads exactly the returned bytes, so no terminator in the
            // buffer is needed.
            Assert.Equal("XY9", Marshal.PtrToStringAnsi(buffer, 3));
            Marshal.FreeHGlobal(buffer);
        }

        [Fact]
        public void NoLabelOrDisabledScanningReadsNothing()
        {
            CSNAPIorCoreScannerDevice device = Connected();
            string results = "x";
            // With no STANDIN_LABEL set, TriggerAndWait still succeeds but replaces the "x" in
            // results with an empty string.
            Assert.True(device.TriggerAndWait(500, ref results));
            Assert.Equal("", results);

            Environment.SetEnvironmentVariable("STANDIN_LABEL", "AB12");
            Assert.True(device.SendCommand("EA", 1000, ref results));
            Assert.True(device.TriggerAndWait(500, ref results));
            Assert.Equal("", results);
            Assert.True(device.SendCommand("E9", 1000, ref results));
            Assert.True(device.TriggerAndWait(3000, ref results));
            Assert.Equal("AB12", results);
        }

        [Fact]
        public void SendCommandSetsReadsBackAndDefaultsParameters()
        {
            CSNAPIorCoreScannerDevice device = Connected();
            string results = "";
            // "C68A05" sets parameter 0x8A to 5. "C6F10322" is read back by "C7F103" as parameter
            // 0x203 with value 0x22. Each read-back line ends with a newline.
            Assert.True(device.SendCommand("C68A05", 1000, ref results));
            Assert.Equal("[ACK]", results);
            Assert.True(device.SendCommand("C6F10322", 1000, ref results));
            Assert.True(device.SendCommand("C78A", 2000, ref results));
            Assert.Equal("Parameter: 0x8A and the value: 0x5" + Environment.NewLine, results);
            Assert.True(device.SendCommand("C7F103", 2000, ref results));
            Assert.Equal("Parameter: 0x203 and the value: 0x22" + Environment.NewLine, results);
            // "C8" puts parameters back to their defaults, so 0x8A then reads back as 0x0 instead
            // of 0x5.
            Assert.True(device.SendCommand("C8", 1000, ref results));
            Assert.True(device.SendCommand("C78A", 2000, ref results));
            Assert.Equal("Parameter: 0x8A and the value: 0x0" + Environment.NewLine, results);
            Assert.True(device.SendCommand("D3", 2000, ref results));
            Assert.StartsWith("Capacities: ", results);
        }

        /// <summary>
        /// Each command maps to its answer text and result: "[ACK]" comes with true, while "[NAK]"
        /// (a refused set) and "[ENQ]" come with false.
        /// </summary>
        [Theory]
        [InlineData("E603", "[ACK]", true)]
        [InlineData("C5", "[ACK]", true)]
        [InlineData("C4", "[ACK]", true)]
        [InlineData("E701", "[ACK]", true)]
        [InlineData("E801", "[ACK]", true)]
        [InlineData("EB", "[ACK]", true)]
        [InlineData("C6E00105", "[NAK]", false)]
        [InlineData("C7E001", "[ENQ]", false)]
        [InlineData("FF", "[ENQ]", false)]
        public void SendCommandAnswersEachCommand(string command, string answer, bool ok)
        {
            CSNAPIorCoreScannerDevice device = Connected();
            string results = "";
            Assert.Equal(ok, device.SendCommand(command, 1000, ref results));
            Assert.Equal(answer, results);
        }

        [Theory]
        [InlineData(TImageType.BITMAP)]
        [InlineData(TImageType.JPEG)]
        public void GetImageGivesAskedTypeThatDecodes(TImageType type)
        {
            Environment.SetEnvironmentVariable("STANDIN_LABEL", "AB12");
            CSNAPIorCoreScannerDevice device = Connected();
            // Maps the requested type to the GDI+ format that the returned image's RawFormat must
            // equal.
            GdiFormat format = type == TImageType.BITMAP ? GdiFormat.Bmp : GdiFormat.Jpeg;
            Image image = null;
            Assert.True(device.GetImage(ref image, type, false, 0, IntPtr.Zero, IntPtr.Zero));
            Assert.Equal(format, image.RawFormat);
            int width = 0, height = 0;
            Assert.True(device.GetImageSize(ref width, ref height));
            // With no STANDIN_IMAGE set, the picture is 640 by 480.
            Assert.Equal(new[] { 640, 480 }, new[] { width, height });

            // A 1 << 20 byte buffer, 1,048,576 bytes, is large enough for either format at 640 by
            // 480.
            IntPtr buffer = Marshal.AllocHGlobal(1 << 20);
            int read;
            string results = "";
            Assert.True(device.GetImage(buffer, 1 << 20, out read, type, false, 0, ref results,
                Marshal.GetFunctionPointerForDelegate(setRange), Marshal.GetFunctionPointerForDelegate(setPos)));
            // The setPos callback is called with 100 by the end of the buffer transfer.
            Assert.Contains(100, positions);
            // In this overload the requested format comes from ImageInfo.nFormat instead of a
            // TImageType argument.
            ImageInfo info = new ImageInfo { nFormat = type == TImageType.BITMAP ? ImageFormat.JDK_BITMAP : ImageFormat.JDK_JPEG };
            Assert.True(device.GetImage(buffer, 1 << 20, out read, ref info, ref results, IntPtr.Zero, IntPtr.Zero));
            byte[] data = new byte[read];
            Marshal.Copy(buffer, data, 0, read);
            Marshal.FreeHGlobal(buffer);
            // Decoding the copied bytes with GDI+ shows that the buffer holds a complete file of
            // the requested format, not only a header.
            using (Image decoded = Image.FromStream(new MemoryStream(data)))
                Assert.Equal(format, decoded.RawFormat);
        }

        [Fact]
        public void TakePictureThenTriggerGivesImageOfFileInView()
        {
            string file = Path.Combine(Path.GetTempPath(), "snapi-view.bmp");
            // A blank 320 by 200 bitmap differs in size from the default 640 by 480, so the size
            // check proves this file was used.
            new Bitmap(320, 200).Save(file, GdiFormat.Bmp);
            Environment.SetEnvironmentVariable("STANDIN_IMAGE", file);
            CSNAPIorCoreScannerDevice device = Connected();
            Assert.True(device.TakePicture(0, 0, false));
            Assert.True(device.Trigger());
            int width = 0, height = 0;
            // The picture arrives after the trigger, so GetImageSize is polled for up to about 3 s
            // until the width becomes 320.
            for (int i = 0; i < 30 && width != 320; i++)
            {
                Thread.Sleep(100);
                device.GetImageSize(ref width, ref height);
            }
            Assert.Equal(new[] { 320, 200 }, new[] { width, height });
            File.Delete(file);
        }

        [Fact]
        public void FlashReportsProgressAndChangesVersion()
        {
            // The version read after flashing comes from the file name without its extension, so
            // "FW2_31.bin" later reports "FW2_31".
            string firmware = Path.Combine(Directory.CreateDirectory("fw").FullName, "FW2_31.bin");
            File.WriteAllText(firmware, "new firmware");
            // A stale file of that name in the temp folder is replaced, not flashed.
            string stale = Path.Combine(Path.GetTempPath(), "FW2_31.bin");
            File.WriteAllText(stale, "");
            CSNAPIorCoreScannerDevice device = Connected();
            string results = "";
            // Progress goes to setPos. The last reported position must be 100 once the result is
            // "Flash successful!".
            Assert.True(device.FlashDevice("", firmware, false, ref results,
                Marshal.GetFunctionPointerForDelegate(setRange), Marshal.GetFunctionPointerForDelegate(setPos)));
            Assert.Equal("Flash successful!", results);
            Assert.Equal(100, positions[positions.Count - 1]);
            Assert.True(device.GetVersion(ref results));
            Assert.StartsWith("Software Revision : FW2_31" + Environment.NewLine, results);
            // The empty file of the same name in the temp folder is gone after the flash.
            Assert.False(File.Exists(stale));

            // A missing file and an empty file both make FlashDevice return false. The empty one
            // also sets "Flash failed!".
            Assert.False(device.FlashDevice("", "missing.bin", false, ref results, IntPtr.Zero, IntPtr.Zero));
            File.WriteAllText("empty.bin", "");
            Assert.False(device.FlashDevice("", "empty.bin", false, ref results, IntPtr.Zero, IntPtr.Zero));
            Assert.Equal("Flash failed!", results);
            File.Delete("empty.bin");
            File.Delete(firmware);
        }
    }

    // The scanner service path, reached directly: under Mono the service is never reported
    // running, so CSNAPIorCoreScannerDevice doesn't pick it.
    public class CoreScannerTests : StandInTest
    {
        /// <summary>
        /// Every device made by New is tracked so that Dispose can disconnect it and end its event
        /// worker, even when the test failed partway.
        /// </summary>
        readonly List<CPritatroSNAPIDevice> devices = new List<CPritatroSNAPIDevice>();
        readonly List<int> positions = new List<int>();
        readonly SetRange setRange = delegate (int lower, int upper) { };
        readonly SetPos setPos;

        /// <summary>
        /// Built in the constructor because a field initializer cannot reach the instance field
        /// positions. The lock guards adds from callbacks on other threads.
        /// </summary>
        public CoreScannerTests() { setPos = delegate (int pos) { lock (positions) positions.Add(pos); }; }

        public override void Dispose()
        {
            base.Dispose();
            string results = "";
            foreach (CPritatroSNAPIDevice device in devices)
                device.Disconnect(ref results);
            foreach (string name in new[] { "STANDIN_LABEL", "STANDIN_VERSION", "STANDIN_SCANNERS" })
                Environment.SetEnvironmentVariable(name, null);
        }

        CPritatroSNAPIDevice New()
        {
            // The device's event worker would count as an operation of xunit's context, which
            // then holds the test open until the worker ends.
            SynchronizationContext.SetSynchronizationContext(null);
            CPritatroSNAPIDevice device = new CPritatroSNAPIDevice();
            devices.Add(device);
            return device;
        }

        /// <summary>
        /// Connects to the scanner with the given id and checks the "Opened:" reply that echoes
        /// that id.
        /// </summary>
        CPritatroSNAPIDevice Connected(string id)
        {
            CPritatroSNAPIDevice device = New();
            string results = "";
            Assert.True(device.Connect(id, ref results));
            Assert.Equal("Opened:" + id, results);
            // Connect returns before its event worker registers; an event raised earlier reaches nobody.
            Thread.Sleep(1000);
            return device;
        }

        [Fact]
        public void ScannerListNamesEachScanner()
        {
            // With three scanners, the list names them from 1 upward as "n - Imager". The C-style
            // variant joins the same names with "|".
            Environment.SetEnvironmentVariable("STANDIN_SCANNERS", "3");
            CPritatroSNAPIDevice device = new CPritatroSNAPIDevice();
            Assert.Equal(new[] { "1 - Imager", "2 - Imager", "3 - Imager" }, device.GetConnectedScannerNames());
            string names = null;
            device.GetConnectedScannerNamesC(ref names);
            Assert.Equal("1 - Imager|2 - Imager|3 - Imager", names);
        }

        [Fact]
        public void ConnectByIdReadsVersionAndLabel()
        {
            Environment.SetEnvironmentVariable("STANDIN_SCANNERS", "2");
            Environment.SetEnvironmentVariable("STANDIN_VERSION", "3.10");
            Environment.SetEnvironmentVariable("STANDIN_LABEL", "AB12");
            // With two scanners present, id "2" is the second one and can be opened.
            CPritatroSNAPIDevice device = Connected("2");
            string results = "";
            Assert.True(device.GetVersion(ref results));
            // This path reports the bare STANDIN_VERSION value, without the "Software Revision : "
            // text used by the SNAPI path.
            Assert.Equal("3.10", results);
            Assert.True(device.TriggerAndWait(3000, ref results));
            Assert.Equal("AB12", results);
            Assert.True(device.Disconnect(ref results));
            Assert.False(device.GetVersion(ref results));
            // After Disconnect, Trigger returns false as well as GetVersion.
            Assert.False(device.Trigger());
        }

        [Theory]
        [InlineData("2", "3", false)]
        [InlineData("0", "", false)]
        [InlineData("2", "first", true)]
        public void ConnectFindsOnlyScannersThatAreThere(string scanners, string id, bool ok)
        {
            // Id "3" among two scanners fails, and an empty id with no scanners fails. "first"
            // with two scanners succeeds.
            Environment.SetEnvironmentVariable("STANDIN_SCANNERS", scanners);
            CPritatroSNAPIDevice device = New();
            string results = "";
            Assert.Equal(ok, device.Connect(id, ref results));
            // A second fresh device is used so that AutoConnect does not start from the connection
            // just made. It must agree with Connect: complete where Connect succeeded and failed
            // otherwise.
            Assert.Equal(ok ? TAutoConnectState.AUTOCONNECT_COMPLETE : TAutoConnectState.AUTOCONNECT_FAILED, New().AutoConnect(id, ref results));
        }

        [Fact]
        public void TriggerSendsLabelToDataReceivedOrReadBytes()
        {
            Environment.SetEnvironmentVariable("STANDIN_LABEL", "XY9");
            CPritatroSNAPIDevice device = Connected("1");
            string received = null;
            device.DataReceived += delegate (string data) { received = data; };
            Assert.True(device.Trigger());
            for (int i = 0; i < 30 && received == null; i++)
                Thread.Sleep(100);
            Assert.Equal("XY9", received);
            Assert.True(device.UnTrigger());

            Assert.True(device.EnableDataReceived(0));
            IntPtr buffer = Marshal.AllocHGlobal(16);
            Assert.True(device.Trigger());
            // Delivery now goes through ReadBytesFromDevice. The three bytes of "XY9" fill offsets
            // 0 to 2.
            Assert.Equal(3, device.ReadBytesFromDevice(buffer, 0, 16, 3000));
            Assert.Equal("XY9", Marshal.PtrToStringAnsi(buffer, 3));
            Assert.True(device.Trigger());
            // This reads at offset 1 with a limit of 2, so only "XY" is written to offsets 1 and
            // 2. The "X" from the previous read stays at offset 0, which gives "XXY".
            Assert.Equal(2, device.ReadBytesFromDevice(buffer, 1, 2, 3000));
            Assert.Equal("XXY", Marshal.PtrToStringAnsi(buffer, 3));
            Marshal.FreeHGlobal(buffer);

            // With the label cleared, TriggerAndWait still succeeds and returns an empty string.
            Environment.SetEnvironmentVariable("STANDIN_LABEL", null);
            string results = "x";
            Assert.True(device.TriggerAndWait(500, ref results));
            Assert.Equal("", results);
        }

        /// <summary>
        /// On this path "C78A" is answered "[ENQ]" and fails, whereas the SNAPI path reads the
        /// value back.
        /// </summary>
        [Theory]
        [InlineData("C68A05", "[ACK]", true)]
        [InlineData("C6F10322", "[ACK]", true)]
        [InlineData("C6E00105", "[NAK]", false)]
        [InlineData("E603", "[ACK]", true)]
        [InlineData("C5", "[ACK]", true)]
        [InlineData("C4", "[ACK]", true)]
        [InlineData("E701", "[ACK]", true)]
        [InlineData("E801", "[ACK]", true)]
        [InlineData("E9", "[ACK]", true)]
        [InlineData("C8", "[ACK]", true)]
        [InlineData("C78A", "[ENQ]", false)]
        public void SendCommandAnswersEachCommand(string command, string answer, bool ok)
        {
            CPritatroSNAPIDevice device = Connected("1");
            string results = "";
            Assert.Equal(ok, device.SendCommand(command, 1000, ref results));
            Assert.Equal(answer, results);
        }

        [Theory]
        [InlineData("C6F03001", "Jpeg")]
        [InlineData("C6F03003", "Bmp")]
        public void TakePictureGivesImageOfTypeSetByCommand(string command, string type)
        {
            CPritatroSNAPIDevice device = Connected("1");
            string results = "";
            // Parameter 0xF030 chooses the picture format: "C6F03001" gives JPEG and "C6F03003"
            // gives a bitmap, whatever TImageType is passed to GetImage.
            Assert.True(device.SendCommand(command, 1000, ref results));
            Assert.True(device.TakePicture(0, 0, false));
            IntPtr buffer = Marshal.AllocHGlobal(1 << 20);
            int read = 0;
            // The picture is ready only after TakePicture has finished, so GetImage is retried up
            // to 30 times at 100 ms until it returns true.
            for (int i = 0; i < 30 && !device.GetImage(buffer, 1 << 20, out read, TImageType.JPEG, false, 0, ref results, IntPtr.Zero, IntPtr.Zero); i++)
                Thread.Sleep(100);
            ImageInfo info = new ImageInfo();
            // The same picture can be read again through the ImageInfo overload, which reports
            // "Got Image".
            Assert.True(device.GetImage(buffer, 1 << 20, out read, ref info, ref results, IntPtr.Zero, IntPtr.Zero));
            Assert.Equal("Got Image", results);
            byte[] data = new byte[read];
            Marshal.Copy(buffer, data, 0, read);
            // A 16-byte buffer is too small for the picture: the call fails and reports 0 bytes
            // read.
            Assert.False(device.GetImage(buffer, 16, out read, TImageType.JPEG, false, 0, ref results, IntPtr.Zero, IntPtr.Zero));
            Assert.Equal(0, read);
            Marshal.FreeHGlobal(buffer);
            using (Image image = Image.FromStream(new MemoryStream(data)))
                Assert.Equal(type, new ImageFormatConverter().ConvertToString(image.RawFormat));
            int width = 0, height = 0;
            Assert.True(device.GetImageSize(ref width, ref height));
            Assert.Equal(new[] { 640, 480 }, new[] { width, height });
            Assert.True(device.SetupBarcodeWindow(1, 160, 120, 480, 360, false));
        }

        [Fact]
        public void FlashBySerialNumberReportsProgressAndChangesVersion()
        {
            Environment.SetEnvironmentVariable("STANDIN_SCANNERS", "2");
            string firmware = Path.Combine(Directory.CreateDirectory("fw").FullName, "FW3_02.bin");
            File.WriteAllText(firmware, "new firmware");
            CPritatroSNAPIDevice device = New();
            string results = "";
            // Among two scanners there is no "SN9", so the flash stops with a message naming the
            // serial number it looked for.
            Assert.False(device.FlashDeviceBySerialNumber("SN9", "", firmware, false, ref results, IntPtr.Zero, IntPtr.Zero));
            Assert.Equal("NO SCANNER FOUND WITH SERIAL NUMBER SN9", results);
            Assert.True(device.FlashDeviceBySerialNumber("SN1", "", firmware, false, ref results,
                Marshal.GetFunctionPointerForDelegate(setRange), Marshal.GetFunctionPointerForDelegate(setPos)));
            // Progress is only required to reach some value in 1 to 100 here, not to end exactly
            // at 100.
            Assert.Contains(positions, p => p > 0 && p <= 100);
            // The device was never connected before the flash. Connecting afterwards shows the
            // version taken from the firmware file's name.
            Assert.True(device.Connect("1", ref results));
            Assert.True(device.GetVersion(ref results));
            Assert.Equal("FW3_02", results);
            File.Delete(firmware);
        }

        [Fact]
        public void FlashOfEmptyFileFailsOnStatusEvent()
        {
            File.WriteAllText("empty.bin", "");
            CPritatroSNAPIDevice device = Connected("1");
            string results = "";
            int start = Environment.TickCount;
            // A failed flash is retried after a restart of the scanner service, which Mono's
            // ServiceController can't do: that throws, after the result is set.
            Record.Exception(() => device.FlashDevice("", "empty.bin", false, ref results, IntPtr.Zero, IntPtr.Zero));
            Assert.StartsWith("Flash failed: Error Code ", results);
            // The result must arrive within 5 s, which shows the failure was taken from the
            // scanner's status event instead of waiting out a timeout.
            Assert.InRange(Environment.TickCount - start, 0, 5000);
            File.Delete("empty.bin");
        }
    }

    // CHS1Pritatro3307Device: the MVP serial reader when JdkSdk_Utility finds its USB id, else the
    // USB scanner (here through SNAPI).
    public class HS1Pritatro3307Tests : StandInTest
    {
        [Theory]
        [InlineData("VID_05E0,PID_1701", TDeviceType.FENDELIX_MVPSerialDevice, "#2.50\r\n")]
        [InlineData("VID_05E0,PID_1702", TDeviceType.SNAPIorCoreScannerDevice, "Software Revision : 2.50")]
        public void ReaderFoundByUsbIdTakesTheCalls(string usb, TDeviceType reader, string version)
        {
            // The USB id decides the reader: PID_1701 selects the MVP serial reader on port 3, and
            // PID_1702 selects the SNAPI scanner.
            Env("STANDIN_USB", usb);
            Env("STANDIN_PORT", "3");
            Env("STANDIN_VERSION", "2.50");
            Env("STANDIN_LABEL", "HS1-0007");
            CHS1Pritatro3307Device device = new CHS1Pritatro3307Device();
            string results = "";
            Assert.True(device.Connect("", ref results));
            // GetInitDeviceType reports which reader took the connection. Its version text then
            // differs: "#2.50" followed by CR LF for the serial reader, "Software Revision : 2.50"
            // for SNAPI.
            Assert.Equal(reader, device.GetInitDeviceType());
            Assert.True(device.GetVersion(ref results));
            Assert.StartsWith(version, results);
            Assert.True(device.TriggerAndWait(3000, ref results));
            Assert.Equal("HS1-0007", results);
            Assert.True(device.Disconnect(ref results));
        }
    }
}
