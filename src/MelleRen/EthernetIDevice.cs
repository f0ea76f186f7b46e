/*
 * Device contract extended with discovery that fills a caller-supplied StringBuilder with
 * found-device information.
 */
namespace MelleRen
{
    public interface EthernetIDevice : IDevice
    {
        int FindDevices(System.Text.StringBuilder deviceInfo);
    }
}
