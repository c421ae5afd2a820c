/* Stand-in for the kernel32.dll calls that the host makes, built as libkernel32.so for Linux,
 * where there is no Windows API. It does each call with Linux's own means: the DLL directory is
 * kept in this library, LoadLibrary/GetProcAddress are dlopen/dlsym, a process handle is the
 * process id of a process found in /proc, and the last error is errno. Strings come as the host
 * marshals them under Mono: UTF-8 where the import has no CharSet, UTF-16 where it is Unicode. */
#include <dlfcn.h>
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <unistd.h>
#include "../utf16.h"

typedef int32_t BOOL;

static char s_dll_directory[4096];

BOOL SetDllDirectory(const char *path)
{
    snprintf(s_dll_directory, sizeof s_dll_directory, "%s", path ? path : "");
    return 1;
}

uint32_t GetDllDirectory(uint32_t length, wchar16 *buffer)
{
    size_t needed = utf8_to_utf16(s_dll_directory, NULL, 0);
    if (!buffer || length <= needed)
        return (uint32_t)needed + 1;
    return (uint32_t)utf8_to_utf16(s_dll_directory, buffer, length);
}

void *LoadLibrary(const wchar16 *file_name)
{
    char *path = utf16_to_utf8(file_name);
    void *module = NULL;
    if (path) {
        module = dlopen(path, RTLD_NOW);
        if (!module) {
            fprintf(stderr, "LoadLibrary: %s\n", dlerror());
            errno = ENOENT;
        }
    }
    free(path);
    return module;
}

void *GetProcAddress(void *module, const char *name)
{
    void *address = module ? dlsym(module, name) : NULL;
    if (!address)
        errno = ENOENT;
    return address;
}

void *OpenProcess(int32_t desired_access, BOOL inherit, int32_t process_id)
{
    char proc[64];
    (void)desired_access;
    (void)inherit;
    snprintf(proc, sizeof proc, "/proc/%d", process_id);
    if (process_id <= 0 || access(proc, F_OK) != 0) {
        errno = ESRCH;
        return NULL;
    }
    return (void *)(intptr_t)process_id;
}

BOOL CloseHandle(void *handle)
{
    (void)handle;
    return 1;
}

uint32_t GetLastError(void)
{
    return (uint32_t)errno;
}
