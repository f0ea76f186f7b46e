/*
 * Plug-and-play codes 0 and 1, then firmware-update event codes derived from SCANNER_DETACHED plus
 * 10 to 15, giving 11 to 16 and keeping them apart from the attach and detach values.
 */
namespace MelleRen
{
    public enum PNPEventTypes
    {
        SCANNER_ATTACHED = 0,
        SCANNER_DETACHED = 1
    }

    public enum UpdateFlashEventTypes
    {
        SCANNER_UF_SESS_START  = (int)PNPEventTypes.SCANNER_DETACHED + 10,
 	    SCANNER_UF_DL_START    = (int)PNPEventTypes.SCANNER_DETACHED + 11,
    	SCANNER_UF_DL_PROGRESS = (int)PNPEventTypes.SCANNER_DETACHED + 12,
    	SCANNER_UF_DL_END      = (int)PNPEventTypes.SCANNER_DETACHED + 13,
    	SCANNER_UF_SESS_END    = (int)PNPEventTypes.SCANNER_DETACHED + 14,
    	SCANNER_UF_STATUS      = (int)PNPEventTypes.SCANNER_DETACHED + 15 
    } 	
}
