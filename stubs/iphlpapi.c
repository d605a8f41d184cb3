/* Stand-in for Windows' iphlpapi.dll: SendARP answered from the kernel's neighbour table,
   /proc/net/arp. stubs/start builds it into iphlpapi.dll.so, which .NET loads for "iphlpapi.dll"
   through LD_LIBRARY_PATH. */
#include <arpa/inet.h>
#include <stdio.h>
#include <string.h>

#define ERROR_BAD_NET_NAME 67

int SendARP(unsigned int dest, unsigned int src, unsigned char *mac, unsigned int *len)
{
    struct in_addr want = { .s_addr = dest };
    char line[256], ip[64], hw[64];
    unsigned int type, flags, m[6];
    int rc = ERROR_BAD_NET_NAME;
    FILE *arp = fopen("/proc/net/arp", "r");
    (void)src;
    if (!arp) return rc;
    fgets(line, sizeof line, arp); /* the heading */
    while (rc && fgets(line, sizeof line, arp)) {
        /* flag 2 (ATF_COM): the device answered and its address is known */
        if (sscanf(line, "%63s 0x%x 0x%x %63s", ip, &type, &flags, hw) == 4 && (flags & 2) &&
            strcmp(ip, inet_ntoa(want)) == 0 && *len >= 6 &&
            sscanf(hw, "%x:%x:%x:%x:%x:%x", &m[0], &m[1], &m[2], &m[3], &m[4], &m[5]) == 6) {
            for (int i = 0; i < 6; i++) mac[i] = (unsigned char)m[i];
            *len = 6;
            rc = 0;
        }
    }
    fclose(arp);
    return rc;
}
