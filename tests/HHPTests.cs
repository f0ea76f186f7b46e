using System;
using System.Collections.Generic;
using MelleRen;
using Xunit;

namespace MelleRen.Tests
{
    /// <summary>The HHP imagers (serial and Ethernet) against the native stand-ins.</summary>
    public class HHPTests : IDisposable
    {
        private readonly List<string> mSet = new List<string>();

        private void Set(string name, string value)
        {
            Environment.SetEnvironmentVariable(name, value);
            mSet.Add(name);
        }

        public void Dispose()
        {
            foreach (string name in mSet)
            {
                Environment.SetEnvironmentVariable(name, null);
            }
        }

        private static IDevice Connected(IDevice device, string settings)
        {
            string results = "";
            Assert.True(device.Connect(settings, ref results), results);
            return device;
        }

        [Fact]
        public void SerialConnectReadsVersionsAndLabel()
        {
            Set("STANDIN_PORT", "5");
            Set("STANDIN_VERSION", "IT5080 4.2");
            Set("STANDIN_LABEL", "LOT-7731");
            IDevice device = Connected(CDeviceFactory.Create(TDeviceType.HHP_IT5080Device), "COM5,115200,NONE,8,1");
            foreach (string query in new[] { "", "simple", "vision" })
            {
                string version = query;
                Assert.True(device.GetVersion(ref version));
                Assert.Equal("IT5080 4.2", version);
            }
            string label = "";
            Assert.True(device.TriggerAndWait(1000, ref label));
            Assert.Equal("LOT-7731", label);
            Assert.True(device.Disconnect(ref label));
        }

        [Fact]
        public void SerialConnectFailsWhereNoDeviceAnswersAndNoLabelLeavesResult()
        {
            Set("STANDIN_PORT", "5");
            string results = "";
            IDevice device = CDeviceFactory.Create(TDeviceType.HHP_IT5080Device);
            Assert.False(device.Connect("COM4,115200,NONE,8,1", ref results));
            Assert.Equal("handle null", results);
            Assert.False(device.Connect("COM5,115200,NONE", ref results));
            Connected(device, "COM5,115200,NONE,8,1");
            results = "none";
            Assert.True(device.TriggerAndWait(100, ref results));
            Assert.Equal("none", results);
            device.Disconnect(ref results);
        }

        [Fact]
        public void SerialLabelComesThroughDataReceivedAndRawReads()
        {
            Set("STANDIN_LABEL", "EVT-42");
            IDevice device = Connected(CDeviceFactory.Create(TDeviceType.HHP_IT5080Device), "COM3,115200,NONE,8,1");
            var got = new System.Threading.ManualResetEvent(false);
            string data = "";
            MelleRenEventHandler handler = delegate(string s) { data += s; got.Set(); };
            device.DataReceived += handler;
            Assert.True(device.Trigger());
            Assert.True(got.WaitOne(3000));
            Assert.Equal("EVT-42", data);
            device.DataReceived -= handler;
            Assert.True(device.UnTrigger());

            Assert.True(device.Trigger());
            Assert.Equal(6, device.BytesToRead());
            IntPtr buffer = System.Runtime.InteropServices.Marshal.AllocHGlobal(16);
            System.Runtime.InteropServices.Marshal.WriteByte(buffer, 0, (byte)'>');
            Assert.Equal(6, device.ReadBytesFromDevice(buffer, 1, 6, 100));
            Assert.Equal(">EVT-42", System.Runtime.InteropServices.Marshal.PtrToStringAnsi(buffer, 7));
            Assert.True(device.Trigger());
            device.FlushBuffer();
            Assert.Equal(0, device.BytesToRead());
            System.Runtime.InteropServices.Marshal.FreeHGlobal(buffer);
            device.Disconnect(ref data);
        }

        [Fact]
        public void AutoConnectFindsThePortAndBaud()
        {
            Set("STANDIN_PORT", "6");
            Set("STANDIN_BAUD", "115200");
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

            Set("STANDIN_BAUD", "921600");
            IDevice flexpoint = new CFlexpointUSBDevice();
            Assert.Equal(TAutoConnectState.AUTOCONNECT_TRYAGAIN, flexpoint.AutoConnect("COM5,COM6", ref results));
            Assert.Equal(TAutoConnectState.AUTOCONNECT_COMPLETE, flexpoint.AutoConnect("COM5,COM6", ref results));
            Assert.Equal("Opened:COM6 921600 NONE 8 1", results);
            flexpoint.Disconnect(ref results);
            Set("STANDIN_BAUD", "115200");
            flexpoint = new CFlexpointUSBDevice();
            Assert.Equal(TAutoConnectState.AUTOCONNECT_TRYAGAIN, flexpoint.AutoConnect("COM5,COM6", ref results));
            Assert.Equal(TAutoConnectState.AUTOCONNECT_FAILED, flexpoint.AutoConnect("COM5,COM6", ref results));
        }
    }
}
