/* Stand-in for the kernel32 and user32 calls that src/MemReader.cs makes, for running it off
   Windows. Windows are the X display's top-level windows, found by WM_NAME, with the process id
   in _NET_WM_PID; processes and their memory are read through /proc. A process handle and a
   snapshot handle are the process id itself, so CloseHandle has nothing to close. The last error
   is errno, where .NET looks for it off Windows when an import sets SetLastError. */
#include <X11/Xlib.h>
#include <X11/Xatom.h>
#include <errno.h>
#include <fcntl.h>
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <unistd.h>

#define ERROR_ACCESS_DENIED 5
#define ERROR_INVALID_HANDLE 6
#define ERROR_BAD_LENGTH 24
#define ERROR_INVALID_PARAMETER 87
#define ERROR_PARTIAL_COPY 299

/* MODULEENTRY32 as MemReader marshals it on Linux: CharSet.Auto gives 1-byte chars. */
typedef struct
{
    uint32_t dwSize;
    uint32_t th32ModuleID;
    uint32_t th32ProcessID;
    uint32_t GlblcntUsage;
    uint32_t ProccntUsage;
    uint8_t *modBaseAddr;
    uint32_t modBaseSize;
    void *hModule;
    char szModule[256];
    char szExePath[260];
} MODULEENTRY32;

static int ignore_error(Display *display, XErrorEvent *error)
{
    return 0;
}

static Display *open_display(void)
{
    XSetErrorHandler(ignore_error);
    return XOpenDisplay(NULL);
}

uint32_t GetLastError(void)
{
    return errno;
}

int CloseHandle(intptr_t handle)
{
    return handle != 0;
}

/* lpClassName is not matched: MemReader passes null, which matches any class. */
intptr_t FindWindow(const char *lpClassName, const char *lpWindowName)
{
    Display *display = open_display();
    Window root, parent, *children = NULL, found = 0;
    unsigned int count = 0;
    if (display == NULL)
        return 0;
    XQueryTree(display, DefaultRootWindow(display), &root, &parent, &children, &count);
    for (unsigned int i = 0; i < count && found == 0; i++)
    {
        char *name = NULL;
        if (XFetchName(display, children[i], &name) && (lpWindowName == NULL || strcmp(name, lpWindowName) == 0))
            found = children[i];
        if (name != NULL)
            XFree(name);
    }
    if (children != NULL)
        XFree(children);
    XCloseDisplay(display);
    return (intptr_t)found;
}

/* Returns the process id as the thread id: the main thread's id equals it on Linux. */
int GetWindowThreadProcessId(intptr_t hwnd, uint32_t *ID)
{
    Display *display = open_display();
    Atom type;
    int format;
    unsigned long count = 0, after;
    unsigned char *data = NULL;
    *ID = 0;
    if (display == NULL)
        return 0;
    if (XGetWindowProperty(display, (Window)hwnd, XInternAtom(display, "_NET_WM_PID", False), 0, 1, False,
            XA_CARDINAL, &type, &format, &count, &after, &data) == Success && count == 1)
        *ID = (uint32_t)*(unsigned long *)data;
    if (data != NULL)
        XFree(data);
    XCloseDisplay(display);
    return (int)*ID;
}

static int open_memory(intptr_t hProcess, int flags)
{
    char path[64];
    snprintf(path, sizeof path, "/proc/%ld/mem", (long)hProcess);
    return open(path, flags);
}

intptr_t OpenProcess(int dwDesiredAccess, int bInheritHandle, uint32_t dwProcessId)
{
    int fd = open_memory(dwProcessId, O_RDWR);
    if (fd < 0)
    {
        errno = errno == ENOENT ? ERROR_INVALID_PARAMETER : ERROR_ACCESS_DENIED;
        return 0;
    }
    close(fd);
    return dwProcessId;
}

intptr_t CreateToolhelp32Snapshot(uint32_t dwFlags, uint32_t th32ProcessID)
{
    char path[64];
    snprintf(path, sizeof path, "/proc/%u/maps", th32ProcessID);
    if (access(path, R_OK) != 0)
    {
        errno = errno == ENOENT ? ERROR_INVALID_PARAMETER : ERROR_ACCESS_DENIED;
        return -1;
    }
    return th32ProcessID;
}

/* The main module spans the mappings in /proc/PID/maps of the file that /proc/PID/exe names. */
int Module32First(intptr_t hSnapshot, MODULEENTRY32 *lpme)
{
    char path[64], exe[4096], line[4096 + 128];
    unsigned long start, end, base = 0, top = 0;
    int name;
    ssize_t length;
    FILE *maps;
    if (lpme->dwSize < sizeof *lpme)
    {
        errno = ERROR_BAD_LENGTH;
        return 0;
    }
    snprintf(path, sizeof path, "/proc/%ld/exe", (long)hSnapshot);
    length = readlink(path, exe, sizeof exe - 1);
    snprintf(path, sizeof path, "/proc/%ld/maps", (long)hSnapshot);
    if (length < 0 || (maps = fopen(path, "r")) == NULL)
    {
        errno = ERROR_ACCESS_DENIED;
        return 0;
    }
    exe[length] = '\0';
    while (fgets(line, sizeof line, maps) != NULL)
    {
        line[strcspn(line, "\n")] = '\0';
        if (sscanf(line, "%lx-%lx %*s %*s %*s %*s %n", &start, &end, &name) < 2 || strcmp(line + name, exe) != 0)
            continue;
        if (base == 0)
            base = start;
        top = end;
    }
    fclose(maps);
    if (base == 0)
    {
        errno = ERROR_INVALID_PARAMETER;
        return 0;
    }
    lpme->modBaseAddr = (uint8_t *)base;
    lpme->modBaseSize = (uint32_t)(top - base);
    lpme->th32ProcessID = (uint32_t)hSnapshot;
    snprintf(lpme->szExePath, sizeof lpme->szExePath, "%.259s", exe);
    snprintf(lpme->szModule, sizeof lpme->szModule, "%s", strrchr(exe, '/') + 1);
    return 1;
}

/* Reads or writes nSize bytes at lpBaseAddress through /proc/PID/mem; fails with
   ERROR_PARTIAL_COPY unless every byte was done. */
static int copy_memory(intptr_t hProcess, uint64_t lpBaseAddress, void *lpBuffer, int nSize, int *lpNumberOfBytes, int write)
{
    int fd = open_memory(hProcess, write ? O_WRONLY : O_RDONLY);
    ssize_t done;
    if (fd < 0)
    {
        *lpNumberOfBytes = 0;
        errno = ERROR_INVALID_HANDLE;
        return 0;
    }
    done = write ? pwrite(fd, lpBuffer, nSize, (off_t)lpBaseAddress) : pread(fd, lpBuffer, nSize, (off_t)lpBaseAddress);
    close(fd);
    *lpNumberOfBytes = done < 0 ? 0 : (int)done;
    if (done != nSize)
    {
        errno = ERROR_PARTIAL_COPY;
        return 0;
    }
    return 1;
}

int ReadProcessMemory(intptr_t hProcess, uint64_t lpBaseAddress, void *lpBuffer, int nSize, int *lpNumberOfBytesRead)
{
    return copy_memory(hProcess, lpBaseAddress, lpBuffer, nSize, lpNumberOfBytesRead, 0);
}

int WriteProcessMemory(intptr_t hProcess, uint64_t lpBaseAddress, void *lpBuffer, int nSize, int *lpNumberOfBytesWritten)
{
    return copy_memory(hProcess, lpBaseAddress, lpBuffer, nSize, lpNumberOfBytesWritten, 1);
}
