/* Stand-in for Build_Info.dll (OS image build information): version and type from IMAGE_VERSION / IMAGE_TYPE. */
#include <stdint.h>
#include <stdlib.h>

int Get_Build_Ver(void)
{
	const char *v = getenv("IMAGE_VERSION");
	return v ? atoi(v) : 8115;
}

/* CharSet.Unicode StringBuilder: UTF-16 units (wchar_t is 4 bytes on Linux); the caller's buffer holds 65 chars. */
unsigned Get_Build_Type(uint16_t *type)
{
	const char *t = getenv("IMAGE_TYPE");
	int i;
	if (!t) t = "RELEASE";
	for (i = 0; i < 64 && t[i]; i++) type[i] = (unsigned char)t[i];
	type[i] = 0;
	return 1;
}
