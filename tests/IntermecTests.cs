using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using MelleRen;
using Xunit;

namespace MelleRen.Tests
{
    public class IntermecTests : IDisposable
    {
        delegate void SetPos(int nPos);
        readonly List<int> progress = new List<int>();
        readonly SetPos setPos;
        readonly string dir = Path.Combine(Path.GetTempPath(), "intermectests");

        public IntermecTests()
        {
            setPos = p => progress.Add(p);
            Directory.CreateDirectory(dir);
        }

        public void Dispose()
        {
            foreach (string name in new[] { "LABEL", "PORT", "BAUD", "VERSION", "HOST", "USB" })
                Environment.SetEnvironmentVariable("STANDIN_" + name, null);
        }

        static void Input(string name, string value)
        {
            Environment.SetEnvironmentVariable("STANDIN_" + name, value);
        }

        string File(string name)
        {
            string path = Path.Combine(dir, name);
            System.IO.File.WriteAllText(path, "image of " + name);
            return path;
        }

        IntPtr Progress => Marshal.GetFunctionPointerForDelegate(setPos);

        [Fact]
        public void EA15ConnectsReadsVersionAndLabel()
        {
            Input("PORT", "3"); Input("VERSION", "2.10"); Input("LABEL", "EA15-LABEL");
            IDevice device = CDeviceFactory.Create(TDeviceType.Intermec_EA15Device);
            string results = "";
            Assert.True(device.Connect("com3,115200,none,8,1", ref results), results);
            Assert.True(device.GetVersion(ref results));
            Assert.Equal("2.10", results);
            Assert.True(device.Trigger());
            Assert.True(device.UnTrigger());
            Assert.True(device.TriggerAndWait(1000, ref results));
            Assert.Equal("EA15-LABEL", results);
            Input("LABEL", null);
            Assert.False(device.TriggerAndWait(1000, ref results));
            Assert.True(device.Disconnect(ref results));
            Assert.False(device.GetVersion(ref results));
        }

        [Theory]
        [InlineData("COM4,115200,NONE,8,1", "handle null")]
        [InlineData("COM3,9600,NONE,8,1", "handle null")]
        [InlineData("COM3,115200,NONE,8", "Invalid Connections Paramaters")]
        [InlineData("COM3,115200,BAD,8,1", "Parsing error")]
        public void IntermecConnectFailsWhereNoReaderAnswers(string settings, string expected)
        {
            Input("PORT", "3"); Input("BAUD", "115200");
            string results = "";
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
            Assert.False(device.IntermecIscpSetBaudRate(3));
            Assert.True(device.IntermecIscpSetBaudRate(11));
            Assert.False(device.Connect("COM1,9600,NONE,8,1", ref results));
            Assert.True(device.Connect("COM1,115200,NONE,8,1", ref results));
            Input("BAUD", null);
        }

        [Fact]
        public void ED40AutoConnectSweepsPortsAndRaisesLabel()
        {
            Input("PORT", "2"); Input("BAUD", "38400"); Input("VERSION", "4.5");
            CED40IntermecDevice device = new CED40IntermecDevice();
            string results = "";
            TAutoConnectState state;
            int calls = 0;
            do { state = device.AutoConnect("COM1,COM2", ref results); calls++; }
            while (state == TAutoConnectState.AUTOCONNECT_TRYAGAIN);
            Assert.Equal(TAutoConnectState.AUTOCONNECT_COMPLETE, state);
            Assert.Equal(8, calls);
            Assert.True(device.GetVersionWithTimeout(ref results, 500));
            Assert.Equal("4.5", results);

            Input("LABEL", "ED40-LABEL");
            string received = null;
            device.DataReceived += s => received = s;
            Assert.True(device.Trigger());
            for (int i = 0; i < 50 && received == null; i++) Thread.Sleep(100);
            Assert.Equal("ED40-LABEL", received);
            Assert.True(device.EnableDataReceived(0));

            IntPtr buffer = Marshal.AllocHGlobal(64);
            Assert.True(device.Trigger());
            Assert.Equal(10, device.ReadBytesFromDevice(buffer, 0, 64, 100));
            Assert.Equal("ED40-LABEL", Marshal.PtrToStringAnsi(buffer, 10));
            Assert.True(device.Trigger());
            device.FlushBuffer();
            Assert.Equal(0, device.ReadBytesFromDevice(buffer, 0, 64, 100));
            Marshal.FreeHGlobal(buffer);
            Assert.True(device.Disconnect(ref results));
        }

        [Fact]
        public void ED40AutoConnectFailsWhereNoReaderAnswers()
        {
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
            Assert.True(device.IntermecIscpSetBaudRate(11));
            Assert.True(device.ReconnectForFlashing());
            Assert.False(device.FlashDevice("COM1", Path.Combine(dir, "none.bin") + "," + File("drv.drx"), false, ref results, IntPtr.Zero, Progress));
            Assert.Equal("Flash fails", results);
            Assert.True(device.ReconnectForFlashing());
            Assert.True(device.FlashDevice("COM1", File("ed40fw.bin") + "," + File("drv.drx"), false, ref results, IntPtr.Zero, Progress));
            Assert.Equal("Flash successfully", results);
            Assert.Equal(100, progress[progress.Count - 1]);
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
            Assert.Equal("DLL Version: IscpRsPlugin stand-in 1, FW: EV3.1", results);
            Assert.True(device.Trigger());
            Assert.True(device.UnTrigger());
            Assert.True(device.SendBytesToDevice("41424105", 500, ref results));
            Assert.True(device.SendBytesToDevice("404241", 500, ref results));
            Assert.Equal("05 ", results);
            Assert.True(device.SendBytesToDevice("464241", 500, ref results));
            Assert.Equal("00 FF ", results);
            Assert.False(device.SendBytesToDevice("474241", 500, ref results));
            Assert.True(device.GetAllSettings(ref results));
            Assert.Contains("Code 39: 05 \r\n", results);
            Assert.Contains("ISCP parameters: 01 01 01 01 \r\n", results);
            Assert.True(device.Disconnect(ref results));
            Assert.False(device.GetAllSettings(ref results));
        }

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
            Assert.Equal(TAutoConnectState.AUTOCONNECT_TRYAGAIN, device.AutoConnect("COM1,COM3", ref results));
            Assert.Equal(TAutoConnectState.AUTOCONNECT_COMPLETE, device.AutoConnect("COM1,COM3", ref results));
            Assert.True(device.GetAllSettings(ref results));
            Assert.False(device.FlashDevice("3", Path.Combine(dir, "none.bin") + "," + File("boot.dat"), false, ref results, IntPtr.Zero, Progress));
            Assert.Equal("Error in flashing", results);
            Assert.True(device.FlashDevice("3", File("evfw.bin") + "," + File("boot.dat"), false, ref results, IntPtr.Zero, Progress));
            Assert.Equal("Flashing succeed", results);
            Assert.Equal(100, progress[progress.Count - 1]);
            Assert.True(device.GetVersion(ref results));
            Assert.EndsWith("FW: evfw", results);
            Assert.True(device.Disconnect(ref results));
        }
    }
}
