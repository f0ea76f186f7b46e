using System;
using System.Reflection;

namespace MelleRen
{
    ///Delegate used to return data received events.
    public delegate void MelleRenEventHandler( string sData );

    /// <summary>
    /// Builds the revision text from the assembly version and a fixed date.
    /// </summary>
    public class CMelleRenRevision
    {
        private static readonly string theRevisionDate = "October 5, 2015";

        static AssemblyName assemblyName = Assembly.GetExecutingAssembly().GetName();

        public static String GetRevision()
        {
            String strRevision;
            
            String strAssemblyVersion = assemblyName.Version.ToString();

            string[] strArray = strAssemblyVersion.Split(new Char[] { '.' });

            strRevision = "Revision ";
            strRevision += strArray[0];
            strRevision += ".";
            strRevision += strArray[1];

            // The revision number is ignored; only major, minor and a non-zero build appear.
            if (0 != (int)assemblyName.Version.Build)
            {
                strRevision += ".";
                strRevision += strArray[2];
            }
            strRevision += " - ";
            strRevision += theRevisionDate;

            return strRevision;
        }
    }

    ///Constant values used by MelleRen. 
    public class MelleRenConst
    {
        ///This gives a string for the current revision of MelleRen.
		static public String COGNEX_IMAGER_REVISION = CMelleRenRevision.GetRevision();

        ///The barcode state is off.
        public const int BARCODE_OFF = 0;
        ///The barcode state is on.
        public const int BARCODE_ON = 1;
        ///The barcode state is begin scanning.
        public const int BARCODE_START = 2;
        ///The barcode state is scanning.
        public const int BARCODE_SCANNING = 3;
        ///The barcode state is scanning completed.
        public const int BARCODE_FINISHED = 4;

        ///This is the length of the buffer used by default.
        public const int DEFAULT_BUFFER_LEN = 20000;
        ///This is the length of the buffer used by to receive data from the device.
		public const int DEVICE_RESPONSE_BUFFER_LEN = 20000;
        ///This is the length used to define a JPG image.
        public const int JPG_BUFFER_LEN = DEVICE_RESPONSE_BUFFER_LEN;
        ///This is the lenght used to define a bitmap image.
        public const int BITMAP_BUFFER_LEN = DEVICE_RESPONSE_BUFFER_LEN * DEVICE_RESPONSE_BUFFER_LEN;      
	}

    ///This enumeration is used to define the type of device.
    public enum TDeviceType
    {
        /// <summary>
        /// The Ethernet protocol stores whichever value it is given and returns it from
        /// GetDeviceType.
        /// </summary>
        SERIAL_DEVICE,
        KEYBOARD_WEDGE_DEVICE,
        ETHERNET_DEVICE
    };

    ///This enumeration is used to define the state of auto connect.
	public enum TAutoConnectState
	{
			/// <summary>
			/// AutoConnect in the Ethernet protocol returns only COMPLETE or FAILED.
			/// </summary>
			AUTOCONNECT_COMPLETE,
			AUTOCONNECT_INCOMPLETE,
			AUTOCONNECT_FAILED
	};

    ///This abstract class has device functions,and should be inherited by specific serial devices.
	public abstract class BaseProtocol	
	{
	};
}
