using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using MelleRen;
using Xunit;

namespace MelleRen.Tests
{
    /// <summary>The HHP imagers (serial and Ethernet) against the native stand-ins.</summary>
    public class HHPTests : StandInTest
    {
        /// <summary>
        /// Cleared by the Range callback and filled by the Pos callback, so after an operation it
        /// holds only the positions reported since the range was last set.
        /// </summary>
        private readonly List<int> mPositions = new List<int>();
        /// <summary>
        /// Only a function pointer reaches the device, so the delegates are held in fields; a
        /// delegate referenced nowhere else could be collected while native code still calls it.
        /// </summary>
        private SetRange mSetRange;
        private SetPos mSetPos;

        /// <summary>Progress callbacks as a caller passes them; positions land in mPositions.</summary>
        private IntPtr Range()
        {
            // Each call replaces the delegate, so a test passes fresh Range() and Pos() pointers
            // to each operation whose progress it checks.
            mSetRange = delegate(int lower, int upper) { mPositions.Clear(); };
            return Marshal.GetFunctionPointerForDelegate(mSetRange);
        }

        private IntPtr Pos()
        {
            mSetPos = delegate(int pos) { mPositions.Add(pos); };
            return Marshal.GetFunctionPointerForDelegate(mSetPos);
        }

        private static IDevice Open(string kind)
        {
            if (kind == "ethernet")
            {
                return Connected(new CFM4VDevice(), "127.0.0.1,23,115200");
            }
            IDevice device = kind == "5385" ? new CHHP5385Device() : (IDevice)new CHHP5080Device();
            return Connected(device, "COM5,115200,NONE,8,1");
        }

        /// <summary>
        /// The assertion message carries the command and the reply, so a failed command shows what
        /// the device answered.
        /// </summary>
        private static string Send(IDevice device, string command)
        {
            string results = "";
            Assert.True(device.SendCommand(command, 2000, ref results), command + " -> " + results);
            return results;
        }

        private static IDevice Connected(IDevice device, string settings)
        {
            string results = "";
            Assert.True(device.Connect(settings, ref results), results);
            return device;
        }

        [Theory]
        [InlineData("serial")]
        [InlineData("ethernet")]
        public void ConnectReadsVersionsAndLabel(string kind)
        {
            // The same version must come back for the empty, simple and vision queries, each of
            // which is passed in through the ref argument.
            Env("STANDIN_VERSION", "IT5080 4.2");
            Env("STANDIN_LABEL", "LOT-7731");
            IDevice device = Open(kind);
            foreach (string query in new[] { "", "simple", "vision" })
            {
                string version = query;
                Assert.True(device.GetVersion(ref version));
                Assert.Equal("IT5080 4.2", version);
            }
            string label = "";
            // TriggerAndWait puts the label it reads within 1000 into its ref argument.
            Assert.True(device.TriggerAndWait(1000, ref label));
            Assert.Equal("LOT-7731", label);
            Assert.True(device.Disconnect(ref label));
        }

        [Theory]
        [InlineData("serial", "COM4,115200,NONE,8,1", "COM5,115200,NONE", "COM5,115200,NONE,8,1", true)]
        [InlineData("ethernet", "127.0.0.1,23,115200", "127.0.0.1,2323", "127.0.0.1,2323,115200", false)]
        public void ConnectFailsWhereNoDeviceAnswersAndNoLabelGivesNothing(string kind, string wrong, string bad, string right, bool waited)
        {
            Env("STANDIN_PORT", "5");
            Env("STANDIN_HOST", "127.0.0.1:2323");
            string results = "none";
            IDevice device = kind == "ethernet" ? new CFM4VDevice() : (IDevice)new CHHP5080Device();
            Assert.False(device.Connect(wrong, ref results));
            Assert.False(device.Connect(bad, ref results));
            Connected(device, right);
            results = "none";
            // With no label read, results must stay none; the return value differs by kind, true
            // for serial and false for Ethernet, as waited states.
            Assert.Equal(waited, device.TriggerAndWait(100, ref results));
            Assert.Equal("none", results);
            device.Disconnect(ref results);
        }

