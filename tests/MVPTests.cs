using System;
using System.Collections.Generic;
using System.Threading;
using MelleRen;
using Xunit;

namespace MelleRen.Tests
{
    public class MVPTests : IDisposable
    {
        private readonly List<string> set = new List<string>();

        private void Env(string name, string value)
        {
            Environment.SetEnvironmentVariable(name, value);
            set.Add(name);
        }

        public void Dispose()
        {
            foreach (string name in set)
            {
                Environment.SetEnvironmentVariable(name, null);
            }
        }

        private static string WaitForData(Func<bool> trigger, Action<MelleRenEventHandler> subscribe)
        {
            string data = null;
            ManualResetEvent got = new ManualResetEvent(false);
            subscribe(s => { data = s; got.Set(); });
            trigger();
            got.WaitOne(2000);
            return data;
        }

        [Fact]
        public void SerialConnectsReadsVersionTriggersAndSendsCommands()
        {
            Env("STANDIN_PORT", "7");
            Env("STANDIN_BAUD", "115200");
            Env("STANDIN_VERSION", "2.50");
            Env("STANDIN_LABEL", "MVP-0042");
            CJADAKMVPSerialDevice device = new CJADAKMVPSerialDevice();
            string r = "";
            Assert.False(device.Connect("COM3,115200,NONE,8,1", ref r));
            Assert.False(device.Connect("COM7,9600,NONE,8,1", ref r));
            Assert.True(device.Connect("COM7,115200,NONE,8,1", ref r));
            Assert.Equal("Opened:COM7 115200 NONE 8 1", r);

            r = "";
            Assert.True(device.GetVersion(ref r));
            Assert.Equal("#2.50\r\n", r);
            r = "vision";
            Assert.True(device.GetVersion(ref r));
            Assert.Equal("#2.50\r\n", r);

            Assert.True(device.TriggerAndWait(1000, ref r));
            Assert.Equal("MVP-0042", r);
            device.FlushBuffer();
            Assert.Equal("MVP-0042", WaitForData(device.Trigger, h => device.DataReceived += h));
            Assert.True(device.UnTrigger());

            Assert.True(device.SendCommand("EXPTIME 1200.", 500, ref r));
            Assert.True(device.SendCommand("EXPTIME?", 500, ref r));
            Assert.Equal("#1200\r\n", r);
            Assert.True(device.SendBytesToDevice("#EXPTIME ?\r", 500, ref r));
            Assert.Equal("1200\r\n#", r);
            Assert.True(device.SendBytesToDevice("#EXPTIME 900.\r", 0, ref r));
            Assert.True(device.GetAllSettings(ref r));
            Assert.Contains("EXPTIME 900", r);

            Assert.True(device.Disconnect(ref r));
            Assert.False(device.SendCommand("EXPTIME?", 500, ref r));
            Assert.False(device.TriggerAndWait(1000, ref r));
        }

        [Fact]
        public void SerialAutoConnectAndAutoBaudFindPortAndBaud()
        {
            Env("STANDIN_PORT", "4");
            Env("STANDIN_BAUD", "38400");
            CJADAKMVPSerialDevice device = new CJADAKMVPSerialDevice();
            string r = "";
            TAutoConnectState state;
            int calls = 0;
            do
            {
                state = device.AutoConnect("COM2,COM4", ref r);
                calls++;
            }
            while (state == TAutoConnectState.AUTOCONNECT_TRYAGAIN);
            Assert.Equal(TAutoConnectState.AUTOCONNECT_COMPLETE, state);
            Assert.Equal("Opened:COM4 38400 NONE 8 1", r);
            Assert.Equal(8 * 2 * 5 * 2 + 6, calls);

            device = new CJADAKMVPSerialDevice();
            while ((state = device.AutoBaud("COM4", ref r)) == TAutoConnectState.AUTOCONNECT_TRYAGAIN)
            {
            }
            Assert.Equal("Opened:COM4 38400 NONE 8 1", r);
            while ((state = device.AutoBaud("COM2", ref r)) == TAutoConnectState.AUTOCONNECT_TRYAGAIN)
            {
            }
            Assert.Equal(TAutoConnectState.AUTOCONNECT_FAILED, state);

            Assert.True(device.ConnectToDevice("COM4,38400,NONE,8,1", ref r));
            Env("STANDIN_LABEL", "RAW-7");
            device.FlushBuffer();
            Assert.True(device.Trigger());
            Assert.Equal(5, device.BytesToRead());
            IntPtr buffer = System.Runtime.InteropServices.Marshal.AllocHGlobal(16);
            Assert.Equal(5, device.ReadBytesFromDevice(buffer, 0, 16, 100));
            Assert.Equal("RAW-7", System.Runtime.InteropServices.Marshal.PtrToStringAnsi(buffer, 5));
            System.Runtime.InteropServices.Marshal.FreeHGlobal(buffer);
            Assert.True(device.DisconnectFromDevice(ref r));
        }
    }
}
