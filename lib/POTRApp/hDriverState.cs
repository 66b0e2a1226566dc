/*
 * Values run RESTING 0, AVAILABLE 1, LOAD_UNLOAD 2, DRIVING 3, NOT_VALID 4.
 */
namespace POTRApp
{
	public enum hDriverState
	{
		NOT_VALID = 4,
		DRIVING = 3,
		RESTING = 0,
		LOAD_UNLOAD = 2,
		AVAILABLE = 1
	}
}
