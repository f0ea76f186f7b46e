/*
 * Stand-in, not the maker's code: the reply forms of the simulated device's HHP imager family
 * (menu commands, raw writes, the boot loader's S-record load, the serial flash tools), shared
 * by FM204SdkSerial.dll, JdkSdkFM204Digi.dll, Flash1300g.dll and DorvaraSdkFlash1900_5600.dll.
 * See standin.h.
 */
#include "standin.h"

#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <unistd.h>

#define ACK 0x06

static char bootName[256];

int standin_boot_mode(void) { return strcmp(standin_version(), "boot") == 0; }

static int put(char *out, int n, int max, const char *text, int len)
{
    if (n + len <= max)
        memcpy(out + n, text, len);
    return n + len;
}

static int put_answer(char *out, int n, int max, const char *tag, const char *value)
{
    char ack = ACK;
    n = put(out, n, max, tag, (int)strlen(tag));
    n = put(out, n, max, value, (int)strlen(value));
    return put(out, n, max, &ack, 1);
}

static int is_query(const char *value)
{
    return strcmp(value, "?") == 0 || strcmp(value, "%") == 0;
}

int standin_menu_reply(const char *cmd, char *out, int max)
{
    static const char *versionQueries[] = { "REV?!", "REV_WA?!", "REVVCS", "JINREV", NULL };
    char work[4096], term = '.', *part, *next, tag[7];
    const char *t, *v;
    int n = 0, i, len;
    if (standin_boot_mode())
        return -1;
    for (i = 0; versionQueries[i] != NULL; i++)
        if (strcmp(cmd, versionQueries[i]) == 0)
            return put(out, 0, max, standin_version(), (int)strlen(standin_version()));
    snprintf(work, sizeof work, "%s", cmd);
    len = (int)strlen(work);
    if (len > 0 && strchr(".!@", work[len - 1]) != NULL)
        term = work[len - 1];
    while (len > 0 && strchr(".!@", work[len - 1]) != NULL)
        work[--len] = '\0';
    if (strcmp(work, "?") == 0)
    {
        for (i = 0; standin_setting(i, &t, &v); i++)
        {
            if (i > 0)
                n = put(out, n, max, ";", 1);
            n = put_answer(out, n, max, t, v);
        }
        return put(out, n, max, &term, 1);
    }
    for (part = work; part != NULL; part = next)
    {
        next = strchr(part, ';');
        if (next != NULL)
            *next++ = '\0';
        if (strlen(part) < 6)
            return -1;
        for (i = 0; part[i] != '\0'; i++)
            if ((unsigned char)part[i] < 0x20)
                return -1;
        snprintf(tag, sizeof tag, "%.6s", part);
        if (part != work)
            n = put(out, n, max, ";", 1);
        if (is_query(part + 6))
            n = put_answer(out, n, max, tag, standin_get(tag));
        else
        {
            standin_set(tag, part + 6);
            n = put_answer(out, n, max, tag, part + 6);
        }
    }
    return put(out, n, max, &term, 1);
}

int standin_raw_reply(const unsigned char *data, int len, char *out, int max)
{
    char cmd[4096];
    int n;
    if (len >= 3 && data[0] == 0x16 && data[1] == 'M' && data[2] == '\r')
    {
        data += 3;
        len -= 3;
    }
    snprintf(cmd, sizeof cmd, "%.*s", len, (const char *)data);
    n = standin_menu_reply(cmd, out, max - 3);
    if (n <= 0 || n > max - 3)
        return 0;
    memcpy(out + n, "\r\n#", 3);
    return n + 3;
}

/* A line of an S-record file to the boot loader: S0 names the firmware, S7/S8/S9 end it. */
static void boot_line(const unsigned char *data, int len)
{
    char line[1024], answer = 0x11;
    unsigned count, byte;
    int i;
    snprintf(line, sizeof line, "%.*s", len, (const char *)data);
    if (line[0] != 'S' || line[1] < '0' || line[1] > '9')
        return;
    if (line[1] == '0' && sscanf(line + 2, "%2x", &count) == 1)
    {
        for (i = 0; i + 3 < (int)count && i < (int)sizeof bootName - 1 && sscanf(line + 8 + 2 * i, "%2x", &byte) == 1; i++)
            bootName[i] = (char)byte;
        bootName[i] = '\0';
    }
    if (line[1] >= '7')
    {
        standin_set_version(bootName[0] != '\0' ? bootName : "1.00");
        standin_raw_push("Done", 4);
        return;
    }
    standin_raw_push(&answer, 1);
}

void standin_hhp_write(const unsigned char *data, int len)
{
    char reply[4096];
    int n;
    if (standin_boot_mode())
    {
        boot_line(data, len);
        return;
    }
    n = standin_raw_reply(data, len, reply, sizeof reply);
    standin_raw_push(reply, n);
}

int standin_raw_wait_read(void *buf, int max, int timeoutMs)
{
    int waited;
    for (waited = 0; standin_raw_avail() < max && waited < timeoutMs; waited += 10)
        usleep(10000);
    return standin_raw_read(buf, max);
}

int standin_wait_label(char *buf, int max, int *len, int timeoutMs)
{
    const char *label = standin_label();
    *len = 0;
    if (label == NULL)
    {
        usleep(timeoutMs > 0 ? timeoutMs * 1000 : 0);
        return 0;
    }
    *len = (int)strlen(label) < max ? (int)strlen(label) : max;
    memcpy(buf, label, *len);
    return 1;
}

static void from_bstr(const unsigned short *s, char *out, int max)
{
    int i;
    for (i = 0; s != NULL && s[i] != 0 && i < max - 1; i++)
        out[i] = s[i] < 0x80 ? (char)s[i] : '?';
    out[i] = '\0';
}

int standin_flash_scanner(const unsigned short *file, const unsigned short *port, standin_setpos setPos)
{
    char path[4096], portName[64];
    from_bstr(file, path, sizeof path);
    from_bstr(port, portName, sizeof portName);
    if (strncasecmp(portName, "COM", 3) != 0 || !standin_port_ok(atoi(portName + 3)))
        return -1;
    return standin_load_firmware(path, setPos) ? 0 : -1;
}
