/*
 * Gives the HHP IT5080 scanner the CHHPProtocol base behaviour, fixed to that device type.
 */
using System.ServiceProcess;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Windows.Forms;

namespace MelleRen
{
    public class CHHP5080Device : CHHPProtocol
    {
        public CHHP5080Device()
            : base(TDeviceType.HHP_IT5080Device)
        { }
    }
}
