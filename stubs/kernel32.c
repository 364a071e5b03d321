/* Stand-in for the three kernel32.dll functions that src/Pkcs11.cs binds (LoadLibrary,
 * GetProcAddress, FreeLibrary), which Linux has not. Built to libkernel32.so; Mono finds it
 * beside the exe or on LD_LIBRARY_PATH. The work is handed to dlopen, dlsym and dlclose. */
#include <dlfcn.h>
#include <stdint.h>
#include <stdlib.h>

/* Pkcs11.cs binds LoadLibrary with CharSet.Unicode: the path arrives as UTF-16. */
void *LoadLibrary(const uint16_t *ad)
{
    size_t n = 0, i = 0;
    while (ad[n]) n++;
    char *yol = malloc(n * 3 + 1);
    if (!yol) return NULL;
    for (size_t k = 0; k < n; k++) {
        uint32_t c = ad[k];
        if (c >= 0xD800 && c < 0xDC00 && k + 1 < n && ad[k + 1] >= 0xDC00 && ad[k + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (ad[++k] - 0xDC00);
        if (c < 0x80) yol[i++] = (char)c;
        else if (c < 0x800) { yol[i++] = 0xC0 | c >> 6; yol[i++] = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { yol[i++] = 0xE0 | c >> 12; yol[i++] = 0x80 | (c >> 6 & 0x3F); yol[i++] = 0x80 | (c & 0x3F); }
        else { yol[i++] = 0xF0 | c >> 18; yol[i++] = 0x80 | (c >> 12 & 0x3F); yol[i++] = 0x80 | (c >> 6 & 0x3F); yol[i++] = 0x80 | (c & 0x3F); }
    }
    yol[i] = 0;
    void *m = dlopen(yol, RTLD_NOW | RTLD_LOCAL);
    free(yol);
    return m;
}

void *GetProcAddress(void *m, const char *ad)
{
    return dlsym(m, ad);
}

/* Windows' BOOL: nonzero on success. */
int FreeLibrary(void *m)
{
    return dlclose(m) == 0;
}
