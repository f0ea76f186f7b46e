/*
 * Stand-in, not the maker's code: FM204SdkSerial.dll, the serial SDK of the HHP imagers, as
 * CHHPProtocol and CJIN5080Device call it. It opens no port: a link is a handle to the one
 * simulated device (standin.h), which answers on COM<STANDIN_PORT> at STANDIN_BAUD. Handles
 * from JdkSdkFM204Connect and JdkCommOpen are the same kind.
 */
#include "standin.h"

#include <stdint.h>
#include <string.h>
#include <stdlib.h>

#define MAX_LINKS 64

typedef struct
{
    uint32_t nPort, nBaudRate, nDataBits, nStopBits, nParity, nRxQue, nTxQue, nRtsMode, bCtsFlow;
} RS232Config;

typedef struct
{
    int nFormat, nJpegQuality, nImageID, bAcquireImage, bUseShipCommand, bInvert, bXmodem, bColor;
    char *strDebugInfo;
    unsigned char nDebugColor;
    char *strImageSnapCommand;
    char *strImageShipCommand;
    int bException;
} ImageInfo;

static int links[MAX_LINKS];
static int rts[MAX_LINKS];

static int open_link(const RS232Config *cfg)
{
    int h;
    if (cfg == NULL || !standin_port_ok((int)cfg->nPort) || !standin_baud_ok((int)cfg->nBaudRate))
        return 0;
    for (h = 1; h < MAX_LINKS && links[h]; h++)
        ;
    if (h == MAX_LINKS)
        return 0;
    links[h] = 1;
    standin_connect();
    standin_raw_flush();
    return h;
}

static int linked(uint32_t h) { return h > 0 && h < MAX_LINKS && links[h]; }

static int close_link(uint32_t h)
{
    if (h == 0)
        return 1;
    if (!linked(h))
        return 0;
    links[h] = 0;
    return 1;
}

uint32_t JdkSdkFM204Connect(const RS232Config *pParams, uint32_t nTimeoutMsecs) { return open_link(pParams); }
int JdkSdkFM204Disconnect(uint32_t nHandle) { return close_link(nHandle); }
uint32_t JdkCommOpen(const RS232Config *pDriverInfo) { return open_link(pDriverInfo); }
unsigned char JdkCommClose(uint32_t nHandle) { return (unsigned char)close_link(nHandle); }

/* Code 0 sets RTS, code 2 clears it; the link keeps the state. */
uint32_t JdkCommDevControl(uint32_t nHandle, uint32_t nCode, void *pParam)
{
    if (!linked(nHandle) || (nCode != 0 && nCode != 2))
        return 0;
    rts[nHandle] = nCode == 0;
    return 1;
}

int JdkSdkFM204IsConnected(uint32_t nHandle, int nTimeoutMsecs)
{
    return linked(nHandle) && !standin_boot_mode();
}

int JdkSdkFM204SendCommand(uint32_t nHandle, const char *pszCmd, int nTimeoutMsecs, char *pszResponse,
    int nMaxResponseLen, int *pnResponseLen)
{
    int n = linked(nHandle) ? standin_menu_reply(pszCmd, pszResponse, nMaxResponseLen - 1) : -1;
    *pnResponseLen = 0;
    if (n < 0 || n > nMaxResponseLen - 1)
        return 0;
    pszResponse[n] = '\0';
    *pnResponseLen = n;
    return 1;
}

int JdkSdkFM204SendBytesToDevice(uint32_t nHandle, const unsigned char *pInput, int nByteCount, int nTimeoutMsecs)
{
    if (!linked(nHandle))
        return 0;
    standin_hhp_write(pInput, nByteCount);
    return nByteCount;
}

int JdkSdkFM204SendDataAndWaitForResponse(uint32_t nHandle, const unsigned char *pszCmd, const char *pszWaitResponse,
    int nTimeoutMsecs, char *pszResponse, int nMaxResponseLen, int *pnResponseLen)
{
    *pnResponseLen = linked(nHandle)
        ? standin_raw_reply(pszCmd, (int)strlen((const char *)pszCmd), pszResponse, nMaxResponseLen) : 0;
    return *pnResponseLen > 0;
}

int JdkSdkFM204TriggerOn(uint32_t nHandle)
{
    if (!linked(nHandle))
        return 0;
    standin_trigger();
    return 1;
}

int JdkSdkFM204TriggerOff(uint32_t nHandle) { return linked(nHandle); }

int JdkSdkFM204TriggerAndWait(uint32_t nHandle, char *pResultBuffer, int nBufferSize, int *pnResultLen, int nTimeoutMsecs)
{
    *pnResultLen = 0;
    return linked(nHandle) && standin_wait_label(pResultBuffer, nBufferSize, pnResultLen, nTimeoutMsecs);
}

int JdkSdkFM204GetImage(uint32_t nHandle, ImageInfo *pImgInfo, unsigned char *pResultBuffer, int nBufferSize,
    int *pnResultLen, standin_setpos pSetPosCB)
{
    /* Pictures 2 and 3 (the uploaded bitmaps) are asked for as image 0 and 1 in colour; nFormat 1
     * is JPEG. */
    int id = pImgInfo->nImageID + (pImgInfo->bColor && pImgInfo->nImageID >= 0 ? 2 : 0), len;
    unsigned char *image = linked(nHandle) ? standin_picture(id, pImgInfo->nFormat == 1, pImgInfo->bInvert, &len) : NULL;
    *pnResultLen = 0;
    if (image == NULL || len > nBufferSize)
    {
        free(image);
        return 0;
    }
    memcpy(pResultBuffer, image, len);
    free(image);
    standin_progress(pSetPosCB);
    *pnResultLen = len;
    return 1;
}

int JdkSdkFM204LoadFirmware(uint32_t nHandle, const char *pszFilename, char chIsRom, standin_setpos pSetPosCB)
{
    return linked(nHandle) && standin_load_firmware(pszFilename, pSetPosCB);
}

int JdkSdkFM204LoadImage(uint32_t nHandle, int nPictureId, const char *strCmd, const unsigned char *pImageBuffer,
    uint32_t nBufferSize, standin_setpos pSetPosCB)
{
    if (!linked(nHandle) || pImageBuffer == NULL || nBufferSize == 0)
        return 0;
    standin_store_picture(nPictureId, pImageBuffer, (int)nBufferSize, pSetPosCB);
    return 1;
}

uint32_t JdkCommRead(uint32_t nHandle, void *pInBuffer, uint32_t nBytesRequested, uint32_t nTimeoutMsec)
{
    return linked(nHandle) ? (uint32_t)standin_raw_wait_read(pInBuffer, (int)nBytesRequested, (int)nTimeoutMsec) : 0;
}

unsigned char JdkCommWriteStr(uint32_t nHandle, const char *pszMessage)
{
    if (!linked(nHandle))
        return 0;
    standin_hhp_write((const unsigned char *)pszMessage, (int)strlen(pszMessage));
    return 1;
}

uint32_t JdkCommGetDataAvailableCount(uint32_t nHandle)
{
    return linked(nHandle) ? (uint32_t)standin_raw_avail() : 0;
}

unsigned char JdkCommFlush(uint32_t nHandle, uint32_t nTimeoutMsec)
{
    if (!linked(nHandle))
        return 0;
    standin_raw_flush();
    return 1;
}
