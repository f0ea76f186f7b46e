/*
 * Image file-type codes JPEG 1, BMP 3 and TIFF 4, with no zero member.
 */
namespace MelleRen
{
    public enum ImageTypes
    {
        JPEG = 1,
        BMP = 3,
        TIFF = 4
    }
}
