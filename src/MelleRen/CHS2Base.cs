/*
 * Connects to and flashes an HS2 base station over a native serial handle. Connect parses a
 * "COMn,baud,parity,databits,stopbits" string and opens the port under mDataReceivedMutex. It then
 * probes with "#BASEREV" and, if needed, "#REVSOFT" to set bInBootMode, and saves the normalised
 * settings. FlashDevice reads bInBootMode: outside boot mode it sends "#BASDNLD" and pauses after
 * disconnecting. It then looks the port up again by device name, rewrites the port in the saved
 * settings, reconnects through the base class and hands the .s19 file to the base FlashDevice.
 * Connect must therefore succeed before FlashDevice.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.IO;

namespace MelleRen
{
    /// <summary>
    /// HS2 base station over the FENDELIX serial layer. It detects boot mode on connect and
    /// reconnects before flashing.
    /// </summary>
    public class CHS2Base : MelleRen.CJADAKMVPProtocol
    {
        private bool bInBootMode;
        public CHS2Base()
            : base(TDeviceType.HS2_BASE)
        {

        }
        /// <summary>
        /// Commas become spaces and the text is uppercased, so "com3,115200,none,8,1" becomes "COM3
        /// 115200 NONE 8 1", with port 3 taken after the first three characters. Exactly five
        /// tokens are required; "COM3, 115200,..." splits into an extra empty token and is
        /// rejected.
        /// </summary>
        public override bool Connect(string strParams, ref string strResults)
        {
            try
            {
                // Any open handle is closed first, and a failed close stops the connect.
                if ( !DisconnectFromDevice(ref strResults) )
                    return false;

                bool bError = false;
                strParams = strParams.Replace(',', ' ');
                strParams = strParams.ToUpper();
                string[] Params = strParams.Split(' ');
                if (Params.Length != 5)
                {
                    strResults = "Invalid Connections Paramaters";
                    return (false);
                }
                // Default setting
                RS232Config Config = new RS232Config();
                Config.nRxQue = 320000;
                Config.nTxQue = 1000;
                Config.nPort = Convert.ToUInt32(Params[0].Substring(3));
                Config.nBaudRate = Convert.ToUInt32(Params[1]);
                switch (Params[2])
                {
                    case "EVEN":
                        Config.nParity = ParityType.Parity_EVEN;
                        break;
                    case "MARK":
                        Config.nParity = ParityType.Parity_MARK;
                        break;
                    case "NONE":
                        Config.nParity = ParityType.Parity_NONE;
                        break;
                    case "ODD":
                        Config.nParity = ParityType.Parity_ODD;
                        break;
                    case "SPACE":
                        Config.nParity = ParityType.Parity_SPACE;
                        break;
                    default:
                        bError = true;
                        break;
                }
                // Data and stop bits are converted before the parity error is checked; a
                // non-numeric value throws and is reported through the outer catch.
                Config.nDataBits = Convert.ToUInt32(Params[3]);
                Config.nStopBits = Convert.ToUInt32(Params[4]);
                if (bError == true)
                {
                    strResults = "Parsing error";
                    return (false);
                }
                Config.bCtsFlow = 0;
                Config.nRtsMode = RTSMode.RTSMODE_ENABLE;
                // The structure is copied to unmanaged memory for the native open and freed right
                // after, whatever the open returned.
                IntPtr ConfigPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(RS232Config)));
                Marshal.StructureToPtr(Config, ConfigPtr, false);
                m_jdkSerialHandle = 0;
                // The catch sits inside the mutex section, so the mutex is released even when the
                // open throws.
                mDataReceivedMutex.WaitOne();
                try
                {
                    m_jdkSerialHandle = JdkCommOpenSerial(ConfigPtr);
                }
                catch (Exception ex)
                {
                    strResults = ex.Message;
                }
                mDataReceivedMutex.ReleaseMutex();
                Marshal.FreeHGlobal(ConfigPtr);
                if (m_jdkSerialHandle == 0)
                {
                    strResults = "handle null";
                    return (false);
                }

                string strData = "";
                // A reply of exactly "\r-\r" to "#BASEREV" leads to the "#REVSOFT" probe; any
                // other reply means normal mode. If "#REVSOFT" also answers "\r-\r", the connect
                // fails.
                SendBytesToDevice("#BASEREV\r", 1000, ref strData);
                if (!strData.Equals("\r-\r"))
                {   // not boot mode
                    bInBootMode = false;
                }
                else
                {   // boot mode
                    SendBytesToDevice("#REVSOFT\r", 1000, ref strData);
                    if (!strData.Equals("\r-\r"))
                    {
                        bInBootMode = true;
                    }
                    else
                    {
                        // The port is closed again, so a failed connect leaves no handle open.
                        DisconnectFromDevice(ref strData);
                        strResults = "Failed to connect";
                        return false;
                    }
                }

                // If port successfully opened, save the setting for reconnect after flash
                m_strConnectionSettings = strParams;
                strResults = "Opened:" + strParams;
                myTimer.Start();
                return (true);
            }
            catch (Exception ex)
            {
                strResults = "Exception:" + ex.Message;
                return false;
            }
        }
        public override bool Disconnect(ref string Results)
        {
            return DisconnectFromDevice(ref Results);
        }
        /// <summary>
        /// Returns false without setting sResults when no handle is open or the file is not an
        /// existing .s19 path.
        /// </summary>
        public override bool FlashDevice(string strPort, string sFilename, bool isRom, ref string sResults, IntPtr pSetRange, IntPtr pSetPos)
        {
            string strData = "";
            bool bRetVal = false;
            if (m_jdkSerialHandle == 0)
                return (false);

            if (!sFilename.ToLower().EndsWith(".s19") || !File.Exists(sFilename) )
                return (false);

            if (!bInBootMode)
            {
                sResults = "Entering boot mode . . . ";
                SendBytesToDevice("#BASDNLD\r", 0, ref strData);

                Disconnect(ref strData);
                // Pauses 5000 ms after leaving normal mode, before the port is searched again.
                System.Threading.Thread.Sleep(5000);
            }
            else
            {
                Disconnect(ref strData);
            }

            int nPort = 0;

            // Will look for device even if com port has changed
            if (CSerialPort.FindCommPortByName(out nPort, "HS2 Base"))
            {
                string ComPortLabel = "COM" + nPort;
                int startOfCOM = m_strConnectionSettings.ToUpper().IndexOf("COM");
                // Remove's count is the absolute index of the next space. That equals the port
                // token's length because Connect stores the token at index 0: "COM3 115200 NONE 8
                // 1", with the device found on port 7, becomes "COM7 115200 NONE 8 1".
                m_strConnectionSettings = m_strConnectionSettings.Remove(startOfCOM, m_strConnectionSettings.IndexOf(' ', startOfCOM));
                m_strConnectionSettings = m_strConnectionSettings.Insert(startOfCOM, ComPortLabel);
            }

            // When device is in boot mode, the com port settigns change.
            bRetVal = base.Connect(m_strConnectionSettings, ref sResults);
            if (!bRetVal)
            {
                sResults = "Failed to reconnect!";
                return false;
            }

            sResults = "Successfully reconnected";
            return base.FlashDevice(strPort, sFilename, isRom, ref sResults, pSetRange, pSetPos);
        }
    } // end CHS2Base class
}
