/* Stand-in for advapi32.dll's OpenProcessToken, built as libadvapi32.so for Linux. Mono
 * impersonates by user id (WindowsIdentity.Impersonate takes the token as a uid), so the token
 * answered is the uid that owns the process behind the handle, which kernel32's stand-in makes
 * from the process id. */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <sys/stat.h>

typedef int32_t BOOL;

BOOL OpenProcessToken(void *process, uint32_t access, void **token)
{
    char proc[64];
    struct stat st;
    (void)access;
    snprintf(proc, sizeof proc, "/proc/%d", (int)(intptr_t)process);
    if (!process || stat(proc, &st) != 0) {
        errno = ESRCH;
        return 0;
    }
    *token = (void *)(intptr_t)st.st_uid;
    return 1;
}
