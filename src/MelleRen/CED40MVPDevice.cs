/*
 * Drives a device through the inherited CJADAKMVPProtocol SDK link, with a managed serial port as
 * an alternate link. Connect tries the SDK first and falls back to opening the serial port with
 * the same parameters when the SDK reports no connection, and Disconnect closes whichever of the
 * two is open. FlashDevice chooses its path by the file name. Boot files are written over the
 * plain serial port after a CTS wait and a four-byte acknowledgement, while application files go
 * through ConnectToDevice, which reopens the SDK link from the saved settings, and then through
 * the base flash routine. The inherited handle and mutex are shared with the base class.
 */
using System;
using System.Linq;
using System.Management;
using System.Threading;
using System.Runtime.InteropServices;
using System.IO;

namespace MelleRen
{
    public class CED40MVPDevice : CJADAKMVPProtocol
    {
        /// <summary>
        /// Alternate link. Whether it is open decides which link Disconnect closes, and the
        /// boot-file flash path requires it to be open.
        /// </summary>
        protected CSerialPort mSerialPort;
        public CED40MVPDevice() : base(TDeviceType.ED40_MVPDevice) {
            mSerialPort = new CSerialPort();
            // RTS starts off. Connect pulses it later, after the port opens.
            mSerialPort.EnableRTSHandShake(false);
        }

        public override bool Connect(string sParams, ref string Results)
        {
            bool bConnected = base.Connect(sParams, ref Results);

            // The SDK is asked even when the base Connect failed, so a zero or stale handle also
            // leads to the serial-port fallback.
            if (CJADAKMVPProtocol.JdkSdkMVPIsConnected(m_jdkSerialHandle, 2000) == 0)
            {
                if (bConnected)
                {
                    base.Disconnect(ref Results);
                }
                // The same parameter text goes to CSerialPort.Open. When the fallback succeeds it
                // is saved so ConnectToDevice can reopen the SDK link later.
                bConnected = mSerialPort.Open(sParams, ref Results);
                if (bConnected)
                {
                    this.m_strConnectionSettings = sParams;
                    // RTS is raised and then dropped, which leaves it off as in the constructor.
                    mSerialPort.EnableRTSHandShake(true);
                    mSerialPort.EnableRTSHandShake(false);
                }
            }
            return bConnected;
        }

        /// <summary>
        /// This version always returns true and swallows exceptions. Only one link is closed: the
        /// serial port if it is open, otherwise the base SDK link.
        /// </summary>
        public override bool Disconnect(ref string Results)
        {
            try
            {
                if (mSerialPort.IsOpen())
                {
                    mSerialPort.Close();

                }
                else
                {
                    base.Disconnect(ref Results);
                }
            }
            catch { }
            return true;
        }

        public override TAutoConnectState AutoConnect(string sParams, ref string sResults)
        {
            return TAutoConnectState.AUTOCONNECT_FAILED;
        }

        /// <summary>
        /// The parameters are parsed as in the base class example, "COM18 9600 NONE 8 1", with the
        /// same five-part and parity checks. This method uses a smaller receive queue, passes a
        /// connect timeout of 0 and starts no polling timer. The normalized settings are stored on
        /// success.
        /// </summary>
        public override bool ConnectToDevice(string strParams, ref string strResults)
        {
            try
            {
                // Calling Disconnect first closes the serial-port fallback if it is open, which
                // frees the port before the SDK opens it.
                if (!Disconnect(ref strResults))
                {
                    return false;
                }

                bool bParsingError = false;
                //FB=COM18 9600 NONE 8 1
                strParams = strParams.Replace(',', ' ');
                strParams = strParams.ToUpper();
                string[] strParts = strParams.Split(' ');

                if (strParts.Length != 5)
                {
                    strResults = "Invalid Connections Paramaters";  // App Expects this response
                    return false;
                }

                RS232Config config = new RS232Config();

                // Defaults
                config.nRxQue = 32000; // These values optimize data collection
                config.nTxQue = 1000;  // Any send data should be small so return quickly

                // Port number
                config.nPort = System.Convert.ToUInt32(strParts[0].Substring(3));
                // Baud rate
                config.nBaudRate = System.Convert.ToUInt32(strParts[1]);
                // Parity
                switch (strParts[2])
                {
                    case "EVEN": config.nParity = ParityType.Parity_EVEN;							break;
                    case "MARK": config.nParity = ParityType.Parity_MARK;							break;
                    case "NONE": config.nParity = ParityType.Parity_NONE;							break;
                    case "ODD": config.nParity = ParityType.Parity_ODD;								break;
                    case "SPACE": config.nParity = ParityType.Parity_SPACE;							break;
                    default: bParsingError = true;													break;
                }
                // Data bits
                config.nDataBits = System.Convert.ToUInt32(strParts[3]);
                // Stop bits
                config.nStopBits = System.Convert.ToUInt32(strParts[4]);

                // Check for parsing error 
                if (bParsingError)
                {
                    strResults = "Parsing error";
                    return false;
                }

                // Now write tghe serial port paramters from config for the SDK parameters
                config.bCtsFlow = 0;
                config.nRtsMode = RTSMode.RTSMODE_ENABLE;

                IntPtr configPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(RS232Config)));
                Marshal.StructureToPtr(config, configPtr, false);

