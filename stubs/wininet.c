/* Stand-in for the one call that NorleTia makes into Windows' wininet.dll, built as
 * libwininet.so for Mono. InternetGetConnectedState reports a LAN connection (flags 0x02)
 * when a network interface other than loopback is up, else 0 with flags 0. */
#include <ifaddrs.h>
#include <net/if.h>

int InternetGetConnectedState(int *flags, int reserved)
{
    struct ifaddrs *list;
    struct ifaddrs *entry;
    int connected = 0;
    (void) reserved;
    if (getifaddrs(&list) == 0)
    {
        for (entry = list; entry != 0; entry = entry->ifa_next)
        {
            if ((entry->ifa_flags & IFF_UP) && !(entry->ifa_flags & IFF_LOOPBACK))
            {
                connected = 1;
                break;
            }
        }
        freeifaddrs(list);
    }
    *flags = connected ? 0x02 : 0;
    return connected;
}
