/* Stand-in for the two kernel32.dll calls of EgoTweaks/src/Native.cs, from Linux's own figures.
   Mono reaches it through the dllmap in app.config. */
#include <stdio.h>
#include <stdint.h>
#include <unistd.h>

typedef struct { uint32_t low, high; } FILETIME;

typedef struct {
    uint32_t dwLength, dwMemoryLoad;
    uint64_t ullTotalPhys, ullAvailPhys, ullTotalPageFile, ullAvailPageFile,
             ullTotalVirtual, ullAvailVirtual, ullAvailExtendedVirtual;
} MEMORYSTATUSEX;

static void set_time(FILETIME *t, uint64_t ticks, long hz)
{
    uint64_t v = ticks * (10000000ULL / (uint64_t)hz); /* FILETIME counts 100 ns units */
    t->low = (uint32_t)v;
    t->high = (uint32_t)(v >> 32);
}

/* /proc/stat's first line; as on Windows, kernel time includes idle time. */
int GetSystemTimes(FILETIME *idle, FILETIME *kernel, FILETIME *user)
{
    unsigned long long us = 0, ni = 0, sy = 0, id = 0, io = 0, irq = 0, sirq = 0, st = 0;
    FILE *f = fopen("/proc/stat", "r");
    if (!f) return 0;
    int n = fscanf(f, "cpu %llu %llu %llu %llu %llu %llu %llu %llu", &us, &ni, &sy, &id, &io, &irq, &sirq, &st);
    fclose(f);
    if (n < 4) return 0;
    long hz = sysconf(_SC_CLK_TCK);
    set_time(idle, id + io, hz);
    set_time(kernel, sy + irq + sirq + id + io, hz);
    set_time(user, us + ni + st, hz);
    return 1;
}

/* /proc/meminfo: the total and what is available. */
int GlobalMemoryStatusEx(MEMORYSTATUSEX *m)
{
    char line[256];
    unsigned long long kb, total = 0, avail = 0;
    FILE *f = fopen("/proc/meminfo", "r");
    if (!f) return 0;
    while (fgets(line, sizeof line, f)) {
        if (sscanf(line, "MemTotal: %llu", &kb) == 1) total = kb * 1024;
        else if (sscanf(line, "MemAvailable: %llu", &kb) == 1) avail = kb * 1024;
    }
    fclose(f);
    if (total == 0) return 0;
    m->ullTotalPhys = total;
    m->ullAvailPhys = avail;
    m->dwMemoryLoad = (uint32_t)((total - avail) * 100 / total);
    return 1;
}
