/*
 * Binds the FM_4VDevice type to the inherited CHHP5080EthernetProtocol behavior, adding nothing
 * else.
 */
namespace MelleRen
{
    public class CFM4VDevice : CHHP5080EthernetProtocol
    {
        public CFM4VDevice():base(TDeviceType.FM_4VDevice){}
    }
}
