/*
 * Maps a device-type enum value to a new driver object, so callers choose a reader model by value
 * and then work through the shared IDevice interface.
 */
namespace MelleRen
{
    public class CDeviceFactory
    {
        #region Public
        /// <summary>
        /// Each call constructs a fresh instance; nothing is cached or shared between calls.
        /// </summary>
        public static  IDevice Create(TDeviceType deviceType)
        {
            switch (deviceType)
            {
                case TDeviceType.HHP_IT5080Device:
                    {
                        return new CHHP5080Device();
                    }
                case TDeviceType.FENDELIX_MVPSerialDevice:
                    {
                        return new CJADAKMVPSerialDevice();
                    }
                case TDeviceType.Intermec_EA15Device:
                    {
                        return new CEA15Device();
                    }
                case TDeviceType.Intermec_EVDevice:
                    {
                        return new CEVDevice();
                    }
                case TDeviceType.FENDELIX_FM1415Device:
                    {
                        return new CJADAK1415Device();
                    }
                case TDeviceType.HHP_IT5385Device:
                    {
                        return new CHHP5385Device();
                    }
                case TDeviceType.FM2350_Socket_Device:
                    {
                        return new CFM2350EthernetDevice();
                    }
                case TDeviceType.Intermec_ED40Device:
                    {
                        return new CED40IntermecDevice();
                    }
            }
            // Types with no case return null, FENDELIX_MVPSocketDevice among them, so callers must
            // check the result before using it.
            return null;
        }
        #endregion
    }
}
