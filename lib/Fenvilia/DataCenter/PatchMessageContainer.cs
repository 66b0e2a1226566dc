using System;
using System.Collections.Generic;
using Fenvilia.Logging;
using Fenvilia.DiagnosticsUtilities;

namespace Fenvilia.DataCenter
{
#if PATCHMESSAGECONTAINER_DUPLICATE // built once, from DataCenterGlobal.cs
    struct MessageMatrixItem
    {
        public List<byte> session;
        public List<PatchSms> smsInSession;
    }
#endif


    public class PatchMessageContainer
    {
        private List<MessageMatrixItem> _smsMatrix;
        private object _matrixLocker;
        public event EventHandler<MessageAvailableEventArgs> MessageAvailable;

        public PatchMessageContainer()
        {
            _matrixLocker = new object();
            _smsMatrix = new List<MessageMatrixItem>();
        }

        private void InsertIntoMatrix(PatchSms sms)
        {
            lock (_matrixLocker)
            {
                for (int i = 0; i < _smsMatrix.Count; i++)
                {
                    List<byte> list = new List<byte>(sms.Session);
                    if (Utils.ByteListCompare(_smsMatrix[i].session,list))
                    {
                        _smsMatrix[i].smsInSession.Add(sms);
                        return;
                    }

                }

                MessageMatrixItem item = new MessageMatrixItem();
                item.session = new System.Collections.Generic.List<byte>(16);
                item.session.AddRange(sms.Session);
                item.smsInSession = new System.Collections.Generic.List<PatchSms>();
                item.smsInSession.Add(sms);
                _smsMatrix.Add(item);
            }
        }

        private bool IsMessageMatrixItemComplete(MessageMatrixItem theItem)
        {
            bool found = false;
            bool first = false;
            byte f = 0xFF;
            byte l = 0xFF;

            if (theItem.smsInSession[0].Pid == 0)   /* singleSms --> no need to check */
                return true;

            foreach (PatchSms s in theItem.smsInSession)
            {
                if (s.IsFirst)
                {
                    f = s.SequenceNumber;
                    found = true;
                    break;
                }
            }
            if (!found)
                return false;

            foreach (PatchSms s in theItem.smsInSession)
            {
                if (s.IsMore || s.IsFirst)
                    continue;
                else
                {
                    l = s.SequenceNumber;
                    first = true;
                    break;
                }
            }
            if (!first)
                return false;

            if (l == f + 1)
                return true;

            if (l == 0x00 && f == 0x0F)     /* overflow */
                return true;

            byte next = (byte)(f + 1);
            if (f == 16)
                f = 0;
            if (l < f)  /* overflow */
                l += 16;

            int count = l - f + 1;
            if (theItem.smsInSession.Count == count)
                return true;
            else if (theItem.smsInSession.Count < count)
                return false;
            else if (theItem.smsInSession.Count > count)
                Logger.Write("IsMessageMatrixItemComplete: Error, too many elements !!!", Logging.TraceEventType.Error);


            return false;
        }

        private void SortMartix()
        {
            lock (_matrixLocker)
            {
                foreach (MessageMatrixItem item in _smsMatrix)
                {
                    SortSmsInSession(item.smsInSession);
                }
            }
        }

        private void SortSmsInSession(List<PatchSms> smsListToSort)
        {
            smsListToSort.Sort(CompareSmsBySequence);
        }

        private int CompareSmsBySequence(PatchSms x, PatchSms y)
        {
            if (x.SequenceNumber > y.SequenceNumber)
                return 1;
            if (x.SequenceNumber < y.SequenceNumber)
                return -1;
            else
                return 0;
        }

        public void InsertNewSms(PatchSms sms)
        {
            PatchMessage msg = new PatchMessage();
            InsertIntoMatrix(sms);
            msg = GetAssembledMessage();
            if (msg != null)
            {
                Logger.Write("Message available: " + msg.Command, Logging.TraceEventType.Information);
                if (MessageAvailable != null)
                    MessageAvailable(this, new MessageAvailableEventArgs(msg, msg.IsChecksumCorrect()));
            }
        }

        private PatchMessage GetAssembledMessage()
        {
            PatchMessage assembledMessage;

            if (_smsMatrix.Count == 0)
                return null;

            assembledMessage = new PatchMessage();

            lock (_matrixLocker)
            {
                foreach (MessageMatrixItem item in _smsMatrix)
                {
                    if (IsMessageMatrixItemComplete(item))
                    {
                        assembledMessage = BuildMessage(item);
                        _smsMatrix.Remove(item);
                        break;
                    }
                }
            }

            if (assembledMessage.NumberOfFragments == 0)
                return null;

            return assembledMessage;
        }

        private PatchMessage BuildMessage(MessageMatrixItem item)
        {
            bool raw = true;
            PatchMessage message = new PatchMessage();

            message.NumberOfFragments = (byte)item.smsInSession.Count;
            message.Pid = 0;
            byte seq = GetSequenceNumberFromMatrixItem(item);
            message.SequenceNumber = seq;   /* Single Sms shouldn't have */
            message.Session = item.session.ToArray();
            message.Command = item.smsInSession[0].Command;
            message.Direction = RDTCOMsgDirection.MT;

            for (int i = 0; i < item.smsInSession.Count; i++)
            {
                message.AddData(GetDataFromSequence(seq, item));
                if (item.smsInSession[i].IsChecksumValid() == false)
                    raw = false;
                seq++;
                if (seq == 16)
                    seq = 0;
            }
            message.CreateRawMessageData(raw);

            return message;
        }


        private byte GetSequenceNumberFromMatrixItem(MessageMatrixItem item)
        {
            if (item.smsInSession[0].Pid == 0)
                return item.smsInSession[0].SequenceNumber;

            foreach (PatchSms sms in item.smsInSession)
            {
                if (sms.IsFirst)
                    return sms.SequenceNumber;
            }

            return 0xFF;
        }

        private byte[] GetDataFromSequence(byte seq, MessageMatrixItem item)
        {
            foreach (PatchSms sms in item.smsInSession)
            {
                if (sms.SequenceNumber == seq)
                    return sms.Data;
            }

            return null;
        }

    }
}
