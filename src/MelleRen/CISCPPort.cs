using System;
using System.Runtime.InteropServices;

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
        private const int WM_USER = 0x0400;

        public CISCPPort(TDeviceType deviceType)
        {
            mDeviceType = deviceType;
            mMsgWindow = new DeviceMsgHandler();
            mMsgWindow.SnapiMsg += new DeviceMsgHandler.MsgHandler(On_PluginMsg);
        }

        /// <summary>
        /// The plugin's event, message WM_USER + 1 (the id CEVDevice registers): wParam points to
        /// the text and lParam is its length. It is raised as DataReceived.
        /// </summary>
        private void On_PluginMsg(ref System.Windows.Forms.Message msg)
        {
            if (msg.Msg == WM_USER + 1)
            {
                RaiseDataReceived(Marshal.PtrToStringAnsi(msg.WParam, msg.LParam.ToInt32()));
            }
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
