using System;

namespace MelleRen
{
    /// <summary>
    /// The serial port of the ISCP devices: a CSerialPort with a hidden window, as SsiEngine has,
    /// to which the ISCP plugin posts its messages.
    /// </summary>
    public class CISCPPort : CSerialPort
    {
        private TDeviceType mDeviceType;
        private DeviceMsgHandler mMsgWindow;

        public CISCPPort(TDeviceType deviceType)
        {
            mDeviceType = deviceType;
            mMsgWindow = new DeviceMsgHandler();
        }

        /// <summary>
        /// The handle of the hidden window that receives the plugin's messages.
        /// </summary>
        public IntPtr GethHwnd()
        {
            return mMsgWindow.Handle;
        }
    }
}