        [Theory]
        [InlineData("serial")]
        [InlineData("ethernet")]
        public void LabelComesThroughDataReceivedAndRawReads(string kind)
        {
            Env("STANDIN_LABEL", "EVT-42");
            IDevice device = Open(kind);
            var got = new ManualResetEvent(false);
            string data = "";
            MelleRenEventHandler handler = delegate(string s) { data += s; got.Set(); };
            // The trigger comes while DataReceived is disabled, so the handler must not fire
            // within 500; the label reaches it only after EnableDataReceived(1).
            Assert.True(device.Trigger());
            Assert.True(device.EnableDataReceived(0));
            device.DataReceived += handler;
            Assert.False(got.WaitOne(500));
            Assert.True(device.EnableDataReceived(1));
            Assert.True(got.WaitOne(3000));
            Assert.Equal("EVT-42", data);
            device.DataReceived -= handler;
            Assert.True(device.UnTrigger());

            // After a second trigger the six bytes of EVT-42 wait unread; ReadBytesFromDevice
            // writes them from offset 1, after the > at offset 0, giving >EVT-42 over seven bytes.
            Assert.True(device.Trigger());
            Assert.Equal(6, device.BytesToRead());
            IntPtr buffer = Marshal.AllocHGlobal(16);
            Marshal.WriteByte(buffer, 0, (byte)'>');
            Assert.Equal(6, device.ReadBytesFromDevice(buffer, 1, 6, 100));
            Assert.Equal(">EVT-42", Marshal.PtrToStringAnsi(buffer, 7));
            // A third trigger followed by FlushBuffer must leave nothing to read.
            Assert.True(device.Trigger());
            device.FlushBuffer();
            Assert.Equal(0, device.BytesToRead());
            Marshal.FreeHGlobal(buffer);
            device.Disconnect(ref data);
        }

        [Fact]
        public void AutoConnectFindsThePortAndBaud()
        {
            Env("STANDIN_PORT", "6");
            Env("STANDIN_BAUD", "115200");
            string results = "";
            IDevice device = CDeviceFactory.Create(TDeviceType.HHP_IT5080Device);
            TAutoConnectState state;
            int tries = 0;
            while ((state = device.AutoConnect("COM5,COM6", ref results)) == TAutoConnectState.AUTOCONNECT_TRYAGAIN)
            {
                tries++;
            }
            Assert.Equal(TAutoConnectState.AUTOCONNECT_COMPLETE, state);
            Assert.Equal("Opened:COM6 115200 NONE 8 1", results);
            Assert.Equal(160 + 3, tries);
            device.Disconnect(ref results);
            // After Disconnect, a list with only the known port needs a single TRYAGAIN before
            // COMPLETE.
            Assert.Equal(TAutoConnectState.AUTOCONNECT_TRYAGAIN, device.AutoConnect("COM6", ref results));
            Assert.Equal(TAutoConnectState.AUTOCONNECT_COMPLETE, device.AutoConnect("COM6", ref results));
            device.Disconnect(ref results);

            Env("STANDIN_BAUD", "921600");
            IDevice flexpoint = new CFlexpointUSBDevice();
            Assert.Equal(TAutoConnectState.AUTOCONNECT_TRYAGAIN, flexpoint.AutoConnect("COM5,COM6", ref results));
            Assert.Equal(TAutoConnectState.AUTOCONNECT_COMPLETE, flexpoint.AutoConnect("COM5,COM6", ref results));
            Assert.Equal("Opened:COM6 921600 NONE 8 1", results);
            flexpoint.Disconnect(ref results);
            Env("STANDIN_BAUD", "115200");
            flexpoint = new CFlexpointUSBDevice();
            Assert.Equal(TAutoConnectState.AUTOCONNECT_TRYAGAIN, flexpoint.AutoConnect("COM5,COM6", ref results));
            Assert.Equal(TAutoConnectState.AUTOCONNECT_FAILED, flexpoint.AutoConnect("COM5,COM6", ref results));
        }

