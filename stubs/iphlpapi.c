/* Stand-in for iphlpapi.dll: GetExtendedTcpTable (TCP_TABLE_OWNER_PID_ALL) and GetExtendedUdpTable
 * (UDP_TABLE_OWNER_PID) built from /proc/net/{tcp,tcp6,udp,udp6}, each socket's owning pid found
 * through its inode in /proc/<pid>/fd. The sort flag is ignored. */
#include <stdint.h>
#include <string.h>
#include <arpa/inet.h>
#include "sockpid.h"

typedef struct { uint32_t la[4], ra[4], lp, rp, st; unsigned long ino; } conn_t;

/* Parses an address as /proc prints it: each 32-bit word is the hex of the word as it sits in
 * memory, so storing it back natively gives network byte order. */
static void addr(const char *hex, uint32_t *a, int words)
{
    char w[9] = { 0 };
    for (int i = 0; i < words; i++) { memcpy(w, hex + 8 * i, 8); a[i] = strtoul(w, NULL, 16); }
}

/* All rows of one /proc/net file; *n gets the count, the caller frees the result. */
static conn_t *load(const char *file, int v6, size_t *n)
{
    FILE *f = fopen(file, "r");
    conn_t *t = NULL, c;
    size_t cap = 0;
    char line[512], l[40], r[40];
    *n = 0;
    if (!f) return NULL;
    fgets(line, sizeof line, f);   /* header */
    while (fgets(line, sizeof line, f)) {
        memset(&c, 0, sizeof c);
        if (sscanf(line, " %*d: %32[0-9A-Fa-f]:%x %32[0-9A-Fa-f]:%x %x %*s %*s %*s %*s %*s %lu",
                   l, &c.lp, r, &c.rp, &c.st, &c.ino) != 6) continue;
        addr(l, c.la, v6 ? 4 : 1);
        addr(r, c.ra, v6 ? 4 : 1);
        if (*n == cap) {
            conn_t *m = realloc(t, (cap = cap ? cap * 2 : 64) * sizeof c);
            if (!m) break;
            t = m;
        }
        t[(*n)++] = c;
    }
    fclose(f);
    return t;
}

static void put(unsigned char *p, int ofs, uint32_t v) { memcpy(p + ofs, &v, 4); }

/* Fills buf with a 4-byte count and fixed rows; 122 with the needed *size when buf is short. */
static uint32_t table(unsigned char *buf, int *size, int af, int tcp)
{
    static const uint32_t state[12] = { 1, 5, 3, 4, 6, 7, 11, 1, 8, 10, 2, 9 };   /* Linux -> MIB */
    int v6 = af == 23, rowsz = tcp ? (v6 ? 56 : 24) : (v6 ? 28 : 12);
    char file[32];
    size_t n, np;
    snprintf(file, sizeof file, "/proc/net/%s%s", tcp ? "tcp" : "udp", v6 ? "6" : "");
    conn_t *t = load(file, v6, &n);
    int need = 4 + (int)n * rowsz;
    if (!buf || *size < need) { *size = need; free(t); return 122; }
    sockpid_t *pids = sockpid_load(&np);
    memset(buf, 0, need);
    put(buf, 0, (uint32_t)n);
    for (size_t i = 0; i < n; i++) {
        conn_t *c = &t[i];
        unsigned char *p = buf + 4 + i * rowsz;
        uint32_t st = c->st < 12 ? state[c->st] : 1, pid = sockpid_find(pids, np, c->ino);
        uint32_t lp = htons(c->lp), rp = htons(c->rp);
        if (tcp && !v6) {          /* state, local, lport, remote, rport, pid */
            put(p, 0, st); memcpy(p + 4, c->la, 4); put(p, 8, lp);
            memcpy(p + 12, c->ra, 4); put(p, 16, rp); put(p, 20, pid);
        } else if (tcp) {          /* local, scope, lport, remote, scope, rport, state, pid */
            memcpy(p, c->la, 16); put(p, 20, lp);
            memcpy(p + 24, c->ra, 16); put(p, 44, rp); put(p, 48, st); put(p, 52, pid);
        } else if (!v6) {          /* local, lport, pid */
            memcpy(p, c->la, 4); put(p, 4, lp); put(p, 8, pid);
        } else {                   /* local, scope, lport, pid */
            memcpy(p, c->la, 16); put(p, 20, lp); put(p, 24, pid);
        }
    }
    *size = need;
    free(pids);
    free(t);
    return 0;
}

uint32_t GetExtendedTcpTable(void *buf, int *size, int sort, int af, int cls, uint32_t reserved)
{
    if (!size || (af != 2 && af != 23) || cls != 5) return 87;
    return table(buf, size, af, 1);
}

uint32_t GetExtendedUdpTable(void *buf, int *size, int sort, int af, int cls, uint32_t reserved)
{
    if (!size || (af != 2 && af != 23) || cls != 1) return 87;
    return table(buf, size, af, 0);
}
