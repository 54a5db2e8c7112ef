/*
 * Stand-in for kernel32.dll, which Linux does not have: the three functions that
 * src/ECDevicesUtil.cs calls (GetSystemInfo, LocalAlloc, LocalFree), read from this machine.
 * The build compiles it with gcc into kernel32.dll.so beside the program.
 */
#define _GNU_SOURCE
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <stdint.h>
#include <unistd.h>
#include <sys/mman.h>

#ifndef MAP_FIXED_NOREPLACE
#define MAP_FIXED_NOREPLACE 0x100000
#endif

/* SYSTEM_INFO as ECDevicesUtil.cs declares it: eight 32-bit fields, then two 16-bit ones. */
typedef struct
{
	uint32_t dwOemId;
	uint32_t dwPageSize;
	uint32_t lpMinimumApplicationAddress;
	uint32_t lpMaximumApplicationAddress;
	uint32_t dwActiveProcessorMask;
	uint32_t dwNumberOfProcessors;
	uint32_t dwProcessorType;
	uint32_t dwAllocationGranularity;
	uint16_t wProcessorLevel;
	uint16_t wProcessorRevision;
} SYSTEM_INFO;

/* The value of the first /proc/cpuinfo line whose key is exactly the given one, else 0. */
static unsigned long cpuinfo(const char *key)
{
	char line[512];
	unsigned long value = 0;
	size_t len = strlen(key);
	FILE *f = fopen("/proc/cpuinfo", "r");
	if(f == NULL)
	{
		return 0;
	}
	while(fgets(line, sizeof line, f) != NULL)
	{
		char *colon = strchr(line, ':');
		if(colon != NULL && strncmp(line, key, len) == 0 && strspn(line + len, " \t") == (size_t)(colon - line - len))
		{
			value = strtoul(colon + 1, NULL, 0);
			break;
		}
	}
	fclose(f);
	return value;
}

void GetSystemInfo(SYSTEM_INFO *info)
{
	long cpus = sysconf(_SC_NPROCESSORS_ONLN);
	memset(info, 0, sizeof *info);
	info->dwPageSize = (uint32_t)sysconf(_SC_PAGESIZE);
	info->lpMinimumApplicationAddress = 0x10000;
	info->lpMaximumApplicationAddress = 0x7FFEFFFF;
	info->dwNumberOfProcessors = (uint32_t)cpus;
	info->dwActiveProcessorMask = cpus >= 32 ? 0xFFFFFFFF : (1u << cpus) - 1;
	info->dwAllocationGranularity = 0x10000;
#if defined(__x86_64__) || defined(__i386__)
	info->dwOemId = 9; /* PROCESSOR_ARCHITECTURE_AMD64 */
	info->dwProcessorType = 8664;
	info->wProcessorLevel = (uint16_t)cpuinfo("cpu family");
	info->wProcessorRevision = (uint16_t)(cpuinfo("model") << 8 | cpuinfo("stepping"));
#else
	info->dwOemId = 12; /* PROCESSOR_ARCHITECTURE_ARM64 */
	info->dwProcessorType = (uint32_t)cpuinfo("CPU part");
	info->wProcessorLevel = (uint16_t)cpuinfo("CPU architecture");
	info->wProcessorRevision = (uint16_t)(cpuinfo("CPU variant") << 8 | cpuinfo("CPU revision"));
#endif
}

/*
 * Zero-filled memory below 2 GiB, as the 32-bit caller narrows pointers to int. The block's
 * length is kept in a 16-byte header before it.
 */
void *LocalAlloc(uint32_t flags, uint32_t bytes)
{
	size_t page = (size_t)sysconf(_SC_PAGESIZE);
	size_t len = ((size_t)bytes + 16 + page - 1) / page * page;
	uintptr_t at;
	(void)flags;
	for(at = 0x10000000; at + len < 0x80000000u; at += 0x100000)
	{
		void *p = mmap((void *)at, len, PROT_READ | PROT_WRITE,
			MAP_PRIVATE | MAP_ANONYMOUS | MAP_FIXED_NOREPLACE, -1, 0);
		if(p == (void *)at)
		{
			*(size_t *)p = len;
			return (char *)p + 16;
		}
		if(p != MAP_FAILED)
		{
			munmap(p, len);
		}
	}
	return NULL;
}

/* Returns NULL on success, the block itself when it cannot be released. */
void *LocalFree(void *mem)
{
	char *p;
	if(mem == NULL)
	{
		return NULL;
	}
	p = (char *)mem - 16;
	return munmap(p, *(size_t *)p) == 0 ? NULL : mem;
}
