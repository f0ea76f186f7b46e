/*
 * Stand-in, not the maker's code: DorvaraSdkFlash1900_5600.dll, the serial flash tool
 * CG6Device calls. It opens no port: it loads the file into the one simulated device
 * (standin.h) when the port is the device's, reporting progress. 0 is success.
 */
#include "standin.h"

int FlashScanner232(const unsigned short *FileName, const unsigned short *comPortName, standin_setpos pcb)
{
    return standin_flash_scanner(FileName, comPortName, pcb);
}
