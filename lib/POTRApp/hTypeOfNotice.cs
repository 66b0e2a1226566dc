/*
 * Two notice kinds, with ACOUSTIC as the zero default.
 */
namespace POTRApp
{
	public enum hTypeOfNotice
	{
		ACOUSTIC = 0, 
		ANNOUNCED = 1
	}
}
