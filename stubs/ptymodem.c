/*
 * Stand-in for a serial line's modem lines. A pseudo-terminal has no DTR/RTS lines, so the kernel
 * refuses TIOCMGET, TIOCMSET, TIOCMBIS and TIOCMBIC on it, and Mono's SerialPort then fails to open.
 * Loaded with LD_PRELOAD, this lets those four ioctls succeed on a pty (no lines set) when the
 * kernel refuses them, and changes nothing else. socat joins the pty to the station stand-in.
 * Build: gcc -shared -fPIC -o stubs/bin/ptymodem.so stubs/ptymodem.c -ldl
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <stdio.h>
#include <string.h>
#include <sys/ioctl.h>
#include <unistd.h>

static int is_pty(int fd)
{
    char link[32], target[64];
    snprintf(link, sizeof link, "/proc/self/fd/%d", fd);
    ssize_t n = readlink(link, target, sizeof target - 1);
    return n > 0 && (target[n] = 0, strncmp(target, "/dev/pts/", 9) == 0);
}

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...);
    va_list args;
    va_start(args, request);
    void *arg = va_arg(args, void *);
    va_end(args);
    if (!real_ioctl) real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    int result = real_ioctl(fd, request, arg);
    int modem = request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC;
    if (result == -1 && modem && is_pty(fd))
    {
        if (request == TIOCMGET) *(int *)arg = 0;
        return 0;
    }
    return result;
}
