/* Stand-in for coredll.dll (Windows CE kernel): SetSystemTime prints the time asked for and leaves the host clock alone. */
#include <stdio.h>

typedef struct { short year, month, dayOfWeek, day, hour, minute, second, milliseconds; } SYSTEMTIME;

int SetSystemTime(const SYSTEMTIME *t)
{
	dprintf(1, "system-time: %04d-%02d-%02d %02d:%02d:%02d\n", t->year, t->month, t->day, t->hour, t->minute, t->second);
	return 1;
}
