/*
 * xUnit checks that CDeviceFactory builds a device for each of eight listed TDeviceType values and
 * that the device reports that type back, that it gives null for COMM_Device, and that an EA15
 * device's revision text starts with the expected revision. DATFileTests writes records to
 * temporary files and checks how DATFile splits them and when it rejects a file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using MelleRen;
using SsiLite;
using Xunit;

namespace MelleRen.Tests
{
    public class FactoryTests : StandInTest
    {
        [Theory]
        [InlineData(TDeviceType.HHP_IT5080Device)]
        [InlineData(TDeviceType.HHP_IT5385Device)]
        [InlineData(TDeviceType.FENDELIX_FM1415Device)]
        [InlineData(TDeviceType.FENDELIX_MVPSerialDevice)]
        [InlineData(TDeviceType.Intermec_EA15Device)]
        [InlineData(TDeviceType.Intermec_EVDevice)]
        [InlineData(TDeviceType.FM2350_Socket_Device)]
        [InlineData(TDeviceType.Intermec_ED40Device)]
        public void CreateGivesDeviceOfThatType(TDeviceType type)
        {
            IDevice device = CDeviceFactory.Create(type);
            Assert.NotNull(device);
            Assert.Equal(type, device.GetDeviceType());
        }

        [Fact]
        public void CreateGivesNullForOtherTypes()
        {
            Assert.Null(CDeviceFactory.Create(TDeviceType.COMM_Device));
        }

        [Fact]
        public void RevisionTextNamesTheRevision()
        {
            string revision = "";
            Assert.True(CDeviceFactory.Create(TDeviceType.Intermec_EA15Device).GetMelleRenRevision(ref revision));
            Assert.StartsWith("REV F 3.29 @", revision);
        }
    }

    public class DATFileTests
    {
        private static string Write(params byte[][] records)
        {
            string path = Path.GetTempFileName();
            using (FileStream f = File.Create(path))
            {
                foreach (byte[] r in records)
                {
                    f.Write(r, 0, r.Length);
                }
            }
            return path;
        }

        [Fact]
        public void RecordsAreReadBackInOrderAndCounted()
        {
            // Each record leads with its own big-endian length: 0,6 makes the first record six
            // bytes and 0,5 the second five, so the records end exactly at the end of the file and
            // both come back in order.
            byte[] first = { 0, 6, 0x64, 0x10, 0x04, 9 };
            byte[] second = { 0, 5, 0x64, 0x11, 0x00 };
            DATFile file = new DATFile(Write(first, second));
            Assert.True(file.IsValid());
            Assert.Equal(2, file.RecordCount);
            Assert.Equal(new List<byte[]> { first, second }, new List<byte[]>(file));
        }

        [Fact]
        public void TruncatedEmptyOrMissingFileIsNotValid()
        {
            // The record claims six bytes but only five are written, so its length runs past the
            // end; an empty file yields no records; a missing path cannot be read.
            Assert.False(new DATFile(Write(new byte[] { 0, 6, 0x64, 0x10, 0x04 })).IsValid());
            Assert.False(new DATFile(Write()).IsValid());
            Assert.False(new DATFile(Path.Combine(Path.GetTempPath(), "no-such.dat")).IsValid());
        }
    }
}
