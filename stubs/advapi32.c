/*
 * Stand-in for the Windows event trace service (the advapi32 ETW calls NetTrace uses). It does the
 * real work from this machine's own sockets: sessions live in a small in-process table, and
 * ProcessTrace reads every TCP socket's byte counters twice a second through NETLINK_SOCK_DIAG
 * (tcp_info's tcpi_bytes_acked / tcpi_bytes_received), finds each socket's pid through its inode in
 * /proc/<pid>/fd, and hands what grew to the callback as Microsoft-Windows-Kernel-Network TCP
 * send / receive events (ids 10 / 11, or 26 / 27 for IPv6). Counters at the time the provider is
 * enabled are the baseline; a socket first seen later counts from zero. Bytes a socket moves in
 * its last half-second before closing are missed.
 */
#include <pthread.h>
#include <stddef.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>
#include <sys/socket.h>
#include <netinet/in.h>
#include <linux/netlink.h>
#include <linux/rtnetlink.h>
#include <linux/sock_diag.h>
#include <linux/inet_diag.h>
#include <linux/tcp.h>
#include "sockpid.h"

#define MAXS 8
#define INVALID UINT64_MAX
static const uint8_t KNET[16] = {   /* 7DD42A49-5329-4832-8DFD-43D979153A88 as a GUID in memory */
	0x49, 0x2A, 0xD4, 0x7D, 0x29, 0x53, 0x32, 0x48, 0x8D, 0xFD, 0x43, 0xD9, 0x79, 0x15, 0x3A, 0x88 };

typedef struct { uint64_t cookie, sent, recv; uint32_t ino; uint8_t v6, addr[32]; uint16_t port[2]; } sock_t;
typedef struct { uint64_t id; uint16_t name[256]; int net; sock_t *snap; int nsnap; } session_t;
typedef struct { uint64_t h, sid; void (*cb)(void *); int closed, running; } trace_t;

static session_t ses[MAXS];
static trace_t trc[MAXS];
static uint64_t serial = 0x1000;
static pthread_mutex_t mu = PTHREAD_MUTEX_INITIALIZER;

static int wcmp(const uint16_t *a, const uint16_t *b) { while (*a && *a == *b) a++, b++; return *a != *b; }
static session_t *by_name(const uint16_t *n) { for (int i = 0; i < MAXS; i++) if (ses[i].id && !wcmp(ses[i].name, n)) return &ses[i]; return NULL; }
static session_t *by_id(uint64_t id) { for (int i = 0; i < MAXS; i++) if (id && ses[i].id == id) return &ses[i]; return NULL; }
static trace_t *by_handle(uint64_t h) { for (int i = 0; i < MAXS; i++) if (h && trc[i].h == h) return &trc[i]; return NULL; }
static int by_cookie(const void *a, const void *b) { uint64_t x = ((const sock_t *)a)->cookie, y = ((const sock_t *)b)->cookie; return x < y ? -1 : x > y; }

/* Appends every TCP socket of one family that reports tcp_info to *v. */
static void dump(int fam, sock_t **v, int *n, int *cap)
{
	int fd = socket(AF_NETLINK, SOCK_DGRAM | SOCK_CLOEXEC, NETLINK_SOCK_DIAG);
	if (fd < 0) return;
	struct { struct nlmsghdr h; struct inet_diag_req_v2 r; } q = { 0 };
	q.h.nlmsg_len = sizeof q; q.h.nlmsg_type = SOCK_DIAG_BY_FAMILY; q.h.nlmsg_flags = NLM_F_REQUEST | NLM_F_DUMP;
	q.r.sdiag_family = fam; q.r.sdiag_protocol = IPPROTO_TCP; q.r.idiag_ext = 1 << (INET_DIAG_INFO - 1); q.r.idiag_states = ~0u;
	struct sockaddr_nl sa = { .nl_family = AF_NETLINK };
	static __thread char buf[32768];
	if (sendto(fd, &q, sizeof q, 0, (struct sockaddr *)&sa, sizeof sa) < 0) { close(fd); return; }
	for (;;) {
		int len = recv(fd, buf, sizeof buf, 0);
		if (len <= 0) break;
		for (struct nlmsghdr *h = (struct nlmsghdr *)buf; NLMSG_OK(h, len); h = NLMSG_NEXT(h, len)) {
			if (h->nlmsg_type == NLMSG_DONE || h->nlmsg_type == NLMSG_ERROR) { close(fd); return; }
			struct inet_diag_msg *m = NLMSG_DATA(h);
			int alen = h->nlmsg_len - NLMSG_LENGTH(sizeof *m);
			for (struct rtattr *a = (struct rtattr *)(m + 1); RTA_OK(a, alen); a = RTA_NEXT(a, alen)) {
				if (a->rta_type != INET_DIAG_INFO || RTA_PAYLOAD(a) < offsetof(struct tcp_info, tcpi_bytes_received) + 8) continue;
				struct tcp_info *t = RTA_DATA(a);
				if (*n == *cap) *v = realloc(*v, (*cap = *cap * 2 + 64) * sizeof **v);
				sock_t *s = &(*v)[(*n)++];
				memset(s, 0, sizeof *s);
				s->cookie = m->id.idiag_cookie[0] | (uint64_t)m->id.idiag_cookie[1] << 32;
				s->sent = t->tcpi_bytes_acked; s->recv = t->tcpi_bytes_received; s->ino = m->idiag_inode;
				s->v6 = fam == AF_INET6;
				memcpy(s->addr, m->id.idiag_dst, 16); memcpy(s->addr + 16, m->id.idiag_src, 16);
				s->port[0] = m->id.idiag_dport; s->port[1] = m->id.idiag_sport;
			}
		}
	}
	close(fd);
}

