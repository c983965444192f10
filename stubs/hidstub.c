/*
 * Stand-in for the Windows HID API (hid.dll, setupapi.dll, kernel32.dll) and for a FenriRix
 * USB phase shifter, so that the library runs on Linux. It is not a driver: CreateFile hands
 * out one end of a socketpair and a thread plays the device on the other end. Built into one
 * shared library that the runtime loads as hid.dll.so, setupapi.dll.so and kernel32.dll.so
 * (symbolic links, so that all three share one state). plug(pid) and unplug() stand for a hand
 * at the USB port; attach(channels) puts expansion units with that many channels on its bus.
 * TELDENEX_STUB_TRACE set in the environment prints every report to stderr.
 */
#include <fcntl.h>
#include <poll.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/socket.h>
#include <sys/stat.h>
#include <unistd.h>

#define VENDOR 0x041F
#define FOREIGN_VENDOR 0x1234
#define VERSION "1.04"

static const char *paths[2] = { "\\\\?\\hid#vid_1234&pid_0001#1", "\\\\?\\hid#vid_041f&pid_12xx#1" };
static const unsigned char channel_codes[] = { 0x04, 0x09, 0x30, 0x31, 0x32, 0x33, 0x36, 0x37, 0x38, 0x39, 0x3B, 0x3C, 0x3D, 0x50 };
static const uint32_t frequency_range[10][2] = {
    { 40000, 80000 }, { 80000, 120000 }, { 20000, 40000 }, { 10000, 20000 }, { 40000, 80000 },
    { 40000, 80000 }, { 20000, 40000 }, { 20000, 40000 }, { 10000, 20000 }, { 10000, 20000 } };

struct device {
    int pid, channels, expansion, current, frame;
    uint64_t mac;
    uint32_t settings[128], channel[64][128];
    uint16_t profile[64][1024];
};

struct connection {
    int device, host_copy, dead;
};

static struct device device, saved;
static int plugged, have_saved;
static struct connection *open_connection;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

static void trace(const char *direction, const unsigned char *report)
{
    if (!getenv("TELDENEX_STUB_TRACE"))
        return;
    fprintf(stderr, "stub %s", direction);
    for (int i = 0; i < 9; i++)
        fprintf(stderr, " %02x", report[i]);
    fprintf(stderr, "\n");
}

static void send_report(struct connection *c, unsigned char *report)
{
    trace("sends", report);
    if (write(c->device, report, 9) != 9)
        perror("stub write");
}

static uint32_t *cell(int code)
{
    if (memchr(channel_codes, code, sizeof channel_codes))
        return &device.channel[device.current][code];
    return &device.settings[code];
}

static void put_value(unsigned char *report, uint32_t value)
{
    for (int i = 0; i < 4; i++)
        report[3 + i] = value >> (8 * i);
}

static void send_status(struct connection *c)
{
    unsigned char report[9] = { 0 };
    int channel = device.current, frame = ++device.frame;
    uint32_t angle = device.channel[channel][0x50];

    if (device.channels > 1) {
        report[1] = 0x55;
        report[2] = channel >> 3;
        report[3] = frame;
        report[4] = ((frame >> 8) & 7) | (channel % 8 > 3 ? 8 : 0) | (0x10 << (channel % 4));
    } else {
        report[1] = 0x52;
        report[3] = frame;
        report[4] = frame >> 8;
    }
    report[6] = angle;
    report[7] = angle >> 8;
    report[8] = device.channel[channel][0x09];
    send_report(c, report);
}

static void answer(struct connection *c, const unsigned char *query, int index)
{
    unsigned char report[9] = { 0, query[1] };
    int code = query[1], channel = device.current;

    put_value(report, *cell(code));
    report[8] = 1 << channel % 8;
    switch (code) {
    case 0x60:
        report[2] = strlen(VERSION);
        memcpy(report + 3, VERSION, report[2]);
        break;
    case 0x65:
        for (int i = 0; i < 6; i++)
            report[3 + i] = device.mac >> (8 * (5 - i));
        break;
    case 0x19:
        report[3] = 1;
        report[4] = device.settings[0x19];
        break;
    case 0x54:
        report[3] = channel + 1;
        report[4] = device.expansion;
        break;
    case 0x3A:
        put_value(report, device.profile[channel][index]);
        memcpy(report + 5, query + 5, 3);
        break;
    }
    send_report(c, report);
}

static void handle(struct connection *c, const unsigned char *report)
{
    int code = report[1] & 0x7F, channel;
    uint32_t value = report[3] | report[4] << 8 | report[5] << 16 | (uint32_t)report[6] << 24;
    int index = device.channels > 1 ? report[5] | (report[6] & 3) << 8 : report[7];

    trace("receives", report);
    if (!(report[1] & 0x80)) {
        answer(c, report, index);
        return;
    }
    switch (code) {
    case 0x54:
        channel = report[3] ? report[3] - 1 : ffs(report[8]) - 1;
        if (channel >= 0 && channel < device.channels + device.expansion)
            device.current = channel;
        break;
    case 0x3A:
        device.profile[device.current][index] = report[3] | report[4] << 8;
        break;
    case 0x19:
        if (report[3] == 1)
            device.settings[0x19] = report[4];
        break;
    case 0x0C:
        if (report[3] == 0x42 && report[4] == 0x55 && report[5] == 0x31) {
            saved = device;
            have_saved = 1;
        }
        break;
    case 0x66:
        break;
    default:
        *cell(code) = value;
    }
    send_status(c);
}

