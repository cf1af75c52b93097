/*
 * Stand-in for a serial line's modem-control lines, loaded with LD_PRELOAD where a driver's port
 * is a pseudo-terminal. A pseudo-terminal has no DTR or RTS lines, so .NET's SerialPort.Open fails
 * there with "Inappropriate ioctl for device". This wraps ioctl: when the real call fails with
 * ENOTTY for TIOCMBIS, TIOCMBIC, TIOCMSET or TIOCMGET, it succeeds, and TIOCMGET reports no lines set.
 * Build: gcc -shared -fPIC -o stubs/ptymodem.so stubs/ptymodem.c -ldl
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, void *);
    va_list args;
    void *arg;
    int rc;

    va_start(args, request);
    arg = va_arg(args, void *);
    va_end(args);
    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");
    rc = real_ioctl(fd, request, arg);
    if (rc == -1 && errno == ENOTTY
        && (request == TIOCMBIS || request == TIOCMBIC || request == TIOCMSET || request == TIOCMGET))
    {
        if (request == TIOCMGET)
            *(int *)arg = 0;
        return 0;
    }
    return rc;
}
