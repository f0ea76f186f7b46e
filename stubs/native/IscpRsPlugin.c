/*
 * Stand-in, not the maker's code: the reader plugin DLL "IscpRsPlugin.dll" that CEVDevice calls,
 * over the shared simulated device (standin.h). Every entry returns 0 for OK. Initialize takes the
 * port from the registry value "Serial Port" (one byte, written through the advapi32 stand-in).
 * A setting is a group byte and an id byte with value bytes: SetupWrite stores them, SetupRead
 * answers group, id and the value bytes (id 0: every value of the group). The reader's serial
 * settings (group 'c': '@' baud index, 'C' parity, 'B' data bits, 'D' stop bits) come from
 * STANDIN_BAUD (unset: 9600), no parity, 8 data bits, 1 stop bit. StatusRead '0',0xC0 answers two
 * bytes more (0 and the length), then the version. A trigger (ControlCommand ' ','@',1) posts the
 * label to the window given to MessageIdentify: message WM_USER + the id, wParam the text, lParam
 * its length.
 */
#include "standin.h"

#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define WM_USER 0x0400

static int initialized, connected, msgId;
static unsigned char port;
static uintptr_t window;
static char events[8][256];
static int nEvents;

static void tag_of(unsigned char group, unsigned char id, char *tag)
{
    sprintf(tag, "~%02X%02X", group, id);
}

/* Appends the stored value bytes of a tag (hex text) to out; returns the count. */
static int put_value(const char *tag, unsigned char *out, int max)
{
    const char *hex = standin_get(tag);
    unsigned int byte;
    int n = 0;
    for (; hex[0] != '\0' && hex[1] != '\0' && n < max && sscanf(hex, "%2x", &byte) == 1; hex += 2)
        out[n++] = (unsigned char)byte;
    return n;
}

static int serial_setting(unsigned char id)
{
    static const int rates[] = { 75, 150, 300, 600, 1200, 2400, 4800, 9600, 19200, 38400, 57600, 115200 };
    const char *baud = standin_env("STANDIN_BAUD");
    int i;
    if (id == 'C' || id == 'D')
        return 0;
    if (id == 'B')
        return 1;
    for (i = 0; i < 12; i++)
        if (rates[i] == (baud != NULL ? atoi(baud) : 9600))
            return i;
    return 0xFF;
}

uint16_t Initialize(const char *registryKey, char *status)
{
    if (standin_reg_get("Serial Port", &port, 1) != 1)
    {
        strcpy(status, "No serial port");
        return 1;
    }
    sprintf(status, "COM%d", port);
    initialized = 1;
    return 0;
}

uint16_t Connect(void)
{
    if (!initialized || !standin_port_ok(port))
        return 1;
    standin_connect();
    connected = 1;
    return 0;
}

uint16_t Disconnect(void)
{
    if (!connected)
        return 1;
    connected = 0;
    return 0;
}

uint16_t GetDllVersion(unsigned char *out, uint32_t size, uint32_t *returned)
{
    const char *version = "IscpRsPlugin stand-in 1";
    *returned = (uint32_t)strlen(version) < size ? (uint32_t)strlen(version) : size;
    memcpy(out, version, *returned);
    return 0;
}

uint16_t MessageIdentify(uint32_t handle, unsigned char id)
{
    window = handle;
    msgId = id;
    return 0;
}

uint16_t SetupWrite(const unsigned char *in, uint32_t n, char *out, uint32_t size, uint32_t *returned)
{
    char tag[8], value[512];
    uint32_t i;
    *returned = 0;
    if (!connected || n < 3)
        return 1;
    tag_of(in[0], in[1], tag);
    for (i = 2; i < n && i < 250; i++)
        sprintf(value + 2 * (i - 2), "%02X", in[i]);
    standin_set(tag, value);
    if (size > 0)
        out[0] = '\0';
    return 0;
}

uint16_t SetupRead(const unsigned char *in, uint32_t n, unsigned char *out, uint32_t size, uint32_t *returned)
{
    char tag[8], prefix[8];
    const char *t, *v;
    int len = 2, i;
    *returned = 0;
    if (!connected || n < 2 || size < 3)
        return 1;
    out[0] = in[0];
    out[1] = in[1];
    tag_of(in[0], in[1], tag);
    snprintf(prefix, sizeof prefix, "%.3s", tag);
    if (in[1] == 0)
    {
        for (i = 0; standin_setting(i, &t, &v); i++)
            if (strncmp(t, prefix, 3) == 0)
                len += put_value(t, out + len, (int)size - len);
    }
    else if (strcmp(standin_get(tag), "0") != 0)
        len += put_value(tag, out + len, (int)size - len);
    else
        out[len++] = in[0] == 'c' ? (unsigned char)serial_setting(in[1]) : 0;
    *returned = (uint32_t)len;
    return 0;
}

uint16_t ParameterRangeRead(const unsigned char *in, uint32_t n, unsigned char *out, uint32_t size, uint32_t *returned)
{
    *returned = 0;
    if (!connected || n < 2 || size < 4)
        return 1;
    out[0] = in[0];
    out[1] = in[1];
    out[2] = 0x00;
    out[3] = 0xFF;
    *returned = 4;
    return 0;
}

uint16_t StatusRead(const unsigned char *in, uint32_t n, unsigned char *out, uint32_t size, uint32_t *returned)
{
    char tag[8];
    const char *version = standin_version();
    int len = (int)strlen(version);
    *returned = 0;
    if (!connected || n < 2 || size < 5)
        return 1;
    out[0] = in[0];
    out[1] = in[1];
    if (in[0] == '0' && in[1] == 0xC0)
    {
        if (len > (int)size - 4)
            len = (int)size - 4;
        out[2] = 0;
        out[3] = (unsigned char)len;
        memcpy(out + 4, version, len);
        *returned = (uint32_t)len + 4;
        return 0;
    }
    tag_of(in[0], in[1], tag);
    *returned = 2 + (uint32_t)put_value(tag, out + 2, (int)size - 2);
    if (*returned == 2)
        out[(*returned)++] = 0;
    return 0;
}

uint16_t ControlCommand(const unsigned char *in, uint32_t n, char *out, uint32_t size, uint32_t *returned)
{
    const char *label = standin_label();
    char *event;
    *returned = 0;
    if (!connected || n < 3)
        return 1;
    if (size > 0)
        out[0] = '\0';
    if (in[0] == ' ' && in[1] == '@' && in[2] == 1 && label != NULL && window != 0)
    {
        event = events[nEvents++ % 8];
        snprintf(event, sizeof events[0], "%s", label);
        standin_post((void *)window, WM_USER + msgId, (long)(uintptr_t)event, (long)strlen(event));
    }
    return 0;
}
