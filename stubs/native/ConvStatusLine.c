/* Stand-in for ConvStatusLine.dll (the status line's envelope icon): prints the icon state. */
#include <stdio.h>

int Conv_Status_Line(void)
{
	dprintf(1, "statusline: envelope on\n");
	return 1;
}

int Clear_Conv_Status_Line(void)
{
	dprintf(1, "statusline: envelope off\n");
	return 1;
}
