/*
 * Wraps a System.IO.Ports.SerialPort behind the IComm interface. Open parses a five-field
 * "port,baud,parity,databits,stopbits" string, closes any current connection, configures the port
 * and opens it. The Read overloads poll BytesToRead with short sleeps until enough data arrives or
 * a timeout runs out, and the writes pass straight to the port. The port's own DataReceived event
 * drains the buffer through ReadAll and forwards the text to this class's DataReceived
 * subscribers, gated by a flag that SendICommCommand toggles. Static helpers call a native utility
 * DLL to find COM ports by USB IDs or by name, and to check whether a port is physical.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Threading;
using System.IO.Ports;

namespace MelleRen
{
    public class CSerialPort : IComm
    {
        // JdkSdk_Utility.dll function to determine port information based on PID and vendor ID
        [DllImport("JdkSdk_Utility.dll", CallingConvention = CallingConvention.Cdecl)]
        protected static extern int JdkSdkUtilityFindUSBCommPort(string strPid, string strVid, System.Text.StringBuilder strPort);
        /// <summary>
        /// IsCOMPortPhysical reads a negative result as a failed query, 1 as a physical port and
        /// any other non-negative value as not physical.
        /// </summary>
        [DllImport("JdkSdk_Utility.dll", CallingConvention = CallingConvention.Cdecl)]
        protected static extern int JdkSdkUtilityIsCOMPortPhysical(int nPort);
        [DllImport("JdkSdk_Utility.dll", CallingConvention = CallingConvention.Cdecl)]
        protected static extern int JdkSdkUtilityFindCOMPortByName(out int nPort, string strPortName);

        /// <summary>
        /// Both constructors create this single SerialPort and wire its DataReceived to
        /// On_DataReceived once. The same object is then closed and reopened by each Open.
        /// </summary>
        private SerialPort mSerialPort = null;
        /// <summary>
        /// Holds the upper-cased, space-separated parameters that passed validation in Open.
        /// GET_COMM_SETTINGS returns it, and it stays empty before that.
        /// </summary>
        private string m_strConnectionSettings = "";
        /// <summary>
        /// Open copies this into SerialPort.ReadBufferSize, so a change made through
        /// CPortReadBufferSize only takes effect at the next Open.
        /// </summary>
        private int ReadBufferSize;
        /// <summary>
        /// When false, On_DataReceived and RaiseDataReceived both skip notifying subscribers. It is
        /// toggled by ENABLE_DATA_RECEIVED and DISABLE_DATA_RECEIVED.
        /// </summary>
        private bool bEnableDataReceived;
        /// <summary>
        /// Backing delegate for the DataReceived event, updated by the compare-and-swap loops in
        /// its add and remove accessors.
        /// </summary>
        private ICommEventHandler mDataReceived;

        ///<summary>
        ///CSerialPort Constructor
        ///</summary>
        public CSerialPort()
        {
            if (mSerialPort == null)
            {
                mSerialPort = new SerialPort();
                mSerialPort.DataReceived += new SerialDataReceivedEventHandler(On_DataReceived);
            }
			// The default read buffer is TWENTY_K, 0x5000 = 20480 bytes, and notifications start
			// enabled.
			ReadBufferSize = (int)SerialPortBufSize.TWENTY_K;
            bEnableDataReceived = true;
        }

        ///<summary>
        ///CSerialPort Constructor
        ///</summary>
        public CSerialPort(int size)
        {
            if (mSerialPort == null)
            {
                mSerialPort = new SerialPort();
                mSerialPort.DataReceived += new SerialDataReceivedEventHandler(On_DataReceived);
            }
            // The size is not checked here. A value SerialPort rejects, such as zero or less,
            // throws when Open assigns it and comes back through Open's catch as an "Exception:"
            // result.
            ReadBufferSize = size;
            bEnableDataReceived = true;
        }

        public enum StopBitsType
        {
            ONE_STOP_BITS,
            TWO_STOP_BITS,
            NUM_DATA_BITS
        };

        public enum DataBitsType
        {
            EIGHT_DATA_BITS,
            SEVEN_DATA_BITS,
            NUM_DATA_BITS
        };

        public enum ParityType
        {
            Parity_NONE,
            Parity_ODD,
            Parity_EVEN,
            Parity_MARK,
            Parity_SPACE,
            NUM_PARITYS
        };

        /// <summary>
        /// Read buffer sizes in bytes: 0x800 = 2048, 0x1400 = 5120, 0x2800 = 10240, 0x5000 = 20480,
        /// 0x7D000 = 512000.
        /// </summary>
        private enum SerialPortBufSize
        {
            TWO_K = 0x800,
            FIVE_K = 0x1400,
            TEN_K = 0x2800,
            TWENTY_K = 0x5000,
            FIVE_HUNDRED_K =0x7D000
        };
    

        /// <summary>
        /// Switches between hardware RTS/CTS flow control and no handshake. It has the same effect
        /// as SET_HANDSHAKE_HARDWARE and SET_HANDSHAKE_NONE in SendICommCommand.
        /// </summary>
        public void EnableRTSHandShake(bool bEnabled)
        {
            if (bEnabled)
            {
                mSerialPort.Handshake = Handshake.RequestToSend;
            }
            else
            {
                mSerialPort.Handshake = Handshake.None;
            }

        }

        /// <summary>
        /// Reports whether the CTS line is asserted. SerialPort.CtsHolding throws if the port is
        /// not open.
        /// </summary>
        public bool CTSEnabled
        {
            get
            {
                return mSerialPort.CtsHolding;
            }

        }
        ///<summary>
        ///Configure the Serial Port based on a valid string that contains all the parameters
        ///===!!!===
        ///Ex.  COM1,9600,ODD,7,2
        ///===!!!===
        ///</summary>

        public bool Open(string sParams, ref string sResults)
        {
            bool bParityError = false;
            bool bStopError = false;
            string[] fields;

            try
            {
                // The port's name, baud and other properties can only be changed while it is
                // closed, so any current connection is closed first. A failing Close aborts the
                // open.
                if (Close() == false)
                {
                    return false;
                }

                // Commas become spaces and the text is upper-cased, so "com1,9600,odd,7,2" becomes
                // "COM1 9600 ODD 7 2" and splits into five fields. A separator like ", " produces
                // empty fields, which fails the count check.
                sParams = sParams.Replace(',', ' ');
                sParams = sParams.ToUpper();
                fields = sParams.Split(' ');
                if (fields.Length != 5)
                {
                    sResults = "Invalid Connections Paramaters";
                    return false;
                }

                // A non-numeric baud rate or data-bits value makes Convert.ToInt32 throw, as does
                // a value SerialPort refuses. Either one is reported through the catch as
                // "Exception:" plus the message.
                mSerialPort.PortName = fields[0];
                mSerialPort.BaudRate = Convert.ToInt32(fields[1]);
                // An unknown parity word only sets a flag. The remaining fields are still applied
                // before the flag is checked.
                switch (fields[2])
                {
                    case "EVEN": mSerialPort.Parity = Parity.Even;
                        break;
                    case "MARK": mSerialPort.Parity = Parity.Mark;
                        break;
                    case "NONE": mSerialPort.Parity = Parity.None;
                        break;
                    case "ODD": mSerialPort.Parity = Parity.Odd;
                        break;
                    case "SPACE": mSerialPort.Parity = Parity.Space;
                        break;
                    default: bParityError = true;
                        break;
                }

                mSerialPort.DataBits = Convert.ToInt32(fields[3]);
                // A stop-bits value of 0 leaves the previous StopBits setting in place. Any value
                // other than 0, 1 or 2 flags an error.
                switch (Convert.ToInt32(fields[4]))
                {
                    case 1: mSerialPort.StopBits = StopBits.One;
                        break;
                    case 2: mSerialPort.StopBits = StopBits.Two;
                        break;
                    case 0: break;
                    default: bStopError = true;
                        break;
                }
                mSerialPort.ReadBufferSize = (int)SerialPortBufSize.TEN_K;
                // The size from the constructor or CPortReadBufferSize (20480 by default) is the
                // one left in effect.
                mSerialPort.ReadBufferSize = ReadBufferSize;
                // RTS is raised on every open, even after an earlier SET_RTS_LOW.
                mSerialPort.RtsEnable = true;

                // Both errors are checked only after every field has been applied. A rejected
                // string therefore leaves the port closed, but with the new name, baud rate and
                // data bits already set.
                if (bParityError == false && bStopError == false)
                {
                    // The settings are saved before Open, so GET_COMM_SETTINGS returns them even
                    // if Open then throws.
                    m_strConnectionSettings = sParams;
                    mSerialPort.Open();
                    DraviLix.SerialDataReceivedFallback.Watch(mSerialPort);
                    sResults = "Opened:" + sParams;
                    return true;
                }
                else
                {
                    sResults = "Device Connect Failed";
                    return false;
                }
            }
            catch (Exception e)
            {
                // Catches parse failures, invalid property values and open failures such as a port
                // that is missing or already in use, and returns the message as text.
                sResults = "Exception:" + e.Message;
                sParams = e.Message;
                return false;
            }

        }

        ///<summary>
        ///Retrieve the Read Buffer Size of the serial port currently attached
        ///</summary>

        public int CPortReadBufferSize
        { get { return ReadBufferSize; } set { ReadBufferSize = value; } }
        ///<summary>
        ///Retrieve the Read Timeout of the serial port currently attached
        ///</summary>

        public int CPortReadTimeout
        { get { return mSerialPort.ReadTimeout; } set { mSerialPort.ReadTimeout=value; } }
        ///<summary>
        ///Close current serial port connection
        ///</summary>
        ///
        public bool Close()
        {
            // Closing an already closed SerialPort does not throw, so this also succeeds before
            // the first Open. Only an exception returns false.
            try
            {
                mSerialPort.Close();
                return true;
            }
            catch
            {
                return false;
            }
        }

        ///<summary>
        ///Check if Current Connection Is Open or not
        ///</summary>
        ///
        public bool IsOpen()
        {
            return mSerialPort.IsOpen;
        }

        ///<summary>
        ///Read all data currently in buffer.
        ///>> returns # of characters read
        ///</summary>
        public int ReadAll(ref string strData)
        {
            // Waits up to 50 polls of 10 ms, about 500 ms, for the first data to arrive.
            int nCount = 50;
            int nTotalBytes = 0;

            strData="";
            while ((mSerialPort.BytesToRead == 0) && (nCount-- > 0))
            {
                System.Threading.Thread.Sleep(10);
            }

            // nCount ends at -1 only when nothing arrived; data that shows up on the last poll
            // leaves it at 0 and is read.
            if (nCount >= 0)
            {
                // Keeps reading while data arrives. After each chunk it sleeps 25 ms and checks
                // BytesToRead again, so a burst is gathered until the line has been quiet for 25
                // ms.
                int nSize = mSerialPort.BytesToRead;
                while (nSize > 0)
                {
                    char[] Data = new char[nSize];
                    nTotalBytes += mSerialPort.Read(Data, 0, nSize);
                    strData = strData + new string(Data);

                    System.Threading.Thread.Sleep(25);
                    nSize = mSerialPort.BytesToRead;
                }
            }
            // Returns the characters that Read reported, or 0 when nothing arrived within the
            // wait.
            return nTotalBytes;
        }

        public int Read(ref string strData, int nOffset, int nCount, int nReadTimeoutInMs)
        {
            // Buffer is nOffset + nCount chars, so the read lands after the first nOffset
            // positions, as in the pointer overload.
            char[] cData = new char[nCount + nOffset];

            // Subtracting two TickCount values still gives the elapsed time across its wraparound,
            // because int arithmetic is unchecked. Once any byte is buffered, the limit becomes
            // 1000 ms from the original start. With 5000 ms and a first byte at 300 ms, waiting
            // stops at 1000 ms, and a 200 ms limit grows to 1000 ms.
            int nStartTickCount = Environment.TickCount;
            while (((Environment.TickCount - nStartTickCount) < nReadTimeoutInMs) &&
                (BytesToRead() < nCount))
            {
                System.Threading.Thread.Sleep(50);
                if (BytesToRead() >= 1)
                {
                    nReadTimeoutInMs = 1000;
                }
            }

            int read_cnt;
            if (mSerialPort.BytesToRead > 0)
            {
                // Reads at most what is buffered, so read_cnt can be less than nCount.
                read_cnt = mSerialPort.Read(cData, nOffset, Math.Min(nCount, mSerialPort.BytesToRead));
                // Only the part read after nOffset becomes the result string.
                strData = new string(cData, nOffset, read_cnt);
            }
            else
            {
                strData = "";
                read_cnt = 0;
            }
            return read_cnt;
        }


        public int Read(ref byte[] nData, int nOffset, int nCount, int nReadTimeoutInMs)
        {

            // Uses the same wait rule as the string overload, with 50 ms polls.
            int nStartTickCount = Environment.TickCount;
            while (((Environment.TickCount - nStartTickCount) < nReadTimeoutInMs) &&
                (BytesToRead() < nCount))
            {
                System.Threading.Thread.Sleep(50);
                if (BytesToRead() >= 1)
                {
                    nReadTimeoutInMs = 1000;
                }
            }

            int read_cnt = 0;
            if (mSerialPort.BytesToRead > 0)
            {
                // SerialPort.Read returns whatever is buffered, up to nCount, so read_cnt can be
                // below nCount. nData must have room for nOffset + nCount bytes, or the call
                // throws.
                read_cnt = mSerialPort.Read(nData, nOffset, nCount);
            }

            return read_cnt;
        }

        public int Read(System.IntPtr dataPtr, int nOffset, int nCount, int nReadTimeoutInMs)
        {

            // This staging buffer is nOffset + nCount bytes, and all of it is later copied to
            // dataPtr.
            byte[] nData = new byte[nCount + nOffset];

            int nStartTickCount = Environment.TickCount;
            while (((Environment.TickCount - nStartTickCount) < nReadTimeoutInMs) &&
                (BytesToRead() < nCount))
            {
                // Same wait rule as the other overloads, but polling every 10 ms.
                System.Threading.Thread.Sleep(10);
                if (BytesToRead() >= 1)
                {
                    nReadTimeoutInMs = 1000;
                }
            }

            // When nothing is buffered, dataPtr is left untouched and 0 is returned.
            int read_cnt = 0;
            if (mSerialPort.BytesToRead > 0)
            {
                read_cnt = mSerialPort.Read(nData, nOffset, nCount);

                // The first nOffset bytes already at dataPtr are loaded into the staging buffer,
                // so the final copy writes them back unchanged rather than as zeros.
                if (nOffset != 0)
                {
                    // copy c++ data to nData at front of data            
                    System.Runtime.InteropServices.Marshal.Copy(dataPtr, nData, 0, nOffset);
                }

                // Writes nOffset + nCount bytes to dataPtr whatever read_cnt is, so the native
                // buffer must be at least that large. Positions past the data read receive zeros.
                System.Runtime.InteropServices.Marshal.Copy(nData, 0, dataPtr, nData.Length);
                
            }

            return read_cnt;
        }

        ///<summary>
        ///Write data to device
        ///</summary>
        public void Write(string strData)
        {
            // The text is encoded with the port's Encoding, which is ASCII by default for
            // SerialPort.
            mSerialPort.Write(strData);
        }


        public void Write(byte[] nData, int nOffset, int nCount)
        {
            mSerialPort.Write(nData, nOffset, nCount);
        }

        public void Write(long dataPtr, int nOffset, int nCount)
        {
            // Bytes are copied from dataPtr + nOffset to position nOffset of a local array.
            byte[] nData = new byte[(nCount + nOffset)];
            System.Runtime.InteropServices.Marshal.Copy(new System.IntPtr(dataPtr) + nOffset, nData, nOffset, nCount);
            // Only the nCount bytes starting at nOffset are sent. The leading nOffset slots of the
            // array stay zero and are never written.
            mSerialPort.Write(nData, nOffset, nCount);
        }

        public void FlushRxBuffer()
         {
            // Discards received bytes not yet read. SerialPort throws here if the port is closed.
            mSerialPort.DiscardInBuffer();
         }

        public void FlushTxBuffer()
         {
            mSerialPort.DiscardOutBuffer();
         }


        ///<summary>
        ///Return the number of bytes currently in buffer
        ///</summary>
        public int BytesToRead()
        {
            return mSerialPort.BytesToRead;
        }

        ///<summary>
        ///Abtract method to force different types of commands to look and behave the same
        ///<param name="command"></param>
        ///</summary>

        public bool SendICommCommand(ICommCommand command, ref string strResults)
        {
            // Commands the switch does not handle return false with empty strResults.
            bool bRetVal = false;
            strResults = "";

            switch (command)
            {
                case ICommCommand.SET_RTS_HIGH:
                    {
                        // The assignment evaluates to true, so this case always reports success.
                        bRetVal = mSerialPort.RtsEnable = true;
                        break;
                    }
                case ICommCommand.SET_RTS_LOW:
                    {
                        mSerialPort.RtsEnable = false;
                        bRetVal = true;
                        break;
                    }
                case ICommCommand.SET_DTR_LOW:
                    {
                        mSerialPort.DtrEnable = false;
                        bRetVal = true;
                        break;
                    }

                case ICommCommand.SET_DTR_HIGH:
                    {
                        mSerialPort.DtrEnable = true;
                        bRetVal = true;
                        break;
                    }
                case ICommCommand.GET_COMM_SETTINGS:
                    {
                        // Returns the settings Open stored, which stay empty until Open has
                        // accepted a parameter string.
                        strResults = m_strConnectionSettings;
                        bRetVal = true;
                        break;
                    }

                case ICommCommand.GET_CTS_HOLD:
                    {
                        // The result here is the state of the CTS line rather than success, so
                        // false means CTS is not asserted.
                        bRetVal = mSerialPort.CtsHolding;
                        break;
                    }
                    // Set Handshake to Hardware
                case ICommCommand.SET_HANDSHAKE_HARDWARE:
                    {
                       mSerialPort.Handshake = Handshake.RequestToSend;
                        bRetVal = true;
                        break;
                    }
                    // Set Handshake to Software
                case ICommCommand.SET_HANDSHAKE_XOnXOff:
                    {
                        mSerialPort.Handshake = Handshake.XOnXOff;
                        bRetVal = true;
                        break;
                    }
                    // Set Handshake to None
                case ICommCommand.SET_HANDSHAKE_NONE:
                    {
                        mSerialPort.Handshake = Handshake.None;
                        bRetVal = true;
                        break; 
                    }
                case ICommCommand.ENABLE_DATA_RECEIVED:
                    {
                        bRetVal = bEnableDataReceived = true;
                        break;
                    }
                case ICommCommand.DISABLE_DATA_RECEIVED:
                    {
                        // The flag is cleared as asked, but the result is the flag's new value,
                        // false.
                        bRetVal = bEnableDataReceived = false;
                        break;
                    }
            }

            return bRetVal;
        }

       

        ///<summary>
        /// Data Received Event Handler
        ///</summary>
       public event ICommEventHandler DataReceived
        {
            // Lock-free add: retries until CompareExchange installs the combined delegate over an
            // unchanged mDataReceived, so concurrent subscribers are not lost.
            add
            {
                ICommEventHandler expected;
                ICommEventHandler current = mDataReceived;
                do
                {
                    expected = current;
                    ICommEventHandler combined = (ICommEventHandler)Delegate.Combine(expected, value);
                    current = System.Threading.Interlocked.CompareExchange<ICommEventHandler>(ref mDataReceived, combined, expected);
                }
                while ((object)current != (object)expected);
            }
            // Uses the same compare-and-swap loop as add. Delegate.Remove leaves the list
            // unchanged if value is not subscribed, and yields null when the last handler is
            // removed.
            remove
            {
                ICommEventHandler expected;
                ICommEventHandler current = mDataReceived;
                do
                {
                    expected = current;
                    ICommEventHandler removed = (ICommEventHandler)Delegate.Remove(expected, value);
                    current = System.Threading.Interlocked.CompareExchange<ICommEventHandler>(ref mDataReceived, removed, expected);
                }
                while ((object)current != (object)expected);
            }
        }
       
        ///<summary>
        ///On Data Recieved Event Handler
        ///</summary>
        void On_DataReceived(object sender, EventArgs e)
        {
            // Runs on SerialPort's event thread. With no subscribers or with notifications
            // disabled, nothing is read, so the data stays buffered for the Read methods.
            if (mDataReceived != null && bEnableDataReceived)
            {
                string sData = "";
                // ReadAll waits up to about 500 ms and then follows the burst, so subscribers
                // receive data in chunks split at quiet gaps of 25 ms.
                ReadAll(ref sData);

                if (mDataReceived != null) // only invoke if someone is registered
                {
                    mDataReceived(sData);   // note the event is invoked on the receiving thread!
                }
            }
        }

        /// <summary>
        /// Raises DataReceived with data that arrived another way than the port, such as
        /// CISCPPort's window messages.
        /// </summary>
        protected void RaiseDataReceived(string sData)
        {
            // Uses the same gate as On_DataReceived, but passes sData to subscribers on the
            // caller's thread without reading the port.
            if (mDataReceived != null && bEnableDataReceived)
            {
                mDataReceived(sData);
            }
        }

        public static bool FindCommPortByName(out int nPort, string strPortName)
        {
            try
            {
                // A native result of 1 means found, with nPort holding the port number. Any other
                // result returns false with whatever value the native call wrote to nPort.
                if (JdkSdkUtilityFindCOMPortByName(out nPort, strPortName) == 1)
                {
                    return (true);
                }
                return (false);
            }
            catch
            { 
            }

            // Reached only when the native call throws, for example when the DLL cannot be loaded,
            // so nPort must be assigned here to satisfy out.
            nPort = 0;
            return (false);
        }

        public static bool IsCOMPortPhysical(int nComNum, out bool bIsSerial)
        {
            // bIsSerial stays true whenever the method returns false.
            bIsSerial = true;

            try
            {
                int nResult = JdkSdkUtilityIsCOMPortPhysical(nComNum);

                if (nResult >= 0)
                {
                    if (nResult == 1)
                    {
                        bIsSerial = true;
                    }
                    else
                    {
                        bIsSerial = false;
                    }
                    return true;
                }
            }
            catch (System.Exception E)
            {
                // The modal message box blocks the calling thread until it is dismissed, and then
                // false is returned.
                System.Windows.Forms.MessageBox.Show("An error occurred while querying for Comm setting: " + E.Message);
            }

            return false;

        }


        public static bool FindCommPortByPID(string strPid, string strVid, ref string strPort)
        {

            strPort = "";
            try
            {
                // A 512-character buffer that the native function fills with the port name.
                // strPort stays empty on any failure or exception.
                StringBuilder sb = new StringBuilder(512);
                if (JdkSdkUtilityFindUSBCommPort(strPid, strVid, sb) == 1)
                {
                    strPort = sb.ToString();
                    return true;
                }
            }
            catch
            {
            }
            return false;
        }

        
    }
}
