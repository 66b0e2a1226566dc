/* Stand-in for ResetPhoneGSM.dll (GSM modem reset): prints gsm-reset and reports success. */
#include <stdio.h>

int ResetNow(void)
{
	dprintf(1, "gsm-reset\n");
	return 1;
}
