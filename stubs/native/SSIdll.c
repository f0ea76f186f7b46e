/*
 * Stand-in, not the maker's code: SSIdll.dll, the serial SSI scanner SDK that IxviRio.SsiEngine
 * calls (src/IxviRio/SsiDLL.cs). The handle of most calls is the COM port number. The device is the
 * shared simulated device (standin.h); each answer is written into the buffer the caller
 * registered for it and announced by a window message posted to the caller's window (the
 * WM_* ids of SsiDLL.cs): wParam 3 (buffer good) and lParam the byte count for payloads.
 * Calls return 0 (SR_SUCCESS) or 1 (SR_FAILURE).
 */
#include "standin.h"

#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

#define WM_DECODE 32769
#define WM_IMAGE 32770
#define WM_VIDEOIMAGE 32771
#define WM_CMDCOMPLETEMSG 32774
#define WM_XFERSTATUS 32775
#define WM_SWVERSION 32776
#define WM_PARAMS 32777
#define WM_CAPABILITIES 32778
#define WM_FW_UPDATE_PROGRESS 32781
#define WM_FW_UPDATE_FAILED 32783
#define BUFFER_GOOD 3
#define SSIFW_FILE_OPEN_FAIL (-41)

enum { FW_FILE_OPEN_SUCCESS = 1, FW_VALID_CHECKSUM, FW_COMMPORT_OPEN_SUCCESS, FW_SWITCHED2UPDATEMODE,
       FW_LINK_BAUD_ADJUSTED, FW_STARTING_UPDATE, FW_UPDATE_SUCCESS };

typedef struct { unsigned char *data; int max; } Buffer;

static void *window;
static int openPort, scanEnabled, snapShot;
static Buffer decodeBuf, imageBuf, videoBuf, versionBuf, paramBuf, capsBuf;

static int ok(int port) { return openPort != 0 && port == openPort; }

/* Copies a payload into the caller's buffer and posts its message. */
static void answer(Buffer *b, int msg, const void *data, int len)
{
    if (b->data == NULL)
        return;
    if (len > b->max)
        len = b->max;
    memcpy(b->data, data, len);
    standin_post(window, msg, BUFFER_GOOD, len);
}

static int ack(int port)
{
    if (!ok(port))
        return 1;
    standin_post(window, WM_CMDCOMPLETEMSG, 0, 0);
    return 0;
}

int SSIConnect(void *hwnd, int baud, int port)
{
    if (!standin_port_ok(port) || !standin_baud_ok(baud))
        return 1;
    standin_connect();
    window = hwnd;
    openPort = port;
    scanEnabled = 1;
    snapShot = 0;
    return 0;
}

int SSIDisconnect(void *hwnd, int port)
{
    (void)hwnd;
    if (!ok(port))
        return 1;
    openPort = 0;
    return 0;
}

static int set_buffer(Buffer *b, int port, void *data, int max)
{
    if (!ok(port))
        return 1;
    b->data = data;
    b->max = max;
    return 0;
}

int SetDecodeBuffer(int port, void *data, int max) { return set_buffer(&decodeBuf, port, data, max); }
int SetImageBuffer(int port, void *data, int max) { return set_buffer(&imageBuf, port, data, max); }
int SetVideoBuffer(int port, void *data, int max) { return set_buffer(&videoBuf, port, data, max); }
int SetVersionBuffer(int port, void *data, int max) { return set_buffer(&versionBuf, port, data, max); }
int SetParameterBuffer(int port, void *data, int max) { return set_buffer(&paramBuf, port, data, max); }
int SetCapabilitiesBuffer(int port, void *data, int max) { return set_buffer(&capsBuf, port, data, max); }

int SetParamPersistance(int port, int persist) { (void)persist; return ok(port) ? 0 : 1; }