        [Theory]
        [InlineData("serial")]
        [InlineData("ethernet")]
        public void CommandsAreStoredAndAnswered(string kind)
        {
            IDevice device = Open(kind);
            // A setting is followed by 0x06 in the reply, ; separates commands and the final . or
            // ! comes back as sent; ? and % both return the stored value. Here BEPLVL3 is stored
            // while BEPPIT, never set, reads 0.
            Assert.Equal("BEPLVL3\x06;BEPPIT0\x06.", Send(device, "BEPLVL3;BEPPIT?."));
            Assert.Equal("BEPLVL3\x06;BEPPIT0\x06!", Send(device, "BEPLVL?;BEPPIT%!"));
            string results = "";
            // SendBytesToDevice turns escapes such as \x16 and \x0d into bytes, and its reply
            // keeps the trailing \r\n# that Send's replies lack.
            Assert.True(device.SendBytesToDevice("\\x16M\\x0dBEPLVL?.", 2000, ref results));
            Assert.Equal("BEPLVL3\x06.\r\n#", results);
            device.FlushBuffer();
            // With timeout 0 the call returns without reading, so the whole reply is left waiting
            // in the buffer.
            Assert.True(device.SendBytesToDevice("BEPLVL4.", 0, ref results));
            Assert.Equal("BEPLVL4\x06.\r\n#".Length, device.BytesToRead());
            device.FlushBuffer();
            Assert.True(device.GetAllSettings(ref results));
            Assert.Contains("BEPLVL4\x06", results);
            // Loading two commands reports positions 0, 2, 3, 4 and 6, and both values then read
            // back. The single-command list and the list ending in AB both fail, and DDCPRV stays
            // 0 afterwards.
            Assert.True(device.LoadCustomDefaultCmd("DECLFT10,DECRGT90", Range(), Pos()));
            Assert.Equal(new[] { 0, 2, 3, 4, 6 }, mPositions);
            Assert.Equal("DECLFT10\x06;DECRGT90\x06.", Send(device, "DECLFT?;DECRGT?."));
            Assert.False(device.LoadCustomDefaultCmd("DECLFT10", IntPtr.Zero, IntPtr.Zero));
            Assert.False(device.LoadCustomDefaultCmd("DECLFT20,AB", IntPtr.Zero, IntPtr.Zero));
            Assert.Equal("DDCPRV0\x06.", Send(device, "DDCPRV?."));
            device.Disconnect(ref results);
        }

        [Fact]
        public void SerialRawCommandIsSentWithoutWaiting()
        {
            // SendRawCommand returns without waiting, yet reply bytes are expected to be waiting
            // right after it; once the device is disconnected it returns false.
            CHHPProtocol device = (CHHPProtocol)Open("serial");
            string results = "";
            device.FlushBuffer();
            Assert.True(device.SendRawCommand("\\x16M\\x0dBEPLVL?.", ref results));
            Assert.True(device.BytesToRead() > 0);
            device.SetRtsValue(true);
            device.SetRtsValue(false);
            device.Disconnect(ref results);
            Assert.False(device.SendRawCommand("BEPLVL?.", ref results));
        }

