/*
 * Data-only classes carrying an authentication step's status and data, a card's answer to reset,
 * downloaded data tagged by transfer type, and callbacks for following a download.
 */
using System;
using System.Collections.Generic;
using System.Threading;


namespace Fenvilia.DTCO
{
    public class AuthenticationStepInfo
    {
        public AuthenticationStatus status;
        public byte[] requiredAuthenticationData;
    }

    public class CardAnswerToReset
    {
        public byte[] atr;
    }

    public class DownloadData
    {
        public TransferDataType type;
        public byte[] rawData;
    }

    public class DownloadInfo
    {
        public DownloadResponse status;
        public List<DownloadData> data;
    }

    public class DownloadState
    {
        /// <summary>
        /// WaitCallback delegates each take one object argument.
        /// </summary>
        public WaitCallback UpdateCallback;
        public WaitCallback FinishedCallback;
    }

    public class CalendarDay
    {
       public DataInputType _DataInputType;
       public DateTime _CalendarDateTime;
    }

}
