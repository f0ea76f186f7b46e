/*
 * Reflashes a serial scanner from a .dat file using a background worker. FlashDevice disconnects
 * the main engine, loads the file, opens an upload engine at 9600 baud, and hooks
 * ProcDispatch_Flash and worker_RunWorkerCompleted onto the inherited ProcDispatch worker before
 * starting it. It then pumps the message loop until strData is non-empty or 600000 ms (ten
 * minutes) pass. The worker sends each record and publishes progress through the static
 * nProgPercent, which the waiting loop forwards to the progress callback. strData and
 * bFlashSuccess are shared between threads: a worker failure or the completion handler's message
 * ends the wait, and bFlashSuccess alone decides the result.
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
    public class CFM1Series9RS232Device : MelleRen.CSSIProtocol
    {
        SsiUploadEngine m_UploadEngine;
        DATFile datFile;
        /// <summary>
        /// Static, so shared by every instance; nProgMaximum starts at 1 so the divisions that use
        /// it have a non-zero divisor before a file is loaded.
        /// </summary>
        static int nProgMaximum = 0;
        static int nProgPercent = 0;

        public CFM1Series9RS232Device() : base(MelleRen.TDeviceType.FM1_Series9SerialDevice)
        {
            nProgMaximum = 1;
            nProgPercent = 0;
        }

        #region MelleRen.IDevice Members

        private void worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // FlashDevice closes and drops the engine once strData is set, which can be while this
            // runs, so the engine is held here.
            SsiUploadEngine uploadEngine = m_UploadEngine;
            if(uploadEngine.WaitOnFlashComplete())
            {
                //unit has been reflashed
                // Set before strData, which ends FlashDevice's loop that then reads it.
                this.bFlashSuccess = true;
                this.strData += "Successfully reflashed unit";
            }
            else
            {
                this.strData += "Flash failure, do not receive the flash completion code, get "+Convert.ToString(uploadEngine.LastCommandStatus);
            }

            uploadEngine.EnableDataReceived(true);
            uploadEngine.Close();
        }

        private void worker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            if (mSetPos != null)
            {
                // Scales a step count to percent, e.g. 50 of 200 records gives 25; values over 100
                // are not passed on.
                int percentage = e.ProgressPercentage * 100 / nProgMaximum;
                if (percentage <= 100)
                    mSetPos(percentage);
            }
        }

        /// <summary>
        /// Runs on the worker thread. Received-data handling is switched off while records are sent
        /// and switched back on at each failure exit here; on success, the completion handler
        /// switches it back on.
        /// </summary>
        private void ProcDispatch_Flash(object sender, DoWorkEventArgs e)
        {
            try
            {
                m_UploadEngine.EnableDataReceived(false);

                if (!m_UploadEngine.EnterFlashModeFor4500())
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
                    // E.g. with 50 records, the tenth record sent sets 20. The count is
                    // pre-incremented, so the last record gives exactly 100.
                    nProgPercent = (((++iProgress)*100) / nProgMaximum);
                }

                // Success leaves strData empty, so FlashDevice keeps waiting until
                // worker_RunWorkerCompleted has checked for the completion code and written its
                // message.
                e.Result = "Successfully reflashed unit";

            }
            catch (Exception ex)
            {
                m_UploadEngine.EnableDataReceived(true);
                strData = "Exception: " + ex.Message;
            }
        }

        /// <summary>
        /// Returns true only when the completion handler confirmed the flash. sResults always
        /// carries a message; a caught exception gives its own, unhooks the flash handlers and
        /// closes the upload port.
        /// </summary>
        public override bool FlashDevice(string Port, string sFilename, bool isRom, ref string sResults, IntPtr pSetRangeCB, IntPtr pSetPosCB)
        {
            bool bResult = false;

            try
            {
                // The main engine is released first so the upload engine can open the port.
                if (m_Engine.ScannerConnected)
                {
                    m_Engine.DisConnect();
                }
                datFile = new DATFile(sFilename);
                if (!datFile.IsValid())   // try to open file, then catch is not a valid .dat file
                {
                    sResults = "Fail to open the file";
                    return bResult;
                }

                m_UploadEngine = new SsiUploadEngine(strPort, 9600);
                m_UploadEngine.Open();
                if (!m_UploadEngine.IsOpen)
                {
                    sResults = "Failed to open serial port";
                    return false;
                }

                // Progress is reported only when both callbacks are given; otherwise both are
                // cleared and the loop skips updates.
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

                // Both are reset before the worker starts, because the loop below ends on
                // non-empty strData and the result is read from bFlashSuccess.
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
                    // Each pass pauses 10 ms, and DoEvents keeps the caller's window responsive
                    // while the worker runs.
                    Thread.Sleep(10);
                    
                }while((string.IsNullOrEmpty(strData)) && ((Environment.TickCount - StartTime) < 600000));
                // The handlers are removed so a later flash on the same worker does not run them
                // twice.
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

                mSetPos = null;
                datFile = null;
                m_UploadEngine.Close();
                m_UploadEngine = null;

                return bResult;
            }
            catch (Exception ex)
            {
                sResults = "Exception: " + ex.Message;
                ProcDispatch.DoWork -= new DoWorkEventHandler(this.ProcDispatch_Flash);
                ProcDispatch.RunWorkerCompleted -= new RunWorkerCompletedEventHandler(this.worker_RunWorkerCompleted);
                if (m_UploadEngine != null)
                    m_UploadEngine.Close();
                return false;
            }
        }

        #endregion
    }
}
