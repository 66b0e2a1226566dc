/*
 * Contract grouping one ECU's UDS service objects and its transport client, all settable.
 * GenericUdsECU implements it and casts each assigned value to its own concrete base type.
 */
namespace Fenvilia.UDS
{
    public interface IGenericUdsECU
    {
        IDiagnosticAndCommunicationManagement diagnosticAndCommunicationManagement { get; set; }
        IDataTransmission dataTransmission { get; set; }
        IStoredDataTransmission storedDataTransmission { get; set; }
        IInputOutputControl inputOutputControl { get; set; }
        IRemoteActivationOfRoutine remoteActivationOfRoutine { get; set; }
        IUploadDownload uploadDownload { get; set; }
        Transport.IIndependentTransportsClient transportClient { get; set; }
    }
}
