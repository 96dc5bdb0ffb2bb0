/*
 * Stand-in for the Windows desktop (user32.dll) calls of DorneVik.Native.NativeMethods, built as
 * libuser32.so, which Mono loads for "user32.dll" through LD_LIBRARY_PATH. There are no windows
 * here: the one foreground window belongs to the process whose id is in
 * DORNEVIK_STANDIN_FOREGROUND_PID (no foreground window while it is unset or that process has
 * ended). The window handle is that process id, its title is the process's name, and its
 * rectangle is the whole X screen named by DISPLAY.
 */
#include <dlfcn.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef struct { int32_t left, top, right, bottom; } RECT;

/* A process counts while /proc holds it and it is neither a zombie nor dead. */
static int alive(uintptr_t pid)
{
    char path[64], line[512];
    snprintf(path, sizeof path, "/proc/%lu/stat", (unsigned long)pid);
    FILE *f = fopen(path, "r");
    if (!f) return 0;
    size_t n = fread(line, 1, sizeof line - 1, f);
    fclose(f);
    line[n] = 0;
    char *end = strrchr(line, ')');
    return end && end[1] == ' ' && end[2] != 'Z' && end[2] != 'X';
}

static uintptr_t window_pid(void *hwnd)
{
    uintptr_t pid = (uintptr_t)hwnd;
    return pid && pid <= 0x7fffffff && alive(pid) ? pid : 0;
}

void *GetForegroundWindow(void)
{
    const char *value = getenv("DORNEVIK_STANDIN_FOREGROUND_PID");
    if (!value || !*value) return NULL;
    return (void *)window_pid((void *)(uintptr_t)strtoul(value, NULL, 10));
}

/* On Linux a process's first thread has the process's id. */
uint32_t GetWindowThreadProcessId(void *hwnd, uint32_t *processId)
{
    uint32_t pid = (uint32_t)window_pid(hwnd);
    if (processId) *processId = pid;
    return pid;
}

int32_t GetWindowRect(void *hwnd, RECT *rect)
{
    if (!window_pid(hwnd) || !rect) return 0;
    void *x11 = dlopen("libX11.so.6", RTLD_LAZY);
    if (!x11) return 0;
    void *(*open_display)(const char *) = (void *(*)(const char *))dlsym(x11, "XOpenDisplay");
    int (*default_screen)(void *) = (int (*)(void *))dlsym(x11, "XDefaultScreen");
    int (*width)(void *, int) = (int (*)(void *, int))dlsym(x11, "XDisplayWidth");
    int (*height)(void *, int) = (int (*)(void *, int))dlsym(x11, "XDisplayHeight");
    int (*close_display)(void *) = (int (*)(void *))dlsym(x11, "XCloseDisplay");
    void *display = open_display && default_screen && width && height && close_display ? open_display(NULL) : NULL;
    int ok = display != NULL;
    if (ok)
    {
        int screen = default_screen(display);
        rect->left = 0;
        rect->top = 0;
        rect->right = width(display, screen);
        rect->bottom = height(display, screen);
        close_display(display);
    }
    dlclose(x11);
    return ok;
}

/* The name Mono gives the process: the last part of its first argument, else its kernel name. */
static size_t process_name(uintptr_t pid, char *name, size_t size)
{
    char path[64];
    size_t n = 0;
    snprintf(path, sizeof path, "/proc/%lu/cmdline", (unsigned long)pid);
    FILE *f = fopen(path, "r");
    if (f) { n = fread(name, 1, size - 1, f); fclose(f); }
    name[n] = 0;
    if (!*name)
    {
        snprintf(path, sizeof path, "/proc/%lu/comm", (unsigned long)pid);
        f = fopen(path, "r");
        n = f ? fread(name, 1, size - 1, f) : 0;
        if (f) fclose(f);
        name[n] = 0;
        name[strcspn(name, "\n")] = 0;
    }
    char *base = strrchr(name, '/');
    if (base) memmove(name, base + 1, strlen(base));
    return strlen(name);
}

/* Copies the title as UTF-16, cut to maxCount - 1 characters; returns the characters copied. */
int32_t GetWindowTextW(void *hwnd, uint16_t *text, int32_t maxCount)
{
    if (!text || maxCount <= 0) return 0;
    text[0] = 0;
    uintptr_t pid = window_pid(hwnd);
    if (!pid) return 0;
    char name[4096];
    size_t length = process_name(pid, name, sizeof name);
    int32_t count = 0;
    for (size_t i = 0; i < length && count < maxCount - 1; count++)
    {
        unsigned char c = (unsigned char)name[i];
        int extra = c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        uint32_t point = extra == 2 ? c & 0x0F : extra == 1 ? c & 0x1F : c;
        for (i++; extra-- > 0 && i < length; i++) point = (point << 6) | ((unsigned char)name[i] & 0x3F);
        text[count] = point > 0xFFFF ? 0xFFFD : (uint16_t)point;
    }
    text[count] = 0;
    return count;
}