        [Theory]
        [InlineData("serial")]
        [InlineData("ethernet")]
        public void WindowsSetAreReadBack(string kind)
        {
            IDevice device = Open(kind);
            int w = 0, h = 0, m = 0, l = 0, t = 0, r = 0, b = 0;
            // The image size is 640 x 480. The barcode window reads back with mode 3 although 1
            // was set, and every other value comes back as given; a right edge of 641 is refused.
            Assert.True(device.GetImageSize(ref w, ref h));
            Assert.Equal(new[] { 640, 480 }, new[] { w, h });
            Assert.True(device.SetupBarcodeWindow(1, 160, 120, 480, 360, true));
            Assert.True(device.GetBarcodeWindow(ref m, ref l, ref t, ref r, ref b, true));
            Assert.Equal(new[] { 3, 160, 120, 480, 360 }, new[] { m, l, t, r, b });
            Assert.True(device.SetupExposureWindow(2, 10, 20, 300, 200, false));
            Assert.True(device.GetExposureWindow(ref m, ref l, ref t, ref r, ref b, false));
            Assert.Equal(new[] { 2, 10, 20, 300, 200 }, new[] { m, l, t, r, b });
            Assert.False(device.SetupExposureWindow(1, 0, 0, 641, 200, false));
            // The reply lists the values in the order passed, each followed by its letter: 1N,
            // 100W, 80H, 10L, 20T, 2R, 3C, 5X, 6Y.
            Assert.True(device.SetupScenarioWindows(1, 100, 80, 10, 20, 2, 3, 5, 6, true));
            string scenes = "";
            Assert.True(device.GetScenarioWindows(ref scenes));
            Assert.Equal("SCEWIN1N100W80H10L20T2R3C5X6Y\x06.", scenes);
            int[] roi = { 10, 20, 300, 200 };
            int[][] features = { new[] { 1, 2, 3, 4, 5, -1 }, new[] { 6, 7, 8, 9, 10, 11 } };
            // Two tubes are sent. JTIN01 holds BLUE, the second name, so indexes start at 0, and
            // JTIF01 holds the second feature list as six four-digit fields, 0006 through 0011.
            // Sending zero tubes stores JTINUM0.
            Assert.True(device.SendTubeLibraryToImager(ref roi, 2, ref features, new[] { "RED", "BLUE" }, 500, 200, 3));
            Assert.Equal("JTINUM2\x06;JTIN01BLUE\x06;JTIF01000600070008000900100011\x06.", Send(device, "JTINUM?;JTIN01?;JTIF01?."));
            Assert.True(device.SendTubeLibraryToImager(ref roi, 0, ref features, new string[0], 500, 200, 3));
            Assert.Equal("JTINUM0\x06.", Send(device, "JTINUM?."));
            device.Disconnect(ref scenes);
            // Once the device is disconnected, window setup and size queries return false.
            Assert.False(device.SetupBarcodeWindow(1, 0, 0, 10, 10));
            Assert.False(device.GetImageSize(ref w, ref h));
        }

        /// <summary>
        /// The 5385 writes each barcode window coordinate with four digits and the other models
        /// with three, for example 2 0010 0020 0300 0200 against 2 010 020 300 200.
        /// InitializeCamera sets IMGWNR to 1279 or 751 by model, and window number 5 is refused.
        /// </summary>
        [Theory]
        [InlineData("serial", "BARWN2010020300200", "IMGWNR751")]
        [InlineData("5385", "BARWN20010002003000200", "IMGWNR1279")]
        [InlineData("ethernet", "BARWN2010020300200", "IMGWNR751")]
        public void BarcodeWindowAndCameraFollowTheModel(string kind, string window, string camera)
        {
            IDevice device = Open(kind);
            Assert.True(device.SetupBarcodeWindow(2, 10, 20, 300, 200));
            Assert.Equal(window + "\x06.", Send(device, "BARWN2?"));
            Assert.False(device.SetupBarcodeWindow(5, 10, 20, 300, 200));
            Assert.True(device.InitializeCamera());
            Assert.Equal("IMGVGA0\x06;" + camera + "\x06.", Send(device, "IMGVGA?;IMGWNR?"));
            string results = "";
            device.Disconnect(ref results);
        }

        /// <summary>
        /// A blank bitmap of the given size, encoded by System.Drawing, to load into a device or
        /// serve as STANDIN_IMAGE.
        /// </summary>
        private static byte[] Bmp(int width, int height)
        {
            using (var bitmap = new System.Drawing.Bitmap(width, height))
            using (var stream = new MemoryStream())
            {
                bitmap.Save(stream, System.Drawing.Imaging.ImageFormat.Bmp);
                return stream.ToArray();
            }
        }

