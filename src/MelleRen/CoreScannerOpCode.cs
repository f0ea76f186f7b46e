/*
 * Numeric operation codes grouped by range: 1000s for version and event registration, 1500s for
 * claiming devices, 2000s for device actions such as aim, LED, trigger and parameters, 3000 to
 * 4000 for image, barcode and video capture, and 5000s for attributes and firmware.
 */
namespace MelleRen
{
    public enum CoreScannerOpCode
    {
        GET_VERSION = 1000,
        REGISTER_FOR_EVENTS = 1001,
        UNREGISTER_FOR_EVENTS = 1002,
        CLAIM_DEVICE = 1500,
        RELEASE_DEVICE = 1501,
        ABORT_MACROPDF = 2000,
        ABORT_UPDATE_FIRMWARE = 2001,
        AIM_OFF = 2002,
        AIM_ON = 2003,
        FLUSH_MACRO_PDF = 2005,
        DEVICE_LED_OFF = 2009,
        DEVICE_LED_ON = 2010,
        DEVICE_PULL_TRIGGER = 2011,
        DEVICE_RELEASE_TRIGGER = 2012,
        SCAN_DISABLE = 2013,
        SCAN_ENABLE = 2014,
        SET_PARAMETER_DEFAULTS = 2015,
        DEVICE_SET_PARAMETERS = 2016,
        SET_PARAMETER_PERSISTENCE = 2017,
        REBOOT_SCANNER = 2019,
        DEVICE_CAPTURE_IMAGE = 3000,
        DEVICE_CAPTURE_BARCODE = 3500,
        DEVICE_CAPTURE_VIDEO = 4000,
        ATTR_SET = 5004,
        ATTR_STORE = 5005,
        START_NEW_FIRMWARE = 5014,
        UPDATE_FIRMWARE = 5016
    }
}
