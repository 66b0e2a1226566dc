using System;

namespace Fenvilia.UDS 
{

    /// <summary>
    /// Supported UDS ECU operations
    /// </summary>
    // Interface for all UDS Services
    public interface IGenericUdsECU
    {

        /// <summary>
        /// Each property exposes one group of UDS services, and callers reach a service through its
        /// group.
        /// </summary>
        IDiagnosticAndCommunicationManagement diagnosticAndCommunicationManagement { get; }
        IDataTransmission dataTransmission { get; }
        IStoredDataTransmission storedDataTransmission { get; }
        IInputOutputControl inputOutputControl { get; }
        IRemoteActivationOfRoutine remoteActivationOfRoutine { get; }
        IUploadDownload uploadDownload { get; }

        /// <summary>
        /// Tester Present (extracted from the 0x3E Diagnostic and Communication Management service)
        /// </summary>
        void TesterPresentControl(TesterPresentControl controlRequest);


        /// <summary>
        /// Diagnostic Session Control
        /// Model: Diagnostic And Communication Management -> Diagnostic Session Control
        /// </summary>
        Guid DiagnosticSessionControl(SessionControl controlRequest);
        /// <summary>
        /// This overload acts on a session that already has an ID. The one above takes only the
        /// control request.
        /// </summary>
        Guid DiagnosticSessionControl(Guid sessionID, SessionControl controlRequest);
    }
}
