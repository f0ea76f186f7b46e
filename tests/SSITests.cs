using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using MelleRen;
using Xunit;

namespace MelleRen.Tests
{
    /// <summary>
    /// The SSI scanners: CSSIProtocol's jobs through SSIdll.dll, and each class's own flash way.
    /// </summary>
    public class SSITests : StandInTest
    {
        /// <summary>
        /// Receives every setPos value. The flash and image tests check that its last entry is 100.
        /// </summary>
        private readonly List<int> positions = new List<int>();
        private readonly SetPos setPos;
        private readonly SetRange setRange;

        /// <summary>
        /// The delegates are kept in fields so they stay reachable for as long as the function
        /// pointers made from them may be called.
        /// </summary>
        public SSITests()
        {
            setPos = p => positions.Add(p);
            setRange = (lower, upper) => { };
        }

        /// <summary>
        /// Builds a native function pointer from the field's delegate each time it is read, so the
        /// pointer stays backed by a live delegate.
        /// </summary>
        private IntPtr PosCB { get { return Marshal.GetFunctionPointerForDelegate(setPos); } }
        private IntPtr RangeCB { get { return Marshal.GetFunctionPointerForDelegate(setRange); } }

        private T Connected<T>(T device) where T : IDevice
        {
            string results = "";
            Env("STANDIN_PORT", "3");
            Assert.True(device.Connect("COM3,115200,NONE,8,1", ref results));
            return device;
        }

        /// <summary>
        /// Writes a file of size zero bytes under the given name. Flash tests depend on the name,
        /// from which the new version is read, and on the size, where 0 produces the failure cases.
        /// </summary>
        private static string TempFile(string name, int size)
        {
            string path = Path.Combine(Path.GetTempPath(), name);
            File.WriteAllBytes(path, new byte[size]);
            return path;
        }

        [Fact]
        public void ConnectReadsVersionAndDisconnects()
        {
            Env("STANDIN_VERSION", "E4.8.11");
            IDevice device = Connected(new CFM1Series9RS232Device());
            string version = "", results = "";
            Assert.True(device.GetVersion(ref version));
            // Besides the revision line, the version text carries a "Board Type" line, each line
            // ending in a newline.
            Assert.Equal("Software Revision : E4.8.11" + Environment.NewLine + "Board Type : SSI-STANDIN" + Environment.NewLine, version);
            Assert.True(device.Disconnect(ref results));
            Assert.False(device.GetVersion(ref version));
        }

        [Theory]
        [InlineData("COM4,115200")]
        [InlineData("COM3,9600")]
        public void ConnectFailsWhereNoDeviceAnswers(string parameters)
        {
            string results = "";
            Env("STANDIN_PORT", "3");
            Env("STANDIN_BAUD", "115200");
            Assert.False(new CFM109Device().Connect(parameters, ref results));
        }

        [Fact]
        public void AutoConnectTriesOnePortAndBaudPerCall()
        {
            string results = "";
            IDevice device = new CHS1PritatroDevice();
            Env("STANDIN_PORT", "4");
            Env("STANDIN_BAUD", "38400");
            // COM3 at all five rates, then COM4 at 115200 and 57600.
            for (int i = 0; i < 7; i++)
            {
                // Each AutoConnect call makes a single port and baud attempt and answers TRYAGAIN
                // until one succeeds. Seven misses come before the eighth call finds COM4 at
                // 38400.
                Assert.Equal(TAutoConnectState.AUTOCONNECT_TRYAGAIN, device.AutoConnect("COM3,COM4", ref results));
            }
            Assert.Equal(TAutoConnectState.AUTOCONNECT_COMPLETE, device.AutoConnect("COM3,COM4", ref results));
            // The connection found by the sweep is good enough to flash an .s19 file on COM4.
            Assert.True(device.FlashDevice("COM4", TempFile("HS1-4.s19", 100), false, ref results, RangeCB, PosCB), results);
            device.Disconnect(ref results);
            device = new CHS1PritatroDevice();
            // Port 9 is in neither entry of the list, so all ten attempts miss: five rates on each
            // of two ports. Nine calls answer TRYAGAIN and the tenth reports FAILED.
            Env("STANDIN_PORT", "9");
            for (int i = 0; i < 9; i++)
            {
                Assert.Equal(TAutoConnectState.AUTOCONNECT_TRYAGAIN, device.AutoConnect("COM3,COM4", ref results));
            }
            Assert.Equal(TAutoConnectState.AUTOCONNECT_FAILED, device.AutoConnect("COM3,COM4", ref results));
        }

