/* Stand-in for the SAM-BA boot library (AT91Boot_DLL.dll) and the boards in the Atmel boot
   monitor, for runs on Linux; built as libAT91Boot_DLL.so. Each file of the folder named by
   AT91BOOT_BOARDS is one board, listed as \USBserial\NAME, and the file's content is its flash.
   RAM is held in memory per open handle. Go does the work of the applet: it carries out the
   command in the mailbox after the applet address and completes the mailbox as an applet would. */
#include <dirent.h>
#include <fcntl.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

#define PREFIX "\\USBserial\\"
#define SCAN_ENTRIES 10
#define SCAN_NAME_LENGTH 100
#define RAM_BASE 0x20000000u
#define RAM_SIZE 0x18000u
#define MAILBOX_OFFSET 0x40u
/* The buffer that the flash applet offers lies past the applet. */
#define BUFFER_OFFSET 0x1000u
#define BUFFER_SIZE 4096u
#define HANDLES 8

struct board
{
    char path[4096];
    unsigned char ram[RAM_SIZE];
};

/* Indexed by handle; 0 is never a handle. */
static struct board *boards[HANDLES + 1];

void AT91Boot_Scan(char **pDevList)
{
    const char *folder = getenv("AT91BOOT_BOARDS");
    DIR *dir = folder ? opendir(folder) : NULL;
    struct dirent *entry;
    int count = 0;

    while (dir && count < SCAN_ENTRIES && (entry = readdir(dir)))
        if (entry->d_type == DT_REG)
            snprintf(pDevList[count++], SCAN_NAME_LENGTH, PREFIX "%.88s", entry->d_name);
    if (count < SCAN_ENTRIES)
        pDevList[count][0] = 0;
    if (dir)
        closedir(dir);
}

void AT91Boot_Open(char *pDevName, int *h_handle)
{
    const char *folder = getenv("AT91BOOT_BOARDS");
    struct board *board;
    int handle = 1;

    *h_handle = 0;
    while (handle <= HANDLES && boards[handle])
        handle++;
    if (!folder || handle > HANDLES || strncmp(pDevName, PREFIX, strlen(PREFIX)))
        return;
    board = calloc(1, sizeof *board);
    snprintf(board->path, sizeof board->path, "%s/%s", folder, pDevName + strlen(PREFIX));
    if (access(board->path, R_OK | W_OK))
    {
        free(board);
        return;
    }
    boards[handle] = board;
    *h_handle = handle;
}

void AT91Boot_Close(int h_handle)
{
    if (h_handle > 0 && h_handle <= HANDLES)
    {
        free(boards[h_handle]);
        boards[h_handle] = NULL;
    }
}

/* The RAM behind [address, address + size), or NULL when it is not all RAM of an open board. */
static unsigned char *ram(int h_handle, unsigned int address, unsigned int size)
{
    if (h_handle <= 0 || h_handle > HANDLES || !boards[h_handle] || address < RAM_BASE ||
        (unsigned long long)address - RAM_BASE + size > RAM_SIZE)
        return NULL;
    return boards[h_handle]->ram + (address - RAM_BASE);
}

void AT91Boot_Write_Data(int h_handle, unsigned int uAddress, unsigned char *bufferData, int uSize,
                         int *err_code)
{
    unsigned char *target = ram(h_handle, uAddress, (unsigned int)uSize);

    if (target)
        memcpy(target, bufferData, uSize);
    *err_code = target ? 0 : -1;
}

void AT91Boot_Read_Data(int h_handle, unsigned int uAddress, unsigned char *bufferData, int uSize,
                        int *err_code)
{
    unsigned char *source = ram(h_handle, uAddress, (unsigned int)uSize);

    if (source)
        memcpy(bufferData, source, uSize);
    *err_code = source ? 0 : -1;
}

void AT91Boot_Go(int h_handle, unsigned int uAddress, int *err_code)
{
    /* Words: command, status, then the command's arguments. */
    unsigned int *mailbox = (unsigned int *)ram(h_handle, uAddress + MAILBOX_OFFSET, 8 * 4);
    unsigned int status = 0;
    struct stat flash;
    unsigned char *buffer;
    int file;

    *err_code = mailbox ? 0 : -1;
    if (!mailbox)
        return;
    switch (mailbox[0])
    {
    case 0x00: /* init: memory size, buffer address, buffer size */
        status = (stat(boards[h_handle]->path, &flash) != 0);
        mailbox[2] = status ? 0 : (unsigned int)flash.st_size;
        mailbox[3] = uAddress + BUFFER_OFFSET;
        mailbox[4] = BUFFER_SIZE;
        break;
    case 0x02: /* write: buffer address, buffer size, memory offset */
        buffer = ram(h_handle, mailbox[2], mailbox[3]);
        file = open(boards[h_handle]->path, O_WRONLY);
        status = (!buffer || file < 0 || fstat(file, &flash) ||
                  (unsigned long long)mailbox[4] + mailbox[3] > (unsigned long long)flash.st_size ||
                  pwrite(file, buffer, mailbox[3], mailbox[4]) != (ssize_t)mailbox[3]);
        if (file >= 0)
            close(file);
        break;
    case 0x06: /* GPNVM: action, bits */
        printf("board %s: GPNVM action %u bits %u\n", boards[h_handle]->path, mailbox[2], mailbox[3]);
        break;
    case 0xfe:
        printf("board %s: start\n", boards[h_handle]->path);
        break;
    default:
        status = 1;
        break;
    }
    fflush(stdout);
    mailbox[1] = status;
    mailbox[0] = ~mailbox[0];
}
