/*
 * Stand-in, not the maker's code: the socket SDK DLL "FM2350Ethernet.dll" that
 * CFM2350EthernetProtocol calls, over the shared simulated device (standin.h). The device is
 * found and answers at STANDIN_HOST; its menu replies are the HHP ones (standin_menu_reply).
 */
#include "standin.h"

#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef struct
{
    int32_t nType;
    uint16_t nPort;
    const char *strIpAddr;
} SocketConfig;

typedef struct
{
    int32_t nFormat, nJpegQuality, nImageID, bAcquireImage, bUseShipCommand, bInvert, bXmodem, bColor;
    const char *strDebugInfo;
    unsigned char nDebugColor;
    const char *strImageSnapCommand, *strImageShipCommand;
    int32_t bException;
} ImageInfo;

static uint32_t openHandle, nextHandle;

static int valid(uint32_t h) { return h != 0 && h == openHandle; }

/* "ip@mac@port" of the one device; the MAC is made from the IP. */
int JdkSdkFM2350FindDevices_NoStruct(int *nNumDevices, char *deviceInfo)
{
    char ip[64];
    int port;
    unsigned a = 0, b = 0, c = 0, d = 0;
    standin_host(ip, sizeof ip, &port);
    sscanf(ip, "%u.%u.%u.%u", &a, &b, &c, &d);
    sprintf(deviceInfo, "%s@02:00:%02X:%02X:%02X:%02X@%d", ip, a & 0xFF, b & 0xFF, c & 0xFF, d & 0xFF, port);
    *nNumDevices = 1;
    return 1;
}

uint32_t JdkSdkFM2350Connect(const SocketConfig *config, uint32_t nTimeoutMsecs)
{
    if (config->strIpAddr == NULL || !standin_host_ok(config->strIpAddr, config->nPort))
        return 0;
    standin_connect();
    standin_raw_flush();
    openHandle = ++nextHandle;
    return openHandle;
}

int JdkSdkFM2350Disconnect(uint32_t nHandle)
{
    if (nHandle == 0)
        return 1;
    if (!valid(nHandle))
        return 0;
    openHandle = 0;
    return 1;
}

int JdkSdkFM2350SendCommand(uint32_t nHandle, const char *cmd, int nTimeoutMsecs, char *response, int nMaxResponseLen,
                            int *pnResponseLen)
{
    int n;
    *pnResponseLen = 0;
    if (!valid(nHandle) || nMaxResponseLen <= 0)
        return 0;
    if (strcmp(cmd, "REV_WA?") == 0)
        n = snprintf(response, nMaxResponseLen, "%s", standin_version());
    else
        n = standin_menu_reply(cmd, response, nMaxResponseLen - 1);
    if (n < 0 || n >= nMaxResponseLen)
        return 0;
    response[n] = '\0';
    *pnResponseLen = n;
    return 1;
}

int JdkSdkFM2350SendBytesToDevice(uint32_t nHandle, const unsigned char *input, int nByteCount, int nTimeoutMsecs)
{
    if (!valid(nHandle))
        return 0;
    standin_hhp_write(input, nByteCount);
    return nByteCount;
}

/* The command bytes end with a NUL; the reply ends with "\r\n#". */
int JdkSdkFM2350SendDataAndWaitForResponse(uint32_t nHandle, const unsigned char *cmd, const char *waitResponse,
                                           int nTimeoutMsecs, unsigned char *response, int nMaxResponseLen,
                                           int *pnResponseLen)
{
    *pnResponseLen = valid(nHandle) ? standin_raw_reply(cmd, (int)strlen((const char *)cmd), (char *)response, nMaxResponseLen) : 0;
    return *pnResponseLen > 0;
}

int JdkSdkFM2350TriggerOn(uint32_t nHandle)
{
    if (!valid(nHandle))
        return 0;
    standin_trigger();
    return 1;
}

int JdkSdkFM2350TriggerOff(uint32_t nHandle)
{
    return valid(nHandle);
}

int JdkSdkFM2350TriggerAndWait(uint32_t nHandle, char *result, int nBufferSize, int *pnResultLen, int nTimeoutMsecs)
{
    *pnResultLen = 0;
    return valid(nHandle) && standin_wait_label(result, nBufferSize, pnResultLen, nTimeoutMsecs);
}

int JdkSdkFM2350GetImage(uint32_t nHandle, ImageInfo *info, unsigned char *buffer, int nBufferSize, int *pnResultLen,
                         standin_setpos setPos)
{
    int len;
    unsigned char *image = valid(nHandle) ? standin_image(info->nImageID, &len) : NULL;
    *pnResultLen = 0;
    if (image == NULL || len > nBufferSize)
    {
        free(image);
        return 0;
    }
    memcpy(buffer, image, len);
    free(image);
    standin_progress(setPos);
    *pnResultLen = len;
    return 1;
}

int JdkSdkFM2350LoadFirmware(uint32_t nHandle, const char *filename, char chIsRom, standin_setpos setPos)
{
    return valid(nHandle) && standin_load_firmware(filename, setPos);
}

uint32_t JdkCommRead(uint32_t nHandle, void *buffer, uint32_t nBytesRequested, uint32_t nTimeoutMsec)
{
    return valid(nHandle) ? (uint32_t)standin_raw_read(buffer, (int)nBytesRequested) : 0;
}

uint32_t JdkCommGetDataAvailableCount(uint32_t nHandle)
{
    return valid(nHandle) ? (uint32_t)standin_raw_avail() : 0;
}

unsigned char JdkCommFlush(uint32_t nHandle, uint32_t nTimeoutMsec)
{
    if (!valid(nHandle))
        return 0;
    standin_raw_flush();
    return 1;
}
