/*
 * Stand-in for the three kernel32 calls CyvetiaOcr makes, for Mono on Linux, which loads this file
 * as libkernel32.so from beside the program. LoadLibraryEx opens a library with dlopen after
 * turning '\' into '/', GetProcAddress is dlsym, and GetShortPathName returns 0, as this host has
 * no short names. Paths arrive as UTF-16, as CharSet.Unicode marshals them.
 */
#include <dlfcn.h>
#include <stdint.h>
#include <stdlib.h>

void *LoadLibraryEx(const uint16_t *path, void *file, unsigned flags) {
    char name[4096];
    size_t n = 0;
    for (; path[n] && n < sizeof name - 1; n++) name[n] = path[n] == '\\' ? '/' : (char)path[n];
    name[n] = 0;
    return dlopen(name, RTLD_NOW | RTLD_GLOBAL);
}

void *GetProcAddress(void *module, const char *name) { return dlsym(module, name); }

unsigned GetShortPathName(const uint16_t *path, uint16_t *output, unsigned size) { return 0; }
