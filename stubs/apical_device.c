/* Stand-in for a device that runs its firmware, for runs on Linux. It opens a pseudo terminal,
   links it at the /dev/ttyACM* name given on its command line and answers the ApiCal commands
   (one CR-ended line each) with the firmware version, serial number and Bluetooth mode (ON or
   OFF) given after it. It prints each command it gets; SIGTERM or SIGINT removes the link and
   ends it.
   Usage: apical_device LINK VERSION SERIAL BLUETOOTH */
#define _GNU_SOURCE
#include <fcntl.h>
#include <signal.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <termios.h>
#include <unistd.h>

static const char *linkName;

static void stop(int signal)
{
    unlink(linkName);
    _exit(0);
}

int main(int argc, char **argv)
{
    struct termios raw;
    const char *answer;
    char line[128], c;
    size_t length = 0;
    int master, slave;

    if (argc != 5)
    {
        fprintf(stderr, "usage: %s LINK VERSION SERIAL ON|OFF\n", argv[0]);
        return 2;
    }
    master = posix_openpt(O_RDWR | O_NOCTTY);
    if (master < 0 || grantpt(master) || unlockpt(master))
    {
        perror("pseudo terminal");
        return 1;
    }
    /* Kept open so that the terminal stays up while the program closes the port between
       commands, and raw so that nothing is echoed or translated. */
    slave = open(ptsname(master), O_RDWR | O_NOCTTY);
    tcgetattr(slave, &raw);
    cfmakeraw(&raw);
    tcsetattr(slave, TCSANOW, &raw);

    linkName = argv[1];
    if (symlink(ptsname(master), linkName))
    {
        perror(linkName);
        return 1;
    }
    signal(SIGTERM, stop);
    signal(SIGINT, stop);
    printf("device on %s\n", linkName);
    fflush(stdout);

    while (read(master, &c, 1) == 1)
    {
        if (c != '\r' && c != '\n')
        {
            if (length < sizeof line - 1)
                line[length++] = c;
            continue;
        }
        if (length == 0)
            continue;
        line[length] = 0;
        length = 0;
        printf("device got %s\n", line);
        fflush(stdout);

        if (!strcmp(line, "VERSION"))
            answer = argv[2];
        else if (!strcmp(line, "SERIAL"))
            answer = argv[3];
        else if (!strcmp(line, "BLUETOOTH"))
            answer = argv[4];
        else if (!strcmp(line, "REBOOT") || !strncmp(line, "TIME ", 5))
            answer = "OK";
        else
            answer = "ERROR";
        dprintf(master, "%s\r", answer);
    }
    stop(0);
    return 0;
}
