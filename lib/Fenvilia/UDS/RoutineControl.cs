namespace Fenvilia.UDS
{
    /// <summary>
    /// Routine Control subFunction values
    /// </summary>
    public enum RoutineControlTypeEnum : short
    {
        StartRoutine          = 0x1,
        StopRoutine           = 0x2,
        RequestRoutineResults = 0x3,
        startRoutine          = StartRoutine
    }
}
