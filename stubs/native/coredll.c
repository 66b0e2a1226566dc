/* Stand-in for coredll.dll (Windows CE kernel): SetSystemTime prints the time asked for and leaves the host clock alone;
   GlobalMemoryStatus and GetDiskFreeSpaceExW answer from the host (sysinfo, statvfs of the path with '\' as '/'). */
#include <stdio.h>
#include <stdint.h>
#include <sys/sysinfo.h>
#include <sys/statvfs.h>

typedef struct { short year, month, dayOfWeek, day, hour, minute, second, milliseconds; } SYSTEMTIME;
typedef struct { uint32_t dwLength, dwMemoryLoad, dwTotalPhys, dwAvailPhys, dwTotalPageFile, dwAvailPageFile, dwTotalVirtual, dwAvailVirtual; } MEMORYSTATUS;

int SetSystemTime(const SYSTEMTIME *t)
{
	dprintf(1, "system-time: %04d-%02d-%02d %02d:%02d:%02d\n", t->year, t->month, t->day, t->hour, t->minute, t->second);
	return 1;
}

static uint32_t clip(unsigned long long v) { return v > 0xFFFFFFFFull ? 0xFFFFFFFFu : (uint32_t)v; }

void GlobalMemoryStatus(MEMORYSTATUS *m)
{
	struct sysinfo s;
	if (sysinfo(&s) != 0) return;
	unsigned long long total = (unsigned long long)s.totalram * s.mem_unit, avail = (unsigned long long)s.freeram * s.mem_unit;
	m->dwMemoryLoad = total ? (uint32_t)(100 - avail * 100 / total) : 0;
	m->dwTotalPhys = clip(total);
	m->dwAvailPhys = clip(avail);
	m->dwTotalPageFile = clip((unsigned long long)s.totalswap * s.mem_unit);
	m->dwAvailPageFile = clip((unsigned long long)s.freeswap * s.mem_unit);
	m->dwTotalVirtual = m->dwTotalPhys;
	m->dwAvailVirtual = m->dwAvailPhys;
}

int GetDiskFreeSpaceExW(const uint16_t *dir, uint64_t *freeToCaller, uint64_t *total, uint64_t *totalFree)
{
	char path[1024];
	int i = 0;
	for (; dir && dir[i] && i < (int)sizeof path - 1; i++) path[i] = dir[i] == '\\' ? '/' : (char)dir[i];
	path[i] = 0;
	struct statvfs v;
	if (statvfs(i ? path : "/", &v) != 0) return 0;
	*freeToCaller = (uint64_t)v.f_bavail * v.f_frsize;
	*total = (uint64_t)v.f_blocks * v.f_frsize;
	*totalFree = (uint64_t)v.f_bfree * v.f_frsize;
	return 1;
}
