/*
 * Stand-in, not the maker's code: the serial firmware downloader DLL "IscpFirmwareDll.dll" that
 * CEVDevice and CJADAK1415Device call. It needs both files. Where the serial stand-in device
 * answers at COM<nPort> (a link in the current folder, stubs/serial), the firmware goes over that
 * line at nBaud as download records after the device's unlock command: S0 with the firmware's
 * name (its file name without folder and extension), S3 records of its bytes, S7; the device
 * answers 0x06 once to open the download and 0x06 to each record. Otherwise the shared simulated
 * device (standin.h) at that port takes it. Progress goes to setPos up to 100; 1 on success.
 */
#include "standin.h"

#include <fcntl.h>
#include <poll.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <termios.h>
#include <unistd.h>

typedef void (*setrange)(int nMin, int nMax);

static int initialized;

void InitializeDownload(void)
{
    initialized = 1;
}

/* Sends one record and takes the device's answers (acks of them); 1 when all are 0x06. */
static int record(int fd, char type, const unsigned char *body, int len, int acks)
{
    unsigned char rec[300], answer;
    int i, sum = len + 1;
    struct pollfd p = { fd, POLLIN, 0 };
    rec[0] = 'S';
    rec[1] = (unsigned char)type;
    rec[2] = (unsigned char)(len + 1);
    for (i = 0; i < len; i++)
        sum += rec[3 + i] = body[i];
    rec[3 + len] = (unsigned char)(0xFF - (sum & 0xFF));
    if (write(fd, rec, len + 4) != len + 4)
        return 0;
    while (acks-- > 0)
        if (poll(&p, 1, 5000) != 1 || read(fd, &answer, 1) != 1 || answer != 0x06)
            return 0;
    return 1;
}

static speed_t speed_of(int baud)
{
    static const int rates[] = { 9600, 19200, 38400, 57600, 115200, 230400, 460800 };
    static const speed_t speeds[] = { B9600, B19200, B38400, B57600, B115200, B230400, B460800 };
    int i;
    for (i = 0; i < 7; i++)
        if (rates[i] == baud)
            return speeds[i];
    return B9600;
}

static int download_on_line(const char *link, int baud, const char *name, const unsigned char *data, int len,
                            standin_setpos setPos)
{
    unsigned char body[256];
    struct termios tio;
    int fd = open(link, O_RDWR | O_NOCTTY), ok, at, n;
    if (fd < 0)
        return 0;
    tcgetattr(fd, &tio);
    cfmakeraw(&tio);
    cfsetispeed(&tio, speed_of(baud));
    cfsetospeed(&tio, speed_of(baud));
    tcsetattr(fd, TCSANOW, &tio);
    tcflush(fd, TCIFLUSH);
    n = (int)strlen(name) < 200 ? (int)strlen(name) : 200;
    body[0] = body[1] = 0;
    memcpy(body + 2, name, n);
    ok = record(fd, '0', body, n + 2, 2);
    for (at = 0; ok && at < len; at += 64)
    {
        n = len - at < 64 ? len - at : 64;
        body[0] = at >> 24; body[1] = at >> 16; body[2] = at >> 8; body[3] = at;
        memcpy(body + 4, data + at, n);
        ok = record(fd, '3', body, n + 4, 1);
        if (ok && setPos != NULL)
            setPos((at + n) * 100 / len);
    }
    memset(body, 0, 4);
    ok = ok && record(fd, '7', body, 4, 1);
    close(fd);
    return ok;
}

int DownloadFirmware(int nPort, const char *driverFile, const char *fwFile, setrange setRange, standin_setpos setPos,
                     int nBaud, char chParity, int nStopBits, int nBits, int engineType, int bVersionOnly, int bLog)
{
    char before[256], link[32], name[256];
    const char *base, *slash, *dot;
    unsigned char *driver, *firmware;
    int driverLen, fwLen, ok;
    if (!initialized)
        return 0;
    initialized = 0;
    if (setRange != NULL)
        setRange(0, 100);
    snprintf(link, sizeof link, "COM%d", nPort);
    if (access(link, F_OK) != 0)
    {
        if (!standin_port_ok(nPort))
            return 0;
        snprintf(before, sizeof before, "%s", standin_version());
        if (!standin_load_firmware(driverFile, NULL) || !standin_load_firmware(fwFile, setPos))
        {
            standin_set_version(before);
            return 0;
        }
        return 1;
    }
    driver = standin_read_file(driverFile, &driverLen);
    firmware = standin_read_file(fwFile, &fwLen);
    slash = strrchr(fwFile != NULL ? fwFile : "", '/');
    base = slash != NULL ? slash + 1 : (fwFile != NULL ? fwFile : "");
    dot = strrchr(base, '.');
    snprintf(name, sizeof name, "%.*s", dot != NULL ? (int)(dot - base) : (int)strlen(base), base);
    ok = driver != NULL && firmware != NULL && download_on_line(link, nBaud, name, firmware, fwLen, setPos);
    free(driver);
    free(firmware);
    return ok;
}
