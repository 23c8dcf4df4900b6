/* Stands in for Windows' kernel32.dll: the process functions that WindowTitle declares, on Linux's
   /proc. A handle is a descriptor of the process's /proc folder, plus one so that it is never zero. */
#include <fcntl.h>
#include <limits.h>
#include <stdio.h>
#include <unistd.h>
#include "utf16.h"

void *OpenProcess(uint32_t access, int inherit, uint32_t pid)
{
    char path[32];
    snprintf(path, sizeof path, "/proc/%u", pid);
    int fd = open(path, O_RDONLY | O_DIRECTORY | O_CLOEXEC);
    return fd < 0 ? NULL : (void *)(intptr_t)(fd + 1);
}

int QueryFullProcessImageNameW(void *process, uint32_t flags, uint16_t *name, int *size)
{
    char path[PATH_MAX];
    ssize_t length = readlinkat((intptr_t)process - 1, "exe", path, sizeof path);
    size_t left = length;
    if (length < 0 || length == sizeof path) return 0;
    *size = convert("UTF-16LE", "UTF-8", path, &left, (char *)name, (*size - 1) * 2) / 2;
    name[*size] = 0;
    return !left;
}

int CloseHandle(void *handle)
{
    return close((intptr_t)handle - 1) == 0;
}
