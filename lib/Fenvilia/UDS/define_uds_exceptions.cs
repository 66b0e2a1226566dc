/*
 * Holds the UDS codes the service classes rely on. These are the negative response id 0x7F, the
 * negative response codes a server can return, and the outcome states of a UdsWorker call.
 */
using Fenvilia.Transport;   // IndependentTransportsClient
   
namespace Fenvilia.UDS
{ 
    /// <summary>
    /// All possible Uds Responses 
    /// 0x7F(negative response)
    /// 0x?? (positive response)
    /// </summary>
    public enum UdsResponses
    {
        /// <summary>
        /// A reply whose first byte is 0x7F is negative; a positive reply starts with the request
        /// id plus 0x40.
        /// </summary>
        NegativeResponse = 0x7F
    }

    /// <summary>
    /// The defined negative response codes
    /// </summary>
    public enum UdsExceptions : uint
    {
        // 0x10
        GeneralReject = 0x10,
        ServiceNotSupported = 0x11,
        SubFunctionNotSupported = 0x12,
        IncorrectMessageLengthOrInvalidFormat = 0x13,

        // 0x20
        BusyRepeatRequest = 0x21,
        ConditionsNotCorrect = 0x22,
        RequestSequenceError = 0x24,

        // 0x30
        RequestOutOfRange = 0x31,
        SecurityAccessDenied = 0x33,
        InvalidKey = 0x35,
        ExceedNumberOfAttempts = 0x36,
        RequiredTimeDelayNotExpired = 0x37,
        ExtendedDataLinkSecurity = 0x38,

        // 0x70
        UploadDownloadNotAccepted = 0x70,
        TransferDataSuspended = 0x71,
        GeneralProgrammingFailure = 0x72,
        WrongBlockSequenceCounter = 0x73,

        // 0x78
        ResponsePending = 0x78,
        SubFunctionNotSupportedInActiveSession = 0x7E,
        ServiceNotSupportedInActiveSession = 0x7F

    }


    /// <summary>
    /// Every service method switches on this after ServiceExecute, parsing only Succeeded and
    /// mapping the other two to NoUdsResponseForRequest.
    /// </summary>
    public enum UdsWorkerResponseState
    {
        Succeeded,
        Aborted,
        Nothing
    }

    public enum UdsBehaviour
    {
        None,
        WaitAndRetry,
        Wait
    };
} 
