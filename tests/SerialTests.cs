using System;
using MelleRen;
using Xunit;

namespace MelleRen.Tests
{
    public class SerialTests
    {
        [Fact]
        public void CommDeviceSendCommandGetsTheVersion()
        {
            using (new StandInDevice(7, "jti"))
            {
                CCommDevice device = new CCommDevice();
                string results = "";
                Assert.True(device.Connect("COM7,115200,NONE,8,1", ref results), results);
                Assert.True(device.SendCommand("#revsoft\r", 2000, ref results));
                Assert.Equal("1.00\r", results);
                device.Disconnect(ref results);
            }
        }
    }
}
