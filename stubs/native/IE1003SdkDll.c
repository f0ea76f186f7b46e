/*
 * Stand-in, not the maker's code: the serial SDK DLL "IE1003SdkDll.dll" that CCINODevice calls,
 * over the shared simulated device (standin.h). Commands get the HHP menu replies
 * (standin_raw_reply), ended by the "\r\n#>" prompt.
 */
#include "standin.h"

#include <stdint.h>
#include <string.h>

typedef struct
{
    uint32_t nPort, nBaudRate, nDataBits, nStopBits, nParity, nRxQue, nTxQue, nRtsMode, bCtsFlow;
} RS232Config;

static uint32_t openHandle, nextHandle;

static int valid(uint32_t h) { return h != 0 && h == openHandle; }

/* The answer to command bytes (a trailing NUL is not part of them), with the prompt. */
static int reply(const unsigned char *cmd, int len, char *out, int max)
{
    int n = standin_raw_reply(cmd, (int)strnlen((const char *)cmd, len), out, max - 1);
    if (n > 0)
        out[n++] = '>';
    return n;
}

uint32_t JdkSdkIE1003Connect(const RS232Config *config, uint32_t nTimeoutMsecs)
{
    if (!standin_port_ok((int)config->nPort) || !standin_baud_ok((int)config->nBaudRate))
        return 0;
    standin_connect();
    standin_raw_flush();
    openHandle = ++nextHandle;
    return openHandle;
}

int JdkSdkIE1003Disconnect(uint32_t nHandle)
{
    if (nHandle == 0)
        return 1;
    if (!valid(nHandle))
        return 0;
    openHandle = 0;
    return 1;
}

int JdkSdkIE1003IsConnected(uint32_t nHandle, int nTimeoutMsecs)
{
    return valid(nHandle);
}

int JdkSdkIE1003TriggerOn(uint32_t nHandle)
{
    if (!valid(nHandle))
        return 0;
    standin_trigger();
    return 1;
}

int JdkSdkIE1003TriggerOff(uint32_t nHandle)
{
    return valid(nHandle);
}

int JdkSdkIE1003TriggerAndWait(uint32_t nHandle, char *result, int nBufferSize, int *pnResultLen, int nTimeoutMsecs)
{
    *pnResultLen = 0;
    return valid(nHandle) && standin_wait_label(result, nBufferSize, pnResultLen, nTimeoutMsecs);
}

int JdkSdkIE1003SendDataAndWaitForResponse(uint32_t nHandle, const unsigned char *cmd, int nCommandLen,
                                           const char *waitResponse, int nTimeoutMsecs, unsigned char *response,
                                           int nMaxResponseLen, int *pnResponseLen)
{
    *pnResponseLen = valid(nHandle) ? reply(cmd, nCommandLen, (char *)response, nMaxResponseLen) : 0;
    return *pnResponseLen > 0;
}

/* The answer goes to the raw channel. */
int JdkSdkIE1003SendBytesToDevice(uint32_t nHandle, const unsigned char *input, int nByteCount, int nTimeoutMsecs)
{
    char answer[4096];
    int n;
    if (!valid(nHandle))
        return 0;
    n = reply(input, nByteCount, answer, sizeof answer);
    if (n > 0)
        standin_raw_push(answer, n);
    return nByteCount;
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