/* Every TCP socket now, IPv4 and IPv6, sorted by cookie. */
static sock_t *read_socks(int *n)
{
	sock_t *v = NULL; int cap = 0; *n = 0;
	dump(AF_INET, &v, n, &cap); dump(AF_INET6, &v, n, &cap);
	if (*n) qsort(v, *n, sizeof *v, by_cookie);
	return v;
}

/* Sends one event per 4 GB piece of size: pid, size, daddr, saddr, dport, sport. */
static void deliver(void (*cb)(void *), const sock_t *s, uint32_t pid, int dir, uint64_t size)
{
	uint8_t rec[128], data[48];
	int al = s->v6 ? 16 : 4, len = 8 + 2 * al + 4;
	memcpy(data + 8, s->addr, al); memcpy(data + 8 + al, s->addr + 16, al); memcpy(data + 8 + 2 * al, s->port, 4);
	while (size) {
		uint32_t part = size > UINT32_MAX ? UINT32_MAX : (uint32_t)size;
		size -= part;
		memcpy(data, &pid, 4); memcpy(data + 4, &part, 4);
		memset(rec, 0, sizeof rec);
		uint16_t hsize = 80, id = (s->v6 ? 26 : 10) + dir, dl = len;
		void *p = data;
		memcpy(rec, &hsize, 2); memcpy(rec + 12, &pid, 4); memcpy(rec + 24, KNET, 16);   /* Size, ProcessId, ProviderId */
		memcpy(rec + 40, &id, 2); rec[44] = 4;                                            /* Id, Level */
		memcpy(rec + 86, &dl, 2); memcpy(rec + 96, &p, sizeof p);                         /* UserDataLength, UserData */
		cb(rec);
	}
}

uint32_t StartTraceW(uint64_t *handle, const uint16_t *name, void *props)
{
	(void)props;
	if (geteuid() != 0) return 5;                  /* ERROR_ACCESS_DENIED */
	if (!handle || !name || !*name) return 87;     /* ERROR_INVALID_PARAMETER */
	int r = 0;
	pthread_mutex_lock(&mu);
	session_t *s = NULL;
	if (by_name(name)) r = 183;                    /* ERROR_ALREADY_EXISTS */
	else {
		for (int i = 0; i < MAXS && !s; i++) if (!ses[i].id) s = &ses[i];
		if (!s) r = 1450;                          /* ERROR_NO_SYSTEM_RESOURCES */
		else {
			int k = 0;
			while (name[k] && k < 255) { s->name[k] = name[k]; k++; }
			s->name[k] = 0; s->id = *handle = ++serial; s->net = 0;
		}
	}
	pthread_mutex_unlock(&mu);
	return r;
}

uint32_t ControlTraceW(uint64_t handle, const uint16_t *name, void *props, uint32_t code)
{
	(void)props;
	if (geteuid() != 0) return 5;
	pthread_mutex_lock(&mu);
	session_t *s = name ? by_name(name) : by_id(handle);
	int r = s ? 0 : 4201;                          /* ERROR_WMI_INSTANCE_NOT_FOUND */
	if (s && code == 1) { free(s->snap); memset(s, 0, sizeof *s); }   /* EVENT_TRACE_CONTROL_STOP */
	pthread_mutex_unlock(&mu);
	return r;
}