        [Fact]
        public void TriggerReadsTheLabelInView()
        {
            IDevice device = Connected(new CFM1Series9RS232Device());
            string label = "";
            // The label is set after connecting and is still read, so it is taken at trigger time.
            Env("STANDIN_LABEL", "SSI-0042");
            Assert.True(device.TriggerAndWait(2000, ref label));
            Assert.Equal("SSI-0042", label);

            List<string> received = new List<string>();
            device.DataReceived += s => received.Add(s);
            Assert.True(device.Trigger());
            // Pumps pending window messages between 20 ms waits, up to about 200 ms, so the
            // DataReceived event has a chance to be delivered.
            for (int i = 0; i < 10 && received.Count == 0; i++)
            {
                Application.DoEvents();
                System.Threading.Thread.Sleep(20);
            }
            Assert.Equal(new List<string> { "SSI-0042" }, received);

            // After EnableDataReceived(0), the next label goes to ReadBytesFromDevice: 8 bytes for
            // "SSI-0042".
            device.EnableDataReceived(0);
            device.Trigger();
            IntPtr buffer = Marshal.AllocHGlobal(64);
            Assert.Equal(8, device.ReadBytesFromDevice(buffer, 0, 64, 2000));
            Assert.Equal("SSI-0042", Marshal.PtrToStringAnsi(buffer, 8));
            Marshal.FreeHGlobal(buffer);
            // Still only one event, which shows the buffered read did not also raise DataReceived.
            Assert.Single(received);
        }

        [Fact]
        public void EngineSendsAVideoFrameAndTakesMacroPdfCalls()
        {
            Env("STANDIN_PORT", "3");
            // The engine is driven directly on port 3 at 115200. Each macro PDF call and
            // TransmitVideo returns 0.
            IxviRio.SsiEngine engine = new IxviRio.SsiEngine();
            IxviRio.ImageData frame = null;
            engine.Video += (sender, e) => frame = (IxviRio.ImageData)e;
            Assert.True(engine.Connect(3, 115200));
            Assert.Equal(0, engine.FlushMacroPdf());
            Assert.Equal(0, engine.AbortMacroPdf());
            Assert.Equal(0, engine.TransmitVideo());
            // The video frame comes through the Video event. This waits up to 50 rounds of 20 ms,
            // with messages pumped, for a 640 by 480 JPEG.
            for (int i = 0; i < 50 && frame == null; i++)
            {
                Application.DoEvents();
                System.Threading.Thread.Sleep(20);
            }
            Assert.Equal(IxviRio.SSIImageTypes.Jpeg, frame.ImageType);
            Assert.Equal(new[] { 640, 480 }, new[] { frame.Image.Width, frame.Image.Height });
            engine.DisConnect();
        }

        [Fact]
        public void NoLabelInViewReadsNothing()
        {
            IDevice device = Connected(new CFM1Series9RS232Device());
            string label = "x";
            Assert.True(device.TriggerAndWait(500, ref label));
            Assert.Equal("", label);
        }

