using System;
using System.Runtime.InteropServices;

namespace MelleRen
{
    public class CHHP1300gDevice : CHHPProtocol
    {
        [DllImport("Flash1300g.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern int FlashScanner232(
          [MarshalAs(UnmanagedType.BStr)]
          string FileName,
          [MarshalAs(UnmanagedType.BStr)]
          string comPortName, IntPtr pcb);

        //
        // Definitions:
        //
        private const string DLLNAME = "Flash1300g.dll";
        private const int CUR_SUCCESS = 0;

        // constructor
        public CHHP1300gDevice()
            : base(TDeviceType.HHP_1300gDevice)
        {
        }
        #region IDevice implementation
        /// <summary>
        /// Disconnects the serial link before flashing and reconnects afterwards, so a failed
        /// reconnect is reported in sResults even when the flash itself succeeded.
        /// </summary>
        public override bool FlashDevice(string strPort, string sFilename, bool isRom, ref string sResults, IntPtr pSetRange, IntPtr pSetPos)
        {
            // Flash the device with the specified firmware.
            // Expects to be in connected state.  Will disconnect from device, Flash, then reconnect
            //
            try
            {
                bool bRetval = false;
                // Here 1 means success and 0 failure; the DLL result is mapped into this sense
                // after the call.
                int nRetCode = 0; //0 means failed. Mark the value is different from DLL In 1300G.dll, the value is 0 means SUCCESS.
                string sError = "";
                SetRange SetRangeDelegate = null;
                if (!pSetRange.Equals(IntPtr.Zero))
                {
                    // Create a delegate to the function we want to call
                    SetRangeDelegate = (SetRange)Marshal.GetDelegateForFunctionPointer(pSetRange, typeof(SetRange));
                    // Sets the caller's progress range to 0..100 before any flashing starts.
                    SetRangeDelegate(0, 100);  // start the timer counter
                }
                // Holding this mutex keeps other device operations out while the port is closed
                // and being flashed.
                mDataReceivedMutex.WaitOne(); //wait other operating is completed.
                try
                {
                    // A zero handle means not connected; the mutex must be released here because
                    // this early return skips the release further down.
                    if (m_jdkSerialHandle != 0)
                    {
                        Disconnect(ref sResults);
                    }
                    else
                    {
                        sResults = "Not connected!";
                        mDataReceivedMutex.ReleaseMutex();
                        return (false);
                    }
                    // The first space-separated token of the connection settings is used as the
                    // COM port name for the flash DLL.
                    string[] settings = m_strConnectionSettings.Split(' ');
                    nRetCode = FlashScanner232(sFilename, settings[0], pSetPos); // Flash and then callback pSetPos during upload
                    nRetCode = (nRetCode == CUR_SUCCESS) ? 1 : 0;
                }
                catch (Exception error) { sError = ": " + error.Message; }
                // Released on both the success and the exception path, since the inner catch does
                // not rethrow.
                mDataReceivedMutex.ReleaseMutex(); // release mutex after operating is completed

                string sReconnect = "";
                // Reconnect is always attempted, even after a failed flash, using the same
                // settings as the original connection.
                if (!Connect(m_strConnectionSettings, ref sResults))
                {
                    sReconnect = ", but failed to reconnect!";
                }

                if (nRetCode == 1)
                {
                    sResults = "Flash succeed" + sReconnect;
                    bRetval = true;
                }
                else
                {
                    sResults = "Flash failed" + sError + sReconnect;
                }
                return (bRetval);
            }
            catch (Exception error)
            {
                sResults = "Exception: " + error.Message;
                return (false);
            }
        }
        #endregion
    }
}