static void *play(void *arg)
{
    struct connection *c = arg;
    struct pollfd wait = { c->device, POLLIN, 0 };
    unsigned char report[9];

    for (;;) {
        poll(&wait, 1, -1);
        pthread_mutex_lock(&lock);
        if (c->dead || read(c->device, report, 9) != 9)
            break;
        handle(c, report);
        pthread_mutex_unlock(&lock);
    }
    if (open_connection == c)
        open_connection = NULL;
    close(c->device);
    close(c->host_copy);
    free(c);
    pthread_mutex_unlock(&lock);
    return NULL;
}

/* Takes in what the host has written so far, then leaves one report unread in the device's
   end, so that closing it fails the host's read. */
static void pull_out(void)
{
    unsigned char report[9] = { 0 };

    if (open_connection) {
        while (recv(open_connection->device, report, 9, MSG_DONTWAIT) == 9)
            handle(open_connection, report);
        memset(report, 0, 9);
        open_connection->dead = 1;
        if (write(open_connection->host_copy, report, 9) != 9)
            perror("stub write");
        open_connection = NULL;
    }
}

static void factory_settings(int pid)
{
    int multi = pid >= 0x1244;

    memset(&device, 0, sizeof device);
    device.pid = pid;
    device.channels = !multi ? 1 : (pid & 1) ? 8 : 4;
    device.mac = multi ? 0x020000000000ULL | pid : 0;
    device.settings[0x20] = frequency_range[pid - 0x1240][0];
    device.settings[0x21] = frequency_range[pid - 0x1240][1];
    device.settings[0x35] = multi ? 7200 : 360;
    device.settings[0x61] = 1;
    device.settings[0x67] = 80;
    for (int i = 0; i < device.channels; i++)
        device.channel[i][0x04] = device.settings[0x20];
}

void unplug(void)
{
    pthread_mutex_lock(&lock);
    pull_out();
    plugged = 0;
    pthread_mutex_unlock(&lock);
}

void plug(int pid)
{
    pthread_mutex_lock(&lock);
    pull_out();
    if (have_saved && saved.pid == pid)
        device = saved;
    else
        factory_settings(pid);
    plugged = 1;
    pthread_mutex_unlock(&lock);
}

void attach(int channels)
{
    pthread_mutex_lock(&lock);
    device.expansion = channels;
    pthread_mutex_unlock(&lock);
}

__attribute__((constructor)) static void plug_at_load(void)
{
    plug(0x1244);
}

void HidD_GetHidGuid(unsigned char *guid)
{
    static const unsigned char hid_guid[16] = { 0xB2, 0x55, 0x1E, 0x4D, 0x6F, 0xF1, 0xCF, 0x11,
                                                0x88, 0xCB, 0x00, 0x11, 0x11, 0x00, 0x00, 0x30 };
    memcpy(guid, hid_guid, 16);
}

struct interface_data {
    int size;
    unsigned char guid[16];
    int flags;
    intptr_t reserved;
};

struct interface_detail {
    unsigned size;
    char path[256];
};

struct attributes {
    int size;
    short vendor, product, version;
};

intptr_t SetupDiGetClassDevs(void *guid, const char *enumerator, intptr_t parent, int flags)
{
    return 1;
}

int SetupDiEnumDeviceInterfaces(intptr_t list, intptr_t info, void *guid, unsigned index, struct interface_data *data)
{
    pthread_mutex_lock(&lock);
    int found = index < (unsigned)(1 + plugged);
    pthread_mutex_unlock(&lock);
    data->reserved = index;
    return found;
}

int SetupDiGetDeviceInterfaceDetail(intptr_t list, struct interface_data *data, struct interface_detail *detail,
                                    unsigned size, unsigned *needed, void *info)
{
    *needed = sizeof *detail;
    if (!detail)
        return 0;
    snprintf(detail->path, sizeof detail->path, "%s", paths[data->reserved]);
    return 1;
}

int SetupDiDestroyDeviceInfoList(intptr_t list)
{
    return 1;
}

intptr_t CreateFile(const char *path, int access, int share, void *security, int mode, int flags, void *template)
{
    int ends[2];
    struct connection *c;
    pthread_t thread;

    if (!strcmp(path, paths[0]))
        return open("/dev/null", O_RDWR);
    pthread_mutex_lock(&lock);
    if (!plugged || strcmp(path, paths[1]) || socketpair(AF_UNIX, SOCK_SEQPACKET, 0, ends)) {
        pthread_mutex_unlock(&lock);
        return -1;
    }
    pull_out();
    c = calloc(1, sizeof *c);
    c->device = ends[1];
    c->host_copy = dup(ends[0]);
    open_connection = c;
    pthread_create(&thread, NULL, play, c);
    pthread_detach(thread);
    pthread_mutex_unlock(&lock);
    return ends[0];
}

int HidD_GetAttributes(intptr_t handle, struct attributes *attributes)
{
    struct stat given, host;

    pthread_mutex_lock(&lock);
    /* The same socket, not just the same number, which a closed connection hands on. */
    int ours = open_connection && !fstat(handle, &given) && !fstat(open_connection->host_copy, &host)
               && given.st_dev == host.st_dev && given.st_ino == host.st_ino;
    attributes->vendor = ours ? VENDOR : FOREIGN_VENDOR;
    attributes->product = ours ? device.pid : 1;
    pthread_mutex_unlock(&lock);
    return 1;
}