        [Fact]
        public void SetParameterIsReadBack()
        {
            IDevice device = Connected(new CFM109Device());
            string results = "";
            Assert.True(device.SendCommand("C68A05", 2000, ref results));
            Assert.Equal("[ACK]", results);
            Assert.True(device.SendCommand("C78A", 2000, ref results));
            // This reply prints the value as two hex digits, 0x05, where the SNAPI reply printed
            // 0x5. "C6F03003" is read back as parameter 0xF030.
            Assert.Equal("Parameter: 0x8A and the value: 0x05" + Environment.NewLine, results);
            Assert.True(device.SendCommand("C6F03003", 2000, ref results));
            Assert.True(device.SendCommand("C7F030", 2000, ref results));
            Assert.Equal("Parameter: 0xF030 and the value: 0x03" + Environment.NewLine, results);
        }

        [Fact]
        public void CapabilitiesNameTheRatesAndParity()
        {
            IDevice device = Connected(new CFM109Device());
            string results = "";
            Env("STANDIN_BAUD", "115200");
            Assert.True(device.SendCommand("D3", 2000, ref results));
            Assert.StartsWith("1 BAUD RATES SUPPORTED: \r\n115200, ", results);
            Assert.Contains("No Parity", results);
        }

        [Fact]
        public void CapabilitiesListEveryCommandOfALongReplyOnEachRead()
        {
            // A 120-byte reply with 0x20 in byte 1 and each byte from index 4 on equal to its
            // index.
            byte[] reply = new byte[120];
            reply[1] = 0x20;
            for (int i = 4; i < reply.Length; i++)
                reply[i] = (byte)i;
            IxviRio.CapabilitiesData data = new IxviRio.CapabilitiesData(reply, reply.Length);
            string list = data.Capabilities;
            // The list ends at "77, " rather than at the last byte of the reply. Reading
            // Capabilities a second time gives the same text, so reading it doesn't use it up.
            Assert.EndsWith("76, 77, ", list);
            Assert.Equal(list, data.Capabilities);
        }

        /// <summary>
        /// The listed commands get "[ACK]" and true. "FE" gets "[ENQ]" and false.
        /// </summary>
        [Theory]
        [InlineData("E602", true, "[ACK]")]
        [InlineData("C5", true, "[ACK]")]
        [InlineData("E801", true, "[ACK]")]
        [InlineData("EA", true, "[ACK]")]
        [InlineData("EB", true, "[ACK]")]
        [InlineData("FE", false, "[ENQ]")]
        public void SimpleCommandsAreAcknowledged(string command, bool expected, string answer)
        {
            IDevice device = Connected(new CHS1PritatroDevice());
            string results = "";
            Assert.Equal(expected, device.SendCommand(command, 1000, ref results));
            Assert.Equal(answer, results);
        }

        [Fact]
        public void ScanDisabledReadsNothing()
        {
            IDevice device = Connected(new CHS1PritatroDevice());
            string results = "", label = "x";
            Env("STANDIN_LABEL", "SSI-0042");
            // "EA" turns scanning off on this device, so the label in view is not read and
            // TriggerAndWait returns "".
            device.SendCommand("EA", 1000, ref results);
            Assert.True(device.TriggerAndWait(500, ref label));
            Assert.Equal("", label);
        }

        [Theory]
        [InlineData(TImageType.BITMAP)]
        [InlineData(TImageType.JPEG)]
        public void ImageOfTheRequestedTypeDecodes(TImageType type)
        {
            IDevice device = Connected(new CFM1Series9RS232Device());
            Image image = null;
            // The Image overload reports progress through the callbacks, and the last position is
            // 100.
            Assert.True(device.GetImage(ref image, type, false, 0, RangeCB, PosCB));
            Assert.Equal(type == TImageType.BITMAP ? System.Drawing.Imaging.ImageFormat.Bmp : System.Drawing.Imaging.ImageFormat.Jpeg, image.RawFormat);
            Assert.Equal(100, positions[positions.Count - 1]);
            int width = 0, height = 0;
            device.GetImageSize(ref width, ref height);
            Assert.Equal(new[] { 640, 480 }, new[] { width, height });

            // 400000 bytes is enough for a 640 by 480 image in either format. Decoding the copied
            // bytes proves the data is whole.
            IntPtr buffer = Marshal.AllocHGlobal(400000);
            int read;
            string results = "";
            Assert.True(device.GetImage(buffer, 400000, out read, type, false, 0, ref results, IntPtr.Zero, IntPtr.Zero));
            byte[] bytes = new byte[read];
            Marshal.Copy(buffer, bytes, 0, read);
            Assert.Equal(640, new Bitmap(new MemoryStream(bytes)).Width);
            Marshal.FreeHGlobal(buffer);
        }

