/*
 * Stand-in for kernel32.dll's GetSystemInfo (Win32), which Common.Threading.Util imports as
 * "kernel32" for ThreadPoolMgr; built into libkernel32.so, where Mono finds it. Fills the page
 * size and the processor count from sysconf and zeroes the rest.
 */
#include <stdint.h>
#include <string.h>
#include <unistd.h>

typedef struct
{
    uint16_t wProcessorArchitecture;
    uint16_t wReserved;
    uint32_t dwPageSize;
    void *lpMinimumApplicationAddress;
    void *lpMaximumApplicationAddress;
    uintptr_t dwActiveProcessorMask;
    uint32_t dwNumberOfProcessors;
    uint32_t dwProcessorType;
    uint32_t dwAllocationGranularity;
    uint16_t wProcessorLevel;
    uint16_t wProcessorRevision;
} SYSTEM_INFO;

void GetSystemInfo(SYSTEM_INFO *pInfo)
{
    memset(pInfo, 0, sizeof(*pInfo));
    pInfo->dwPageSize = (uint32_t) sysconf(_SC_PAGESIZE);
    pInfo->dwNumberOfProcessors = (uint32_t) sysconf(_SC_NPROCESSORS_ONLN);
}
