/* /proc helpers for the stand-ins: a process's executable path, and which pid owns a socket
 * (found through the "socket:[inode]" links in /proc/<pid>/fd). */
#include <dirent.h>
#include <stdio.h>
#include <stdlib.h>
#include <unistd.h>

/* readlink of /proc/<pid>/exe into buf as a C string; its length, or -1 when unreadable. */
static inline int proc_exe(int pid, char *buf, size_t size)
{
    char l[32];
    if (pid <= 0 || size == 0) return -1;
    snprintf(l, sizeof l, "/proc/%d/exe", pid);
    ssize_t n = readlink(l, buf, size - 1);
    if (n < 0) return -1;
    buf[n] = 0;
    return (int)n;
}

typedef struct { unsigned long ino; int pid; } sockpid_t;

static inline int sockpid_cmp(const void *a, const void *b)
{
    unsigned long x = ((const sockpid_t *)a)->ino, y = ((const sockpid_t *)b)->ino;
    return x < y ? -1 : x > y;
}

/* Every socket inode open in any process with its pid, sorted by inode; *n gets the count.
 * The caller frees the result. */
static inline sockpid_t *sockpid_load(size_t *n)
{
    sockpid_t *t = NULL;
    size_t cap = 0;
    *n = 0;
    DIR *pd = opendir("/proc");
    if (!pd) return NULL;
    struct dirent *p, *f;
    while ((p = readdir(pd))) {
        int pid = atoi(p->d_name);
        if (pid <= 0) continue;
        char dir[64], link[64];
        snprintf(dir, sizeof dir, "/proc/%d/fd", pid);
        DIR *fd = opendir(dir);
        if (!fd) continue;
        while ((f = readdir(fd))) {
            ssize_t k = readlinkat(dirfd(fd), f->d_name, link, sizeof link - 1);
            unsigned long ino;
            if (k <= 0) continue;
            link[k] = 0;
            if (sscanf(link, "socket:[%lu]", &ino) != 1) continue;
            if (*n == cap) {
                sockpid_t *m = realloc(t, (cap = cap ? cap * 2 : 256) * sizeof *t);
                if (!m) break;
                t = m;
            }
            t[(*n)++] = (sockpid_t){ ino, pid };
        }
        closedir(fd);
    }
    closedir(pd);
    if (t) qsort(t, *n, sizeof *t, sockpid_cmp);
    return t;
}

/* The pid holding socket inode ino in a table from sockpid_load, 0 when none. */
static inline int sockpid_find(const sockpid_t *t, size_t n, unsigned long ino)
{
    sockpid_t key = { ino, 0 };
    const sockpid_t *r = ino && t ? bsearch(&key, t, n, sizeof *t, sockpid_cmp) : NULL;
    return r ? r->pid : 0;
}