        [Fact]
        public void SerialImagesComeAtTheReportedSizeAndDecode()
        {
            IDevice device = Open("serial");
            int width = 0, height = 0, read;
            string results = "";
            System.Drawing.Image image = null;
            // The maximum image size is reduced to 320 x 240 for this block and restored in
            // finally, so the device is back at 640 x 480 even when an assertion fails.
            Send(device, "IMGMXX320;IMGMXY240.");
            try
            {
                Assert.True(device.GetImageSize(ref width, ref height));
                Assert.True(device.GetImage(ref image, TImageType.BITMAP, false, -2, Range(), Pos()));
                Assert.Equal(new[] { width, height }, new[] { image.Width, image.Height });
                // The last position reported for the transfer is 100.
                Assert.Equal(100, mPositions[mPositions.Count - 1]);
                IntPtr buffer = Marshal.AllocHGlobal(400000);
                // The CHHPProtocol overload sends the command text it is given. The bitmap read is
                // 14 + 40 + 1024 + 320 * 240 = 77878 bytes: the file header, the info header, a
                // 256-entry palette and one byte per pixel. 320 is already a multiple of 4, so
                // rows need no padding, and offset 1078 is the first pixel.
                Assert.True(((CHHPProtocol)device).GetImage(buffer, 400000, out read, TImageType.BITMAP, "IMGSHP\\x1b.", ref results, IntPtr.Zero, IntPtr.Zero));
                Assert.Equal(14 + 40 + 1024 + 320 * 240, read);
                byte plain = Marshal.ReadByte(buffer, 1078);
                // With the invert flag set, that first pixel comes back as 255 minus its plain
                // value.
                Assert.True(device.GetImage(buffer, 400000, out read, TImageType.BITMAP, true, -1, ref results, IntPtr.Zero, IntPtr.Zero));
                Assert.Equal(255 - plain, Marshal.ReadByte(buffer, 1078));
                Assert.True(device.GetImage(ref image, TImageType.JPEG, false, -1, IntPtr.Zero, IntPtr.Zero));
                Assert.Equal(System.Drawing.Imaging.ImageFormat.Jpeg.Guid, image.RawFormat.Guid);
                Assert.Equal(320, image.Width);
                // A 1000-byte buffer cannot hold the image, so the call fails.
                Assert.False(device.GetImage(buffer, 1000, out read, TImageType.BITMAP, false, -1, ref results, IntPtr.Zero, IntPtr.Zero));
                Marshal.FreeHGlobal(buffer);
            }
            finally
            {
                Send(device, "IMGMXX640;IMGMXY480.");
            }
            byte[] picture = Bmp(16, 8);
            // The 16 x 8 picture is loaded with progress ending at 100 and comes back from
            // GetImage as image 2.
            Assert.True(device.LoadImage(picture, picture.Length, TImageType.BITMAP, true, ref results, Range(), Pos()));
            Assert.Equal(100, mPositions[mPositions.Count - 1]);
            Assert.True(device.GetImage(ref image, TImageType.BITMAP, false, 2, IntPtr.Zero, IntPtr.Zero));
            Assert.Equal(16, image.Width);
            // TakePicture(2, 1000, true) is stored as IMGSNP2P1000E1L, while the Ethernet test
            // passes false and gets IMGSNP2P1000E with no 1L.
            Assert.True(device.TakePicture(2, 1000, true));
            Assert.Equal("IMGSNP2P1000E1L\x06.", Send(device, "IMGSNP?"));
            string prefix = Path.Combine(Path.GetTempPath(), "hhp-verify");
            // VerifyHistogram must leave a bitmap at the prefix plus .bmp.
            Assert.True(device.VerifyHistogram(prefix));
            Assert.True(File.Exists(prefix + ".bmp"));
            device.Disconnect(ref results);
        }

        /// <summary>
        /// STANDIN_IMAGE points at a 24 x 12 bitmap. The read returns exactly the file's bytes even
        /// though info asks for JDK_JPEG, and once the file is deleted the same read fails.
        /// </summary>
        [Fact]
        public void SerialImageInViewIsTheFileGivenOrFails()
        {
            string path = Path.GetTempFileName();
            File.WriteAllBytes(path, Bmp(24, 12));
            Env("STANDIN_IMAGE", path);
            IDevice device = Open("serial");
            ImageInfo info = new ImageInfo();
            info.nFormat = ImageFormat.JDK_JPEG;
            info.nImageID = -1;
            string results = "";
            int read;
            IntPtr buffer = Marshal.AllocHGlobal(100000);
            Assert.True(device.GetImage(buffer, 100000, out read, ref info, ref results, IntPtr.Zero, IntPtr.Zero));
            Assert.Equal(new FileInfo(path).Length, read);
            File.Delete(path);
            Assert.False(device.GetImage(buffer, 100000, out read, ref info, ref results, IntPtr.Zero, IntPtr.Zero));
            Marshal.FreeHGlobal(buffer);
            device.Disconnect(ref results);
        }

