/* Stand-in for Windows' Kernel32 on Linux and Mono: only the two performance counter
   functions that counter_c imports. The counter is CLOCK_MONOTONIC in nanoseconds, so the
   frequency is 1000000000 ticks a second. Both return non-zero on success, like the real ones. */
#include <time.h>

int QueryPerformanceCounter(long long *lpPerformanceCount)
{
    struct timespec ts;
    if (clock_gettime(CLOCK_MONOTONIC, &ts) != 0)
        return 0;
    *lpPerformanceCount = (long long)ts.tv_sec * 1000000000LL + ts.tv_nsec;
    return 1;
}

int QueryPerformanceFrequency(long long *lpFrequency)
{
    *lpFrequency = 1000000000LL;
    return 1;
}
