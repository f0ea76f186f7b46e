/*
 * Drives a device over a serial port through the JdkComm calls of CHHPProtocol, and tracks in
 * bIsInBootMode which of two states the device is in. Connect opens the port and sends JINREV. An
 * answer means normal firmware; silence means boot mode. FlashDevice picks its path by file name.
 * A .bin file needs normal mode and goes through the base class flash, bracketed by JINFLA
 * commands. A .s19 file needs boot mode and is streamed line by line by FlashJinMicroFW.
 * LoadSecurityFirmware and LoadCustomDefaultCmd build on FlashDevice and the base command calls,
 * and both the port open and the .s19 load run under mDataReceivedMutex.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;
using MelleRen;
using System.Threading;
using System.IO.Ports;
using System.Runtime.InteropServices;
using System.IO;
using System.Collections;

namespace MelleRen
{
    public class CJIN5080Device : CHHPProtocol
    {
        #region Constructor

        public CJIN5080Device()
            : base(TDeviceType.JIN_5080Device)
        {
            bIsInBootMode = false;
        }

        #endregion

        #region Constants

        private const string strInvokeUpdate = "Hit [Esc] to download";
        private const string strWaitForUpdate = "wait for download";
        #endregion

        /// <summary>
        /// Connect sets this from whether JINREV was answered, and a successful .s19 flash clears
        /// it. FlashDevice accepts .s19 files only while it is true and .bin files only while it is
        /// false.
        /// </summary>
        private bool bIsInBootMode;

        #region public methods

        /// <summary>
        /// Expects five fields, such as "COM3,115200,NONE,8,1", which gives port 3, 115200 baud, no
        /// parity, 8 data bits and 1 stop bit. Any existing connection is closed first, and if
        /// Disconnect returns false, Connect stops there.
        /// </summary>
        public override bool Connect(string strParams, ref string strResults)
        {
            try
            {

                if (!Disconnect(ref strResults))
                        return false;


                bool bParseError = false;

                // Commas become spaces before the split, so "COM3, 9600,NONE,8,1" gives an empty
                // token and six fields, and it fails the count check below.
                strParams = strParams.Replace(',', ' ');
                strParams = strParams.ToUpper();
                string[] sParamSplit = strParams.Split(new char[] { ' ' });


                if (sParamSplit.Length != 5)
                {
                    strResults = "Invalid Connections Paramaters";
                    return false;
                }

                RS232Config stRS232Config = new RS232Config();

                stRS232Config.nRxQue = 32000;
                stRS232Config.nTxQue = 1000;

                // The first three characters are dropped, so "COM12" gives port 12. A non-numeric
                // remainder throws, and the outer catch reports it.
                stRS232Config.nPort = Convert.ToUInt32(sParamSplit[0].Substring(3));
                stRS232Config.nBaudRate = Convert.ToUInt32(sParamSplit[1]);

                switch (sParamSplit[2])
                {
                    case "EVEN": stRS232Config.nParity = ParityType.Parity_EVEN;
                        break;
                    case "MARK": stRS232Config.nParity = ParityType.Parity_MARK;
                        break;
                    case "NONE": stRS232Config.nParity = ParityType.Parity_NONE;
                        break;
                    case "ODD": stRS232Config.nParity = ParityType.Parity_ODD;
                        break;
                    case "SPACE": stRS232Config.nParity = ParityType.Parity_SPACE;
                        break;
                    default: bParseError = true; break;
                }

                stRS232Config.nDataBits = Convert.ToUInt32(sParamSplit[3]);
                stRS232Config.nStopBits = Convert.ToUInt32(sParamSplit[4]);


                // An unknown parity name is reported only here, after the data and stop bits have
                // been converted, so a bad number in those fields throws first.
                if (bParseError)
                {
                    strResults = "Parsing error";
                    return false;
                }

                stRS232Config.bCtsFlow = 0;
                stRS232Config.nRtsMode = RTSMode.RTSMODE_ENABLE;

                // The structure is copied into unmanaged memory for JdkCommOpen and freed right
                // after the open attempt, whether it succeeded or threw.
                IntPtr ptrstRS232Config = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(RS232Config)));
                Marshal.StructureToPtr(stRS232Config, ptrstRS232Config, false);

                // The handle is cleared first, so an open that throws leaves it at 0 and the check
                // below returns false.
                this.m_jdkSerialHandle = 0;
                mDataReceivedMutex.WaitOne();
                try
                {
                    m_jdkSerialHandle = JdkCommOpen(ptrstRS232Config);
                }
                catch (Exception ex)
                {
                    strResults = ex.Message;
                }
                mDataReceivedMutex.ReleaseMutex();

                Marshal.FreeHGlobal(ptrstRS232Config);

                if (m_jdkSerialHandle == 0)
                {
                    strResults = "handle null";
                    return false;
                }


                // Both outcomes return true and start myTimer. A JINREV reply means normal mode
                // and records the settings; no reply means boot mode, where only .s19 flashing is
                // accepted.
                if(JinConnected())
                {
                    m_strConnectionSettings = strParams;

                    strResults = "Opened:" + strParams;

                    bIsInBootMode = false;
                }
                else
                {
                    bIsInBootMode = true;
                }

                myTimer.Start();
                return true;
            }

            catch (Exception ex)
            {
                strResults = "Exception:" + ex.Message;
                return false;
            }

        }

        /// <summary>
        /// Reports only whether SendCommand succeeded for JINREV; the reply text is discarded.
        /// </summary>
        private bool JinConnected()
        {
            string strResults = "";
            bool bRet = true;

            if(!SendCommand("JINREV",ref strResults))
                bRet = false;

            return bRet;
        }



        /// <summary>
        /// Sends the file as text, one line at a time, each line ending in CR LF, and waits after
        /// each line for the device to answer. Progress runs from 0 to the file length in bytes.
        /// Returns true only if some reply contained "Done"; reaching the end of the file without
        /// it returns false.
        /// </summary>
        private bool FlashJinMicroFW(string sFilename, ref string sResults, SetRange pSetRange, SetPos pSetPos)
        {
            string sBuff = "";
            bool bSuccessful = false;

            JdkCommFlush(m_jdkSerialHandle, 300);

            StreamReader sRead = new System.IO.StreamReader(new FileStream(sFilename, FileMode.Open, FileAccess.Read));

            if (sRead != null)
            {
                FileInfo fi = new FileInfo(sFilename);

                int nSize = (int)fi.Length;

                if (pSetRange != null && pSetPos != null)
                {
                    pSetPos(0);
                    pSetRange(0, nSize);
                }


                bool bDone = false;

                int nLoadPos = 0;

                ASCIIEncoding asciiEncodingClass = new ASCIIEncoding();

                int nTimeCount = Environment.TickCount;
                int nTimeOut = 5000; // 5 seconds

                do
                {
                    sBuff = sRead.ReadLine();

                    if (sBuff == null)
                        break;

                    sBuff += "\r\n";

                    MelleRen.CHHPProtocol.JdkCommWriteStr(m_jdkSerialHandle, sBuff);
                    // The count includes the added CR LF, so for an ASCII file it tracks the file
                    // size only when the file itself uses CR LF endings.
                    nLoadPos += sBuff.Length;

                    if (pSetPos != null)
                    {
                        pSetPos(nLoadPos);
                    }

                    int nDataAvail = 0;

                    bool bAbort = false;
                    // The 5-second window restarts for each line, and the outer loop's condition
                    // reads this same start time.
                    nTimeCount = Environment.TickCount;

                    do
                    {

                        nDataAvail = (int)JdkCommGetDataAvailableCount(m_jdkSerialHandle);

                        // Polls the receive count with no pause until data arrives or the window
                        // expires.
                        if (nDataAvail <= 0 && (Environment.TickCount - nTimeCount) < nTimeOut)
                        {
                            continue;
                        }

                        // No data within 5 seconds ends this wait. Because the window has expired,
                        // the outer loop ends as well, with failure.
                        if (nDataAvail <= 0)
                        {
                            // Something wrong
                            break;
                        }

                        sBuff = "";

                        byte[] abReply = new byte[nDataAvail];

                        MelleRen.CHHPProtocol.JdkCommRead(m_jdkSerialHandle, abReply, (uint)nDataAvail, 2000);
                        sBuff = asciiEncodingClass.GetString(abReply);

                        // bDone is set together with success and serves only to stop both loops.
                        if (sBuff.Contains("Done"))
                        {
                            bDone = true;
                            bSuccessful = true;
                            sResults += " load successful";
                        }
                        else
                        {
                            // A 0x11 byte anywhere in the reply ends the wait early, and the next
                            // line is sent. A reply with neither "Done" nor 0x11 keeps this loop
                            // reading until the window runs out, and that ends the whole load.
                            for (int nCtr = 0; nCtr < sBuff.Length; nCtr++)
                            {
                                byte cChar = abReply[nCtr];

                                if (cChar == 0x11)
                                {
                                    bAbort = true;
                                    break;
                                }

                            }

                        }


                        if (bAbort || bDone || (Environment.TickCount - nTimeCount) >= nTimeOut)
                        {
                            break;
                        }


                   } while (true);

                } while (!bDone && (Environment.TickCount - nTimeCount) < nTimeOut);

                sRead.Close();

                // Progress is set to the full size whether or not the load succeeded.
                if (pSetPos != null)
                {
                    pSetPos(nSize);
                }


            }

            return bSuccessful;
        }




        #endregion

        #region Firmware Upgrade


        /// <summary>
        /// A name containing ".bin" takes the first branch even if it also contains ".s19", and the
        /// two branches require opposite values of bIsInBootMode.
        /// </summary>
        public override bool FlashDevice(string strPort,string sFilename, bool isRom, ref string sResults, IntPtr pSetRange, IntPtr pSetPos)
        {

            try
            {

                bool bRet = false;

                // This is a substring match, not an extension check, so a name such as "x.bin.txt"
                // is accepted, in any case.
                if (!sFilename.ToLower().Contains(".bin") && !sFilename.ToLower().Contains(".s19"))  // must be bin or s19 in current release
                {
                    sResults = "Invalid file";
                    return bRet;
                }

                SetRange pSetRangeD = null;
                SetPos pSetPosD = null;


                if (sFilename.ToLower().Contains(".bin"))
                {
                    // Flash control firmware ...

                    if (bIsInBootMode)
                    {
                        sResults = "Device in boot mode";
                        return bRet;
                    }


                    // If the port is closed or JINREV gets no answer, false is returned and
                    // sResults is left unchanged.
                    if (m_jdkSerialHandle != 0 && JinConnected())
                    {
                       string strReply = "";

                       // JINFLA is sent before the base flash and again after it. The second send
                       // happens whatever the flash result, and its reply is not checked.
                       if(!SendCommand("JINFLA",ref strReply))
                       {
                           return bRet;
                       }

                        // The progress pointers are passed through as raw pointers; only the .s19
                        // branch turns them into delegates here.
                        bRet = base.FlashDevice(strPort, sFilename, isRom, ref sResults, pSetRange, pSetPos);

                         if (bRet)
                         {
                             sResults = "Firmware download succesful";
                         }
                         else
                         {
                             sResults = "Firmware load failure";
                         }

                         SendCommand("JINFLA", ref strReply);

                    }

                    return bRet;

                }
                else if (sFilename.ToLower().Contains(".s19"))
                {
                    // Flash processor firmware ...

                    if (!bIsInBootMode)
                    {
                        sResults = "Device not in boot mode";
                        return bRet;
                    }

                    if (m_jdkSerialHandle == 0)
                    {
                        sResults = "Port is not open";
                        return bRet;
                    }


                    // Delegates are made only when both pointers are non-zero; otherwise
                    // FlashJinMicroFW runs without progress reports.
                    if (!pSetRange.Equals(IntPtr.Zero) && !pSetPos.Equals(IntPtr.Zero))
                    {
                        pSetRangeD = (SetRange)Marshal.GetDelegateForFunctionPointer(pSetRange, typeof(SetRange));
                        pSetPosD = (SetPos)Marshal.GetDelegateForFunctionPointer(pSetPos, typeof(SetPos));
                    }


                    bRet = false;

                    // The mutex is held for the whole line-by-line load. An exception inside is
                    // caught, so execution still reaches the release.
                    mDataReceivedMutex.WaitOne();

                    try
                    {
                        bRet = FlashJinMicroFW(sFilename, ref sResults,pSetRangeD,pSetPosD);
                    }
                    catch (Exception ex)
                    {
                        sResults = ex.Message;
                    }

                    mDataReceivedMutex.ReleaseMutex();

                    // Success clears boot mode, so a later .bin flash is accepted without
                    // reconnecting. On failure, any message set during the load is replaced by the
                    // fixed text.
                    if (bRet)
                    {
                        bIsInBootMode = false;
                        sResults = "Flash success";
                    }
                    else
                    {
                        sResults = "Flash fails";
                    }
                }

                return bRet;
            }
            catch (Exception ex)
            {
                sResults = "Exception: " + ex.Message;
                return false;
            }
        }

       
        #endregion

        #region methods


        /// <summary>
        /// Flashes through FlashDevice, so the same file-name and mode rules apply. After a
        /// successful flash it sends the command string and sleeps 10 seconds. It then polls
        /// DeviceConnected every 300 ms for up to another 10 seconds, returning true on the first
        /// success and false if none comes.
        /// </summary>
        public override bool LoadSecurityFirmware(string strPort, string sFilename, ref string sResults, IntPtr pSetRangeCB, IntPtr pSetPosCB)
        {
            try
            {
                bool bRet = false;

                bRet = FlashDevice(strPort, sFilename, false, ref sResults, pSetRangeCB, pSetPosCB);

                if (bRet) // load success cause to change to emulation mode.
                {
                    string strCmd = @"\x16d\x0d.";

                    bRet = false;

                    SendBytesToDevice(strCmd, -1, ref sResults);

                    Thread.Sleep(10000);

                    int nCurrTicks = Environment.TickCount;

                    do
                    {

                        if (m_jdkSerialHandle != 0 && DeviceConnected())
                        {

                            return true;

                        }

                        Thread.Sleep(300);

                    }
                    while ((Environment.TickCount - nCurrTicks) < 10000);
                }

                return bRet;
            }
            catch (Exception ex)
            {
                // The exception text is appended to sResults rather than replacing it.
                sResults += "LoadSecurityFirmware Exception: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Sends comma-separated commands between EnterCustomDefaultMode and ExitCustomDefaultMode.
        /// Tokens starting with "JIN" are held back and sent with SendCommand after all the others
        /// have gone through SendPrvCmd. The result is that of ExitCustomDefaultMode, or false if
        /// there are fewer than two tokens, entering fails or any token fails.
        /// </summary>
        public override bool LoadCustomDefaultCmd(string strCmd, IntPtr pSetRangeCB, IntPtr pSetPosCB)
        {

            bool bRet = false;

            string[] strTokens;

            try
            {

                strTokens = strCmd.Split(new char[] { ',' });


                if (strTokens.Length < 2)
                    return bRet;

                int nCount = 0;
                SetRange pSetRange = null;
                SetPos pSetPos = null;

                if (!pSetRangeCB.Equals(IntPtr.Zero) && !pSetPosCB.Equals(IntPtr.Zero))
                {
                    pSetRange = (SetRange)Marshal.GetDelegateForFunctionPointer(pSetRangeCB, typeof(SetRange));
                    // The range counts 2 steps for entering, 1 per token and 2 for leaving.
                    // "A,B,JINX@" gives a range of 7, with positions 2 after entering, 3 and 4
                    // after A and B, 5 after JINX and 7 at the end.
                    pSetRange(0, strTokens.Length + 4);
                    pSetPos = (SetPos)Marshal.GetDelegateForFunctionPointer(pSetPosCB, typeof(SetPos));
                    pSetPos(nCount);
                }


                string strResults = "";

                if (EnterCustomDefaultMode())
                {
                   nCount += 2;

                    if (pSetPos != null)
                    {
                        pSetPos(nCount);
                    }

                    ArrayList alJIN = new ArrayList();

                    for (int i = 0; i < strTokens.Length; i++)
                    {

                        if (strTokens[i].IndexOf("JIN") == 0)
                        {
                            // Everything from the last "@" onward is cut, so "JINX@" and "JINX@."
                            // both become "JINX".
                            if (strTokens[i].EndsWith("@") || strTokens[i].EndsWith("@."))
                            {
                                strTokens[i] = strTokens[i].Remove(strTokens[i].LastIndexOf('@'));
                            }
                            alJIN.Add(strTokens[i]);
                            continue;
                        }

                        // The first failed token aborts the load; the device still leaves custom
                        // default mode.
                        bRet = SendPrvCmd(strTokens[i]);

                        if (!bRet)
                        {
                            ExitCustomDefaultMode();
                            return bRet;
                        }

                        nCount++;

                        if (pSetPos != null)
                        {
                            pSetPos(nCount);
                        }
                    }


                    for (int z = 0; z < alJIN.Count; z++ )
                    {

                        // Held-back JIN tokens go out in their original order. A failure exits
                        // custom default mode and returns false, as with the other tokens.
                        bRet = SendCommand((string)alJIN[z], 2000, ref strResults);

                        if (!bRet)
                        {
                            ExitCustomDefaultMode();
                return bRet;
            }

                        nCount++;

                        if (pSetPos != null)
                        {
                            pSetPos(nCount);
                        }
                    }


                    bRet = ExitCustomDefaultMode();

                    nCount += 2;

                    if (pSetPos != null)
                    {
                        pSetPos(nCount);
                    }
                }

                return bRet;
            }
            catch
            {
                // An exception returns the current bRet, which may be true from an earlier send,
                // and ExitCustomDefaultMode is not called.
                return bRet;
            }


        }

        #endregion
    }
}
