/*
 * Stand-in, not the maker's code: the serial firmware downloader DLL "IscpFirmwareDll.dll" that
 * CEVDevice and CJADAK1415Device call, over the shared simulated device (standin.h). A download
 * on the device's port loads the driver, then the firmware, whose name becomes the version;
 * 1 on success, 0 otherwise.
 */
#include "standin.h"

#include <stdio.h>

typedef void (*setrange)(int nMin, int nMax);

static int initialized;

void InitializeDownload(void)
{
    initialized = 1;
}

int DownloadFirmware(int nPort, const char *driverFile, const char *fwFile, setrange setRange, standin_setpos setPos,
                     int nBaud, char chParity, int nStopBits, int nBits, int engineType, int bVersionOnly, int bLog)
{
    char before[256];
    if (!initialized || !standin_port_ok(nPort))
        return 0;
    initialized = 0;
    if (setRange != NULL)
        setRange(0, 100);
    snprintf(before, sizeof before, "%s", standin_version());
    if (!standin_load_firmware(driverFile, NULL) || !standin_load_firmware(fwFile, setPos))
    {
        standin_set_version(before);
        return 0;
    }
    if (bVersionOnly)
        standin_set_version(before);
    return 1;
}
