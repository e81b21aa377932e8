/* Stand-in for kernel32.dll: OpenProcess, CloseHandle and QueryFullProcessImageNameW answer from
 * /proc/<pid>/exe, and GetPrivateProfileStringW reads an ini file (UTF-8, or UTF-16LE with a BOM).
 * A process handle is the pid itself. Wide strings are UTF-16. */
#include <stdint.h>
#include <string.h>
#include "sockpid.h"
#include "wide.h"

intptr_t OpenProcess(uint32_t access, int inherit, int pid)
{
    char exe[4096];
    return proc_exe(pid, exe, sizeof exe) >= 0 ? pid : 0;
}

int CloseHandle(intptr_t h) { return 1; }

int QueryFullProcessImageNameW(intptr_t h, uint32_t flags, uint16_t *buf, int *size)
{
    char exe[4096];
    int n = proc_exe((int)h, exe, sizeof exe);
    if (n < 0 || !size || *size <= 0) return 0;
    size_t need = u8to16((unsigned char *)exe, n, buf, *size);
    if (need + 1 > (size_t)*size) return 0;
    buf[need] = 0;
    *size = (int)need;
    return 1;
}

static uint16_t fold(uint16_t c) { return c >= 'A' && c <= 'Z' ? c + 32 : c; }

/* Does [s, s+n) equal the NUL-terminated w, ignoring ASCII case? */
static int same(const uint16_t *s, size_t n, const uint16_t *w)
{
    size_t i = 0;
    for (; i < n && w[i]; i++) if (fold(s[i]) != fold(w[i])) return 0;
    return i == n && !w[i];
}

static int blank(uint16_t c) { return c == ' ' || c == '\t' || c == '\r'; }

uint32_t GetPrivateProfileStringW(const uint16_t *section, const uint16_t *key, const uint16_t *def,
                                  uint16_t *buf, uint32_t size, const uint16_t *file)
{
    static const uint16_t empty[1] = { 0 };
    const uint16_t *val = def ? def : empty;
    size_t vlen = 0;
    while (val[vlen]) vlen++;
    uint16_t *text = NULL;
    size_t len = 0;
    char *path = file ? u16to8(file) : NULL;
    FILE *f = NULL;
    if (path) {
        for (char *p = path; *p; p++) if (*p == '\\') *p = '/';
        f = fopen(path, "rb");
    }
    if (f && section && key) {
        unsigned char *raw = NULL;
        size_t n = 0, cap = 0, r;
        do {
            unsigned char *m = realloc(raw, cap += 4096);
            if (!m) break;
            raw = m;
            n += r = fread(raw + n, 1, cap - n, f);
        } while (r > 0);
        if (raw && n >= 2 && raw[0] == 0xFF && raw[1] == 0xFE) {
            len = (n - 2) / 2;
            if ((text = malloc((len + 1) * 2)))
                for (size_t i = 0; i < len; i++) text[i] = raw[2 + 2 * i] | raw[3 + 2 * i] << 8;
        } else if (raw) {
            size_t skip = n >= 3 && raw[0] == 0xEF && raw[1] == 0xBB && raw[2] == 0xBF ? 3 : 0;
            len = u8to16(raw + skip, n - skip, NULL, 0);
            if ((text = malloc((len + 1) * 2))) u8to16(raw + skip, n - skip, text, len);
        }
        free(raw);
    }
    if (f) fclose(f);
    free(path);
    /* Walk the lines: "[name]" starts a section, "name = value" inside the wanted one is a key. */
    int in = 0;
    for (size_t i = 0; text && i < len;) {
        size_t e = i;
        while (e < len && text[e] != '\n') e++;
        size_t a = i, b = e;
        i = e + 1;
        while (a < b && blank(text[a])) a++;
        while (b > a && blank(text[b - 1])) b--;
        if (a < b && text[a] == '[') {
            size_t c = a + 1;
            while (c < b && text[c] != ']') c++;
            size_t s = a + 1, t = c;
            while (s < t && blank(text[s])) s++;
            while (t > s && blank(text[t - 1])) t--;
            in = c < b && same(text + s, t - s, section);
            continue;
        }
        if (!in) continue;
        size_t q = a;
        while (q < b && text[q] != '=') q++;
        if (q == b) continue;
        size_t k = q;
        while (k > a && blank(text[k - 1])) k--;
        if (!same(text + a, k - a, key)) continue;
        for (q++; q < b && blank(text[q]); q++) ;
        val = text + q;
        vlen = b - q;
        break;
    }
    uint32_t copied = 0;
    if (buf && size > 0) {
        copied = vlen < size - 1 ? (uint32_t)vlen : size - 1;
        memcpy(buf, val, copied * 2);
        buf[copied] = 0;
    }
    free(text);
    return copied;
}