        [Fact]
        public void ImageInViewIsReturned()
        {
            string path = Path.Combine(Path.GetTempPath(), "ssi-view.jpg");
            // A 320 by 200 JPEG in view replaces the default 640 by 480 picture.
            new Bitmap(320, 200).Save(path, System.Drawing.Imaging.ImageFormat.Jpeg);
            Env("STANDIN_IMAGE", path);
            IDevice device = Connected(new CFM1Series9RS232Device());
            ImageInfo info = new ImageInfo();
            // The ImageInfo overload asks for JPEG, which matches the file in view, so it
            // succeeds.
            info.nFormat = MelleRen.ImageFormat.JDK_JPEG;
            IntPtr buffer = Marshal.AllocHGlobal(400000);
            int read, width = 0, height = 0;
            string results = "";
            Assert.True(device.GetImage(buffer, 400000, out read, ref info, ref results, IntPtr.Zero, IntPtr.Zero));
            Marshal.FreeHGlobal(buffer);
            device.GetImageSize(ref width, ref height);
            Assert.Equal(new[] { 320, 200 }, new[] { width, height });
            // A bitmap asked for: the device still sends the JPEG in view, which is not what was asked.
            Image image = null;
            Assert.False(device.GetImage(ref image, TImageType.BITMAP, false, 0, IntPtr.Zero, IntPtr.Zero));
        }

        [Fact]
        public void FlashChangesTheVersionWithProgress()
        {
            // CSSIProtocol is built directly with a device type rather than through one of the
            // device classes.
            IDevice device = Connected(new CSSIProtocol(TDeviceType.FM1_Series9SerialDevice));
            string results = "", version = "";
            // The flash result is "Flash successful". After reconnecting at 115200, the version
            // shows "E5.0.1", the file name without its extension.
            Assert.True(device.FlashDevice("COM3", TempFile("E5.0.1.bin", 1000), false, ref results, RangeCB, PosCB));
            Assert.Equal("Flash successful", results);
            Assert.Equal(100, positions[positions.Count - 1]);
            device.Disconnect(ref results);
            Assert.True(device.Connect("COM3,115200", ref results));
            device.GetVersion(ref version);
            Assert.StartsWith("Software Revision : E5.0.1" + Environment.NewLine, version);
        }

        [Fact]
        public void FM109LoadsLoaderAndProductCode()
        {
            IDevice device = Connected(new CFM109Device());
            string results = "", version = "";
            // FM109 takes two comma-separated files, the loader NBRSYFAA.fdl first and then the
            // product file. The new version comes from the product file's name.
            string files = TempFile("NBRSYFAA.fdl", 100) + "," + TempFile("FM109-2.0.fdl", 1000);
            Assert.True(device.FlashDevice("COM3", files, false, ref results, RangeCB, PosCB));
            Assert.Equal(100, positions[positions.Count - 1]);
            Assert.True(device.Connect("COM3,115200", ref results));
            device.GetVersion(ref version);
            Assert.StartsWith("Software Revision : FM109-2.0" + Environment.NewLine, version);
        }

