/*
 * GPS fix quality codes, from 0 for UNKNOWN up to 4 for OLD.
 */
namespace POTRApp
{
	public enum hCynomexGpsQUality
	{
		UNKNOWN = 0,
		NONDIFFERENTIALFIX = 1,
		DIFFERENTIALFIX = 2,
		ESTIMATED = 3,
		OLD = 4
	}
}
