/*
 * Stand-in, not the maker's code: the serial port helper DLL. The device's port is COM<STANDIN_PORT>;
 * a USB device with the VID/PID pair STANDIN_USB (either order) is attached there.
 */
#include "standin.h"

#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

/* The attached USB device is (a, b) in either order. */
static int usb_is(const char *a, const char *b)
{
    const char *usb = standin_env("STANDIN_USB");
    const char *comma = usb != NULL ? strchr(usb, ',') : NULL;
    size_t n = comma != NULL ? (size_t)(comma - usb) : 0;
    if (comma == NULL || standin_env("STANDIN_PORT") == NULL)
        return 0;
    return (strlen(a) == n && strncasecmp(usb, a, n) == 0 && strcasecmp(comma + 1, b) == 0)
        || (strlen(b) == n && strncasecmp(usb, b, n) == 0 && strcasecmp(comma + 1, a) == 0);
}

int JdkSdkUtilityFindUSBCommPort(const char *pid, const char *vid, char *port)
{
    if (!usb_is(pid, vid))
        return 0;
    sprintf(port, "COM%d", atoi(standin_env("STANDIN_PORT")));
    return 1;
}

/* A port is physical unless the USB device is attached there; -1: no such port number. */
int JdkSdkUtilityIsCOMPortPhysical(int port)
{
    if (port <= 0)
        return -1;
    return !(standin_env("STANDIN_USB") != NULL && standin_env("STANDIN_PORT") != NULL
             && atoi(standin_env("STANDIN_PORT")) == port);
}

/* The device, whatever its name, is found at its port when that is known. */
int JdkSdkUtilityFindCOMPortByName(int *port, const char *name)
{
    if (standin_env("STANDIN_PORT") == NULL)
        return 0;
    *port = atoi(standin_env("STANDIN_PORT"));
    return 1;
}