        [Theory]
        [InlineData("NBRSYFAA.fdl", "empty.fdl", "3", "Flash failed, status = 0")]
        [InlineData("loader.fdl", "product.fdl", "3", "Invalid Product loader file. Expect NBRSYFA*.fdl")]
        [InlineData("NBRSYFAA.fdl", "product.fdl", "4", "Cannot reconnect to scanner")]
        public void FM109LoadFailures(string loader, string product, string port, string expected)
        {
            IDevice device = Connected(new CFM109Device());
            string results = "";
            Env("STANDIN_PORT", port);
            // Only "empty.fdl" is written with size 0. The other product files get 10 bytes so
            // that their failure comes from something else.
            string files = TempFile(loader, 100) + "," + TempFile(product, product == "empty.fdl" ? 0 : 10);
            Assert.False(device.FlashDevice("COM3", files, false, ref results, IntPtr.Zero, IntPtr.Zero));
            Assert.Equal(expected, results);
        }

        [Fact]
        public void FlashOfBadFileFails()
        {
            IDevice device = Connected(new CSSIProtocol(TDeviceType.FM1_Series9SerialDevice));
            string results = "";
            Assert.False(device.FlashDevice("COM3", TempFile("empty.bin", 0), false, ref results, IntPtr.Zero, IntPtr.Zero));
            Assert.StartsWith("Flash failed: ", results);
        }

        /// <summary>
        /// Writes the records one after another into a file in the temp folder. No header or
        /// separator is added.
        /// </summary>
        private static string DatFile(string name, params byte[][] records)
        {
            string path = Path.Combine(Path.GetTempPath(), name);
            using (FileStream f = File.Create(path))
            {
                foreach (byte[] r in records)
                {
                    f.Write(r, 0, r.Length);
                }
            }
            return path;
        }

        /// <summary>
        /// A record is a zero byte, its total length in one byte, the address, 0x10, a zero byte,
        /// and then the ASCII text. For example, Record(0x64, "data") is 9 bytes with r[1] = 9. As
        /// the length must fit in one byte, text stays within 250 characters.
        /// </summary>
        private static byte[] Record(byte address, string text)
        {
            byte[] r = new byte[5 + text.Length];
            r[1] = (byte)r.Length;
            r[2] = address;
            r[3] = 0x10;
            System.Text.Encoding.ASCII.GetBytes(text, 0, text.Length, r, 5);
            return r;
        }

        [Fact]
        public void FM104ReadsVersionLabelAndParameters()
        {
            Env("STANDIN_VERSION", "PAAAXS00-006-R07");
            Env("STANDIN_LABEL", "FM104-LABEL");
            using (new StandInDevice(5, "ssi"))
            {
                IDevice device = new CFM104Device();
                string results = "", label = "";
                Assert.True(device.Connect("COM5,57600", ref results), results);
                Assert.True(device.GetVersion(ref results));
                // The FM104 reports the bare version string, without the "Software Revision" line.
                Assert.Equal("PAAAXS00-006-R07", results);
                Assert.True(device.TriggerAndWait(2000, ref label));
                Assert.Equal("FM104-LABEL", label);
                Assert.True(device.SendCommand("C6F20501", 2000, ref results));
                Assert.Equal("[ACK]", results);
                Assert.True(device.SendCommand("C7F205", 2000, ref results));
                // A parameter read answers its value before the acknowledgement, giving "1[ACK]"
                // for the value set by "C6F20501". Reading "C7F5" is refused with "[NAK]".
                Assert.Equal("1[ACK]", results);
                Assert.False(device.SendCommand("C7F5", 2000, ref results));
                Assert.Equal("[NAK]", results);

                List<string> received = new List<string>();
                device.DataReceived += s => received.Add(s);
                Assert.True(device.SendBytesToDevice("\\04\\E4\\04\\00\\FF\\14", 0, ref results));
                System.Threading.Thread.Sleep(500);
                Assert.Equal(new List<string> { "FM104-LABEL" }, received);
                Assert.True(device.Disconnect(ref results));
            }
        }

