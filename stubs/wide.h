/* UTF-16 (uint16_t) and UTF-8 conversions shared by the stand-ins. */
#include <stdint.h>
#include <stdlib.h>

/* UTF-8 to UTF-16 (4-byte sequences become surrogate pairs, bad bytes U+FFFD). Writes at most
 * max units to out (out may be NULL) and returns how many the whole text needs. */
static inline size_t u8to16(const unsigned char *s, size_t len, uint16_t *out, size_t max)
{
    size_t i = 0, n = 0;
    while (i < len) {
        uint32_t c = s[i++], k;
        if (c < 0x80) k = 0;
        else if (c < 0xC0) { k = 0; c = 0xFFFD; }
        else if (c < 0xE0) { k = 1; c &= 0x1F; }
        else if (c < 0xF0) { k = 2; c &= 0x0F; }
        else if (c < 0xF8) { k = 3; c &= 0x07; }
        else { k = 0; c = 0xFFFD; }
        while (k--) {
            if (i >= len || (s[i] & 0xC0) != 0x80) { c = 0xFFFD; break; }
            c = c << 6 | (s[i++] & 0x3F);
        }
        if (c > 0x10FFFF || (c >= 0xD800 && c < 0xE000)) c = 0xFFFD;
        if (c >= 0x10000) {
            if (out && n + 1 < max) { out[n] = 0xD800 | (c - 0x10000) >> 10; out[n + 1] = 0xDC00 | (c & 0x3FF); }
            n += 2;
        } else {
            if (out && n < max) out[n] = c;
            n++;
        }
    }
    return n;
}

/* NUL-terminated UTF-16 to a malloc'd UTF-8 C string. */
static inline char *u16to8(const uint16_t *w)
{
    size_t n = 0;
    while (w[n]) n++;
    char *s = malloc(n * 3 + 1), *p = s;
    if (!s) return NULL;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = w[i];
        if (c >= 0xD800 && c < 0xDC00 && w[i + 1] >= 0xDC00 && w[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (w[++i] - 0xDC00);
        if (c < 0x80) *p++ = c;
        else if (c < 0x800) { *p++ = 0xC0 | c >> 6; *p++ = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { *p++ = 0xE0 | c >> 12; *p++ = 0x80 | (c >> 6 & 0x3F); *p++ = 0x80 | (c & 0x3F); }
        else { *p++ = 0xF0 | c >> 18; *p++ = 0x80 | (c >> 12 & 0x3F); *p++ = 0x80 | (c >> 6 & 0x3F); *p++ = 0x80 | (c & 0x3F); }
    }
    *p = 0;
    return s;
}