                m_jdkSerialHandle = 0;
                mDataReceivedMutex.WaitOne();
                try
                {
                    // The mutex keeps the handle from changing while another holder uses it.
                    m_jdkSerialHandle = JdkSdkMVPConnect(configPtr, 0);
                }
                catch (Exception e)
                {
                    strResults = e.Message;
                }
                mDataReceivedMutex.ReleaseMutex();

                // Free memory 
                Marshal.FreeHGlobal(configPtr);

                // Check if connection is valid
                if (m_jdkSerialHandle == 0)
                {
                    strResults = "handle null";
                    return false;
                }
                else
                {
                    // Connection was found
                    this.m_strConnectionSettings = strParams;
                    strResults = "Opened:" + strParams;
                    return true;
                }
            }
            catch (Exception e)
            {
                strResults = "Exception:" + e.Message;
                return false;
            }

        }

        /// <summary>
        /// The mutex is held for the whole flash, so other device calls that take it wait until it
        /// finishes. A name containing ".bin" takes the boot path and is checked first. A name
        /// containing ".ldr" takes the application path. Any other name returns false and leaves
        /// sResults unchanged.
        /// </summary>
        public override bool FlashDevice(string strPort, string sFilename, bool isRom,
                                                        ref string sResults, IntPtr pSetRangeCB, IntPtr pSetPosCB)
        {
            mDataReceivedMutex.WaitOne();
            try
            {

                bool bSuccess = false;
                int nTickStart;
                string strBootFilename = "";
                string strAppFilename = "";
                byte[] ackBytes;
                int nRemaining;
                int index = 0;
                byte[] bytes;

                if (sFilename.Contains(".bin"))
                {
                    strBootFilename = sFilename;
                }
                else if (sFilename.Contains(".ldr"))
                {
                    strAppFilename = sFilename;
                }

                if (strBootFilename.Length > 0)
                {
                    if (mSerialPort.IsOpen()==false)
                    {
                        sResults = "failed to open the port";
                    }
                    else
                    {
                        // Both directions are flushed so that older bytes cannot be mistaken for
                        // the acknowledgement read below.
                        mSerialPort.FlushRxBuffer();
                        mSerialPort.FlushTxBuffer();

                        // Busy-waits up to 3000 ms for CTS with no sleep. If CTS never rises,
                        // nothing is sent, and false is returned with sResults unchanged.
                        nTickStart = Environment.TickCount;
                        bSuccess = false;
                        do
                        {
                            if(mSerialPort.CTSEnabled)
                            {
                                bSuccess = true;
                                break;
                            }

                        }while ((Environment.TickCount - nTickStart) < 3000);

                        if (bSuccess)
                        {
                            // One "@" is sent, and the device must then answer with at least four
                            // bytes.
                            mSerialPort.Write("@");

                            nTickStart = Environment.TickCount;
                            nRemaining = 0;
                            do
                            {
                                if(mSerialPort.BytesToRead()>nRemaining)
                                {
                                    // BytesToRead returns the total waiting, not the new bytes, so
                                    // it replaces the count, and only new bytes restart the
                                    // timeout.
                                    nRemaining = mSerialPort.BytesToRead();
                                    nTickStart = Environment.TickCount;
                                }

                                // The wait ends early once more than 4 bytes are waiting.
                                // Otherwise it ends after 1000 ms without new bytes, so a reply of
                                // exactly 4 bytes passes only after that quiet second.
                                if(nRemaining>4)
                                {
                                    break;
                                }

                                Thread.Sleep(10);
                            }while ((Environment.TickCount - nTickStart) < 1000);

                            if(nRemaining < 4)
                            {
                                sResults = "failed to get the ack to @";
                                bSuccess = false;
                            }
                            else
                            {
                                ackBytes = new byte[nRemaining];
                                // All waiting bytes are read. Only the first four are compared
                                // with the fixed sequence, and any extra bytes are ignored.
                                mSerialPort.Read(ref ackBytes, 0, nRemaining, 500);

                                if (ackBytes[0] != 0xBF || ackBytes[1] != 0x10 || ackBytes[2] != 0x00 || ackBytes[3] != 0x00)
                                {
                                    sResults += "mismatch ack string";
                                    bSuccess = false;
                                }
                                else
                                {
                                    bSuccess = false;
                                    // A missing file throws here. The outer catch then reports the
                                    // exception message and releases the mutex. The "failed to
                                    // open" text covers only an empty file.
                                    bytes = File.ReadAllBytes(strBootFilename);

                                    nRemaining = bytes.Length;
                                    if (nRemaining == 0)
                                    {
                                        sResults = "failed to open the boot file: " + strBootFilename;
                                    }
                                    else
                                    {
                                        MelleRen.SetRange fnSetRange = null;
                                        MelleRen.SetPos fnSetPos = null;
                                        // Progress is reported only when both callback pointers
                                        // are non-zero. The range is 0 to 100, and the position
                                        // starts at 0.
                                        if (pSetRangeCB != IntPtr.Zero && pSetPosCB != IntPtr.Zero)
                                        {
                                            fnSetRange = (MelleRen.SetRange)Marshal.GetDelegateForFunctionPointer(pSetRangeCB, typeof(MelleRen.SetRange));
                                            fnSetRange(0, 100);
                                            fnSetPos = (MelleRen.SetPos)Marshal.GetDelegateForFunctionPointer(pSetPosCB, typeof(MelleRen.SetPos));
                                            fnSetPos(0);
                                        }

                                        // Example: a 2500-byte file goes out in chunks of 1024,
                                        // 1024 and 452 bytes. After each chunk the progress is 40,
                                        // 81 and 100, because integer division truncates
                                        // 102400/2500 and 204800/2500.
                                        int nToWrite = 1024;
                                        do
                                        {
                                            if (nRemaining < 1024)
                                            {
                                                nToWrite = nRemaining;
                                            }
                                            else
                                            {
                                                nToWrite = 1024;
                                            }

                                            mSerialPort.Write(bytes, index, nToWrite);
                                            index += nToWrite;
                                            nRemaining -= nToWrite;
                                            if (fnSetPos != null)
                                            {
                                                fnSetPos((index * 100) / bytes.Length);
                                            }
                                            // The device drops CTS to stop the transfer. Breaking
                                            // out with bytes still unsent leaves bSuccess false,
                                            // and no message is set.
                                            if (mSerialPort.CTSEnabled == false)
                                            {
                                                break;
                                            }
                                            Thread.Sleep(5);
                                        } while (nRemaining > 0);

                                        // Progress is reset to 0 once the loop ends, whether or
                                        // not every chunk was sent.
                                        if (pSetRangeCB != IntPtr.Zero && pSetPosCB != IntPtr.Zero)
                                        {
                                            fnSetPos(0);
                                        }

                                        if (nRemaining <= 0)
                                        {
                                            sResults = "Flash successfully";
                                            bSuccess = true;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                else if (strAppFilename.Length > 0)
                {
                    bSuccess = false;
                    // The SDK link is reopened from the saved settings. ConnectToDevice first
                    // closes any open serial port, and the base Disconnect at the end closes the
                    // SDK link again, so no link is left open.
                    if (ConnectToDevice(m_strConnectionSettings, ref sResults))
                    {
                        // The fixed 3000 ms pause and the flush come before the base flash starts,
                        // so bytes queued during the reconnect are dropped.
                        Thread.Sleep(3000);
                        FlushBuffer();
                        bSuccess = base.FlashDevice(strPort, strAppFilename, isRom, ref sResults, pSetRangeCB, pSetPosCB);

                        FlushBuffer();
                        base.Disconnect(ref sResults);
                    }
                }
                // Reached on every path that does not throw. The catch below releases the mutex on
                // the paths that do.
                mDataReceivedMutex.ReleaseMutex();

                return bSuccess;


            }
            catch (Exception e)
            {

                sResults = e.Message;
                mDataReceivedMutex.ReleaseMutex();
                return false;
            }

        }

    }
}
