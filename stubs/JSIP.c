/* Stand-in for the vendor's JSIP transport library, which cannot be had here; it is not that library.
 * Real UDP and TCP over POSIX sockets, built by gcc as JSIPSDK/JSIP.dll. No authorization server
 * stands behind it, so every authorization is refused. */
#define _GNU_SOURCE
#include <arpa/inet.h>
#include <dlfcn.h>
#include <libgen.h>
#include <pthread.h>
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

enum { OK, ERR, USER_NOMATCH, GETKEYFROM_CALLBACK };
enum { UDP_CLIENT, UDP_SERVER, TCP_CONN, TCP_LISTEN }; /* socket kinds */
#define MAXS 64
#define SA(a) (struct sockaddr *)(a)
typedef struct sockaddr_in Addr;
#define LOCK pthread_mutex_lock(&mu)
#define UNLOCK pthread_mutex_unlock(&mu)

#pragma pack(push, 1)
typedef struct { uint16_t head; uint8_t version; uint16_t cmd; } Head;
typedef struct { Head h; uint16_t tag; uint32_t len; } Pkt; /* then the data */
#pragma pack(pop)

typedef void (*RecvCb)(uint16_t, Head *, uint16_t, uint32_t, void *);
typedef void (*UdpCb)(uint16_t, Head *, uint16_t, uint32_t, void *, const char *, uint16_t);
typedef void (*ConnCb)(uint16_t, const char *, uint16_t, uint8_t);
typedef void (*AuthCb)(uint16_t, uint8_t);
typedef char *(*StrCb)(void);

typedef struct { int on, fd, kind; volatile int closing; RecvCb cb; UdpCb ucb; Addr peer; pthread_t th; } Sock;
static Sock socks[MAXS + 1]; /* by id */
static pthread_mutex_t mu = PTHREAD_MUTEX_INITIALIZER;
static uint8_t version, authMode;
static int logOn, completeLog;
static char logFile[4096];
static ConnCb connCb;
static AuthCb authCb;

static void lg(int packet, const char *fmt, ...) {
  FILE *f = logOn && (!packet || completeLog) ? fopen(logFile, "a") : NULL;
  if (!f) return;
  va_list ap; va_start(ap, fmt); vfprintf(f, fmt, ap); va_end(ap);
  fputc('\n', f); fclose(f);
}

static int addr(Addr *a, const char *ip, uint16_t port) { *a = (Addr){AF_INET, htons(port)}; return ip && inet_pton(AF_INET, ip, &a->sin_addr) == 1; }

static Sock *get(int id) { return id > 0 && id <= MAXS && socks[id].on ? &socks[id] : NULL; }

static void note(int id, Addr *a, uint8_t state) {
  char ip[16];
  if (connCb) connCb(id, inet_ntop(AF_INET, &a->sin_addr, ip, sizeof ip), ntohs(a->sin_port), state);
}

static int readn(int fd, char *b, size_t n) {
  for (ssize_t r; n; n -= r, b += r) if ((r = recv(fd, b, n, 0)) <= 0) return -1;
  return 0;
}

static int add(int fd, int kind, RecvCb cb, Addr *peer);

/* each socket's thread */
static void *run(void *arg) {
  int id = (intptr_t)arg, c; Sock *s = &socks[id];
  int fd = s->fd, kind = s->kind;
  Addr from = s->peer, peer = s->peer; socklen_t l = sizeof from;
  char ip[16], buf[65536], *d = buf + sizeof(Pkt); Pkt p;
  if (kind >= TCP_CONN) note(id, &peer, kind == TCP_CONN);
  while (kind == TCP_LISTEN && (c = accept(fd, SA(&from), &l)) >= 0)
    if (!add(c, TCP_CONN, s->cb, &from)) close(c);
  while (kind != TCP_LISTEN) {
    if (kind == TCP_CONN) {
      if (readn(fd, (char *)&p, sizeof p) || p.len > sizeof buf - sizeof p || readn(fd, d, p.len)) break;
    } else {
      ssize_t r = recvfrom(fd, buf, sizeof buf, 0, SA(&from), &l);
      if (r < (ssize_t)sizeof p) { if (s->closing) break; continue; }
      memcpy(&p, buf, sizeof p);
      if (p.len > r - sizeof p) p.len = r - sizeof p;
      if (kind == UDP_SERVER) s->peer = from; /* replies go to the last sender */
    }
    inet_ntop(AF_INET, &from.sin_addr, ip, sizeof ip);
    uint16_t port = ntohs(from.sin_port);
    lg(1, "recv socket %d tag %u %u bytes from %s:%u", id, p.tag, p.len, ip, port);
    if (s->ucb) s->ucb(id, &p.h, p.tag, p.len, d, ip, port);
    else if (s->cb) s->cb(id, &p.h, p.tag, p.len, d);
  }
  LOCK;
  if (!s->closing) pthread_detach(pthread_self()); /* else jsIP_Disconnect joins it */
  close(fd); memset(s, 0, sizeof *s);
  UNLOCK;
  lg(0, "close socket %d", id);
  if (kind == TCP_CONN) note(id, &peer, 2);
  return NULL;
}

