/* Stand-in for Windows' kernel32.dll on Linux: only GlobalMemoryStatusEx, which SystemInfo calls
   for the machine's memory, filled from sysinfo(). SystemInfo's disk calls find no entry here and
   return null, as they do without this library. Built by stubs/with-stubs:
   gcc -shared -fPIC -o libkernel32.dll.so kernel32.c; .NET finds it for "kernel32.dll" through
   LD_LIBRARY_PATH. */
#include <stdint.h>
#include <sys/sysinfo.h>

typedef struct {
    uint32_t Length, MemoryLoad;
    uint64_t TotalPhys, AvailPhys, TotalPageFile, AvailPageFile, TotalVirtual, AvailVirtual, AvailExtendedVirtual;
} MemoryStatusEx;

int GlobalMemoryStatusEx(MemoryStatusEx *s)
{
    struct sysinfo i;
    if (s == 0 || sysinfo(&i) != 0) return 0;
    uint64_t unit = i.mem_unit, total = i.totalram * unit, avail = (i.freeram + i.bufferram) * unit;
    s->TotalPhys = total;
    s->AvailPhys = avail;
    s->MemoryLoad = total ? (uint32_t)(100 - avail * 100 / total) : 0;
    /* Commit limit: RAM plus swap, as Windows counts RAM plus the page file. */
    s->TotalPageFile = total + i.totalswap * unit;
    s->AvailPageFile = avail + i.freeswap * unit;
    s->TotalVirtual = s->TotalPageFile;
    s->AvailVirtual = s->AvailPageFile;
    s->AvailExtendedVirtual = 0;
    return 1;
}
