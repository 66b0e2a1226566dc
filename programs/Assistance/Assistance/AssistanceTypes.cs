using System;

namespace Assistance
{
    public enum States
    {
        None,
        Idle,
        Start,
        CheckForGPRS,
        SendDataGPRS,
        SendDataSMS,
        SendRequestGPRS,
        WaitDossier,
        WaitForSMSEstimatedTime,
        Error,
        End
    }

    public enum ErrorCode
    {
        OK,
        FAILURE,
        FAILURE_TIMEOUT,
        FAILURE_CRM,
        NO_TEL
    }

    public enum SuccessCode
    {
        SUCCESS_NEW,
        SUCCESS_UPDATE
    }

    public delegate void StatusChangedEventHandler(States PreviousStatus, States ActualStatus);
    public delegate void ETAreceivedEventHandler(DateTime EstimatedTimeOfArrival, bool DossierKnown);
    public delegate void DossierClosedReceivedEventHandler(string Dossier);
    public delegate void RecallInvokedEventHandler(string Dossier);
}
