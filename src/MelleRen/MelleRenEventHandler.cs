using System;
using System.Runtime.InteropServices;

namespace MelleRen
{
    ///Delegate used to return data received events.
    [ComVisible(false)]
    public delegate void MelleRenEventHandler( string sData );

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

    ///This abstract class has device functions,and should be inherited by specific serial devices.
	public abstract class BaseProtocol	
	{
	};
}