        private static string Firmware(string name, string text)
        {
            string path = Path.Combine(Path.GetTempPath(), name);
            File.WriteAllText(path, text);
            return path;
        }

        private static string Version(IDevice device)
        {
            string version = "";
            Assert.True(device.GetVersion(ref version), version);
            return version;
        }

        [Theory]
        [InlineData("serial")]
        [InlineData("ethernet")]
        public void FlashReportsProgressAndChangesVersion(string kind)
        {
            // Progress runs from 10 to 100 in steps of 10, and the version becomes the firmware
            // file's name without its folder and extension. A missing file makes both FlashDevice
            // and LoadSecurityFirmware fail.
            Env("STANDIN_VERSION", "before-flash-" + kind);
            IDevice device = Open(kind);
            string results = "", missing = Path.Combine(Path.GetTempPath(), "no-such-fw.bin");
            Assert.True(device.FlashDevice("COM5", Firmware("IT5080-5.1-" + kind + ".bin", "firmware"), true, ref results, Range(), Pos()));
            Assert.Equal(new[] { 10, 20, 30, 40, 50, 60, 70, 80, 90, 100 }, mPositions);
            Assert.Equal("IT5080-5.1-" + kind, Version(device));
            Assert.False(device.FlashDevice("COM5", missing, true, ref results, IntPtr.Zero, IntPtr.Zero));
            Assert.False(device.LoadSecurityFirmware("COM5", missing, ref results, IntPtr.Zero, IntPtr.Zero));
            device.Disconnect(ref results);
        }

        [Fact]
        public void SerialSecurityFirmwareLoadsAndDeviceStaysConnected()
        {
            IDevice device = Open("serial");
            string results = "";
            // The version becomes SEC-2 and is read over the same connection, without
            // reconnecting.
            Assert.True(device.LoadSecurityFirmware("COM5", Firmware("SEC-2.bin", "security"), ref results, IntPtr.Zero, IntPtr.Zero));
            Assert.Equal("SEC-2", Version(device));
            device.Disconnect(ref results);
        }

        [Fact]
        public void EthernetImagesComeAsBitmapOrRawPixels()
        {
            IDevice device = Open("ethernet");
            string results = "";
            int read;
            IntPtr buffer = Marshal.AllocHGlobal(400000);
            // BITMAP must parse as 640 x 480, while RAW is one byte per pixel, 640 * 480 = 307200
            // bytes. JPEG is refused with Invalid image type, and a 1000-byte buffer is too small
            // for RAW.
            Assert.True(device.GetImage(buffer, 400000, out read, TImageType.BITMAP, false, -1, ref results, IntPtr.Zero, IntPtr.Zero));
            byte[] data = new byte[read];
            Marshal.Copy(buffer, data, 0, read);
            using (System.Drawing.Image image = System.Drawing.Image.FromStream(new MemoryStream(data)))
            {
                Assert.Equal(new[] { 640, 480 }, new[] { image.Width, image.Height });
            }
            Assert.True(device.GetImage(buffer, 400000, out read, TImageType.RAW, false, -1, ref results, IntPtr.Zero, IntPtr.Zero));
            Assert.Equal(640 * 480, read);
            Assert.False(device.GetImage(buffer, 400000, out read, TImageType.JPEG, false, -1, ref results, IntPtr.Zero, IntPtr.Zero));
            Assert.Equal("Invalid image type", results);
            Assert.False(device.GetImage(buffer, 1000, out read, TImageType.RAW, false, -1, ref results, IntPtr.Zero, IntPtr.Zero));
            byte[] picture = Bmp(16, 8);
            Assert.True(device.LoadImage(picture, picture.Length, TImageType.BITMAP, false, ref results, IntPtr.Zero, IntPtr.Zero));
            ImageInfo info = new ImageInfo();
            info.nImageID = 3;
            // Image id 3 returns the loaded picture, exactly as many bytes as were loaded.
            Assert.True(device.GetImage(buffer, 400000, out read, ref info, ref results, IntPtr.Zero, IntPtr.Zero));
            Assert.Equal(picture.Length, read);
            Marshal.FreeHGlobal(buffer);
            Assert.True(device.TakePicture(2, 1000, false));
            Assert.Equal("IMGSNP2P1000E\x06.", Send(device, "IMGSNP?"));
            Assert.True(device.VerifyHistogram(Path.Combine(Path.GetTempPath(), "hhp-verify-eth")));
            device.Disconnect(ref results);
        }

