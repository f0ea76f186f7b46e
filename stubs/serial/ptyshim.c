/* Stand-in, not the maker's code: lets a managed serial port open a pseudo-terminal.
 * Preloaded (LD_PRELOAD) into the runtime that runs the library. Mono's SerialPort sets and reads
 * the modem lines (RTS, DTR, CTS ...) with ioctls that a pty refuses ("Inappropriate ioctl for
 * device"). On a pty this shim answers TIOCMGET/TIOCMSET/TIOCMBIS/TIOCMBIC itself, keeping the
 * lines the program sets in memory; the lines the device drives (CTS, DSR, CD) read as on, as
 * for a device that is attached and ready. Every other call goes to the real ioctl. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <sys/stat.h>
#include <sys/sysmacros.h>

static int lines[4096];

static int is_pty(int fd)
{
    struct stat st;
    /* Unix98 pty slaves have majors 136..143 */
    return fd >= 0 && fd < 4096 && fstat(fd, &st) == 0 && S_ISCHR(st.st_mode) &&
           major(st.st_rdev) >= 136 && major(st.st_rdev) <= 143;
}

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real)(int, unsigned long, void *);
    va_list ap;
    void *arg;

    va_start(ap, request);
    arg = va_arg(ap, void *);
    va_end(ap);
    if (!real)
        real = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");
    if ((request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC) &&
        is_pty(fd)) {
        int *v = (int *)arg;
        switch (request) {
        case TIOCMGET: *v = lines[fd] | TIOCM_CTS | TIOCM_DSR | TIOCM_CAR; break;
        case TIOCMSET: lines[fd] = *v; break;
        case TIOCMBIS: lines[fd] |= *v; break;
        case TIOCMBIC: lines[fd] &= ~*v; break;
        }
        return 0;
    }
    return real(fd, request, arg);
}
