/*
 * Exercises the serial device classes end to end against a StandInDevice opened on COM7. Each test
 * picks the device's behaviour with a mode name and with environment variables such as
 * STANDIN_LABEL, STANDIN_BAUD and STANDIN_PORT. A test creates a device, connects with the shared
 * port string, and then drives commands, triggers, buffered reads, image capture, auto connection
 * or firmware upload. It checks the reply text that comes back through the ref results argument.
 * Environment variables are set before the StandInDevice is created, and several are cleared
 * afterwards so later tests start without them.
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
    public class SerialTests : StandInTest
    {
        /// <summary>
        /// Comma-separated port, baud, parity, data bits and stop bits; the 7 given to every
        /// StandInDevice matches COM7 here, and the AutoConnect test gets back the same fields
        /// separated by spaces.
        /// </summary>
        private const string Port = "COM7,115200,NONE,8,1";

        [Fact]
        public void CommDevicePassesCommandsAndBytesThrough()
        {
            // The label is what a trigger command answers with, so it must be set before the
            // StandInDevice starts.
            Environment.SetEnvironmentVariable("STANDIN_LABEL", "A1B2");
            using (new StandInDevice(7, "jti"))
            {
                CCommDevice device = new CCommDevice();
                string results = "";
                Assert.True(device.Connect(Port, ref results), results);
                Assert.True(device.SendCommand("#revsoft\r", 2000, ref results));
                Assert.Equal("1.00\r", results);
                // This sends the text form \0d and gets the same kind of reply that SendCommand
                // gets with a real carriage return, so the device is expected to receive that
                // escape as the CR byte.
                Assert.True(device.SendBytesToDevice("#TRGON\\0d", 2000, ref results));
                Assert.Equal("A1B2", results);
                // Both line setters must succeed; the && stops at the first failure, so a failed
                // SetDTR skips SetRTS.
                Assert.True(device.SetDTR(true, ref results) && device.SetRTS(false, ref results));
                // Switching to hardware handshake and back to none leaves the port usable for
                // Disconnect.
                Assert.True(device.SetHandshake(CCommDevice.HandshakeType.HS_HARDWARE, ref results));
                Assert.True(device.SetHandshake(CCommDevice.HandshakeType.HS_NONE, ref results));
                Assert.True(device.Disconnect(ref results));
            }
            Environment.SetEnvironmentVariable("STANDIN_LABEL", null);
        }

        [Fact]
        public void CommDeviceRaisesDataReceivedOrLeavesTheBytesToRead()
        {
            Environment.SetEnvironmentVariable("STANDIN_LABEL", "A1B2");
            using (new StandInDevice(7, "jti"))
            {
                CCommDevice device = new CCommDevice();
                string results = "", received = "";
                device.DataReceived += delegate(string data) { received += data; };
                // Turned on before Connect, so the handler is already wired when the first reply
                // arrives.
                device.EnableDataReceived(1);
                Assert.True(device.Connect(Port, ref results), results);
                device.SendBytesToDevice("#TRGON\r", 0, ref results);
                // The reply reaches the handler on another thread, so the test waits before
                // reading the accumulated text.
                Thread.Sleep(1000);
                Assert.Equal("A1B2", received);

                // With events off, the next reply stays in the driver's buffer instead of going to
                // the handler.
                device.EnableDataReceived(0);
                device.SendBytesToDevice("#TRGON\r", 0, ref results);
                Thread.Sleep(500);
                // All four label bytes are waiting; reading 2 of them at offset 0 of the buffer
                // leaves 2 behind, and FlushBuffer then discards those.
                Assert.Equal(4, device.BytesToRead());
                IntPtr buffer = Marshal.AllocHGlobal(16);
                Assert.Equal(2, device.ReadBytesFromDevice(buffer, 0, 2, 1000));
                Assert.Equal("A1", Marshal.PtrToStringAnsi(buffer, 2));
                Marshal.FreeHGlobal(buffer);
                device.FlushBuffer();
                Assert.Equal(0, device.BytesToRead());
                // Still only the first label, which shows that no event fired while events were
                // off.
                Assert.Equal("A1B2", received);
                device.Disconnect(ref results);
            }
            Environment.SetEnvironmentVariable("STANDIN_LABEL", null);
        }

        [Fact]
        public void SerialPortWritesAndReadsAtAnOffset()
        {
            using (new StandInDevice(7, "jti"))
            {
                CSerialPort port = new CSerialPort();
                string results = "";
                Assert.True(port.Open(Port, ref results), results);
                IntPtr text = Marshal.StringToHGlobalAnsi("qq#revsoft\r");
                // Write takes the address as a 64-bit number; offset 2 skips "qq", so the 9 bytes
                // sent are "#revsoft\r".
                port.Write(text.ToInt64(), 2, 9);
                Marshal.FreeHGlobal(text);
                // The return value is the byte count read, 5, matching the length of the "1.00\r"
                // reply.
                Assert.Equal(5, port.Read(ref results, 2, 5, 2000));
                Assert.Equal("1.00\r", results);
                port.Close();
            }
        }

        [Fact]
        public void JTIDeviceAnswersVersionSettingsAndCustomDefaults()
        {
            using (new StandInDevice(7, "jti"))
            {
                IDevice device = CDeviceFactory.Create(TDeviceType.FENDELIX_FM1415Device);
                string results = "";
                Assert.True(device.Connect(Port, ref results), results);
                Assert.True(device.GetVersion(ref results));
                Assert.Equal("1.00\r", results);
                // Here too the \0d escape gets the same version reply as the CR sent by
                // GetVersion.
                Assert.True(device.SendBytesToDevice("#revsoft\\0d", 2000, ref results));
                Assert.Equal("1.00\r", results);
                Assert.True(device.SendCommand("BEEP1.", 2000, ref results));
                // A one-byte 0x06 reply, the ASCII ACK character, confirms a setting command.
                Assert.Equal("\x06", results);
                // Custom defaults are a comma-separated command list; both pointer arguments may
                // be zero.
                Assert.True(device.LoadCustomDefaultCmd("VOL3.,TONE2!", IntPtr.Zero, IntPtr.Zero));
                // The cast reaches the SendCommand overload that takes no timeout; the
                // semicolon-separated queries answer one value per CR, giving VOL 3 from the
                // defaults, BEEP 1 from the earlier command and MUTE 0.
                Assert.True(((CJTIProtocol)device).SendCommand("VOL?;BEEP?;MUTE?", ref results));
                Assert.Equal("3\r1\r0\r", results);
                Assert.True(device.GetAllSettings(ref results));
                // GetAllSettings reports each setting as name, space, value and CRLF, so both
                // custom defaults appear in order.
                Assert.Contains("VOL 3\r\nTONE 2\r\n", results);
                Assert.True(device.Disconnect(ref results));
            }
        }

        [Fact]
        public void JTITriggerGivesTheLabelOrNothing()
        {
            Environment.SetEnvironmentVariable("STANDIN_LABEL", "A1B2");
            using (new StandInDevice(7, "jti"))
            {
                IDevice device = CDeviceFactory.Create(TDeviceType.FENDELIX_FM1415Device);
                string results = "", received = "";
                device.DataReceived += delegate(string data) { received += data; };
                Assert.True(device.Connect(Port, ref results), results);
                // The label comes back as the result, yet received is still exactly "A1B2" after
                // the next trigger, so the TriggerAndWait reply is not passed to the handler.
                Assert.True(device.TriggerAndWait(2000, ref results));
                Assert.Equal("A1B2", results);
                // A plain trigger answers only through DataReceived, which is not explicitly
                // enabled in this test.
                Assert.True(device.Trigger() && device.UnTrigger());
                Thread.Sleep(1000);
                Assert.Equal("A1B2", received);

                device.EnableDataReceived(0);
                device.Trigger();
                Thread.Sleep(500);
                Assert.Equal(4, device.BytesToRead());
                IntPtr buffer = Marshal.AllocHGlobal(16);
                Assert.Equal(2, device.ReadBytesFromDevice(buffer, 0, 2, 1000));
                Assert.Equal("A1", Marshal.PtrToStringAnsi(buffer, 2));
                Marshal.FreeHGlobal(buffer);
                device.FlushBuffer();
                Assert.Equal(0, device.BytesToRead());
                device.Disconnect(ref results);
            }
            Environment.SetEnvironmentVariable("STANDIN_LABEL", null);
            using (new StandInDevice(7, "jti"))
            {
                IDevice device = CDeviceFactory.Create(TDeviceType.FENDELIX_FM1415Device);
                string results = "";
                Assert.True(device.Connect(Port, ref results), results);
                // With no label set, the trigger gets no answer within the timeout; the result is
                // false and results is left empty.
                Assert.False(device.TriggerAndWait(1000, ref results));
                Assert.Equal("", results);
                device.Disconnect(ref results);
            }
        }

        [Fact]
        public void JTIAutoConnectFindsThePortAndBaudWhereTheDeviceAnswers()
        {
            // The device only answers at 230400 baud, so the 115200 in Port fails.
            Env("STANDIN_BAUD", "230400");
            using (new StandInDevice(7, "jti"))
            {
                IDevice device = CDeviceFactory.Create(TDeviceType.FENDELIX_FM1415Device);
                string results = "";
                Assert.False(device.Connect(Port, ref results));
                Assert.Equal("connection fails", results);
                TAutoConnectState state;
                // AutoConnect is stateful and is called repeatedly; each call that returns
                // AUTOCONNECT_TRYAGAIN moves on to the next candidate until COM7 at 230400
                // answers.
                while ((state = device.AutoConnect("COM8,COM7", ref results)) == TAutoConnectState.AUTOCONNECT_TRYAGAIN)
                {
                }
                Assert.Equal(TAutoConnectState.AUTOCONNECT_COMPLETE, state);
                Assert.Equal("COM7 230400 NONE 8 1", results);
                device.Disconnect(ref results);
                // After Disconnect, a new search takes one TRYAGAIN before COMPLETE, even on a
                // single port.
                Assert.Equal(TAutoConnectState.AUTOCONNECT_TRYAGAIN, device.AutoConnect("COM7", ref results));
                Assert.Equal(TAutoConnectState.AUTOCONNECT_COMPLETE, device.AutoConnect("COM7", ref results));
                device.Disconnect(ref results);
            }
        }

        [Fact]
        public void JADAKGetImageDrawsTheBarsOfTheLabel()
        {
            Environment.SetEnvironmentVariable("STANDIN_LABEL", "A1");
            using (new StandInDevice(7, "jti"))
            {
                IDevice device = CDeviceFactory.Create(TDeviceType.FENDELIX_FM1415Device);
                string results = "";
                Assert.True(device.Connect(Port, ref results), results);
                Image image = null;
                Assert.True(device.GetImage(ref image, TImageType.BITMAP, false, 0, IntPtr.Zero, IntPtr.Zero));
                // "A1" is 0x41 0x31: bars of 5, 2, 4, 2 modules (nibbles + 1) from black, 14 in
                // all with the one added, drawn into the 680 px from x = 10
                List<int> black = new List<int>();
                // Only row 75 is sampled; a pixel counts as black when its red channel is 0.
                for (int x = 0; x < image.Width; x++)
                {
                    if (((Bitmap)image).GetPixel(x, 75).R == 0)
                        black.Add(x);
                }
                // Two black runs are expected: 680 × 5 / 14 ≈ 243 px for the first bar and 680 × 4
                // / 14 ≈ 194 px for the third, with the 2-module gap between them ≈ 97 px.
                Assert.Equal(243 + 194, black.Count);
                // First run from x = 10 to 252 (243 px), then 253 to 349 white (97 px), then the
                // second run from 350 to 543 (194 px).
                Assert.Equal(new[] { 10, 252, 350, 543 }, new[] { black[0], black[242], black[243], black[436] });

                IntPtr buffer = Marshal.AllocHGlobal(1 << 20);
                int read;
                // A 1000-byte buffer is too small for the bitmap, so the buffer form of GetImage
                // fails.
                Assert.False(device.GetImage(buffer, 1000, out read, TImageType.BITMAP, false, 0, ref results, IntPtr.Zero, IntPtr.Zero));
                Assert.True(device.GetImage(buffer, 1 << 20, out read, TImageType.BITMAP, false, 0, ref results, IntPtr.Zero, IntPtr.Zero));
                // A BMP file starts with "BM", and the 32-bit value at offset 2 is the file size,
                // which must equal the bytes reported in read.
                Assert.Equal(new byte[] { (byte)'B', (byte)'M' }, new[] { Marshal.ReadByte(buffer), Marshal.ReadByte(buffer, 1) });
                Assert.Equal(read, Marshal.ReadInt32(buffer, 2));
                Marshal.FreeHGlobal(buffer);
                device.Disconnect(ref results);
            }
            Environment.SetEnvironmentVariable("STANDIN_LABEL", null);
            using (new StandInDevice(7, "jti"))
            {
                IDevice device = CDeviceFactory.Create(TDeviceType.FENDELIX_FM1415Device);
                string results = "";
                Image image = null;
                Assert.True(device.Connect(Port, ref results), results);
                // Without a label there are no bars to draw, so GetImage fails.
                Assert.False(device.GetImage(ref image, TImageType.BITMAP, false, 0, IntPtr.Zero, IntPtr.Zero));
                device.Disconnect(ref results);
            }
            // 300 characters give 1204 bytes of bars, more than GetBitmap takes
            string label = new string('7', 300);
            Env("STANDIN_LABEL", label);
            using (new StandInDevice(7, "jti"))
            {
                IDevice device = CDeviceFactory.Create(TDeviceType.FENDELIX_FM1415Device);
                string results = "", received = "";
                IntPtr buffer = Marshal.AllocHGlobal(1 << 20);
                int read;
                device.DataReceived += delegate(string data) { received += data; };
                Assert.True(device.Connect(Port, ref results), results);
                // Cleared after Connect so the assertion below sees only what GetImage wrote.
                results = "";
                Assert.False(device.GetImage(buffer, 1 << 20, out read, TImageType.BITMAP, false, 0, ref results, IntPtr.Zero, IntPtr.Zero));
                Assert.NotEqual("", results);
                Marshal.FreeHGlobal(buffer);
                Assert.True(device.Trigger());
                Thread.Sleep(1000);
                // EndsWith rather than Equal, because received may hold other text before the
                // label; the failed image capture leaves triggering working.
                Assert.EndsWith(label, received);
                device.Disconnect(ref results);
            }
        }

        // One S-record line: type, count, address and data, checksum.
        private static string Record(char type, string bytes)
        {
            // The count covers the address, the data and the checksum byte, so it is one more than
            // bytes; the sum starts with the count. For Record('9', "\0\0") the count is 3, the
            // sum is 3, and ~3 & 0xFF gives 0xFC, so the line is S9030000FC.
            int sum = bytes.Length + 1;
            string line = "S" + type + (bytes.Length + 1).ToString("X2");
            foreach (char c in bytes)
            {
                line += ((int)c).ToString("X2");
                sum += c;
            }
            return line + (~sum & 0xFF).ToString("X2") + "\n";
        }

        [Fact]
        public void JADAKFlashSendsTheFileLineByLineAndChangesTheVersion()
        {
            string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "i5flash")).FullName;
            string file = Path.Combine(folder, "2.05.s19");
            // The S0 record carries "2.05" after a zero address, which is the version expected
            // after flashing; the S1 record puts bytes 01 02 03 at address 0x0010.
            File.WriteAllText(file, Record('0', "\0\0" + "2.05") + Record('1', "\0\x10\x01\x02\x03") + Record('9', "\0\0"));
            List<int> positions = new List<int>();
            // The range callback records its upper bound and the position callback records each
            // position, so positions[0] is the range and the last entry is the final position.
            SetRange range = delegate(int lower, int upper) { positions.Add(upper); };
            SetPos pos = delegate(int n) { positions.Add(n); };
            using (new StandInDevice(7, "jti"))
            {
                IDevice device = CDeviceFactory.Create(TDeviceType.FENDELIX_FM1415Device);
                string results = "";
                Assert.True(device.Connect(Port, ref results), results);
                Assert.True(device.FlashDevice("7", file, false, ref results, Marshal.GetFunctionPointerForDelegate(range),
                    Marshal.GetFunctionPointerForDelegate(pos)), results);
                // The range upper bound is the file length in bytes, and the last position equals
                // it, so progress ends at the full size.
                Assert.Equal((int)new FileInfo(file).Length, positions[0]);
                Assert.Equal(positions[0], positions[positions.Count - 1]);
                // The test connects again before asking for the version, which now reads the one
                // stored in the S0 record.
                Assert.True(device.Connect(Port, ref results), results);
                Assert.True(device.GetVersion(ref results));
                Assert.Equal("2.05\r", results);
                device.Disconnect(ref results);
            }
        }

        [Fact]
        public void JADAKFlashFailsOnANakedLineAMissingFileOrAClosedPort()
        {
            string file = Path.GetTempFileName();
            // The middle line's checksum byte is 00, while Record would give ~(0x04 + 0x00 + 0x10
            // + 0xFF) & 0xFF = 0xEC, so the upload of this file is expected to fail.
            File.WriteAllText(file, Record('0', "\0\0" + "2.06") + "S1040010FF00\n" + Record('9', "\0\0"));
            using (new StandInDevice(7, "jti"))
            {
                IDevice device = CDeviceFactory.Create(TDeviceType.FENDELIX_FM1415Device);
                string results = "";
                Assert.False(device.FlashDevice("7", file, false, ref results, IntPtr.Zero, IntPtr.Zero));
                // FlashDevice refuses to run before Connect.
                Assert.Equal("Port not open", results);
                Assert.True(device.Connect(Port, ref results), results);
                // A missing file surfaces as a caught exception, reported with the "Exception: "
                // prefix.
                Assert.False(device.FlashDevice("7", file + ".none", false, ref results, IntPtr.Zero, IntPtr.Zero));
                Assert.StartsWith("Exception: ", results);
                Assert.False(device.FlashDevice("7", file, false, ref results, IntPtr.Zero, IntPtr.Zero));
                Assert.EndsWith("Device firmware uploading failed", results);
                // The failed upload leaves the old version 1.00 in place.
                Assert.True(device.GetVersion(ref results));
                Assert.Equal("1.00\r", results);
                device.Disconnect(ref results);
            }
        }

        [Fact]
        public void G6SecurityFirmwareIsWrittenToTheDevice()
        {
            string file = Path.GetTempFileName();
            File.WriteAllBytes(file, new byte[3000]);
            string results = "";
            using (StandInDevice device = new StandInDevice(7, "g6secure"))
            {
                // LoadSecurityFirmware opens the port from the number "7" itself, so a new
                // unconnected CG6Device works.
                Assert.True(new CG6Device().LoadSecurityFirmware("7", file, ref results, IntPtr.Zero, IntPtr.Zero), results);
                Assert.StartsWith("Flash success.", results);
                Assert.False(new CG6Device().LoadSecurityFirmware("7", file + ".none", ref results, IntPtr.Zero, IntPtr.Zero));
                Assert.Contains("LoadSecurityFirmware Exception", results);
                // a connected device stays connected, and its port is free again
                CG6Device g6 = new CG6Device();
                Assert.True(g6.Connect(Port, ref results), results);
                Assert.False(g6.LoadSecurityFirmware("7", file + ".none", ref results, IntPtr.Zero, IntPtr.Zero));
                Assert.True(g6.GetVersion(ref results), results);
                Assert.True(g6.LoadSecurityFirmware("7", file, ref results, IntPtr.Zero, IntPtr.Zero), results);
                // Stop returns the StandInDevice's log; only the two successful loads appear, each
                // with the file's 3000 bytes, and the failed loads add nothing.
                Assert.Equal("secure data: 3000 bytes\nsecure data: 3000 bytes\n", device.Stop());
            }
            // Outside the using block nothing answers on COM8, so loading fails.
            Assert.False(new CG6Device().LoadSecurityFirmware("8", file, ref results, IntPtr.Zero, IntPtr.Zero));
        }

        [Fact]
        public void ED40BootFileGoesToTheBootLoaderWhenTheSdkFindsNoDevice()
        {
            Environment.SetEnvironmentVariable("STANDIN_PORT", "5");
            string file = Path.Combine(Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "i5boot")).FullName, "boot.bin");
            File.WriteAllBytes(file, new byte[2500]);
            List<int> positions = new List<int>();
            SetRange range = delegate(int lower, int upper) { };
            SetPos pos = delegate(int n) { positions.Add(n); };
            string results = "";
            using (StandInDevice boot = new StandInDevice(7, "ed40boot"))
            {
                CED40MVPDevice device = new CED40MVPDevice();
                // Connect succeeds against the boot-loader mode even though this test is about the
                // path where no device is found.
                Assert.True(device.Connect(Port, ref results), results);
                Assert.True(device.FlashDevice("7", file, false, ref results, Marshal.GetFunctionPointerForDelegate(range),
                    Marshal.GetFunctionPointerForDelegate(pos)), results);
                Assert.Equal("Flash successfully", results);
                // Progress goes from 0 up to 100 and is then reset to 0.
                Assert.Equal(new[] { 0, 40, 81, 100, 0 }, positions);
                Thread.Sleep(3500);
                File.WriteAllBytes(file, new byte[0]);
                // A zero-byte boot file is rejected as unopenable.
                Assert.False(device.FlashDevice("7", file, false, ref results, IntPtr.Zero, IntPtr.Zero));
                Assert.StartsWith("failed to open the boot file", results);
                // The StandInDevice log records only the first, 2500-byte upload.
                Assert.Contains("boot file: 2500 bytes", boot.Stop());
            }
            using (new StandInDevice(7, "jti"))
            {
                CED40MVPDevice device = new CED40MVPDevice();
                Assert.True(device.Connect(Port, ref results), results);
                // The "jti" mode gives no acknowledgement to the '@' the boot loader path expects,
                // so flashing fails with that message.
                Assert.False(device.FlashDevice("7", file, false, ref results, IntPtr.Zero, IntPtr.Zero));
                Assert.Equal("failed to get the ack to @", results);
            }
            Environment.SetEnvironmentVariable("STANDIN_PORT", null);
        }

        [Fact]
        public void ConnectToAPortWithoutDeviceFails()
        {
            string results = "";
            // No StandInDevice is listening on COM8, so Connect must return false.
            Assert.False(new CCommDevice().Connect("COM8,115200,NONE,8,1", ref results));
        }
    }
}
