/*
 * Stand-in, not the maker's code: the serial SDK DLL "IntermecFirmwareLoader.dll" that
 * CEA15Device and CED40IntermecDevice call, over the shared simulated device (standin.h).
 * A baud change (JdkSdkIntermecSetBaudRate) makes the device answer only at the new rate until
 * a firmware load restarts it or STANDIN_BAUD changes.
 */
#include "standin.h"

#include <stdint.h>
#include <stdio.h>
#include <string.h>

typedef struct
{
    uint32_t nPort, nBaudRate, nDataBits, nStopBits, nParity, nRxQue, nTxQue, nRtsMode, bCtsFlow;
} RS232Config;

static uint32_t openHandle, nextHandle;
static int openPort, deviceType, deviceBaud;
static char baudInput[32];

static int valid(uint32_t h) { return h != 0 && h == openHandle; }

uint32_t JdkSdkIntermecConnect(const RS232Config *config, uint32_t nTimeoutMsecs)
{
    const char *b = standin_env("STANDIN_BAUD");
    if (strcmp(b != NULL ? b : "", baudInput) != 0)
    {
        snprintf(baudInput, sizeof baudInput, "%s", b != NULL ? b : "");
        deviceBaud = 0;
    }
    if (!standin_port_ok((int)config->nPort))
        return 0;
    if (deviceBaud != 0 ? (int)config->nBaudRate != deviceBaud : !standin_baud_ok((int)config->nBaudRate))
        return 0;
    standin_connect();
    openPort = (int)config->nPort;
    openHandle = ++nextHandle;
    return openHandle;
}

int JdkSdkIntermecDisconnect(uint32_t nHandle)
{
    if (nHandle == 0)
        return 1;
    if (!valid(nHandle))
        return 0;
    openHandle = 0;
    return 1;
}

int JdkSdkIntermecGetFirmwareVersion(uint32_t nHandle, char *buffer, int nBufferSize, int nTimeoutMsecs)
{
    if (!valid(nHandle) || nBufferSize <= 0)
        return 0;
    snprintf(buffer, nBufferSize, "%s", standin_version());
    return (int)strlen(buffer);
}

int JdkSdkIntermecTrigger(uint32_t nHandle, int bTrigger)
{
    if (!valid(nHandle))
        return 0;
    if (bTrigger)
        standin_trigger();
    return 1;
}

int JdkSdkIntermecTriggerAndWait(uint32_t nHandle, int lTimeout, char *results, int nResultsSize)
{
    const char *label = standin_label();
    if (nResultsSize > 0)
        results[0] = '\0';
    if (!valid(nHandle) || label == NULL || nResultsSize <= 0)
        return 0;
    snprintf(results, nResultsSize, "%s", label);
    return 1;
}

/* The rate of a baud index (7: 9600 ... 15: 460800), 0 for an unknown index. */
static int baud_of_index(int index)
{
    static const int rates[] = { 9600, 19200, 38400, 57600, 115200, 128000, 230400, 256000, 460800 };
    return index >= 7 && index <= 15 ? rates[index - 7] : 0;
}

int JdkSdkIntermecSetBaudRate(uint32_t nHandle, int nBaudRate, int nTimeoutMsecs)
{
    int rate = baud_of_index(nBaudRate);
    if (!valid(nHandle) || rate == 0)
        return 0;
    deviceBaud = rate;
    return 1;
}

int JdkSdkIntermecSetDeviceType(char nDeviceType)
{
    if (nDeviceType != 1 && nDeviceType != 2)
        return 0;
    deviceType = nDeviceType;
    return 1;
}

int JdkSdkIntermecAutoSetConnectionType(int nPort)
{
    return openHandle != 0 && nPort == openPort ? 1 : 0;
}

/* Loads the driver, then the firmware, whose name becomes the version; the device restarts at
 * its own rate. */
int JdkSdkIntermecLoadFirmware(uint32_t nHandle, const char *driverFile, const char *firmwareFile, standin_setpos setPos)
{
    char before[256];
    if (!valid(nHandle) || deviceType == 0)
        return 0;
    snprintf(before, sizeof before, "%s", standin_version());
    if (!standin_load_firmware(driverFile, NULL) || !standin_load_firmware(firmwareFile, setPos))
    {
        standin_set_version(before);
        return 0;
    }
    deviceType = 0;
    deviceBaud = 0;
    return 1;
}

unsigned char JdkCommFlush(uint32_t nHandle, uint32_t nTimeoutMsec)
{
    if (!valid(nHandle))
        return 0;
    standin_raw_flush();
    return 1;
}

uint32_t JdkCommRead(uint32_t nHandle, void *buffer, uint32_t nBytesRequested, uint32_t nTimeoutMsec)
{
    return valid(nHandle) ? (uint32_t)standin_raw_read(buffer, (int)nBytesRequested) : 0;
}
