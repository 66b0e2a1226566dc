/*
 * Contract for UDS data-transmission services; only the two reads by identifier take arguments and
 * return response arrays.
 */
namespace Fenvilia.UDS
{
    public interface IDataTransmission
    {
        ReadDataByIdentifierResponseData[] ReadDataByIdentifier(uint[] dataIdArray);

        void ReadMemoryByAddress();

        ReadScalingDataByIdentifierResponseData[] ReadScalingDataByIdentifier(uint dataId);

        void ReadDataByPeriodicIdentifier();

        void DynamicallyDefineDataIdentifier();

        void WriteDataByIdentifier();

        void WriteMemoryByAddress();
    }
}
