using System;
using System.Collections.Generic;

namespace Fenvilia.DataCenter
{
    /// <summary>
    /// Enum that holds Clear Reason Codes
    /// </summary>
    public enum ClearReasonCodeEnum : byte
    {
        /// <summary>Unknown</summary>
        Unknown = 0, 
        /// <summary>InitialStatusReadError</summary>
        InitialStatusReadError = 1,
        /// <summary>UnexpectedRebootDuringAuthentication</summary>
        UnexpectedRebootDuringAuthentication = 2,
        /// <summary>UnexpectedRebootDuringAuthenticationNotAborted</summary>
        UnexpectedRebootDuringAuthenticationNotAborted = 3,
        /// <summary>AuthenticationFailed</summary>
        AuthenticationFailed = 4,
        /// <summary>AuthenticationFailedDueToKeyOff</summary>
        AuthenticationFailedDueToKeyOff = 5,
        /// <summary>AuthenticationFailedNotAborted</summary>
        AuthenticationFailedNotAborted = 6,
        /// <summary>AuthenticationNotAbortedDuringDeactivation</summary>
        AuthenticationNotAbortedDuringDeactivation = 7,
        /// <summary>CompanyCardBusy</summary>
        CompanyCardBusy = 8,
        /// <summary>SmsBadFormat</summary>
        SmsBadFormat = 9,
        /// <summary>WrongSequenceNumber</summary>
        WrongSequenceNumber = 10,
        /// <summary>DownloadedDataCorrupted</summary>
        DownloadedDataCorrupted = 11,
        /// <summary>WrongChecksum</summary>
        WrongChecksum = 12,
        /// <summary>WrongSessionId</summary>
        WrongSessionId = 13,
        /// <summary>DownloadFailed</summary>
        DownloadFailed = 14,
        /// <summary>UnexpectedCommand</summary>
        UnexpectedCommand = 15,
        /// <summary>ClearRequested</summary>
        ClearRequested = 16,
        /// <summary>AuthenticationStepTimedOut</summary>
        AuthenticationStepTimedOut = 17,
        /// <summary>UnexpectedRebootDuringDownload</summary>
        UnexpectedRebootDuringDownload = 18,
        /// <summary>NetworkError</summary>
        NetworkError = 19,
        /// <summary>NoError</summary>
        NoError = 200,

        // The names the TachographApplication and the client use for the codes above
        NoClear = NoError,
        _UndefinedError = Unknown,
        DataCorruption = WrongChecksum,
        ChecksumError = WrongChecksum,
        QFVClearError = WrongSequenceNumber,
        SequenceNumberError = WrongSequenceNumber,
        MITClearRequestMissing = UnexpectedCommand,
        NormalEnd = ClearRequested,
        SessionCannotBeFinalised = DownloadFailed,
        IncorrectDriverCardData = DownloadedDataCorrupted,
        KeyRequired = AuthenticationFailedDueToKeyOff,
        CardDownloadingProcessFailed = AuthenticationFailed,
        DriverCardAuthenticationProtocolError = AuthenticationFailed,
        SensorAuthenticationProtocolError = AuthenticationFailedNotAborted,
        AuthentiticationProtocolError = AuthenticationNotAbortedDuringDeactivation,
        MonitorCommunicationLost = NetworkError,
        MitCardDataSavedInTheMonitor = CompanyCardBusy
    }

    /// <summary>
    /// Class that exposes an enum related to the QC message transmission protocol.
    /// </summary>
    public enum RDTCOMsgDirection : byte
    {
        /// <summary>Unknown</summary>
        NotAvailable = 0,
        /// <summary>MO_message</summary>
        MO,
        /// <summary>MT_message</summary>
        MT
    }
 
    /// <summary>
    /// Enum to pick up a instance of the DeviceCall DLL.
    /// </summary>
    public enum DeviceCallModeEnum
    {
        /// <summary>OneWay</summary>
        Oneway = 1,
        /// <summary>Callback</summary>
        Callback,
        /// <summary>Sync</summary>
        Sync,
        /// <summary>Async</summary>
        Async,
        /// <summary>Deferred</summary>
        Deferred,
        /// <summary>Subscribe</summary>
        Subscribe,
        /// <summary>Unsubscribe</summary>
        Unsubscribe,
        /// <summary>Notify</summary>
        Notify
    }

    /// <summary>
    /// Class that exposes an enum related to the QC websphera communication standard.
    /// </summary>
    public enum PriorityEnum
    {
        /// <summary>NonUrgent</summary>
        NonUrgent,
        /// <summary>Normal</summary>
        Normal,
        /// <summary>Urgent</summary>
        Urgent,
        /// <summary>Emergency</summary>
        Emergency
    }