        [Fact]
        public void FM104AutoConnectsAndTriggers()
        {
            Env("STANDIN_VERSION", "PAAAXS00-006-R07");
            Env("STANDIN_BAUD", "38400");
            Env("STANDIN_LABEL", "AUTO-7");
            using (new StandInDevice(5, "ssi"))
            {
                IDevice device = new CFM104Device();
                string results = "";
                // Five attempts over the two-port list all answer TRYAGAIN.
                for (int i = 0; i < 5; i++)
                    Assert.Equal(TAutoConnectState.AUTOCONNECT_TRYAGAIN, device.AutoConnect("COM9,COM5", ref results));
                // the stored port index is past the shorter list: the sweep starts it again
                Assert.Equal(TAutoConnectState.AUTOCONNECT_TRYAGAIN, device.AutoConnect("COM5", ref results));
                Assert.Equal(TAutoConnectState.AUTOCONNECT_TRYAGAIN, device.AutoConnect("COM5", ref results));
                Assert.Equal(TAutoConnectState.AUTOCONNECT_TRYAGAIN, device.AutoConnect("COM5", ref results));
                Assert.Equal(TAutoConnectState.AUTOCONNECT_COMPLETE, device.AutoConnect("COM5", ref results));
                List<string> received = new List<string>();
                device.DataReceived += s => received.Add(s);
                // Trigger delivers the label through DataReceived within 500 ms. UnTrigger then
                // succeeds.
                Assert.True(device.Trigger());
                System.Threading.Thread.Sleep(500);
                Assert.True(device.UnTrigger());
                Assert.Equal(new List<string> { "AUTO-7" }, received);
            }
        }

        [Fact]
        public void FM104ConnectFailsWhereNoDeviceAnswers()
        {
            string results = "";
            Env("STANDIN_VERSION", "1.00");
            using (new StandInDevice(5, "ssi"))
            {
                Assert.False(new CFM104Device().Connect("COM5,57600", ref results));
            }
            Assert.False(new CFM104Device().Connect("COM5,57600", ref results));
        }

        [Fact]
        public void FM104FlashChangesTheVersion()
        {
            Env("STANDIN_VERSION", "PAAAXS00-005-N01D0");
            using (StandInDevice ssi = new StandInDevice(5, "ssi"))
            {
                IDevice device = new CFM104Device();
                string results = "";
                Assert.True(device.Connect("COM5,57600", ref results), results);
                // The first record's text, at address 0x64, is the new version the engine reports
                // after the reflash.
                string file = DatFile("fm104.dat", Record(0x64, "PAAAXS00-007-R01"), Record(0x64, "data"));
                Assert.True(device.FlashDevice("COM5", file, false, ref results, RangeCB, PosCB), results);
                Assert.Equal("Successfully reflashed unit", results);
                Assert.Equal(100, positions[positions.Count - 1]);
                // Waits a second before reconnecting to the reflashed unit.
                System.Threading.Thread.Sleep(1000);
                Assert.True(device.Connect("COM5,57600", ref results), results);
                device.GetVersion(ref results);
                Assert.Equal("PAAAXS00-007-R01", results);

                // A file whose only record has address 0x65 is not taken as firmware for this
                // engine and is refused with its own message.
                file = DatFile("other.dat", Record(0x65, "data"));
                Assert.False(device.FlashDevice("COM5", file, false, ref results, IntPtr.Zero, IntPtr.Zero));
                Assert.Equal("Firmware type not recognized by SE655", results);
                // the connected engine's old firmware took the old reflash command
                Assert.StartsWith("reflash old\n", ssi.Stop());
            }
        }