/* Parameter numbers: one byte, or two where the first is an extended-number prefix (0xF0 and up). */
static int param_id(const unsigned char *p, int n, char *tag)
{
    int idLen = (p[0] >= 0xF0 && n > 1) ? 2 : 1;
    if (idLen == 2)
        sprintf(tag, "%02X%02X", p[0], p[1]);
    else
        sprintf(tag, "%02X", p[0]);
    return idLen;
}

/* Number/value pairs; a 0xF5 number takes the rest as its (word) value. Values kept as hex. */
int SetParameters(const unsigned char *params, int n, int port)
{
    int i = 0;
    if (!ok(port))
        return 1;
    while (i < n)
    {
        char tag[8], value[512] = "";
        int idLen = param_id(params + i, n - i, tag), valueLen = params[i] == 0xF5 ? n - i - idLen : 1, k;
        if (i + idLen + valueLen > n)
            return 1;
        for (k = 0; k < valueLen && k < 255; k++)
            sprintf(value + 2 * k, "%02X", params[i + idLen + k]);
        standin_set(tag, value);
        i += idLen + valueLen;
    }
    return ack(port);
}

/* Answers the numbers asked for, each followed by its stored value. */
int RequestParameters(const unsigned char *ids, int n, int port)
{
    unsigned char reply[512];
    int i = 0, len = 0;
    if (!ok(port))
        return 1;
    while (i < n)
    {
        char tag[8];
        const char *v;
        int idLen = param_id(ids + i, n - i, tag);
        memcpy(reply + len, ids + i, idLen);
        len += idLen;
        for (v = standin_get(tag); v[0] != '\0' && len < (int)sizeof reply; v += v[1] != '\0' ? 2 : 1)
        {
            char hex[3] = { v[0], v[1], '\0' };
            reply[len++] = (unsigned char)strtol(hex, NULL, 16);
        }
        i += idLen;
    }
    answer(&paramBuf, WM_PARAMS, reply, len);
    return 0;
}

int TransmitVersion(int port)
{
    char text[300];
    if (!ok(port))
        return 1;
    snprintf(text, sizeof text, "%s SSI-STANDIN COM%d", standin_version(), port);
    answer(&versionBuf, WM_SWVERSION, text, (int)strlen(text));
    return 0;
}

/* Baud flags of the rates the device answers at, the parity/stop-bit and multipacket flags, then
 * the opcodes this device takes. */
int RequestScannerCapabilities(int port)
{
    static const int bauds[] = { 300, 600, 1200, 2400, 4800, 9600, 19200, 28800, 38400, 57600, 115200 };
    static const unsigned char opcodes[] = { 0xC4, 0xC5, 0xC6, 0xC7, 0xD3, 0xE4, 0xE5, 0xE6, 0xE7, 0xE8, 0xE9, 0xEA, 0xEB };
    unsigned char caps[4 + sizeof opcodes];
    int i, flags = 0;
    if (!ok(port))
        return 1;
    for (i = 0; i < (int)(sizeof bauds / sizeof bauds[0]); i++)
        if (standin_baud_ok(bauds[i]))
            flags |= 1 << i;
    caps[0] = flags >> 8;
    caps[1] = flags & 0xFF;
    caps[2] = 0x04 | 0x20;
    caps[3] = 0;
    memcpy(caps + 4, opcodes, sizeof opcodes);
    answer(&capsBuf, WM_CAPABILITIES, caps, sizeof caps);
    return 0;
}

/* The picture the image-type parameter (F0 30: 03 BMP, 01 JPEG) selects, with transfer progress. */
static void send_image(void)
{
    int len, step;
    unsigned char *image = standin_picture(0, strcmp(standin_get("F030"), "01") == 0, 0, &len);
    if (image == NULL)
        return;
    for (step = 1; step <= 4; step++)
        standin_post(window, WM_XFERSTATUS, len * step / 4, len);
    answer(&imageBuf, WM_IMAGE, image, len);
    free(image);
}

