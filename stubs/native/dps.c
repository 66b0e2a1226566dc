/* Stand-in for dps.dll (device provisioning store): the device ids from the environment (DESIGN.md §4d). */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

/* Fills the caller's 128 bytes: 0..15 DEVICE_ID (text, zero-padded), 16..31 DEVICE_PASSWORD (32 hex digits). */
int DPS_GetDeviceIDs(uint8_t *ids)
{
	const char *id = getenv("DEVICE_ID"), *pw = getenv("DEVICE_PASSWORD");
	int i;
	if (!id) id = "0000000001";
	if (!pw) pw = "000102030405060708090A0B0C0D0E0F";
	memset(ids, 0, 128);
	strncpy((char *)ids, id, 16);
	for (i = 0; i < 16 && pw[2 * i] && pw[2 * i + 1]; i++) {
		char hex[3] = { pw[2 * i], pw[2 * i + 1], 0 };
		ids[16 + i] = (uint8_t)strtoul(hex, NULL, 16);
	}
	return 1;
}
