/*
 * Stand-in for Windows' IP Helper API (iphlpapi.dll) on Linux: only SendARP. One UDP datagram
 * makes the kernel resolve the address; the answer is read from its neighbour table.
 */
#include <arpa/inet.h>
#include <net/if_arp.h>
#include <stdio.h>
#include <unistd.h>

#define ERROR_BAD_NET_NAME 67

/* 1 when /proc/net/arp has a complete entry for ip, whose hardware address goes to mac. */
static int find_neighbour(unsigned int ip, unsigned char *mac)
{
    char line[256], address[64];
    unsigned int flags;
    struct in_addr entry;
    int found = 0;
    FILE *table = fopen("/proc/net/arp", "r");

    while (table != NULL && !found && fgets(line, sizeof line, table) != NULL)
        found = sscanf(line, "%63s %*s %x %hhx:%hhx:%hhx:%hhx:%hhx:%hhx", address, &flags,
                       &mac[0], &mac[1], &mac[2], &mac[3], &mac[4], &mac[5]) == 8 &&
                (flags & ATF_COM) && inet_aton(address, &entry) && entry.s_addr == ip;
    if (table != NULL)
        fclose(table);
    return found;
}

/* destIp in network byte order; waits about half a second for a device to answer. */
unsigned int SendARP(unsigned int destIp, unsigned int srcIp, void *macAddress, unsigned int *length)
{
    struct sockaddr_in target = { .sin_family = AF_INET, .sin_port = htons(9), .sin_addr.s_addr = destIp };
    int s = socket(AF_INET, SOCK_DGRAM, 0);

    sendto(s, "", 0, 0, (struct sockaddr *)&target, sizeof target);
    close(s);
    for (int attempt = 0; attempt < 10 && *length >= 6; attempt++, usleep(50000))
        if (find_neighbour(destIp, macAddress))
        {
            *length = 6;
            return 0;
        }
    return ERROR_BAD_NET_NAME;
}
