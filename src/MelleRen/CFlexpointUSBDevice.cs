/*
 * Tries to open a Flexpoint USB device on one port per call, walking a comma- or space-separated
 * list of port names. Each call joins the current port with the baud, parity, data-bit and
 * stop-bit entries at the inherited indices into a comma-separated string and passes it to
 * Connect. Success parses that string and reports completion. Failure moves to the next port and
 * returns TRYAGAIN, or, after the last port, wraps back to the first and reports failure, so
 * callers repeat the call while TRYAGAIN returns.
 */
using System;
using System.Windows.Forms;
using System.Resources;

namespace MelleRen
{
    public class CFlexpointUSBDevice : CHHPProtocol
    {
        public CFlexpointUSBDevice()
            : base(TDeviceType.Flexpoint_USBDevice)
        {
            mAutoConnectBaudIdx = 0;
        }

        public override TAutoConnectState AutoConnect(string sParams, ref string sResults)
        {
            string sTempParams;

            string[] splitParams;

            try
            {
                //treat commas as separators between port names
                sParams = sParams.Replace(',', ' ');
                sParams = sParams.ToUpper();

                // Adjacent separators give empty entries, e.g. "COM1, COM2" splits into "COM1", ""
                // and "COM2", so one attempt uses an empty port name.
                splitParams = sParams.Split(' ');
                sTempParams = "";

                try
                {
                    sTempParams = splitParams[mAutoConnectPortIdx];
                    sTempParams += "," + mBaudRates[mAutoConnectBaudIdx];
                    sTempParams += "," + mParity[mAutoConnectParityIdx];
                    sTempParams += "," + mDataBits[mAutoConnectDataIdx].ToString();
                    sTempParams += "," + mStopBits[mAutoConnectStopIdx];

                    if (Connect(sTempParams, ref sResults))
                    {
                        ParseConnectionString(sTempParams);
                        return TAutoConnectState.AUTOCONNECT_COMPLETE;
                    }
                    else
                    {
                        mAutoConnectBaudIdx = 0;

                        if (mAutoConnectPortIdx < splitParams.Length - 1)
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
                    // Only sParams takes the message, so the final FAILED return leaves sResults
                    // unchanged.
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