        [Theory]
        [InlineData(null, "Flash successful. Please reconnect.")]
        [InlineData("115200", "Flash failed: Failed to enter flash programming mode")]
        public void Series9FlashesDatAfterThe4500Entry(string deviceBaud, string expected)
        {
            Env("STANDIN_BAUD", deviceBaud);
            IDevice device = Connected(new CFM1Series9RS232Device());
            using (new StandInDevice(3, "ssi"))
            {
                string results = "";
                string file = DatFile("series9.dat", Record(0x64, "PAAAXS00-008-R02"), Record(0x64, "data"));
                Assert.Equal(deviceBaud == null, device.FlashDevice("COM3", file, false, ref results, RangeCB, PosCB));
                // The completion handler, on the pool here, can add its own text after the worker's.
                Assert.StartsWith(expected, results);
            }
        }

        [Fact]
        public void HS2FlashesDatAfterTheDownloadLineAndS19()
        {
            IDevice device = new CHS2Pritatro();
            string results = "";
            Assert.True(device.Connect("COM6,9600,NONE,8,1", ref results));
            using (new StandInDevice(6, "ssi"))
            {
                string file = DatFile("hs2.dat", Record(0x64, "data"), Record(0x64, "more"));
                Assert.True(device.FlashDevice("6", file, false, ref results, RangeCB, PosCB), results);
                Assert.Equal("Flash successful. Please reconnect.", results);
                Assert.Equal(100, positions[positions.Count - 1]);
            }
            Env("STANDIN_PORT", "6");
            Assert.True(device.FlashDevice("6", TempFile("HS2-5.s19", 100), false, ref results, RangeCB, PosCB), results);
        }

        [Fact]
        public void HS1FlashesDatAndS19()
        {
            IDevice device = Connected(new CHS1PritatroDevice());
            string results = "";
            using (new StandInDevice(3, "ssi"))
            {
                string file = DatFile("hs1.dat", Record(0x64, "data"));
                // A .dat flash ends with a power-cycle message. The .s19 flash below reports its
                // own wording for the same advice.
                Assert.True(device.FlashDevice("COM3", file, false, ref results, RangeCB, PosCB), results);
                Assert.Equal("Flash successful. Please power cycle the unit.", results);
            }
            // A freshly connected device is used for the .s19 flash.
            device = Connected(new CHS1PritatroDevice());
            Assert.True(device.FlashDevice("COM3", TempFile("HS1-3.s19", 100), false, ref results, RangeCB, PosCB), results);
            Assert.Equal("Flash succeed. Please power cycle the scanner", results);
            Assert.Equal(100, positions[positions.Count - 1]);
        }

        [Fact]
        public void RalnedexConnectsInBootModeAndLoadsEngineCode()
        {
            Env("STANDIN_PORT", "3");
            IDevice device = new CRalnedexDevice();
            string results = "";
            // On COM4 nothing answers, and a flash on COM4 fails as well.
            Assert.False(device.Connect("COM4,115200,NONE,8,1", ref results));
            Assert.False(device.FlashDevice("COM4", "x.s19", false, ref results, IntPtr.Zero, IntPtr.Zero));
            results = "";
            // AutoConnect on COM3 captures the port settings and reports the device in boot mode,
            // which is enough for the flashes that follow.
            Assert.Equal(TAutoConnectState.AUTOCONNECT_COMPLETE, device.AutoConnect("COM3", ref results));
            Assert.Equal("COM Settings Captured; Device In Boot Mode", results);
            // Here the engine file comes first and NBRSYFAA.fdl second, the reverse of the FM109
            // order. Each flash must still end with progress at 100.
            string files = TempFile("RX-4.1.fdl", 100) + "," + TempFile("NBRSYFAA.fdl", 100);
            Assert.True(device.FlashDevice("COM3", files, false, ref results, RangeCB, PosCB), results);
            Assert.Equal(100, positions[positions.Count - 1]);
            Assert.True(device.FlashDevice("COM3", TempFile("RX-5.s19", 100), false, ref results, RangeCB, PosCB), results);
            Assert.Equal(100, positions[positions.Count - 1]);
        }
    }
}
