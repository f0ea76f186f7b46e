/*
 * Stand-in, not the maker's code: JdkSdkFM109Loader.dll, the engine firmware loader that
 * CFM109Device and CRalnedexDevice call. Open(port, baud) opens the link to the shared simulated
 * device (standin.h): 1, or 0 where the device doesn't answer. LoadFirmware reads the flash loader
 * file, then the product code file, reporting progress through setPos; 1 on success (the version
 * becomes the product file's name), 0 when the link isn't open or a file is missing or empty.
 */
#include "standin.h"

#include <stdio.h>

static int isOpen;

unsigned int JdkSdkFM109Open(int port, int baud)
{
    isOpen = standin_port_ok(port) && standin_baud_ok(baud);
    if (isOpen)
        standin_connect();
    return isOpen;
}

int JdkSdkFM109Close(void)
{
    isOpen = 0;
    return 1;
}

int JdkSdkFM109LoadFirmware(const char *loaderFile, const char *productFile, int changeBaud, standin_setpos setPos)
{
    FILE *f = isOpen && loaderFile != NULL ? fopen(loaderFile, "rb") : NULL;
    long size = 0;
    (void)changeBaud;
    if (f != NULL)
    {
        fseek(f, 0, SEEK_END);
        size = ftell(f);
        fclose(f);
    }
    if (size <= 0)
        return 0;
    return standin_load_firmware(productFile, setPos);
}
