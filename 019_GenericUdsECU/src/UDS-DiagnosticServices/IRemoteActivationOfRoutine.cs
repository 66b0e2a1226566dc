namespace Fenvilia.UDS
{
    public interface IRemoteActivationOfRoutine
    {
        RoutineControlResponseData[] RoutineControl(RoutineControlTypeEnum subFunctionId, uint routineId, byte[] routineControlOptionRecord);
    }
}
