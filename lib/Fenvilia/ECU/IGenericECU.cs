/*
 * Contract exposing an ECU's UDS object plus its name, version and implementation strings.
 */
namespace Fenvilia.ECU
{
    public interface IGenericECU
    {
        UDS.IGenericUdsECU udsECU { get; }

        string GetEcuName();

        string GetEcuVersion();

        string GetEcuImplementation();
    }
}