/* Takes a picture if SnapShot armed it, else reads the label in view (code type, then text). */
int PullTrigger(int port)
{
    unsigned char decode[512];
    const char *label = standin_label();
    int len;
    if (!ok(port))
        return 1;
    if (snapShot)
    {
        snapShot = 0;
        send_image();
        return 0;
    }
    if (label == NULL || !scanEnabled)
        return 0;
    len = (int)strlen(label) < (int)sizeof decode - 1 ? (int)strlen(label) : (int)sizeof decode - 1;
    decode[0] = 0;
    memcpy(decode + 1, label, len);
    answer(&decodeBuf, WM_DECODE, decode, len + 1);
    return 0;
}

/* Arms a snapshot: the next trigger takes the picture, so the call is not completed yet (1). */
int SnapShot(int port)
{
    if (!ok(port))
        return 1;
    snapShot = 1;
    return 1;
}

/* One video frame: the generated picture as a JPEG. */
int TransmitVideo(int port)
{
    int len;
    unsigned char *frame;
    if (!ok(port))
        return 1;
    frame = standin_jpeg(&len);
    answer(&videoBuf, WM_VIDEOIMAGE, frame, len);
    free(frame);
    return 0;
}

/* No Macro PDF is ever buffered here: there is nothing to send or to drop. */
int FlushMacroPdf(int port) { return ok(port) ? 0 : 1; }
int AbortMacroPdf(int port) { return ok(port) ? 0 : 1; }

int ReleaseTrigger(int port) { return ack(port); }
int AimOn(int port) { return ack(port); }
int AimOff(int port) { return ack(port); }
int LedOn(int port, unsigned char led) { (void)led; return ack(port); }
int LedOff(int port, unsigned char led) { (void)led; return ack(port); }
int SoundBeeper(int port, unsigned char beep) { (void)beep; return ack(port); }
int EnterLowPwrMode(int port) { return ack(port); }
int ScanEnable(int port) { if (ok(port)) scanEnabled = 1; return ack(port); }
int ScanDisable(int port) { if (ok(port)) scanEnabled = 0; return ack(port); }

static void *updateWindow;

static void update_progress(int percent)
{
    standin_post(updateWindow, WM_XFERSTATUS, percent, 100);
    usleep(20000);
}

static void update_status(int code)
{
    standin_post(updateWindow, WM_FW_UPDATE_PROGRESS, 0, code);
}

static int update_end(int msg, int code)
{
    standin_post(updateWindow, msg, 0, code);
    return code == FW_UPDATE_SUCCESS ? 0 : code;
}

/* Loads the file with status and progress messages to hwnd; the version becomes the file's name.
 * A missing or empty file gives FAILED with SSIFW_FILE_OPEN_FAIL (also returned). */
int UpdateFirmware(void *hwnd, int port, const char *path)
{
    FILE *f;
    long size = 0;
    if (!ok(port))
        return 1;
    updateWindow = hwnd;
    f = path != NULL ? fopen(path, "rb") : NULL;
    if (f != NULL)
    {
        fseek(f, 0, SEEK_END);
        size = ftell(f);
        fclose(f);
    }
    if (size <= 0)
        return update_end(WM_FW_UPDATE_FAILED, SSIFW_FILE_OPEN_FAIL);
    update_status(FW_FILE_OPEN_SUCCESS);
    update_status(FW_VALID_CHECKSUM);
    update_status(FW_COMMPORT_OPEN_SUCCESS);
    update_status(FW_SWITCHED2UPDATEMODE);
    update_status(FW_STARTING_UPDATE);
    if (!standin_load_firmware(path, update_progress))
        return update_end(WM_FW_UPDATE_FAILED, SSIFW_FILE_OPEN_FAIL);
    return update_end(WM_FW_UPDATE_PROGRESS, FW_UPDATE_SUCCESS);
}

int AbortFWUpdate(void *hwnd, int port) { (void)hwnd; return ok(port) ? 0 : 1; }
