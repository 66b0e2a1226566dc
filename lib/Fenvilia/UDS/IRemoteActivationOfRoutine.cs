/*
 * Routine control contract: a control type, routine id and option bytes go in, and results come
 * out that echo the type and id with status bytes.
 */
namespace Fenvilia.UDS
{
    public struct RoutineControlResponseData
    {
        public RoutineControlTypeEnum routineControlType;
        public uint routineId;
        public byte[] routineStatusRecord;
    }

    public interface IRemoteActivationOfRoutine
    {
        RoutineControlResponseData[] RoutineControl(RoutineControlTypeEnum subFunctionId, uint routineId, byte[] routineControlOptionRecord);
    }
}
