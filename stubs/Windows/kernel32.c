/*
 * Stand-in for kernel32.dll's GetLongPathNameW, which AppPaths calls through
 * [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]. Built with gcc only when the build does
 * not run on Windows (see Windows.targets), as libkernel32.dll.so, the name the .NET runtime tries
 * for "kernel32.dll" on Linux; a Windows build uses the real kernel32.
 * Linux has no 8.3 short names, so the long name of an existing path is the path as given:
 * it is copied into the buffer and its length in UTF-16 units returned (without the terminator).
 * A path that does not exist gives 0 (errno tells why); a buffer too small gives the size needed,
 * terminator included, as the Windows API does. Strings are UTF-16 (CharSet.Unicode); the path is
 * turned into UTF-8 for lstat, a lone surrogate becoming U+FFFD as .NET does.
 */
#include <errno.h>
#include <stdint.h>
#include <stdlib.h>
#include <sys/stat.h>
#include <uchar.h>

static char *utf16_to_utf8(const char16_t *text, uint32_t length)
{
    char *out = malloc((size_t)length * 3 + 1), *p = out;
    if (!out) return NULL;
    for (uint32_t i = 0; i < length; i++) {
        uint32_t c = text[i];
        if (c >= 0xD800 && c <= 0xDBFF && i + 1 < length && text[i + 1] >= 0xDC00 && text[i + 1] <= 0xDFFF)
            c = 0x10000 + ((c - 0xD800) << 10) + (text[++i] - 0xDC00);
        else if (c >= 0xD800 && c <= 0xDFFF)
            c = 0xFFFD;
        if (c < 0x80) *p++ = (char)c;
        else if (c < 0x800) { *p++ = (char)(0xC0 | c >> 6); *p++ = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) { *p++ = (char)(0xE0 | c >> 12); *p++ = (char)(0x80 | (c >> 6 & 0x3F)); *p++ = (char)(0x80 | (c & 0x3F)); }
        else { *p++ = (char)(0xF0 | c >> 18); *p++ = (char)(0x80 | (c >> 12 & 0x3F)); *p++ = (char)(0x80 | (c >> 6 & 0x3F)); *p++ = (char)(0x80 | (c & 0x3F)); }
    }
    *p = '\0';
    return out;
}

uint32_t GetLongPathNameW(const char16_t *shortPath, char16_t *longPath, uint32_t bufferLength)
{
    if (!shortPath) { errno = EINVAL; return 0; }
    uint32_t length = 0;
    while (shortPath[length]) length++;
    char *path = utf16_to_utf8(shortPath, length);
    if (!path) { errno = ENOMEM; return 0; }
    struct stat info;
    int missing = lstat(path, &info) != 0;
    free(path);
    if (missing) return 0;
    if (!longPath || bufferLength <= length) return length + 1;
    for (uint32_t i = 0; i < length; i++) longPath[i] = shortPath[i];
    longPath[length] = 0;
    return length;
}

/* The runtime may look the entry point up without the W suffix. */
uint32_t GetLongPathName(const char16_t *shortPath, char16_t *longPath, uint32_t bufferLength)
{
    return GetLongPathNameW(shortPath, longPath, bufferLength);
}
