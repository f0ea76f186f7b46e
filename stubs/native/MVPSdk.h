/*
 * Stand-in, not the maker's code: the MVP SDK entry points shared by the four MVP SDK stand-ins
 * (MVPSdkAsciiSerial.c, MVPSdkAsciiSocket.c, MVPSdkSecureSerial.c, MVPSdkSecureSocket.c), each
 * of which includes this file with MVP_SOCKET (connect by "ip,port" instead of a serial port) and
 * MVP_SECURE (queries answered " <value>\r\n" instead of "#<value>\r\n") set. The device is the
 * shared one of standin.h. A handle is any nonzero number; every link to the device is the same
 * device, so handles of the serial open, the SDK connect and other SDKs' connects mix freely.
 * "BASDNLD" sends the device into its boot loader (standin_boot_mode) until a firmware load; there
 * it has no application, and "BASEREV" answers "\r-\r".
 */
#include "standin.h"

#include <stdio.h>
#include <stdlib.h>
#include <string.h>

/* The caller's ImageInfo (72 bytes on x64). */
typedef struct
{
    int nFormat, nJpegQuality, nImageID, bAcquireImage, bUseShipCommand, bInvert, bXmodem, bColor;
    char *strDebugInfo;
    unsigned char nDebugColor;
    char *strImageSnapCommand, *strImageShipCommand;
    int bException;
} ImageInfo;

static unsigned nextHandle = 1;

static unsigned new_handle(void)
{
    standin_connect();
    return nextHandle++;
}

#if MVP_SOCKET
typedef struct
{
    int nType;
    unsigned short nPort;
    char *strIpAddr;
} SocketConfig;

unsigned JdkSdkMVPConnect(SocketConfig *cfg, unsigned timeout)
{
    return standin_host_ok(cfg->strIpAddr, cfg->nPort) ? new_handle() : 0;
}

int JdkSdkMVPFindDevices(int *count, char *info)
{
    char ip[64];
    int port, a = 0, b = 0, c = 0, d = 0;
    standin_host(ip, sizeof ip, &port);
    sscanf(ip, "%d.%d.%d.%d", &a, &b, &c, &d);
    sprintf(info, "%s@02:00:%02X:%02X:%02X:%02X@%d", ip, a & 0xFF, b & 0xFF, c & 0xFF, d & 0xFF, port);
    *count = 1;
    return 1;
}
#else
/* RS232Config: nPort, nBaudRate, then seven more 32-bit fields. */
static unsigned open_serial(const unsigned *cfg)
{
    return standin_port_ok((int)cfg[0]) && standin_baud_ok((int)cfg[1]) ? new_handle() : 0;
}

unsigned JdkSdkMVPConnect(const unsigned *cfg, unsigned timeout) { return open_serial(cfg); }
unsigned JdkCommOpenSerial(const unsigned *cfg) { return open_serial(cfg); }
unsigned char JdkCommCloseSerial(unsigned h) { return 1; }
#endif

int JdkSdkMVPDisconnect(unsigned h) { return 1; }

#if !MVP_SOCKET
int JdkSdkMVPIsConnected(unsigned h, int timeout) { return h != 0; }
#endif

static int is_version_tag(const char *tag)
{
    return strcmp(tag, "REVSOFT") == 0 || strcmp(tag, "REVVCS") == 0 || strcmp(tag, "BASEREV") == 0;
}

/* The answer to one command (without '#' prefix): a query's value, or NULL for a command that
 * sets or does something. */
static const char *handle_one(char *cmd, char *listing, int listingLen)
{
    int n = (int)strlen(cmd), i;
    const char *tag, *value;
    char *sp;
    while (n > 0 && (cmd[n - 1] == ' ' || cmd[n - 1] == '\r' || cmd[n - 1] == '\n'))
        cmd[--n] = '\0';
    if (strcmp(cmd, "!") == 0)
    {
        standin_raw_push("|", 1);
        return NULL;
    }
    if (n > 0 && (cmd[n - 1] == '?' || cmd[n - 1] == '%'))
    {
        cmd[--n] = '\0';
        while (n > 0 && cmd[n - 1] == ' ')
            cmd[--n] = '\0';
    }
    else if (strchr(cmd, ' ') == NULL && !is_version_tag(cmd) && strcmp(cmd, "HELP") != 0
             && strcmp(cmd, "IMGMAXX") != 0 && strcmp(cmd, "IMGMAXY") != 0)
    {
        if (strcmp(cmd, "BASDNLD") == 0)
            standin_set_version("boot");
        return NULL;
    }
    else if ((sp = strchr(cmd, ' ')) != NULL)
    {
        *sp = '\0';
        value = sp + 1;
        n = (int)strlen(value);
        if (n > 0 && strchr(".!@", value[n - 1]) != NULL)
            sp[n] = '\0';
        standin_set(cmd, value);
        return NULL;
    }
    if (is_version_tag(cmd))
        return standin_version();
    if (strcmp(cmd, "HELP") != 0)
        return standin_get(cmd);
    listing[0] = '\0';
    for (i = 0; standin_setting(i, &tag, &value); i++)
        snprintf(listing + strlen(listing), listingLen - strlen(listing), "%s%s %s", i > 0 ? ";" : "", tag, value);
    return listing;
}

