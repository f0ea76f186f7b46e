/*
 * Stand-in, not the maker's code: JdkSdkFM204Digi.dll, the Ethernet SDK of the HHP imagers, as
 * CHHP5080EthernetProtocol and SocketClient call it. One link a process and no handle; it opens
 * no socket: the link reaches the one simulated device (standin.h) when the ip and port match
 * STANDIN_HOST (any, when unset).
 */
#include "standin.h"

#include <stdint.h>
#include <stdlib.h>
#include <string.h>

static int linked;

int JdkSdkOpenConnectionCommand(const char *ipAddr, uint32_t nPort, uint32_t nBaud)
{
    if (ipAddr == NULL || ipAddr[0] == '\0' || !standin_host_ok(ipAddr, (int)nPort))
        return 0;
    linked = 1;
    standin_connect();
    standin_raw_flush();
    return 1;
}

int JdkSdkCloseConnectionCommand(void)
{
    linked = 0;
    return 1;
}

int JdkSdkIsConnectedCommand(int32_t nTimeoutMsecs) { return linked; }

int32_t JdkSdkGetFirmwareVersionCommand(char *pszVersionBuffer, int nBufferSize, int nTimeoutMsecs)
{
    int n = standin_menu_reply("REV?!", pszVersionBuffer, nBufferSize - 1);
    if (!linked || n < 0 || n > nBufferSize - 1)
        return 0;
    pszVersionBuffer[n] = '\0';
    return 1;
}

int32_t JdkSdkTriggerOnCommand(void)
{
    if (linked)
        standin_trigger();
    return linked;
}

int32_t JdkSdkTriggerOffCommand(void) { return linked; }

int32_t JdkSdkTriggerAndWaitCommand(char *pResultBuffer, int nBufferSize, int32_t *pnResultLen, int nTimeoutMsecs)
{
    *pnResultLen = 0;
    return linked && standin_wait_label(pResultBuffer, nBufferSize, pnResultLen, nTimeoutMsecs);
}

int32_t JdkSdkSendMenuCommand(const char *pszCmd, int nTimeoutMsecs, char *pszResponse, int nMaxResponseLen,
    int32_t *pnResponseLen)
{
    int n = linked ? standin_menu_reply(pszCmd, pszResponse, nMaxResponseLen - 1) : -1;
    *pnResponseLen = 0;
    if (n < 0 || n > nMaxResponseLen - 1)
        return 0;
    pszResponse[n] = '\0';
    *pnResponseLen = n;
    return 1;
}

/* With a positive timeout the answer comes back here; without, it goes to the raw channel. */
int32_t JdkSdkSendRawCommand(const unsigned char *pszCmd, int nTimeoutMsecs, char *pszResponse, int nMaxResponseLen,
    int32_t *pnResponseLen)
{
    *pnResponseLen = 0;
    if (!linked)
        return 0;
    if (nTimeoutMsecs <= 0)
    {
        standin_hhp_write(pszCmd, (int)strlen((const char *)pszCmd));
        return 1;
    }
    *pnResponseLen = standin_raw_reply(pszCmd, (int)strlen((const char *)pszCmd), pszResponse, nMaxResponseLen);
    return *pnResponseLen > 0;
}

int32_t JdkSdkLoadFirmwareCommand(const char *pszFilename, char chIsRom, standin_setpos pSetPosFunc)
{
    return linked && standin_load_firmware(pszFilename, pSetPosFunc);
}

/* Format 0 is a bitmap (or the picture in view), 1 the raw 8-bit pixels. */
int32_t JdkSdkTransferPictureBufferCommand(int32_t imageFormat, int32_t bInvert, int32_t nInputImageBufferSize,
    unsigned char *addressPicture, int32_t *nOutputBufferSize, int32_t nPictureID)
{
    int len = 0;
    unsigned char *image = !linked ? NULL : imageFormat == 1 ? standin_raw_pixels(&len)
        : imageFormat == 0 ? standin_image(nPictureID, &len) : NULL;
    *nOutputBufferSize = 0;
    if (image == NULL || len > nInputImageBufferSize)
    {
        free(image);
        return 0;
    }
    memcpy(addressPicture, image, len);
    free(image);
    *nOutputBufferSize = len;
    return 1;
}

int32_t JdkSdkLoadImageCommand(int32_t nPictureId, const unsigned char *pImageBuffer, uint32_t nBufferSize)
{
    if (!linked || pImageBuffer == NULL || nBufferSize == 0)
        return 0;
    standin_store_picture(nPictureId, pImageBuffer, (int)nBufferSize, NULL);
    return 1;
}

int64_t JdkSdkCommGetDataAvailableCount(void) { return linked ? standin_raw_avail() : 0; }

int JdkSdkCommRead(void *pInBuffer, int nBytesRequested, int nTimeoutMsec)
{
    return linked ? standin_raw_wait_read(pInBuffer, nBytesRequested, nTimeoutMsec) : 0;
}

int JdkSdkCommWriteStr(const unsigned char *pszMessage)
{
    if (linked)
        standin_hhp_write(pszMessage, (int)strlen((const char *)pszMessage));
    return linked;
}

int64_t JdkSdkCommWrite(const unsigned char *pOutBuffer, int64_t nBytesToWrite, int64_t nTimeoutMsec)
{
    if (!linked)
        return 0;
    standin_hhp_write(pOutBuffer, (int)nBytesToWrite);
    return nBytesToWrite;
}

int JdkSdkCommFlush(int64_t nTimeoutMsec)
{
    if (linked)
        standin_raw_flush();
    return linked;
}
