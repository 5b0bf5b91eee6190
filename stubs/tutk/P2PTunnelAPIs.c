/*
 * Stand-in for the native TUTK tunnel library P2PTunnelAPIs (a device maker's library, not to be
 * had here). It holds only the calls 003_TutkBridge/src/tutkBridge.cs and
 * 001_SyvoTra/src/TutkModule make, and takes the device to be this machine: a port mapping
 * listens on 127.0.0.1:<local port> and forwards each TCP connection to 127.0.0.1:<remote port>,
 * or to the port named by the environment variable TUTK_STANDIN_PORT_<remote port> where it is
 * set (so a stand-in box that cannot bind 889 or 443 can be reached); set to 0, it stands for a
 * box whose port is down, and the mapping fails.
 * Built on Linux by stubs/tutk/build.sh; the program on Windows uses the real library.
 */
#include <arpa/inet.h>
#include <netinet/in.h>
#include <poll.h>
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <unistd.h>

#define MAX_MAPPINGS 16

typedef void (*status_callback)(int nErrorCode, int nSID, void *pArg);

struct mapping
{
    int used;
    int sid;
    int listen_fd;
    unsigned int target_port;
    pthread_t thread;
};

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static struct mapping mappings[MAX_MAPPINGS + 1]; /* index 0 is never handed out */
static status_callback callback;
static void *callback_arg;
static int next_sid = 1;

int P2PTunnel_Version(void)
{
    return 0x01000000;
}

void P2PTunnelAgent_GetStatus(status_callback fn, void *pArg)
{
    callback = fn;
    callback_arg = pArg;
}

int P2PTunnelAgentInitialize(unsigned int nMaxConnection)
{
    return 0;
}

int P2PTunnelAgent_Connect(const char *cszUID, void *pAuthData, int nAuthDataLength, int *pnErrFromDeviceCB)
{
    int sid;

    pthread_mutex_lock(&lock);
    sid = next_sid++;
    pthread_mutex_unlock(&lock);
    if (pnErrFromDeviceCB != NULL)
        *pnErrFromDeviceCB = 0;
    return sid;
}

int P2PTunnel_SetBufSize(int nSessionID, int nSize)
{
    return 0;
}

int P2PTunnel_LastIOTime(int nSessionID)
{
    return 0;
}

/* Copies bytes both ways between the two sockets until either side closes. */
static void *pump(void *arg)
{
    int *fds = arg;
    struct pollfd p[2];
    char buf[65536];
    int i;

    p[0].fd = fds[0];
    p[1].fd = fds[1];
    p[0].events = p[1].events = POLLIN;
    for (;;)
    {
        if (poll(p, 2, -1) < 0)
            break;
        for (i = 0; i < 2; i++)
        {
            if (p[i].revents & (POLLIN | POLLHUP | POLLERR))
            {
                ssize_t n = recv(p[i].fd, buf, sizeof buf, 0);
                if (n <= 0 || send(p[1 - i].fd, buf, (size_t)n, MSG_NOSIGNAL) != n)
                    goto done;
            }
        }
    }
done:
    close(fds[0]);
    close(fds[1]);
    free(fds);
    return NULL;
}

static int connect_local(unsigned int port)
{
    struct sockaddr_in a;
    int fd = socket(AF_INET, SOCK_STREAM, 0);

    memset(&a, 0, sizeof a);
    a.sin_family = AF_INET;
    a.sin_port = htons((unsigned short)port);
    a.sin_addr.s_addr = htonl(INADDR_LOOPBACK);
    if (fd >= 0 && connect(fd, (struct sockaddr *)&a, sizeof a) != 0)
    {
        close(fd);
        fd = -1;
    }
    return fd;
}

static void *serve(void *arg)
{
    struct mapping *m = arg;
    int listen_fd = m->listen_fd;
    unsigned int target_port = m->target_port;

    for (;;)
    {
        pthread_t t;
        int *fds;
        int client = accept(listen_fd, NULL, NULL);
        if (client < 0)
            break;
        fds = malloc(2 * sizeof(int));
        fds[0] = client;
        fds[1] = connect_local(target_port);
        if (fds[1] < 0)
        {
            close(client);
            free(fds);
            continue;
        }
        pthread_create(&t, NULL, pump, fds);
        pthread_detach(t);
    }
    return NULL;
}

int P2PTunnelAgent_PortMapping(int nSessionID, unsigned int nLocalPort, unsigned int nRemotePort)
{
    char name[64];
    const char *target;
    struct sockaddr_in a;
    int one = 1;
    int idx;
    int fd;

    snprintf(name, sizeof name, "TUTK_STANDIN_PORT_%u", nRemotePort);
    target = getenv(name);
    if (target != NULL && atoi(target) <= 0)
        return -1;

    fd = socket(AF_INET, SOCK_STREAM, 0);
    if (fd < 0)
        return -1;
    setsockopt(fd, SOL_SOCKET, SO_REUSEADDR, &one, sizeof one);
    memset(&a, 0, sizeof a);
    a.sin_family = AF_INET;
    a.sin_port = htons((unsigned short)nLocalPort);
    a.sin_addr.s_addr = htonl(INADDR_LOOPBACK);
    if (bind(fd, (struct sockaddr *)&a, sizeof a) != 0 || listen(fd, 16) != 0)
    {
        close(fd);
        return -1;
    }

    pthread_mutex_lock(&lock);
    for (idx = 1; idx <= MAX_MAPPINGS && mappings[idx].used; idx++)
        ;
    if (idx > MAX_MAPPINGS)
    {
        pthread_mutex_unlock(&lock);
        close(fd);
        return -1;
    }
    mappings[idx].used = 1;
    mappings[idx].sid = nSessionID;
    mappings[idx].listen_fd = fd;
    mappings[idx].target_port = target != NULL ? (unsigned int)atoi(target) : nRemotePort;
    pthread_create(&mappings[idx].thread, NULL, serve, &mappings[idx]);
    pthread_mutex_unlock(&lock);
    return idx;
}

void P2PTunnelAgent_StopPortMapping(unsigned int nPortMappingIdx)
{
    struct mapping *m;
    pthread_t thread;
    int fd;

    if (nPortMappingIdx == 0 || nPortMappingIdx > MAX_MAPPINGS)
        return;
    m = &mappings[nPortMappingIdx];
    pthread_mutex_lock(&lock);
    if (!m->used)
    {
        pthread_mutex_unlock(&lock);
        return;
    }
    m->used = 0;
    fd = m->listen_fd;
    thread = m->thread;
    pthread_mutex_unlock(&lock);
    shutdown(fd, SHUT_RDWR);
    pthread_join(thread, NULL);
    close(fd);
}

int P2PTunnelAgent_Disconnect(int nSessionID)
{
    unsigned int idx;

    for (idx = 1; idx <= MAX_MAPPINGS; idx++)
    {
        if (mappings[idx].used && mappings[idx].sid == nSessionID)
            P2PTunnelAgent_StopPortMapping(idx);
    }
    return 0;
}