    /// <summary>
    /// Enum that holds all information on the patch command set. There are 3 enums
    /// that need to be correct for the session to be dialogue based, otherwise
    /// this message should be discarded. 1. PID 2. SESSON ID 3. Cmd id 
    /// make sure that the download request list is always the first request for data
    /// made by the vu.
    /// </summary>
    public enum RDTCOCmdEnum : byte
    {
        /// <summary>Call_R (aka Request Start Session)</summary>
        CallR = 0,
        /// <summary>Call_C + Key_C</summary>
        CallC_KeyC = 1,
        /// <summary>Key_R</summary>
        KeyR = 2,
        /// <summary>Authenticated_I</summary>
        AuthenticatedI = 3,
        /// <summary>Authenticated_C (aka Request Authentication)</summary>
        AuthenticatedC = 4,
        /// <summary>Download_I</summary>
        DownloadI = 5,
        /// <summary>Download_C (aka Request Download)</summary>
        DownloadC = 6,
        /// <summary>Clear_R</summary>
        ClearR = 7,
        /// <summary>Clear_C</summary>
        ClearC = 8,
        /// <summary>Clear_I_Bis</summary>
        ClearI_bis = 9,
        /// <summary>Clear_I</summary>
        ClearI = 7,
        /// <summary>Unknown</summary>
        Unknown = 255,

        // The names the TachographApplication uses for the commands above
        Call = CallR,
        SigV = CallC_KeyC,
        Key = KeyR,
        CompleteAuthentication = AuthenticatedI,
        AuthenticatedConfirm = AuthenticatedC,
        ResultDownload = DownloadI,
        DataDownload = DownloadC,
        ExecuteClear = ClearR,
        InvalidateAuthentication = ClearC,
        CInit = ClearI_bis
    };

    /// <summary>
    /// hidden RequestType corresponding to the QC website service
    /// </summary>
    enum RequestTypeEnum : byte
    {
        /// <summary>Answer To Reset</summary>
        Atr = (byte)177,
        /// <summary>Download Request List</summary>
        DownloadRequestList = (byte)178,
        /// <summary>VuToCompanyCardData</summary>
        VuToCompanyCardData = (byte)1,
        /// <summary>Authentication Completed</summary>
        AuthenticationCompleted = (byte)3,
        /// <summary>DataDownload</summary>
        DataDownload = (byte)5,
        /// <summary>Activated</summary>
        Activated = (byte)22,
        /// <summary>Deactivated</summary>
        Deactivated = (byte)23,
        /// <summary>Status</summary>
        Status = (byte)24,
        /// <summary>Ack</summary>
        Ack = (byte)8,
        /// <summary>Error</summary>
        Error = (byte)9
    };

    /// <summary>
    /// hidden ResponseType corresponding to the QC website service
    /// </summary>
    enum ResponseTypeEnum : byte
    {
        /// <summary>Answer To Reset</summary>
        Atr = (byte)177,
        /// <summary>Download Request List</summary>
        DownloadRequestList = (byte)178,
        /// <summary>CompanyCardToVuData</summary>
        CompanyCardToVuData = (byte)2,
        Interruption = (byte)104,
        /// <summary>Download</summary>
        Download = (byte)4,
        /// <summary>DownloadedAck</summary>
        DownloadedAck = (byte)6,
        /// <summary>Ack</summary>
        Ack = (byte)8,
        /// <summary>Error</summary>
        Error = (byte)7,
        /// <summary>Clear.R</summary>
        Clear = (byte)7,
        /// <summary>Authentication Completed (Key.R)</summary>
        AuthenticationCompleted = (byte)4
    };
	
    /// <summary>
    /// Enum RequestTypeQCName corresponding to the command set of the Quartz Croxy.
    /// </summary>
	enum RequestTypeQCName : byte
    {
        Call_C_Key_C = 1, 
        Authenticated_I = 3, 
        Download_I = 5, 
        Clear_C = 8, 
        Clear_I = 7, //not in croxy
        Clear_I_bis = 9 
    };

    /// <summary>
    /// Enum ResponseTypeQCName corresponding to the command set of the Quartz Croxy.
    /// </summary>
    enum ResponseTypeQCName : byte
    {
        Call_R, 
        Key_R = 2, 
        Authenticated_C=4, 
        Download_C=6, 
        Clear_R=7, 
        Clear_C=8, 
        Clear_R_bis=9 
    };

    /// <summary>
    /// A struct holding information related to the message matrix.
    /// </summary>
    public struct MessageMatrixItem
    {
        public bool messageComplete;
        public List<byte> session;
        public List<PatchSms> smsInSession;
    };
  }
