/*
 * Binds the MVP Ethernet protocol base class to the FENDELIX_MVPSocketDevice type.
 */
using DraviLix;


namespace MelleRen
{
    public class CMVPEthernetDevice: CJADAKMVPEthernetProtocol
    {
        public CMVPEthernetDevice()
            :base(TDeviceType.FENDELIX_MVPSocketDevice)
        {
        }
    }
}
