/*
 * Flashes an HS2 device, choosing the route by file extension. A .dat file goes through the same
 * background-worker flow as the RS232 flash class. That flow opens an upload engine at 9600 baud
 * on "COM" plus the Port argument and sends records from ProcDispatch_Flash on the worker thread.
 * Meanwhile FlashDevice pumps the message loop until strData is set or ten minutes pass. A .s19
 * file is handed to a new CHS2Device connected with the string saved by Connect. Connect opens
 * nothing and only stores and checks the parameters, so it must run before a .s19 flash; other
 * extensions return false.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Threading;
using System.ComponentModel;
using Microsoft.Win32;
//
using SsiLite;
using IxviRio;
//
namespace MelleRen
{
    public class CHS2Pritatro : MelleRen.CSSIProtocol
    {
        SsiUploadEngine m_UploadEngine;
        DATFile datFile;
        static int nProgMaximum = 0;
        static int nProgPercent = 0;
        /// <summary>
        /// Created for each .s19 flash and left set afterwards.
        /// </summary>
        public IDevice tDevice = null;
        string tResults = "";
        /// <summary>
        /// The raw connect string, kept exactly as given.
        /// </summary>
        string SaveParams = "";

        /// <summary>
        /// Uses the same device type as the RS232 flash class.
        /// </summary>
        public CHS2Pritatro() : base(MelleRen.TDeviceType.FM1_Series9SerialDevice)
        {
            nProgMaximum = 1;
            nProgPercent = 0;
        }

        public override bool Connect(string strParams, ref string Results)
        {
            bool bResults = false;

            // Stored before parsing, so even a string that fails the check below is what a later
            // .s19 flash uses.
            SaveParams = strParams;
            try
            {
                strParams = strParams.Replace(',', ' ');
                strParams = strParams.ToUpper();
                string[] Params = strParams.Split(' ');
                // The converted value is discarded; this only checks that the second token is an
                // integer. "COM3,abc" throws FormatException and "COM3" alone throws an index
                // error, both reported through Results.
                Convert.ToInt32(Params[1]);
                Results = "Opened:" + strParams;
                bResults = true;
            }
            catch (Exception ex)
            {
                Results = ex.Message;
            }
            return bResults;
        }

        #region MelleRen.IDevice Members

        /// <summary>
        /// Runs when the worker finishes. It confirms that the device sent its flash completion
        /// code, then re-enables received-data handling and closes the upload engine.
        /// </summary>
        private void worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (m_UploadEngine.WaitOnFlashComplete())
            {
                //unit has been reflashed
                this.strData += "Successfully reflashed unit";
                this.bFlashSuccess = true;
            }
            else
            {
                this.strData += "Flash failure, do not receive the flash completion code, get " + Convert.ToString(m_UploadEngine.LastCommandStatus);
            }

            m_UploadEngine.EnableDataReceived(true);
            m_UploadEngine.Close();
        }

        private void worker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            if (mSetPos != null)
            {
                int percentage = e.ProgressPercentage * 100 / nProgMaximum;
                if (percentage <= 100)
                    mSetPos(percentage);
            }
        }

        /// <summary>
        /// Runs on the worker thread and enters flash mode with the HS2 method. Success sets only
        /// e.Result, so the wait in FlashDevice continues until the completion handler writes
        /// strData.
        /// </summary>
        private void ProcDispatch_Flash(object sender, DoWorkEventArgs e)
        {
            try
            {
                m_UploadEngine.EnableDataReceived(false);

                if (!m_UploadEngine.EnterFlashModeForHS2MOT())
                {
                    strData = "Failed to enter flash programming mode";
                    m_UploadEngine.EnableDataReceived(true);
                    return;
                }

                nProgMaximum = datFile.RecordCount;
                int iProgress = 0;
                foreach (byte[] data in datFile)
                {
                    if (!m_UploadEngine.SendAsBootCmdAndWait(data))
                    {
                        strData = "Error during reprogramming. Error Code: " + m_UploadEngine.LastCommandStatus;
                        e.Result = strData;
                        m_UploadEngine.EnableDataReceived(true);
                        return;
                    }
                    // E.g. with 40 records, the tenth record sent gives 25 and the last gives 100.
                    nProgPercent = (((++iProgress) * 100) / nProgMaximum);
                }
                e.Result = "Successfully reflashed unit";
            }
            catch (Exception ex)
            {
                m_UploadEngine.EnableDataReceived(true);
                strData = "Exception: " + ex.Message;
            }
        }

        public override bool FlashDevice(string Port, string sFilename, bool isRom, ref string sResults, IntPtr pSetRangeCB, IntPtr pSetPosCB)
        {
            bool bResult = false;

            if(sFilename.ToLower().EndsWith(".dat"))
            {
                #region --- binary file .dat [ use baudRate 9600 ] ---
                try
                {
                    datFile = new DATFile(sFilename);
                    if (!datFile.IsValid())   // try to open file, then catch is not a valid .dat file
                    {
                        sResults = "Fail to open the file";
                        return bResult;
                    }

                    // Port is the number only, so "3" opens "COM3".
                    m_UploadEngine = new SsiUploadEngine("COM" + Port, 9600);
                    m_UploadEngine.Open();
                    if (!m_UploadEngine.IsOpen)
                    {
                        sResults = "Failed to open serial port";
                        return false;
                    }

                    // Progress is shown only when both callbacks are supplied.
                    if (!pSetRangeCB.Equals(IntPtr.Zero) && !pSetPosCB.Equals(IntPtr.Zero))
                    {
                        mSetRange = (SetRange)Marshal.GetDelegateForFunctionPointer(pSetRangeCB, typeof(SetRange));
                        mSetPos = (SetPos)Marshal.GetDelegateForFunctionPointer(pSetPosCB, typeof(SetPos));
                        mSetRange(0, 100);
                        mSetPos(0);
                    }
                    else
                    {
                        mSetPos = null;
                        mSetRange = null;
                    }

                    // Reset before starting, because the wait loop ends on non-empty strData and
                    // the result comes from bFlashSuccess.
                    strData = "";
                    bFlashSuccess = false;

                    int StartTime = Environment.TickCount;
                    ProcDispatch.DoWork += new DoWorkEventHandler(this.ProcDispatch_Flash);
                    ProcDispatch.RunWorkerCompleted += new RunWorkerCompletedEventHandler(this.worker_RunWorkerCompleted);
                    ProcDispatch.RunWorkerAsync();
                    do
                    {
                        Application.DoEvents();
                        if (mSetPos != null)
                        {
                            if (nProgPercent <= 100)
                                mSetPos(nProgPercent);
                        }
                        Thread.Sleep(10);

                    } while ((string.IsNullOrEmpty(strData)) && ((Environment.TickCount - StartTime) < 600000));
                    // The handlers come off the shared worker so a later flash does not run them
                    // again.
                    ProcDispatch.DoWork -= new DoWorkEventHandler(this.ProcDispatch_Flash);
                    ProcDispatch.RunWorkerCompleted -= new RunWorkerCompletedEventHandler(this.worker_RunWorkerCompleted);

                    if (bFlashSuccess)
                    {
                        sResults = "Flash successful. Please reconnect.";
                        bResult = true;
                    }
                    else
                    {
                        // An empty strData after the loop means the ten-minute limit ran out.
                        if (string.IsNullOrEmpty(strData))
                            strData = "timeout";
                        sResults = "Flash failed: " + strData;
                    }

                    m_UploadEngine.Close();
                    mSetPos = null;
                    datFile = null;
                    m_UploadEngine = null;

                    return bResult;
                }
                catch
                {
                    // Exceptions fall through to the final return with false, leaving sResults as
                    // it was. The handlers come off and the port is closed, as after the wait.
                    ProcDispatch.DoWork -= new DoWorkEventHandler(this.ProcDispatch_Flash);
                    ProcDispatch.RunWorkerCompleted -= new RunWorkerCompletedEventHandler(this.worker_RunWorkerCompleted);
                    if (m_UploadEngine != null)
                        m_UploadEngine.Close();
                    bResult = false;
                }
                #endregion
            }
            else if (sFilename.ToLower().EndsWith(".s19"))
            {
                #region --- text file .s19 ---
                bResult = false;

                tDevice = new MelleRen.CHS2Device();
                // The connect message goes to tResults, so a failed connect returns false with
                // sResults unchanged.
                if (tDevice.Connect(SaveParams, ref tResults))
                {
                    bResult = tDevice.FlashDevice(strPort, sFilename, isRom, ref sResults, pSetRangeCB, pSetPosCB);
                    // Disconnect writes its message into tResults, so sResults keeps the flash
                    // result text.
                    tDevice.Disconnect(ref tResults);       
                }
                #endregion
            }
            
            return bResult;
        }

        #endregion
    }
}
