/*
 * Image output types from JPEG 0 to RAW 6; NUM_OF_TYPES counts them as 7.
 */
namespace MelleRen
{
    public enum TImageType
    {
        JPEG = 0, 
        BITMAP, 
        BITMAP24bpp, 
        GIF, 
        TIFF, 
        PNG, 
        RAW,
        NUM_OF_TYPES
    }
}
