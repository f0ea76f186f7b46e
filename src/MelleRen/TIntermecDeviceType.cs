/*
 * Engine-type codes 0 to 2, two of them naming a pair of engine models.
 */
namespace MelleRen
{
    public enum TIntermecDeviceType
    {
        INTERMEC_ENGINE_TYPE_EV12_EV15,
        INTERMEC_ENGINE_TYPE_EA15_EX25,
        INTERMEC_ENGINE_TYPE_ED40
    }
}
