/*
 * Adds a flash sequence on top of the MVP protocol base class. CColdFireMVPProtocol requires an
 * open serial handle, sends DNLDAPP, waits three seconds, then runs the base flash.
 * CRenmelioRFIDDevice follows a successful flash with a one-second pause and a RUN command, while
 * CJADAKMVPSerialDevice only fixes its device type.
 */
using System;
using System.Windows.Forms;

namespace MelleRen
{
    public class CColdFireMVPProtocol : CJADAKMVPProtocol
    {
        public CColdFireMVPProtocol(TDeviceType deviceType) : base(deviceType) { }

        public override bool FlashDevice(string strPort, string sFilename, bool isRom, ref string sResults, IntPtr pSetRangeCB, IntPtr pSetPosCB)
        {
            bool r = false;
            try
            {
                // A zero handle means no open link, so nothing is sent.
                if (m_jdkSerialHandle == 0)
                {
                    sResults = "Not connected";
                    return false;
                }

                // If DNLDAPP does not succeed within 2000 ms, r stays false and sResults keeps
                // whatever SendCommand wrote.
                if (SendCommand("DNLDAPP", 2000, ref sResults))
                {
                    System.Threading.Thread.Sleep(3000);
                    r = base.FlashDevice(strPort, sFilename, isRom, ref sResults, pSetRangeCB, pSetPosCB);
                }
            }
            catch (Exception e)
            {
                sResults = e.Message;
            }
            return r;
        }
    }

    public class CRenmelioRFIDDevice : CColdFireMVPProtocol
    {
        public CRenmelioRFIDDevice() : base(TDeviceType.RenmelioRFIDDevice) { }

        public override bool FlashDevice(string strPort, string sFilename, bool isRom, ref string sResults, IntPtr pSetRangeCB, IntPtr pSetPosCB)
        {
            string res = "";
            if (!base.FlashDevice(strPort, sFilename, isRom, ref sResults, pSetRangeCB, pSetPosCB))
            {
                return false;
            }

            System.Threading.Thread.Sleep(1000);
            // RUN's reply goes to res and is not used; if RUN fails after a good flash, false is
            // returned with a message of its own.
            if (SendCommand("RUN", 2000, ref res))
            {
                return true;
            }

            sResults = "Flash successful but failed to start app code!";
            return false;
        }
    }

    public class CJADAKMVPSerialDevice : CJADAKMVPProtocol
    {
        public CJADAKMVPSerialDevice() : base(TDeviceType.FENDELIX_MVPSerialDevice) { }
    }
}
