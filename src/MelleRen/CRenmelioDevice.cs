/*
 * Device class that adds nothing to CColdFireMVPProtocol except passing TDeviceType.RenmelioDevice
 * to its constructor.
 */
namespace MelleRen
{
    public class CRenmelioDevice : CColdFireMVPProtocol
    {
        #region RENMELIO Constructors

        public CRenmelioDevice()
            : base(TDeviceType.RenmelioDevice)
        {
        }

        #endregion // RENMELIO Constructors

    }
}
