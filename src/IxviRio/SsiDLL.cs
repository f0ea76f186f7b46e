/*
 * Declares the managed side of a native scanner library: status and error codes, window message
 * ids, and P/Invoke entry points for connecting, triggering, setting and requesting parameters,
 * capturing images and video, and updating firmware. The class has only constant and static
 * members, so it holds no state of its own. SSIConnect takes a window handle, a baud rate and a
 * port number. Most later calls identify the device only by that port number. The Set...Buffer
 * calls each pass the library a pointer and a maximum length.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace IxviRio
{
	/// <summary>
	/// Internal, so only code in this assembly can reach these imports. It has no instance members.
	/// </summary>
	internal class SsiDLL
	{
		/* ------------------------------ CONSTANTS ---------------------------------- */
		public const int SSI_NOERROR = 0;
		public const int MAX_VIDEO_LEN = 400000;
		public const int MAX_PARAM_LEN = 2;
		public const int MAX_DATA_BUFFER_LEN = 512;
		public const int DEVICE_DISCONNECT = 1;
		public const int MAX_DECODE_WITH_SIGCAP = 400000;
		/// <summary>
		/// BUFFERSIZE_MASK covers the low two bits. BUFFERSIZE_GOOD equals the mask itself, meaning
		/// both bits are set. BUFFERSIZE_ERROR and NOBUFFER_ERROR are the 00 and 01 patterns of the
		/// same two bits.
		/// </summary>
		public const int BUFFERSIZE_MASK = 0x03;
		public const int BUFFERSIZE_GOOD = 0x03;
		public const int BUFFERSIZE_ERROR = 0x00;
		public const int NOBUFFER_ERROR = 0x01;
		public const byte EXTENDED_PARAMNUM = 0xF0;
		public const byte IMAGE_FILETYPE_PARAMNUM = 0x30;	// (Extended parameter 48)
		public const byte BMP_FILE_SELECTION = 0x03;
		public const byte TIFF_FILE_SELECTION = 0x04;
		public const byte JPEG_FILE_SELECTION = 0x01;
		
		/* FW update errors */
		public const int SSIFW_UPDATE_FAILED = -40;
		/// <summary>
		/// With SSIFW_UPDATE_FAILED these form one block of negative codes, -40 through -53, so
		/// none can equal SSI_NOERROR (0).
		/// </summary>
		public const int SSIFW_FILE_OPEN_FAIL = -41;
		public const int SSIFW_INVALID_CHECKSUM = -42;
		public const int SSIFW_COM_PORT_FAIL = -43;
		public const int SSIFW_FW_UPDATE_MODE_FAIL = -44;
		public const int SSIFW_PROG_COM_PORT_FAIL = -45;
		public const int SSIFW_FILE_READ_FAIL = -46;
		public const int SSIFW_TX_FAIL = -47;
		public const int SSIFW_RX_FAIL = -48;
		public const int SSIFW_INVALID_REC = -49;
		public const int SSIFW_UPDATE_FAILED_IN_SCN = -50;
		public const int SSIFW_UPDATE_ABORTED = -51;
		public const int SSIFW_UPDATE_INPROGRESS = -52;
		public const int SSIFW_ABORT_FAILED = -53;

		/// <summary>
		/// The library is loaded by this relative path. No CallingConvention is given in the
		/// imports below, so each uses the platform default, which is stdcall on 32-bit Windows.
		/// </summary>
		const string DLLNAME = "./SSIdll.dll";

		/* --------------------------- Message ID's ------------------------------ */
		public const int WM_APP = 32768;
		/// <summary>
		/// Each id is WM_APP plus an offset, WM_APP being the first value Windows sets aside for
		/// application-defined messages. WM_DECODE is 32768 + 1, and the list runs to
		/// WM_FW_UPDATE_FAILED at 32768 + 15.
		/// </summary>
		public const int WM_DECODE = 32769;
		public const int WM_IMAGE = 32770;
		public const int WM_VIDEOIMAGE = 32771;
		public const int WM_ERROR = 32772;
		public const int WM_TIMEOUT = 32773;
		public const int WM_CMDCOMPLETEMSG = 32774;
		public const int WM_XFERSTATUS = 32775;
		public const int WM_SWVERSION = 32776;
		public const int WM_PARAMS = 32777;
		public const int WM_CAPABILITIES = 32778;
		public const int WM_EVENT = 32779;
		public const int WM_MGMT_CMD_RESP = 32780;		// Management command response
		public const int WM_FW_UPDATE_PROGRESS = 32781;		// UI progress bar update
		public const int WM_FW_UPDATED_BAUD = 32782;		// UI connect at desired baud message		
		public const int WM_FW_UPDATE_FAILED = 32783;		// FW update did not complete for some reason

		/* The same message ids under the names SsiEngine's message handler uses */
		public const int WM_SSI_DECODE = WM_DECODE;
		public const int WM_SSI_IMAGE = WM_IMAGE;
		public const int WM_SSI_VIDEO = WM_VIDEOIMAGE;
		public const int WM_SSI_ERROR = WM_ERROR;
		public const int WM_SSI_ACK = WM_CMDCOMPLETEMSG;
		public const int WM_SSI_PROGRESS = WM_XFERSTATUS;
		public const int WM_SSI_VERSION = WM_SWVERSION;
		public const int WM_SSI_PARAMETER = WM_PARAMS;
		public const int WM_SSI_CAPABILITIES = WM_CAPABILITIES;
		/// <summary>
		/// WM_SSI_TRANSFERRED, WM_SSI_BAUD and WM_SSI_FAILED alias the three firmware update
		/// messages, whereas WM_SSI_PROGRESS aliases WM_XFERSTATUS. WM_APP, WM_TIMEOUT, WM_EVENT
		/// and WM_MGMT_CMD_RESP have no alias.
		/// </summary>
		public const int WM_SSI_TRANSFERRED = WM_FW_UPDATE_PROGRESS;
		public const int WM_SSI_BAUD = WM_FW_UPDATED_BAUD;
		public const int WM_SSI_FAILED = WM_FW_UPDATE_FAILED;

		/* Results of the DLL's calls */
		public enum OpCodes
		{
			SR_SUCCESS = SSI_NOERROR,
			SR_FAILURE = 1
		}


		/* ------------ IMPORTED FUNCTION DEFINITION  ------------*/
		[DllImport(DLLNAME)]
		public static extern int SSIConnect(IntPtr hwnd,int Baud,int Port);

		/// <summary>
		/// Like UpdateFirmware and AbortFWUpdate, this takes the window handle as well as the port;
		/// the other imports that address a device take only the port number.
		/// </summary>
		[DllImport(DLLNAME)]
		public static extern int SSIDisconnect(IntPtr hwnd, int nComPort);

		[DllImport(DLLNAME)]
		public static extern int SnapShot(int nComPort);
		
		[DllImport(DLLNAME)]
		public static extern int TransmitVersion(int nComport);
		
		[DllImport(DLLNAME)]
		public static extern int AbortImageXfer(int nComport);
		
		[DllImport(DLLNAME)]
		public static extern int PullTrigger(int nComport);
		
		[DllImport(DLLNAME)]
		public static extern int ReleaseTrigger(int nComport);
		
		/// <summary>
		/// The byte array is marshaled as a pointer to its first element, and ParamBytes gives how
		/// many bytes to use. A blittable array is pinned only for the duration of the call.
		/// RequestParameters below takes its array the same way.
		/// </summary>
		[DllImport(DLLNAME)]
		public static extern int SetParameters(byte[] Params,int ParamBytes,int nComport);

	    [DllImport(DLLNAME)]
		public static extern int TransmitVideo(int nComport);
		
		[DllImport(DLLNAME)]
		public static extern int RequestParameters(byte[] Params,int ParamBytes,int nComport);

	    [DllImport(DLLNAME)]
		public static extern int RequestAllParameters(int nComPort);
		
		[DllImport(DLLNAME)]
		public static extern int AimOn(int nComport);
		
		[DllImport(DLLNAME)]
		public static extern int AimOff(int nComport);
		
		[DllImport(DLLNAME)]
		public static extern int LedOn(int nComport, byte nLedSelection);
		
		[DllImport(DLLNAME)]
		public static extern int LedOff(int nComport, byte nLedSelection);
		
		[DllImport(DLLNAME)]
		public static extern int ScanEnable(int nComport);
		
		[DllImport(DLLNAME)]
		public static extern int ScanDisable(int nComport);
		
		[DllImport(DLLNAME)]
		public static extern int SoundBeeper(int nComPort, byte nBeepCode);

		[DllImport(DLLNAME)]
		public static extern int EnterLowPwrMode(int nComport);
		
		[DllImport(DLLNAME)]
		public static extern int RequestScannerCapabilities(int nComport);
		
		[DllImport(DLLNAME)]
		public static extern int SetParamPersistance(int nComport, int bPersist);

		[DllImport(DLLNAME)] 
		public static extern int AbortMacroPdf(int nComport);
		
		[DllImport(DLLNAME)] 
		public static extern int FlushMacroPdf(int nComport);

		[DllImport(DLLNAME)]
		public static extern uint ReturnDllVersion();
		
		/// <summary>
		/// An IntPtr is passed through as-is, so the marshaler neither copies nor pins anything.
		/// The caller allocates the memory, states its size in max_length, and must keep it valid
		/// for as long as the library may use it. The same holds for the five Set...Buffer imports
		/// below.
		/// </summary>
		[DllImport(DLLNAME)]
		public static extern int SetVideoBuffer(int nComPort,IntPtr pData,int max_length);
	
		[DllImport(DLLNAME)]
		public static extern int SetImageBuffer(int nComport,IntPtr pData, int max_length);

		[DllImport(DLLNAME)]
		public static extern int SetDecodeBuffer(int nComport,IntPtr pData,int max_length);
			
		[DllImport(DLLNAME)]
		public static extern int SetParameterBuffer(int nComPort , IntPtr pData , int max_length);

		[DllImport(DLLNAME)]
		public static extern int SetVersionBuffer(int nComport ,IntPtr pData,int max_length);

		[DllImport(DLLNAME)]
		public static extern int SetCapabilitiesBuffer(int nComport ,IntPtr pData,int max_length);
		
		[DllImport(DLLNAME)]
		public static extern int EnterFlashMode(int nComPort);

		/// <summary>
		/// No CharSet is set, so file_path is marshaled as an ANSI string, and characters outside
		/// the current code page may not reach the library intact.
		/// </summary>
		[DllImport(DLLNAME)]
		public static extern int UpdateFirmware(IntPtr hwnd, int nComPort, string file_path);

		[DllImport(DLLNAME)]
		public static extern int AbortFWUpdate(IntPtr hwnd, int nComport);
	}
}
