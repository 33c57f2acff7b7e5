/* Stand-in for the Windows clock API (kernel32's SetSystemTime), which this machine lacks.
   It never touches the real clock: it prints the UTC time it was asked to set and reports success.
   Build: gcc -shared -fPIC -o stubs/libkernel32.so stubs/kernel32.c; found through LD_LIBRARY_PATH. */
#include <stdio.h>

typedef struct
{
    unsigned short wYear, wMonth, wDayOfWeek, wDay, wHour, wMinute, wSecond, wMilliseconds;
} SYSTEMTIME;

int SetSystemTime(const SYSTEMTIME *time)
{
    printf("SetSystemTime %04u-%02u-%02u %02u:%02u:%02u.%03u\n", time->wYear, time->wMonth, time->wDay,
           time->wHour, time->wMinute, time->wSecond, time->wMilliseconds);
    fflush(stdout);
    return 1;
}
