/*
 * Serial parity choices numbered 0 to 4; NUM_PARITYS counts them as 5.
 */
using System.Runtime.InteropServices;

namespace MelleRen
{
    [ComVisible(false)]
    public enum ParityType
    {
        Parity_NONE,
        Parity_ODD,
        Parity_EVEN,
        Parity_MARK,
        Parity_SPACE,
        NUM_PARITYS
    }
}
