/*
 * Stand-in for iphlpapi.dll, which Linux does not have: GetAdaptersInfo, the one function of it
 * that src/ECDevicesUtil.cs calls, listing this machine's network interfaces. The build
 * compiles it with gcc into iphlpapi.dll.so beside the program.
 */
#define _GNU_SOURCE
#include <string.h>
#include <stdint.h>
#include <ifaddrs.h>
#include <sys/socket.h>
#include <linux/if_packet.h>
#include <net/if_arp.h>

#define RECORD_SIZE 640
#define ERROR_BUFFER_OVERFLOW 111
#define ERROR_NO_DATA 232

/* Writes one 32-bit value at the offset of the record. */
static void put32(unsigned char *record, int offset, uint32_t value)
{
	memcpy(record + offset, &value, 4);
}

/*
 * Fills the buffer with one IP_ADAPTER_INFO record of the 32-bit layout per interface, in
 * index order, each Next holding the 32-bit address of the one after it.
 */
int GetAdaptersInfo(unsigned char *buffer, int32_t *size)
{
	struct ifaddrs *list, *it, *entries[256];
	int count = 0, i, j, needed;

	if(getifaddrs(&list) != 0)
	{
		return ERROR_NO_DATA;
	}
	for(it = list; it != NULL && count < 256; it = it->ifa_next)
	{
		if(it->ifa_addr != NULL && it->ifa_addr->sa_family == AF_PACKET)
		{
			entries[count++] = it;
		}
	}
	/* A plain insertion sort by interface index. */
	for(i = 1; i < count; i++)
	{
		for(j = i; j > 0 && ((struct sockaddr_ll *)entries[j - 1]->ifa_addr)->sll_ifindex
			> ((struct sockaddr_ll *)entries[j]->ifa_addr)->sll_ifindex; j--)
		{
			it = entries[j];
			entries[j] = entries[j - 1];
			entries[j - 1] = it;
		}
	}
	needed = count * RECORD_SIZE;
	if(count == 0)
	{
		freeifaddrs(list);
		return ERROR_NO_DATA;
	}
	if(buffer == NULL || *size < needed)
	{
		*size = needed;
		freeifaddrs(list);
		return ERROR_BUFFER_OVERFLOW;
	}
	memset(buffer, 0, needed);
	for(i = 0; i < count; i++)
	{
		unsigned char *record = buffer + i * RECORD_SIZE;
		struct sockaddr_ll *l = (struct sockaddr_ll *)entries[i]->ifa_addr;
		uint32_t length = l->sll_halen > 8 ? 8 : l->sll_halen;
		put32(record, 0, i + 1 < count ? (uint32_t)(uintptr_t)(record + RECORD_SIZE) : 0);
		strncpy((char *)record + 8, entries[i]->ifa_name, 259);
		strncpy((char *)record + 268, entries[i]->ifa_name, 131);
		put32(record, 400, length);
		memcpy(record + 404, l->sll_addr, length);
		put32(record, 412, (uint32_t)l->sll_ifindex);
		put32(record, 416, l->sll_hatype == ARPHRD_ETHER ? 6 : l->sll_hatype == ARPHRD_LOOPBACK ? 24 : 1);
	}
	freeifaddrs(list);
	return 0;
}
