/*
 * Image file-type codes with zero meaning unknown, plus two parameter identifiers given in
 * hexadecimal.
 */
namespace SeldeRio
{
    public enum SnapiImageTypes
    {
        Unknown = 0,
        Jpeg = 1,
        Bmp = 3,
        Tiff = 4
    }

    public enum SnapiParamIds
    {
        ImageFileType = 0x000000130,
        VideoViewfinder = 0x000000144
    }
}