/* The device's answer to a command line (several joined by ';'), in this SDK's reply form; raw
 * (bytes sent as they are) gives the answer as it comes over the line, up to "\r\n#". */
static int answer(const char *text, int raw, char *resp, int max)
{
    char *copy = strdup(text), *cmd, *save = NULL, listing[8192];
    const char *value;
    int len = 0;
    resp[0] = '\0';
    for (cmd = strtok_r(copy, ";", &save); cmd != NULL; cmd = strtok_r(NULL, ";", &save))
    {
        if (cmd[0] == '#')
            cmd++;
        value = handle_one(cmd, listing, sizeof listing);
        if (raw && standin_boot_mode() && strncmp(cmd, "BASEREV", 7) == 0)
            len += snprintf(resp + len, max > len ? max - len : 0, "\r-\r");
        else if (raw)
            len += snprintf(resp + len, max > len ? max - len : 0, "%s\r\n#", value != NULL ? value : "");
        else if (value != NULL)
            len += snprintf(resp + len, max > len ? max - len : 0, MVP_SECURE ? " %s\r\n" : "#%s\r\n", value);
        else
            len += snprintf(resp + len, max > len ? max - len : 0, "#\r\n");
    }
    free(copy);
    return len < max ? len : max - 1;
}

int JdkSdkMVPSendCommand(unsigned h, const char *cmd, int timeout, char *resp, int max, int *len)
{
    *len = h != 0 ? answer(cmd, 0, resp, max) : 0;
    return h != 0;
}

int JdkSdkMVPSendDataAndWaitForResponse(unsigned h, const char *data, const char *wait, int timeout, char *resp, int max, int *len)
{
    *len = h != 0 ? answer(data, 1, resp, max) : 0;
    return h != 0 && strstr(resp, wait) != NULL;
}

int JdkSdkMVPSendBytesToDevice(unsigned h, const char *data, int count, int timeout)
{
    char resp[256];
    if (h == 0)
        return 0;
    answer(data, 1, resp, sizeof resp);
    return count;
}

int JdkSdkMVPTriggerOn(unsigned h)
{
    if (h == 0)
        return 0;
    standin_trigger();
    return 1;
}

int JdkSdkMVPTriggerOff(unsigned h) { return h != 0; }

int JdkSdkMVPTriggerAndWait(unsigned h, char *buf, int size, int *len, int timeout)
{
    const char *label = standin_label();
    *len = 0;
    if (h == 0 || label == NULL || (int)strlen(label) > size)
        return 0;
    *len = (int)strlen(label);
    memcpy(buf, label, *len);
    return 1;
}

int JdkSdkMVPGetImage(unsigned h, ImageInfo *info, unsigned char *buf, int size, int *len, standin_setpos setPos)
{
    int n = 0;
    unsigned char *image = h != 0 ? standin_image(info->nImageID, &n) : NULL;
    *len = 0;
    if (image == NULL || n > size)
    {
        free(image);
        return 0;
    }
    memcpy(buf, image, n);
    free(image);
    standin_progress(setPos);
    *len = n;
    return 1;
}

int JdkSdkMVPLoadFirmware(unsigned h, const char *path, char chIsRom, standin_setpos setPos)
{
    return h != 0 && standin_load_firmware(path, setPos);
}

#if !MVP_SOCKET && !MVP_SECURE
/* The boot code's 128-byte-block load (CRalnedexDevice): the same load. */
int JdkSdkMVPLoadFirmware128(unsigned h, const char *path, char chIsRom, standin_setpos setPos)
{
    return JdkSdkMVPLoadFirmware(h, path, chIsRom, setPos);
}
#endif

int JdkSdkMVPLoadImage(unsigned h, int pictureId, const char *cmd, const unsigned char *data, unsigned size, standin_setpos setPos)
{
    if (h == 0)
        return 0;
    standin_store_picture(pictureId, data, (int)size, setPos);
    return 1;
}

/* The raw channel. */
#if MVP_SOCKET
unsigned JdkCommReadEthernet(unsigned h, void *buf, unsigned n, unsigned timeout) { return h != 0 ? standin_raw_read(buf, n) : 0; }
unsigned JdkCommGetDataAvailableCountEthernet(unsigned h) { return h != 0 ? standin_raw_avail() : 0; }
unsigned char JdkCommFlushEthernet(unsigned h, unsigned timeout) { standin_raw_flush(); return 1; }
#else
unsigned JdkCommReadSerial(unsigned h, void *buf, unsigned n, unsigned timeout) { return h != 0 ? standin_raw_read(buf, n) : 0; }
unsigned JdkCommGetDataAvailableCountSerial(unsigned h) { return h != 0 ? standin_raw_avail() : 0; }
unsigned char JdkCommFlushSerial(unsigned h, unsigned timeout) { standin_raw_flush(); return 1; }
#endif

#if MVP_SECURE
int JdkSdkMVPProcess(void) { return 1; }
unsigned JdkSdkMVPGetAvailableData(unsigned h, void *buf, unsigned n) { return h != 0 ? standin_raw_read(buf, n) : 0; }
#endif
