/*
 * Stand-in for the Windows kernel (kernel32) call of DorneVik.Native.NativeMethods, built as
 * libkernel32.so, which Mono loads for "kernel32" through LD_LIBRARY_PATH. GetProcessIoCounters
 * gives the real counters of the process from /proc/<pid>/io: read and write system calls as the
 * operation counts, the bytes they moved as the transfer counts, no "other" I/O.
 *
 * The handle is Process.Handle as Mono 6 hands it out: a pointer to the runtime's handle record
 * { int type, ref, signalled, in_use; mutex; condition; void *specific }, where type 4 is a
 * process and specific points at the process record, which starts with its pid. The Windows
 * pseudo handle -1 is the calling process.
 */
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <sys/types.h>
#include <unistd.h>

typedef struct
{
    uint64_t ReadOperationCount, WriteOperationCount, OtherOperationCount;
    uint64_t ReadTransferCount, WriteTransferCount, OtherTransferCount;
} IO_COUNTERS;

typedef struct
{
    int32_t type, ref, signalled, in_use;
    pthread_mutex_t signal_mutex;
    pthread_cond_t signal_cond;
    void *specific;
} MonoHandle;

enum { MonoProcessHandle = 4 };

int32_t GetProcessIoCounters(void *process, IO_COUNTERS *counters)
{
    const MonoHandle *handle = process;
    pid_t pid;
    if ((intptr_t)process == -1) pid = getpid();
    else if (!handle || handle->type != MonoProcessHandle || !handle->specific) return 0;
    else pid = *(const pid_t *)handle->specific;
    if (!counters) return 0;
    char path[64], key[32];
    unsigned long long value;
    snprintf(path, sizeof path, "/proc/%d/io", (int)pid);
    FILE *f = fopen(path, "r");
    if (!f) return 0;
    memset(counters, 0, sizeof *counters);
    int found = 0;
    while (fscanf(f, "%31[^:]: %llu\n", key, &value) == 2)
    {
        if (!strcmp(key, "syscr")) counters->ReadOperationCount = value;
        else if (!strcmp(key, "syscw")) counters->WriteOperationCount = value;
        else if (!strcmp(key, "rchar")) counters->ReadTransferCount = value;
        else if (!strcmp(key, "wchar")) counters->WriteTransferCount = value;
        else continue;
        found++;
    }
    fclose(f);
    return found == 4;
}