static int add(int fd, int kind, RecvCb cb, Addr *peer) {
  int id = 1;
  LOCK;
  while (id <= MAXS && socks[id].on) id++;
  if (id <= MAXS) {
    socks[id] = (Sock){1, fd, kind, 0, cb, NULL, *peer, 0};
    pthread_create(&socks[id].th, NULL, run, (void *)(intptr_t)id);
  }
  UNLOCK;
  return id <= MAXS ? id : 0;
}

static uint8_t start(uint16_t *id, int kind, RecvCb cb, const char *ip, uint16_t port, const char *dev, const char *src) {
  Addr a, b; int on = 1, fd = socket(AF_INET, kind < TCP_CONN ? SOCK_DGRAM : SOCK_STREAM, 0), i;
  setsockopt(fd, SOL_SOCKET, kind < TCP_CONN ? SO_BROADCAST : SO_REUSEADDR, &on, sizeof on);
  int ok = addr(&a, ip, port) && addr(&b, src ? src : "0.0.0.0", 0)
    && (!dev || !*dev || !setsockopt(fd, SOL_SOCKET, SO_BINDTODEVICE, dev, strlen(dev) + 1))
    && !bind(fd, SA(kind & 1 ? &a : &b), sizeof a)
    && (kind == TCP_LISTEN ? !listen(fd, 16) : kind != TCP_CONN || !connect(fd, SA(&a), sizeof a));
  i = ok ? add(fd, kind, cb, &a) : 0;
  lg(0, "start kind %d %s:%u socket %d", kind, ip, port, i);
  if (!i) { close(fd); return ERR; }
  *id = i;
  return OK;
}

/* the TCP connection to ip:port */
static int find(const char *ip, uint16_t port) {
  Addr a; int id = MAXS;
  addr(&a, ip, port);
  while (id && !(socks[id].on && socks[id].kind == TCP_CONN && !memcmp(&socks[id].peer, &a, sizeof a))) id--;
  return id;
}

static uint8_t sendPkt(int id, Head *h, uint16_t tag, uint32_t len, const void *data, Addr *to) {
  Sock *s = get(id);
  if (!s || s->kind == TCP_LISTEN || (to && s->kind == TCP_CONN)) return ERR;
  h->head = 0x4A53; h->version = version;
  Pkt p = {*h, tag, len};
  struct iovec v[2] = {{&p, sizeof p}, {(void *)data, len}};
  struct msghdr m = {to ? to : &s->peer, sizeof(Addr), v, 2}; /* a TCP connection ignores the address */
  lg(1, "send socket %d tag %u %u bytes", id, tag, len);
  return sendmsg(s->fd, &m, MSG_NOSIGNAL) == (ssize_t)(sizeof p + len) ? OK : ERR;
}

static void ask(const char *what, StrCb cb) {
  if (!cb) return;
  char *v = cb();
  lg(0, "%s %s", what, v);
  free(v);
}

char *getJSIPVersion(void) { return strdup("JSIP stand-in 1.0"); }

uint8_t jsIP_Init(int DebugFlag, uint8_t ProductType, uint8_t ver, const char *logPath, StrCb keyContactCallback, uint8_t (*GetJsst)(void), StrCb GetCpuid, StrCb GetSignature) {
  Dl_info dl;
  version = ver; logOn = DebugFlag;
  dladdr((void *)jsIP_Init, &dl); /* the library's folder */
  snprintf(logFile, sizeof logFile, "%s/jsIPLog.txt", logPath ? logPath : dirname(strdupa(dl.dli_fname)));
  lg(0, "init product %u version %u", ProductType, ver);
  if (GetJsst && GetJsst() != ProductType) return USER_NOMATCH;
  ask("machine info", GetCpuid);
  ask("signature", GetSignature);
  ask("key", keyContactCallback);
  return keyContactCallback ? GETKEYFROM_CALLBACK : OK;
}

