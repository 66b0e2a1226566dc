/*
 * Contract for UDS diagnostic and communication management. DiagnosticSessionControl returns one
 * response object, and SecurityAccess and AccessTimingParameter return arrays. TesterPresent takes
 * a sub-function id. The remaining services are parameterless void calls.
 */
namespace Fenvilia.UDS
{
    public interface IDiagnosticAndCommunicationManagement
    {
        DiagnosticSessionControlResponseData DiagnosticSessionControl(uint SessionType);

        void ECUReset();

        SecurityAccessResponseData[] SecurityAccess(uint subFunctionId, byte[] securityData);

        void CommunicationControl();

        void TesterPresent(uint subFunctionId);

        AccessTimingParameterResponseData[] AccessTimingParameter(uint subFunctionId,
                                                                  byte[] timingParameterRequestRecord);

        void SecuredDataTransmission();

        void ControlDTCSetting();

        void ResponseOnEvent();

        void LinkControl();
    }
}
