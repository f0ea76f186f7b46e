/*
 * Adapts the HHP protocol to the IT5385, sending a BARWN command to set a barcode window and two
 * IMG commands to set up the camera.
 */
using System;

namespace MelleRen
{
    public class CHHP5385Device : CHHPProtocol
    {
        public CHHP5385Device()
            : base(TDeviceType.HHP_IT5385Device)
        {

        }

        public override bool SetupBarcodeWindow(int nWindow, int nLeft, int nTop, int nWidth, int nHeight)
        {
            // Milliseconds allowed for the device to answer the window command.
            const int cnTimeout = 2000;
            string sResults = "";
            int[] ROIArray = new int[4];
            ROIArray[0] = nLeft;
            ROIArray[1] = nTop;
            ROIArray[2] = nWidth;
            ROIArray[3] = nHeight;
   
            // Only windows 1 to 4 are accepted; the window check and the connection check both run
            // before any command is sent.
            if (nWindow <= 0 || nWindow > 4) //check window is valid
                return false;
            if (!DeviceConnected())
                return false;

            // For example, window 2 sends BARWN2 followed by the four ROI values in the order
            // left, top, width, height.
            string sCommand = "BARWN" + Convert.ToString(nWindow) + DraviLix.MelleRenUtil.JDKROI2String(ROIArray, true);
            return (SendCommand(sCommand, cnTimeout, ref sResults));
        }

        public override bool InitializeCamera()
        {
            // The && stops early, so the second command is not sent when the first fails, and the
            // result is true only if both succeed.
            bool bRes = false;
            string sResults = "";
            //Using VGA resolution & Window WHole image (for Ram)
            if (SendCommand("IMGVGA0.", ref sResults) &&
                SendCommand("IMGWNR1279.", ref sResults))
            {
                bRes = true;
            }
            return bRes;
        }
    }
}
