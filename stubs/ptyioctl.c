/* Stand-in for the modem lines of a real serial port, loaded with LD_PRELOAD: Mono's
   SerialPort.Open sets DTR and RTS with TIOCM* ioctls, which a pseudo terminal refuses. On a
   pseudo terminal those ioctls succeed here with every line up; all others go to the C library. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <sys/stat.h>
#include <sys/sysmacros.h>

/* Device majors of pseudo terminal slaves. */
#define PTY_MAJOR_FIRST 136
#define PTY_MAJOR_LAST 143

int ioctl(int fd, unsigned long request, ...)
{
    static int (*next)(int, unsigned long, ...);
    struct stat device;
    va_list arguments;
    void *argument;

    va_start(arguments, request);
    argument = va_arg(arguments, void *);
    va_end(arguments);

    if ((request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC) &&
        fstat(fd, &device) == 0 && S_ISCHR(device.st_mode) &&
        major(device.st_rdev) >= PTY_MAJOR_FIRST && major(device.st_rdev) <= PTY_MAJOR_LAST)
    {
        if (request == TIOCMGET)
            *(int *)argument = TIOCM_DTR | TIOCM_RTS | TIOCM_CTS | TIOCM_DSR | TIOCM_CAR;
        return 0;
    }
    if (!next)
        next = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    return next(fd, request, argument);
}
