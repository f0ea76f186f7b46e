using System;
using System.Windows.Forms;
using System.Resources;

namespace MelleRen
{
    /// <summary>
    /// Auto-connect driver: each AutoConnect call tries one candidate port from the caller's list,
    /// so the caller steps through ports by calling again on TRYAGAIN.
    /// </summary>
    public class CFlexpointUSBDevice : CHHPProtocol
    {
        public CFlexpointUSBDevice()
            : base(TDeviceType.Flexpoint_USBDevice)
        {
            mAutoConnectBaudIdx = 0;
        }

        public override TAutoConnectState AutoConnect(string sParams, ref string sResults)
        {
            string params_;

            string[] s;

            try
            {
                //treat commas as separators between port names
                sParams = sParams.Replace(',', ' ');
                sParams = sParams.ToUpper();

                // Consecutive separators yield empty entries, which still count as ports and are
                // tried in turn.
                s = sParams.Split(' ');
                params_ = "";

                try
                {
                    params_ = s[mAutoConnectPortIdx];
                    // Only the first baud rate is ever tried, because the baud index is reset to 0
                    // on every failure.
                    params_ += "," + mBaudRates[mAutoConnectBaudIdx];
                    params_ += "," + mParity[mAutoConnectParityIdx];
                    params_ += "," + mDataBits[mAutoConnectDataIdx].ToString();
                    params_ += "," + mStopBits[mAutoConnectStopIdx];

                    if (Connect(params_, ref sResults))
                    {
                        ParseConnectionString(params_);
                        return TAutoConnectState.AUTOCONNECT_COMPLETE;
                    }
                    else
                    {
                        // Port index wraps to 0 once the last port fails, so the next call starts
                        // the list again.
                        mAutoConnectBaudIdx = 0;

                        if (mAutoConnectPortIdx < s.Length - 1)
                        {
                            mAutoConnectPortIdx++;
                            return TAutoConnectState.AUTOCONNECT_TRYAGAIN;
                        }
                        else
                        {
                            mAutoConnectPortIdx = 0;
                            sResults = "AutoConnect Failed";
                            return TAutoConnectState.AUTOCONNECT_FAILED;
                        }
                    }
                }
                catch (Exception X)
                {
                    // An index or lookup failure here falls through to the final FAILED return
                    // with sResults left unchanged.
                    sParams = X.Message;
                }
            }
            catch (Exception X)
            {
                sResults = "Device AutoConnect Exception For: " + sParams + "\r\n" + X.Message;
                return TAutoConnectState.AUTOCONNECT_FAILED;
            }

            return TAutoConnectState.AUTOCONNECT_FAILED;
        }

    }
}