uint32_t EnableTraceEx2(uint64_t handle, const uint8_t *provider, uint32_t code, uint8_t level,
	uint64_t any, uint64_t all, uint32_t timeout, void *params)
{
	(void)level; (void)any; (void)all; (void)timeout; (void)params;
	if (!provider || code > 1) return 87;
	int knet = !memcmp(provider, KNET, 16), n = 0;
	sock_t *base = knet && code == 1 ? read_socks(&n) : NULL;   /* the baseline: counters at enable time */
	pthread_mutex_lock(&mu);
	session_t *s = by_id(handle);
	if (s && knet && s->net != (int)code) {
		free(s->snap); s->snap = base; s->nsnap = n; base = NULL;
		s->net = code;
	}
	pthread_mutex_unlock(&mu);
	free(base);
	return s ? 0 : 6;                              /* ERROR_INVALID_HANDLE */
}

uint64_t OpenTraceW(uint8_t *logfile)
{
	if (!logfile) return INVALID;
	const uint16_t *name = *(const uint16_t **)(logfile + 8);
	uint32_t mode = *(uint32_t *)(logfile + 28);
	void (*cb)(void *) = *(void (**)(void *))(logfile + 424);
	if (!name || !cb || (mode & 0x10000100) != 0x10000100) return INVALID;   /* real time, EVENT_RECORD callback */
	uint64_t h = INVALID;
	pthread_mutex_lock(&mu);
	session_t *s = by_name(name);
	for (int i = 0; s && i < MAXS; i++)
		if (!trc[i].h) { trc[i] = (trace_t){ .h = h = ++serial, .sid = s->id, .cb = cb }; break; }
	pthread_mutex_unlock(&mu);
	return h;
}

/* Runs until CloseTrace of the handle or the end of its session, polling every 500 ms. */
uint32_t ProcessTrace(const uint64_t *handles, uint32_t count, void *start, void *end)
{
	(void)start; (void)end;
	if (!handles || count != 1) return 87;
	pthread_mutex_lock(&mu);
	trace_t *t = by_handle(handles[0]);
	int bad = !t || t->running || t->closed;
	if (!bad) t->running = 1;
	pthread_mutex_unlock(&mu);
	if (bad) return 6;
	for (int tick = 0;; tick++) {
		if (tick % 10 == 9) {
			int n, m = 0;
			sock_t *now = read_socks(&n);
			struct { sock_t s; uint64_t size; int dir; } *hit = malloc((n ? n : 1) * 2 * sizeof *hit);
			pthread_mutex_lock(&mu);
			session_t *s = by_id(t->sid);
			if (s && s->net) {
				for (int i = 0; i < n; i++) {
					sock_t *o = s->snap ? bsearch(&now[i], s->snap, s->nsnap, sizeof *o, by_cookie) : NULL;
					uint64_t d[2] = { now[i].sent - (o ? o->sent : 0), now[i].recv - (o ? o->recv : 0) };
					for (int k = 0; k < 2; k++)   /* a counter that went down is skipped */
						if (d[k] && d[k] < 1ull << 63) { hit[m].s = now[i]; hit[m].size = d[k]; hit[m++].dir = k; }
				}
				free(s->snap); s->snap = now; s->nsnap = n;
			} else free(now);
			void (*cb)(void *) = t->cb;
			pthread_mutex_unlock(&mu);
			size_t nf = 0;
			sockpid_t *owners = m ? sockpid_load(&nf) : NULL;
			for (int i = 0; i < m; i++) {
				uint32_t pid = sockpid_find(owners, nf, hit[i].s.ino);
				if (pid) deliver(cb, &hit[i].s, pid, hit[i].dir, hit[i].size);
			}
			free(hit); free(owners);
		}
		pthread_mutex_lock(&mu);
		int done = t->closed || !by_id(t->sid);
		if (done && t->closed) memset(t, 0, sizeof *t);
		else if (done) t->running = 0;
		pthread_mutex_unlock(&mu);
		if (done) return 0;
		usleep(50000);
	}
}

uint32_t CloseTrace(uint64_t handle)
{
	pthread_mutex_lock(&mu);
	trace_t *t = by_handle(handle);
	if (t) { if (t->running) t->closed = 1; else memset(t, 0, sizeof *t); }
	pthread_mutex_unlock(&mu);
	return t ? 0 : 6;
}