        [Fact]
        public void SocketClientWritesReadsAndFlushes()
        {
            // Only port 4001 answers, so opening 4002 fails. REV?! is answered with SOCK-1\r\n#,
            // the version set just before.
            Env("STANDIN_HOST", "127.0.0.1:4001");
            Env("STANDIN_VERSION", "SOCK-1");
            SocketClient client = new SocketClient();
            string results = "";
            Assert.False(client.Open("127.0.0.1,4002,9600", ref results));
            Assert.True(client.Open("127.0.0.1,4001,9600", ref results));
            Assert.True(client.IsOpen());
            client.Write("REV?!");
            string reply = "SOCK-1\r\n#";
            Assert.Equal(reply.Length, client.BytesToRead());
            IntPtr buffer = Marshal.AllocHGlobal(32);
            Marshal.WriteByte(buffer, 0, (byte)'>');
            // Read stores the reply from offset 1 of the buffer, after the > at offset 0.
            Assert.Equal(reply.Length, client.Read(buffer, 1, reply.Length, 100));
            Assert.Equal(">" + reply, Marshal.PtrToStringAnsi(buffer, reply.Length + 1));
            Marshal.FreeHGlobal(buffer);
            // Offset 2 and length 8 skip xx and send SOCKTG7. ReadAll returns the count and the
            // text: 12 characters, SOCKTG7, 0x06, . and \r\n#.
            client.Write(System.Text.Encoding.ASCII.GetBytes("xxSOCKTG7."), 2, 8);
            Assert.Equal("SOCKTG7\x06.\r\n#".Length, client.ReadAll(ref results));
            Assert.Equal("SOCKTG7\x06.\r\n#", results);
            IntPtr text = Marshal.StringToHGlobalAnsi("qqSOCKTG8.");
            // This overload takes the address as a number; offset 2 skips qq and length 8 sends
            // SOCKTG8.
            client.Write(text.ToInt64(), 2, 8);
            Marshal.FreeHGlobal(text);
            results = "> ";
            // This Read keeps the first two characters of results, the > and a space, and appends
            // the 12-character reply after them.
            Assert.Equal(12, client.Read(ref results, 2, 32, 100));
            Assert.Equal("> SOCKTG8\x06.\r\n#", results);
            // FlushRxBuffer discards the reply to the query, leaving nothing to read.
            client.Write("SOCKTG?.");
            client.FlushRxBuffer();
            Assert.Equal(0, client.BytesToRead());
            Assert.True(client.Close());
            Assert.False(client.IsOpen());
        }

