/*
 * Picture selectors: negative ones at -2 and -1, then ZERO through ONE_COLOR numbered 0 to 3.
 */
using System.Runtime.InteropServices;

namespace MelleRen
{
    [ComVisible(true)]
    public enum PictureID
    {
        NEGATIVE_ONE_COLOR = -2,
        NEGATIVE_ONE = -1,
        ZERO,
        ONE,
        ZERO_COLOR,
        ONE_COLOR,
    }
}
