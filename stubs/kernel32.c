/*
 * Stand-in for the two kernel32.dll entry points that CPMXHIDDevice.USdelay calls, for hosts
 * without Windows. Built with gcc into libkernel32.so beside FirmwareUpdate.exe, which maps
 * kernel32.dll to it in FirmwareUpdate.exe.config. The counter is CLOCK_MONOTONIC in nanoseconds.
 */
#include <stdint.h>
#include <time.h>

int16_t QueryPerformanceCounter(int64_t *count)
{
    struct timespec now;
    clock_gettime(CLOCK_MONOTONIC, &now);
    *count = (int64_t)now.tv_sec * 1000000000 + now.tv_nsec;
    return 1;
}

int16_t QueryPerformanceFrequency(int64_t *frequency)
{
    *frequency = 1000000000;
    return 1;
}
