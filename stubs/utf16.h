/* UTF-16 <-> UTF-8 for the stand-ins in stubs/: the host passes Windows wide strings
 * (CharSet.Unicode, 16-bit units also under Mono) while Linux file names are UTF-8. */
#ifndef STUBS_UTF16_H
#define STUBS_UTF16_H

#include <stdint.h>
#include <stdlib.h>
#include <string.h>

typedef uint16_t wchar16;

/* A malloc'd UTF-8 copy of a NUL-terminated UTF-16 string; NULL for NULL. */
static inline char *utf16_to_utf8(const wchar16 *s)
{
    size_t n = 0, i = 0, o = 0;
    char *out;
    if (!s)
        return NULL;
    while (s[n])
        n++;
    out = malloc(n * 3 + 1);
    if (!out)
        return NULL;
    while (i < n) {
        uint32_t c = s[i++];
        if (c >= 0xD800 && c < 0xDC00 && i < n && s[i] >= 0xDC00 && s[i] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[i++] - 0xDC00);
        if (c < 0x80) {
            out[o++] = (char)c;
        } else if (c < 0x800) {
            out[o++] = (char)(0xC0 | (c >> 6));
            out[o++] = (char)(0x80 | (c & 0x3F));
        } else if (c < 0x10000) {
            out[o++] = (char)(0xE0 | (c >> 12));
            out[o++] = (char)(0x80 | ((c >> 6) & 0x3F));
            out[o++] = (char)(0x80 | (c & 0x3F));
        } else {
            out[o++] = (char)(0xF0 | (c >> 18));
            out[o++] = (char)(0x80 | ((c >> 12) & 0x3F));
            out[o++] = (char)(0x80 | ((c >> 6) & 0x3F));
            out[o++] = (char)(0x80 | (c & 0x3F));
        }
    }
    out[o] = 0;
    return out;
}

/* Writes s as UTF-16 into out (room for cap units, NUL included); answers the units written,
 * NUL not counted. With out NULL it only counts. */
static inline size_t utf8_to_utf16(const char *s, wchar16 *out, size_t cap)
{
    const unsigned char *p = (const unsigned char *)s;
    size_t o = 0;
    while (*p) {
        uint32_t c = *p++;
        if (c >= 0xF0 && p[0] && p[1] && p[2]) {
            c = ((c & 0x07) << 18) | ((p[0] & 0x3F) << 12) | ((p[1] & 0x3F) << 6) | (p[2] & 0x3F);
            p += 3;
        } else if (c >= 0xE0 && p[0] && p[1]) {
            c = ((c & 0x0F) << 12) | ((p[0] & 0x3F) << 6) | (p[1] & 0x3F);
            p += 2;
        } else if (c >= 0xC0 && p[0]) {
            c = ((c & 0x1F) << 6) | (p[0] & 0x3F);
            p += 1;
        }
        if (c >= 0x10000) {
            if (out && o + 2 < cap) {
                out[o] = (wchar16)(0xD800 + ((c - 0x10000) >> 10));
                out[o + 1] = (wchar16)(0xDC00 + ((c - 0x10000) & 0x3FF));
            } else if (out) {
                break;
            }
            o += 2;
        } else {
            if (out && o + 1 < cap)
                out[o] = (wchar16)c;
            else if (out)
                break;
            o += 1;
        }
    }
    if (out && cap)
        out[o] = 0;
    return o;
}

/* A malloc'd UTF-16 copy of a UTF-8 string. */
static inline wchar16 *utf8_to_utf16_dup(const char *s)
{
    size_t n = utf8_to_utf16(s, NULL, 0) + 1;
    wchar16 *out = malloc(n * sizeof(wchar16));
    if (out)
        utf8_to_utf16(s, out, n);
    return out;
}

#endif