        /// <summary>
        /// With version boot the JIN device is in boot mode: GetVersion fails, a .bin file is
        /// refused and a .hex file is an invalid file, but an S19 file loads. After that the device
        /// is out of boot mode, so the same S19 is refused and an upper-case .BIN file loads.
        /// </summary>
        [Fact]
        public void JinFlashesS19FromBootModeAndBinInNormalMode()
        {
            Env("STANDIN_VERSION", "boot");
            Env("STANDIN_LABEL", "JIN-EVT");
            CJIN5080Device jin = new CJIN5080Device();
            Connected(jin, "COM5,115200,NONE,8,1");
            string results = "", name = "";
            Assert.False(jin.GetVersion(ref results));
            Assert.False(jin.FlashDevice("COM5", Firmware("JIN-7.1.bin", "x"), true, ref results, IntPtr.Zero, IntPtr.Zero));
            Assert.Equal("Device in boot mode", results);
            Assert.False(jin.FlashDevice("COM5", Firmware("JIN-7.1.hex", "x"), true, ref results, IntPtr.Zero, IntPtr.Zero));
            Assert.Equal("Invalid file", results);
            // Each character becomes two upper-case hex digits, for example J gives 4A, so JIN-7.2
            // fills seven bytes.
            foreach (char c in "JIN-7.2")
            {
                name += ((int)c).ToString("X2");
            }
            // In S00A0000, 0A counts 2 address bytes, the 7 name bytes and 1 checksum byte, which
            // makes 10. The S1 record counts 2 + 4 + 1 = 7 and the S9 record 2 + 1 = 3. The name
            // becomes the version, and progress ends at the file's length in bytes.
            string s19 = Firmware("jin.S19", "S00A0000" + name + "00\nS1070000AABBCCDD00\nS9030000FC\n");
            Assert.True(jin.FlashDevice("COM5", s19, true, ref results, Range(), Pos()));
            Assert.Equal("Flash success", results);
            Assert.Equal((int)new FileInfo(s19).Length, mPositions[mPositions.Count - 1]);
            Assert.Equal("JIN-7.2", Version(jin));
            Assert.False(jin.FlashDevice("COM5", s19, true, ref results, IntPtr.Zero, IntPtr.Zero));
            Assert.Equal("Device not in boot mode", results);
            Assert.True(jin.FlashDevice("COM5", Firmware("JIN-7.3.BIN", "x"), true, ref results, IntPtr.Zero, IntPtr.Zero));
            Assert.Equal("Firmware download succesful", results);
            Assert.Equal("JIN-7.3", Version(jin));

            // After reconnecting, a bad custom default list fails and leaves DDCPRV at 0. A
            // trigger then delivers the label through DataReceived without any call to
            // EnableDataReceived.
            jin.Disconnect(ref results);
            Connected(jin, "COM5,115200,NONE,8,1");
            Assert.False(jin.LoadCustomDefaultCmd("DECLFT20,AB", IntPtr.Zero, IntPtr.Zero));
            Assert.Equal("DDCPRV0\x06.", Send(jin, "DDCPRV?."));
            var got = new ManualResetEvent(false);
            jin.DataReceived += delegate(string data) { results = data; got.Set(); };
            Assert.True(jin.Trigger());
            Assert.True(got.WaitOne(3000));
            Assert.Equal("JIN-EVT", results);
            jin.Disconnect(ref results);
        }

        /// <summary>
        /// Flashing before Connect fails with Not connected!. On COM7, matching STANDIN_PORT 7, the
        /// flash succeeds, progress ends at 100 and the version becomes the file's base name; a
        /// missing file then fails with Flash failed.
        /// </summary>
        [Theory]
        [InlineData("1300g")]
        [InlineData("G6")]
        public void FlashToolLoadsFirmwareAndReconnects(string kind)
        {
            Env("STANDIN_PORT", "7");
            Env("STANDIN_VERSION", "before-" + kind);
            IDevice device = kind == "G6" ? new CG6Device() : (IDevice)new CHHP1300gDevice();
            string results = "", missing = Path.Combine(Path.GetTempPath(), "no-such-fw.bin");
            Assert.False(device.FlashDevice("COM7", missing, true, ref results, IntPtr.Zero, IntPtr.Zero));
            Assert.Equal("Not connected!", results);
            Connected(device, "COM7,115200,NONE,8,1");
            Assert.True(device.FlashDevice("COM7", Firmware(kind + "-2.0.bin", "firmware"), true, ref results, Range(), Pos()));
            Assert.Equal("Flash succeed", results);
            Assert.Equal(100, mPositions[mPositions.Count - 1]);
            Assert.Equal(kind + "-2.0", Version(device));
            Assert.False(device.FlashDevice("COM7", missing, true, ref results, IntPtr.Zero, IntPtr.Zero));
            Assert.Equal("Flash failed", results);
            device.Disconnect(ref results);
        }
    }
}
