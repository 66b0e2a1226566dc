namespace POTRApp
{
	public enum hDateTimeSource
	{
		NOT_VALID = 0,
		NETWORK = 1,
		CONV_CENTER = 2,
        GPS = 3,
		UNKNOWN = 0
	}
}
