/*
 * 替身：代替 Windows 的 Wintun 虚拟网卡驱动（wintun.dll）以及 kernel32 的 WaitForSingleObject，
 * 这些机器上没有。只实现 WintunNative 声明的函数，底下是一个 Linux TUN 设备
 * （/dev/net/tun，IFF_TUN | IFF_NO_PI，网卡名即适配器名）。关闭适配器时设备随之消失。
 * 同一份源码编译两次，分别叫 wintun.dll 和 kernel32.dll，让 [DllImport] 原样找到它们。
 */
#include <errno.h>
#include <fcntl.h>
#include <linux/if.h>
#include <linux/if_tun.h>
#include <poll.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <sys/ioctl.h>
#include <unistd.h>

#define ERROR_NO_MORE_ITEMS 259
#define WAIT_OBJECT_0 0
#define WAIT_TIMEOUT 0x102
#define WAIT_FAILED 0xFFFFFFFF

typedef struct { int fd; } adapter_t;
typedef struct { int fd; } session_t;

/* Wintun 的名字是 UTF-16；TUN 网卡名只要 ASCII。 */
static adapter_t *open_tun(const uint16_t *name)
{
    struct ifreq ifr;
    memset(&ifr, 0, sizeof ifr);
    for (int i = 0; name && name[i] && i < IFNAMSIZ - 1; i++) ifr.ifr_name[i] = (char)name[i];
    ifr.ifr_flags = IFF_TUN | IFF_NO_PI;
    int fd = open("/dev/net/tun", O_RDWR | O_NONBLOCK | O_CLOEXEC);
    if (fd < 0) return NULL;
    if (ioctl(fd, TUNSETIFF, &ifr) < 0) { int e = errno; close(fd); errno = e; return NULL; }
    adapter_t *a = malloc(sizeof *a);
    a->fd = fd;
    return a;
}

void *WintunCreateAdapter(const uint16_t *name, const uint16_t *tunnelType, const void *guid)
{
    (void)tunnelType; (void)guid;
    return open_tun(name);
}

void *WintunOpenAdapter(const uint16_t *name) { return open_tun(name); }

void WintunCloseAdapter(void *adapter)
{
    if (!adapter) return;
    close(((adapter_t *)adapter)->fd);
    free(adapter);
}

void *WintunStartSession(void *adapter, uint32_t capacity)
{
    (void)capacity;
    if (!adapter) { errno = EINVAL; return NULL; }
    session_t *s = malloc(sizeof *s);
    s->fd = ((adapter_t *)adapter)->fd;
    return s;
}

void WintunEndSession(void *session) { free(session); }

/* 读等待句柄就是 TUN 的文件描述符，WaitForSingleObject 在它上面 poll。 */
void *WintunGetReadWaitEvent(void *session) { return (void *)(intptr_t)((session_t *)session)->fd; }

uint32_t WaitForSingleObject(void *handle, uint32_t milliseconds)
{
    struct pollfd p = { .fd = (int)(intptr_t)handle, .events = POLLIN };
    int r = poll(&p, 1, milliseconds == 0xFFFFFFFF ? -1 : (int)milliseconds);
    return r > 0 ? WAIT_OBJECT_0 : r == 0 ? WAIT_TIMEOUT : WAIT_FAILED;
}

void *WintunReceivePacket(void *session, uint32_t *packetSize)
{
    unsigned char buf[65536];
    ssize_t n = read(((session_t *)session)->fd, buf, sizeof buf);
    if (n < 0) { if (errno == EAGAIN) errno = ERROR_NO_MORE_ITEMS; return NULL; }
    unsigned char *packet = malloc(n ? (size_t)n : 1);
    memcpy(packet, buf, (size_t)n);
    *packetSize = (uint32_t)n;
    return packet;
}

void WintunReleaseReceivePacket(void *session, void *packet) { (void)session; free(packet); }

/* 分配时在包前记下长度，WintunSendPacket 据此写出整包。 */
void *WintunAllocateSendPacket(void *session, uint32_t packetSize)
{
    (void)session;
    uint64_t *block = malloc(sizeof(uint64_t) + packetSize);
    if (!block) { errno = ENOMEM; return NULL; }
    block[0] = packetSize;
    return block + 1;
}

void WintunSendPacket(void *session, void *packet)
{
    uint64_t *block = (uint64_t *)packet - 1;
    if (write(((session_t *)session)->fd, packet, (size_t)block[0]) < 0) { /* 与 Wintun 一样不报告发送失败 */ }
    free(block);
}
