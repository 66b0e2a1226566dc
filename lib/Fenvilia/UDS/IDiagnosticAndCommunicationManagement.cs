namespace Fenvilia.UDS
{
    /// <summary>
    /// Session Control subFunction values
    /// </summary>
    public enum SessionControl : short
    {
        /// <summary>
        /// Start communication with ECU - Default = 0x1 
        /// </summary>
        Start = 0x1,
        /// <summary>
        ///  Stop all communications that were matched with
        ///   this ID (to close the current diagnostic session
        ///   without changing ECU status) - Default = 0x10 
        /// </summary>
        Stop = 0x10,
        /// <summary>
        /// Restart the communication, and set TP of this ID
        ///   so that it does not terminate by timeout (to
        ///   watch for and carry out special tests that want to
        ///   avoid data exchange with ECU, but do not want to
        ///   turn off assist during that time) - Default = 0x11 
        /// </summary>
        Restart = 0x11
    }


    /// <summary>
    /// Diagnostic And Communication Management Interface
    /// </summary>
    public interface IDiagnosticAndCommunicationManagement
    {

        /// <summary>
        /// Diagnostic Session Control
        /// </summary>
        DiagnosticSessionControlResponseData DiagnosticSessionControl(uint SessionType);

        /// <summary>
        /// ECU Reset
        /// </summary>
        void ECUReset();

        /// <summary>
        /// Security Access
        /// </summary>
        SecurityAccessResponseData[] SecurityAccess(uint subFunctionId, byte[] securityData);

        /// <summary>
        /// Communication Control
        /// </summary>
        void CommunicationControl();

        /// <summary>
        /// Tester Present
        /// </summary>
        void TesterPresent(uint subFunctionId);

        /// <summary>
        /// Access Timing Parameter
        /// </summary>
        AccessTimingParameterResponseData[] AccessTimingParameter(uint subFunctionId, byte[] timingParameterRequestRecord);


        /// <summary>
        /// Secured Data Transmission
        /// </summary>
        void SecuredDataTransmission();

        /// <summary>
        /// Control DTC Settings
        /// </summary>
        void ControlDTCSetting();

        /// <summary>
        /// Response On Event
        /// </summary>
        void ResponseOnEvent();

        /// <summary>
        /// Link Control
        /// </summary>
        void LinkControl();
    }
}
