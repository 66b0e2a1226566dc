namespace POTRApp
{
    /// <summary>
    /// Time sources as DriverHandling compares them with C3DateTime.DateTimeSource (hDateTimeSource).
    /// </summary>
    public enum enumTimeSource : byte
    {
        NO_SOURCE = (byte)hDateTimeSource.NOT_VALID
    }
}
