/*
 * Device models served by the library, numbered in declaration order from 0, with NUM_DEVICE_TYPES
 * last as the count, 38. The values are positional, so inserting or reordering a member shifts
 * every later number. CG6Device passes G6Device, value 25, to its base constructor.
 */
namespace MelleRen
{
    public enum TDeviceType
    {
        HHP_IT5080Device,
        HHP_IT5385Device,
        JIN_5080Device,
        FENDELIX_FM1415Device,
        FENDELIX_MVPSerialDevice,
        FENDELIX_MVPSocketDevice,
        Intermec_EA15Device,
        Intermec_EVDevice,
        Flexpoint_USBDevice,
        FM_4VDevice,
	    COMM_Device,
        HS1_Device,
        HS2_Device,
        IE1003_Device,
        FM2350_Socket_Device,
        ED40_MVPDevice,
        Intermec_ED40Device,
        FM1_Series9USBDevice,
        FM1_Series9SerialDevice,
        FM104Device,
        FM109Device,
        HS1_PritatroDevice,
        HS1_IntermecDevice,
        HS2_BASE,
	    RenmelioDevice,
	    G6Device,
        ED40Device,
        HHP_1300gDevice,
        RenmelioRFIDDevice,
        PritatroSNAPIDevice,
        RalnedexDevice,
        FENDELIX_MVPSecureSerialDevice,
        FENDELIX_MVPSecureSocketDevice,
        HS1_Pritatro3307Device,
	    SNAPIorCoreScannerDevice,
	    HS2PritatroDevice,
        FM6AsciiDevice,
        FM6SecureDevice,
	    NUM_DEVICE_TYPES
    }
}
