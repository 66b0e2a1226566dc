/*
 * Three states, with NOT_DETECTED as the zero default, distinct from NOT_PRESENT.
 */
namespace POTRApp
{
	public enum hDTCODetectionValue
	{
		NOT_DETECTED = 0,
		PRESENT = 1,
		NOT_PRESENT = 2
	}
}
