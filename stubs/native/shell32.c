/*
 * Stand-in for the one Shell32.dll function the container library calls, SHChangeNotify, which
 * tells the Windows shell to refresh its icons after shortcuts are written. There is no Windows
 * shell here, so there is nothing to notify.
 */
#include <stdint.h>

void SHChangeNotify(int32_t eventId, uint32_t flags, const void *item1, const void *item2)
{
    (void)eventId;
    (void)flags;
    (void)item1;
    (void)item2;
}