uint8_t jsIP_StartUDPClient(uint16_t *id, const char *ip, uint16_t port, RecvCb cb) { return start(id, UDP_CLIENT, cb, ip, port, NULL, NULL); }
uint8_t jsIP_StartUDPClient_BindDevice(uint16_t *id, const char *ip, uint16_t port, const char *dev, RecvCb cb) { return start(id, UDP_CLIENT, cb, ip, port, dev, NULL); }
uint8_t jsIP_StartUDPServer(uint16_t *id, RecvCb cb, const char *ip, const char *dev, uint16_t port) { return start(id, UDP_SERVER, cb, ip, port, dev, NULL); }
uint8_t jsIP_StartTCPClient(uint16_t *id, RecvCb cb, const char *ip, uint16_t port) { return start(id, TCP_CONN, cb, ip, port, NULL, NULL); }
uint8_t jsIP_StartTCPClient_BindIP(uint16_t *id, RecvCb cb, const char *ip, uint16_t port, const char *src) { return start(id, TCP_CONN, cb, ip, port, NULL, src); }
uint8_t jsIP_StartTCPServer(uint16_t *id, RecvCb cb, const char *ip, uint16_t port) { return start(id, TCP_LISTEN, cb, ip, port, NULL, NULL); }

uint8_t jsIP_Disconnect(int id) {
  LOCK;
  Sock *s = get(id); pthread_t th = s ? s->th : 0;
  int ok = s && !s->closing;
  if (ok) { s->closing = 1; shutdown(s->fd, SHUT_RDWR); } /* its thread closes it */
  UNLOCK;
  if (!ok) return ERR;
  if (pthread_equal(th, pthread_self())) pthread_detach(th); else pthread_join(th, NULL);
  return OK;
}

uint8_t jsIP_Exit(void) { for (int id = 1; id <= MAXS; id++) jsIP_Disconnect(id); return OK; }

uint8_t jsIP_SendBySocketId(uint16_t id, Head *h, uint16_t tag, uint32_t len, const void *data) { return sendPkt(id, h, tag, len, data, NULL); }

uint8_t jsIP_TcpSendBy_IPPORT(const char *ip, uint16_t port, Head *h, uint16_t tag, uint32_t len, const void *data, uint16_t *id) {
  if ((*id = find(ip, port)) == 0 && start(id, TCP_CONN, NULL, ip, port, NULL, NULL)) return ERR;
  return sendPkt(*id, h, tag, len, data, NULL);
}

uint8_t jsIP_UdpSendTo(uint16_t id, Head *h, uint16_t tag, uint32_t len, const void *data, const char *ip, uint16_t port) {
  Addr a;
  return addr(&a, ip, port) ? sendPkt(id, h, tag, len, data, &a) : ERR;
}

uint8_t jsIP_RegisterUdpCallback_BySockID(UdpCb cb, uint16_t id) {
  Sock *s = get(id);
  if (!s || s->kind >= TCP_CONN) return ERR;
  s->ucb = cb;
  return OK;
}

uint8_t IsValidateCMD(Head *h) { return h->head == 0x4A53 && h->version == version ? OK : ERR; }

/* SNTP; never sets this machine's clock */
int jsIP_SyncTimeByServer(const char *ip, int tzone) {
  Addr a; unsigned char m[48] = {0x1B}; struct timeval tv = {2, 0}; uint32_t secs;
  int fd = socket(AF_INET, SOCK_DGRAM, 0);
  setsockopt(fd, SOL_SOCKET, SO_RCVTIMEO, &tv, sizeof tv);
  int ok = addr(&a, ip, 123) && !connect(fd, SA(&a), sizeof a) && send(fd, m, sizeof m, 0) == sizeof m && recv(fd, m, sizeof m, 0) == sizeof m;
  close(fd);
  memcpy(&secs, m + 40, 4);
  lg(0, ok ? "time from %s: %ld" : "no time from %s", ip, ntohl(secs) - 2208988800L + tzone * 3600L);
  return ok;
}

void jsIP_SetCompleteLog(int on) { completeLog = on; }
void jsIP_SetLogFlag(int on) { logOn = on; }
void jsIP_RegisterConnectionNotify(ConnCb cb) { connCb = cb; }

uint8_t jsIP_SetSendBuff_BySockID(uint64_t size, uint16_t id) {
  int n = size;
  return get(id) && !setsockopt(socks[id].fd, SOL_SOCKET, SO_SNDBUF, &n, sizeof n) ? OK : ERR;
}
uint8_t jsIP_SetSendBuff_ByIPPORT(uint64_t size, const char *ip, uint16_t port) { return jsIP_SetSendBuff_BySockID(size, find(ip, port)); }

void jsIP_SetAuthRunningMode(uint8_t mode) { authMode = mode; }
void jsIP_RegisterAuthorizeNotify(AuthCb cb) { authCb = cb; }

uint8_t jsIP_StartAuthorize(uint16_t id) {
  if (!get(id)) return ERR;
  lg(0, "authorize socket %u: refused", id);
  if (authMode && authCb) authCb(id, ERR); /* non-blocking: the result goes to the notify */
  return authMode ? OK : ERR;
}
