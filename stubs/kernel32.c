/*
 * Stand-in for Windows' kernel32 and an optical drive, not the real thing: it holds only the two
 * functions the program calls. CreateFile opens the drive folder named after \\.\ in the current
 * directory, as a descriptor that SafeFileHandle closes, and DeviceIoControl answers
 * IOCTL_SCSI_PASS_THROUGH_DIRECT from files in that folder: disc ("<profile hex> <blocks>
 * <blank|appendable|complete>"), tray-open, locked, inquiry, page-XX and buffer-XX.
 * stubs/windows-drive builds it and starts the program.
 */
#include <errno.h>
#include <fcntl.h>
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <unistd.h>

#define IOCTL_SCSI_PASS_THROUGH_DIRECT 0x4D014

/* Same fields, in the same order, as the C# SCSI_PASS_THROUGH_DIRECT, so the same layout. */
struct sptd
{
    short Length;
    unsigned char ScsiStatus, PathId, TargetId, Lun, CdbLength, SenseInfoLength, DataIn;
    int DataTransferLength;
    int TimeOutValue;
    unsigned char *DataBuffer;
    unsigned int SenseInfoOffset;
    unsigned char Cdb[16];
};

intptr_t CreateFile(const char *name, unsigned access, unsigned share, void *security,
                    unsigned disposition, unsigned flags, void *template_file)
{
    if (strncmp(name, "\\\\.\\", 4) == 0)
        name += 4;
    return open(name, O_RDONLY | O_DIRECTORY);
}

static int has(int drive, const char *name)
{
    return faccessat(drive, name, F_OK, 0) == 0;
}

/* Reads a whole state file from offset on; -1 when there is none. */
static int slurp(int drive, const char *name, int offset, unsigned char *data, int size)
{
    int fd = openat(drive, name, O_RDONLY);
    if (fd < 0)
        return -1;
    int n = pread(fd, data, size, offset);
    close(fd);
    return n < 0 ? 0 : n;
}

static void make(int drive, const char *name, const unsigned char *data, int size)
{
    int fd = openat(drive, name, O_WRONLY | O_CREAT, 0644);
    if (fd >= 0)
    {
        if (size > 0 && pwrite(fd, data, size, 0) < 0)
            perror(name);
        close(fd);
    }
}

int DeviceIoControl(intptr_t handle, unsigned code, void *in, unsigned in_size, void *out,
                    unsigned out_size, unsigned *returned, void *overlapped)
{
    if (code != IOCTL_SCSI_PASS_THROUGH_DIRECT || in_size < sizeof(struct sptd) || out_size < sizeof(struct sptd))
    {
        errno = EINVAL;
        return 0;
    }
    int drive = (int)handle;
    struct sptd *s = in;
    unsigned char *cdb = s->Cdb, reply[256];
    char name[16];
    int length = -1, key = 0, asc = 0, ascq = 0;
    unsigned profile = 0, blocks = 0;
    char state[16] = "", text[64] = "";
    memset(reply, 0, sizeof reply);
    /* 0 ready, 1 no disc, 2 tray open: the ASCQ that goes with MEDIUM NOT PRESENT. */
    int missing = has(drive, "tray-open") ? 2 : 1;
    int n = slurp(drive, "disc", 0, (unsigned char *)text, sizeof text - 1);
    if (n >= 0 && missing == 1 && sscanf(text, "%x %u %15s", &profile, &blocks, state) >= 1)
        missing = 0;

    switch (cdb[0])
    {
    case 0x00:
        if (missing)
            key = 2, asc = 0x3A, ascq = missing;
        break;
    case 0x1B:
        if (!(cdb[4] & 0x02))
            break;
        if (cdb[4] & 0x01)
            unlinkat(drive, "tray-open", 0);
        else if (has(drive, "locked"))
            key = 5, asc = 0x53, ascq = 0x02;
        else
            make(drive, "tray-open", NULL, 0);
        break;
    case 0x1E:
        if (cdb[4] & 0x01)
            make(drive, "locked", NULL, 0);
        else
            unlinkat(drive, "locked", 0);
        break;
    case 0x12:
        reply[0] = 0x05;
        reply[1] = 0x80;
        reply[4] = 31;
        slurp(drive, "inquiry", 0, reply + 8, 28);
        length = cdb[4] < 36 ? cdb[4] : 36;
        break;
    case 0x5A:
        snprintf(name, sizeof name, "page-%02x", cdb[2] & 0x3F);
        n = slurp(drive, name, 0, reply + 8, sizeof reply - 8);
        if (n < 0)
        {
            key = 5, asc = 0x24;
            break;
        }
        reply[0] = (n + 6) >> 8;
        reply[1] = n + 6;
        length = n + 8;
        break;
    case 0x46:
        reply[3] = 12;
        reply[6] = profile >> 8;
        reply[7] = profile;
        reply[10] = 0x03;
        reply[11] = 4;
        reply[12] = profile >> 8;
        reply[13] = profile;
        reply[14] = profile != 0;
        length = 16;
        break;
    case 0x23:
        reply[3] = 8;
        reply[4] = blocks >> 24;
        reply[5] = blocks >> 16;
        reply[6] = blocks >> 8;
        reply[7] = blocks;
        reply[8] = missing ? 3 : strcmp(state, "blank") == 0 ? 1 : 2;
        reply[10] = 0x08;
        length = 12;
        break;
    case 0x51:
        if (missing)
        {
            key = 2, asc = 0x3A, ascq = missing;
            break;
        }
        reply[1] = 0x20;
        reply[2] = strcmp(state, "blank") == 0 ? 0 : strcmp(state, "appendable") == 0 ? 1 : 2;
        length = 34;
        break;
    case 0x3B:
        snprintf(name, sizeof name, "buffer-%02x", cdb[2]);
        make(drive, name, &cdb[5], 1);
        break;
    case 0x3C:
    case 0xDF:
        if (cdb[0] == 0xDF && s->DataTransferLength == 0)
            break;
        snprintf(name, sizeof name, "buffer-%02x", cdb[2]);
        length = slurp(drive, name, cdb[3], reply, sizeof reply);
        if (length < 0)
            key = 5, asc = 0x24;
        break;
    default:
        key = 5, asc = 0x20;
    }

    if (length > s->DataTransferLength)
        length = s->DataTransferLength;
    if (length > 0 && s->DataBuffer)
        memcpy(s->DataBuffer, reply, length);
    unsigned char *o = out;
    o[2] = key ? 0x02 : 0x00;
    if (key && s->SenseInfoLength >= 14 && s->SenseInfoOffset + s->SenseInfoLength <= out_size)
    {
        unsigned char *sense = o + s->SenseInfoOffset;
        memset(sense, 0, s->SenseInfoLength);
        sense[0] = 0x70;
        sense[2] = key;
        sense[7] = 10;
        sense[12] = asc;
        sense[13] = ascq;
    }
    if (returned)
        *returned = out_size;
    return 1;
}
