/*
 * Stand-in for a serial port's modem-control lines (DTR, RTS), for tests on a pseudo-terminal.
 * A pty has no such lines: the modem ioctls fail there with ENOTTY. Loaded with LD_PRELOAD, this
 * keeps the bits of such a descriptor itself and answers as a port would; on each change it appends
 * "<device path> DTR=<0|1> RTS=<0|1>" to the file named by MODEMLINES_LOG. On a real port the real
 * ioctl answers and nothing here is used.
 * Build: gcc -shared -fPIC -o modemlines.so modemlines.c -ldl
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <sys/ioctl.h>
#include <unistd.h>

#define MAX_FD 4096

static int modem_bits[MAX_FD];

static void log_lines(int fd)
{
    const char *log = getenv("MODEMLINES_LOG");
    char link[64], device[4096];
    ssize_t n;
    FILE *out;

    if (log == NULL)
        return;
    snprintf(link, sizeof link, "/proc/self/fd/%d", fd);
    n = readlink(link, device, sizeof device - 1);
    device[n < 0 ? 0 : n] = '\0';
    out = fopen(log, "a");
    if (out == NULL)
        return;
    fprintf(out, "%s DTR=%d RTS=%d\n", device,
            (modem_bits[fd] & TIOCM_DTR) != 0, (modem_bits[fd] & TIOCM_RTS) != 0);
    fclose(out);
}

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...);
    va_list args;
    void *arg;
    int result, bits;

    va_start(args, request);
    arg = va_arg(args, void *);
    va_end(args);
    if (real_ioctl == NULL)
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");

    result = real_ioctl(fd, request, arg);
    if (result == 0 || errno != ENOTTY || fd < 0 || fd >= MAX_FD)
        return result;

    switch (request) {
    case TIOCMGET:
        *(int *)arg = modem_bits[fd];
        return 0;
    case TIOCMSET:
        bits = *(int *)arg;
        break;
    case TIOCMBIS:
        bits = modem_bits[fd] | *(int *)arg;
        break;
    case TIOCMBIC:
        bits = modem_bits[fd] & ~*(int *)arg;
        break;
    default:
        return result;
    }
    if (bits != modem_bits[fd]) {
        modem_bits[fd] = bits;
        log_lines(fd);
    }
    return 0;
}
