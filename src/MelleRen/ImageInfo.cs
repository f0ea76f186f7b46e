/*
 * Image request settings for the ImageInfo form of IDevice.GetImage: format, JPEG quality, picture
 * ID, int-valued switches, snap and ship command strings, debug values and an exception flag.
 */
using System.Runtime.InteropServices;

namespace MelleRen
{
    [ComVisible(true)]
    public struct ImageInfo
    {
        public ImageFormat nFormat;
        public int nJpegQuality;
        public int nImageID;
        public int bAcquireImage;
        public int bUseShipCommand;
        public int bInvert;
        public int bXmodem;
        public int bColor;
        public string strDebugInfo;
        public byte nDebugColor;
        public string strImageSnapCommand;
        public string strImageShipCommand;
        public bool bException;
    }
}
