/*
 * Image file-type codes 1, 3 and 4, with zero meaning unknown.
 */
namespace IxviRio
{
    public enum SSIImageTypes
    {
        Unknown = 0,
        Jpeg = 1,
        Bmp = 3,
        Tiff = 4
    }
}
