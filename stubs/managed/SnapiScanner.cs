// Stand-in, not the maker's code: the SNAPI USB scanner wrapper class SeldeRio.SnapiScanner,
// with only what CFM1Series9USBDevice calls. Compiled into the library (it raises SeldeRio's
// EventArgs through the internal ImageDataFactory). It behaves as scanner 1 of the simulated
// device in StandinDevice.cs; its events are raised on a thread of its own, shortly after the
// call that causes them.
using System;
using System.Text;
using System.Threading;
using Standin;

namespace SeldeRio
{
    class SnapiScanner
    {
        public delegate void FirmwareUpdateComplete(string data);

        public event EventHandler Decode, Image, Version, Params, FirmwareUpdate, Capabilities;
        public event FirmwareUpdateComplete UpdateComplete;

        bool connected, enabled = true, snapshot;

        public bool FindSnapDevice() { return StandinDevice.Scanners > 0; }

        public bool Connect()
        {
            connected = FindSnapDevice();
            if (connected)
                StandinDevice.Connect();
            return connected;
        }

        public void DisConnect() { connected = false; }

        public bool IsAttached { get { return connected && FindSnapDevice(); } }

        public bool ScannerEnabled { get { return enabled; } set { enabled = value; } }

        public void ScannerEnable(bool value) { enabled = value; }

        void Later(Action raise)
        {
            new Thread(delegate () { Thread.Sleep(50); raise(); }) { IsBackground = true }.Start();
        }

        void Raise(EventHandler handler, EventArgs e)
        {
            if (handler != null)
                handler(this, e);
        }

        public void TransmitVersion()
        {
            if (IsAttached)
                Later(delegate () { Raise(Version, new VersionData(StandinDevice.Version, "SN1", "0", "0")); });
        }

        /// <summary>Takes a picture after SnapShot, else decodes the label in view, if any.</summary>
        public int PullTrigger()
        {
            if (!IsAttached)
                return -1;
            if (snapshot)
            {
                snapshot = false;
                byte[] picture = StandinDevice.Image();
                if (picture != null)
                    Later(delegate () { Raise(Image, ImageDataFactory.CreateImageData(picture, picture.Length)); });
            }
            else if (enabled && StandinDevice.Label != null)
            {
                string label = StandinDevice.Label;
                Later(delegate () { Raise(Decode, new DecodeData(label)); });
            }
            return 0;
        }

        public int ReleaseTrigger() { return IsAttached ? 0 : -1; }

        public int SnapShot()
        {
            if (!IsAttached)
                return -1;
            snapshot = true;
            return 0;
        }

        public bool SetParam(SnapiParam param)
        {
            SnapiSimpleParam simple = param as SnapiSimpleParam;
            if (simple == null)
                throw new InvalidParamClass();
            if (!IsAttached)
                return false;
            StandinDevice.Set(simple.RawId, simple.RawValue.ToString());
            return true;
        }

        /// <summary>Raises Params for each id up to the first 0: id low byte, high byte, value.</summary>
        public void RequestParameters(short[] ids)
        {
            if (!IsAttached)
                return;
            foreach (short id in ids)
            {
                if (id == 0)
                    break;
                byte[] data = { (byte)id, (byte)(id >> 8), (byte)short.Parse(StandinDevice.Get(id)) };
                Later(delegate () { Raise(Params, new ParamData(data, data.Length)); });
            }
        }

        public void RequestScannerCapabilities()
        {
            byte[] data = Encoding.ASCII.GetBytes("DECODE IMAGE FIRMWARE\0");
            if (IsAttached)
                Later(delegate () { Raise(Capabilities, new CapabilitiesData(data, data.Length)); });
        }

        /// <summary>
        /// 0 when the load starts: FirmwareUpdate (start, steps), one per step, then UpdateComplete.
        /// Nonzero when not attached or the file is missing or empty.
        /// </summary>
        public int UpdateFirmware(string path)
        {
            if (!IsAttached || !StandinDevice.FirmwareReadable(path))
                return -1;
            Later(delegate ()
            {
                Raise(FirmwareUpdate, new FirmwareUpdateData(true, StandinDevice.FirmwareSteps));
                for (int step = 1; step <= StandinDevice.FirmwareSteps; step++)
                {
                    Thread.Sleep(20);
                    Raise(FirmwareUpdate, new FirmwareUpdateData(false, step));
                }
                StandinDevice.FirmwareLoaded(path);
                if (UpdateComplete != null)
                    UpdateComplete(path);
            });
            return 0;
        }

        public void SetParameterDefaults() { StandinDevice.Defaults(); }

        public void SoundBeeper(byte code) { }

        public void AimOn() { }

        public void AimOff() { }

        public void LedOn(byte led) { }

        public void LedOff(byte led) { }

        public void EnterLowPowerMode() { }
    }
}
