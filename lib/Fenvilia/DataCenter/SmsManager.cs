/*
 * Receives text messages from an in-process SMS account through a rule that matches texts starting
 * with the destination and source application codes. Each text is parsed into a header and a body,
 * and the body decides what happens. The bodies ACTIVE_YES and ACTIVE_NO set flags and raise the
 * activation or deactivation events. Any other body is base64-decoded into a PatchSms and handed
 * to a PatchMessageContainer, which reassembles fragments and raises MessageAvailable; that event
 * is forwarded here as PatchMessageAvailable. An all-zero active session ID counts as no session.
 */
using Microsoft.Automotive.CommunicationServices;
using Fenvilia.Logging;
using System;
using System.Globalization;
using System.Text;

namespace Fenvilia.DataCenter
{
    public class SmsManager
    {
        #region Data Members

        #region Variables

        /// <summary>
        /// Exact body texts compared in the switch of commandRule_Notify. That comparison is
        /// case-sensitive, even though the rule matches the prefix case-insensitively.
        /// </summary>
        private const string activationString = "ACTIVE_YES";
        private const string deactivationString = "ACTIVE_NO";

        /// <summary>
        /// Character offsets of the text header: two-character destination and source codes, then
        /// one call-mode digit. One-way messages add a 14-character timestamp, a 3-character
        /// version and a 22-character check field, so their body starts at 5+14+3+22 = 44.
        /// </summary>
        private const int dstAppIndex = 0;
        private const int dstAppLength = 2;
        private const int srcAppIndex = 2;
        private const int srcAppLength = 2;
        private const int centerCallModeIndex = 4;
        private const int centerCallModeLength = 1;
        private const int timeStampIndex = 5;
        private const int timeStampLength = 14;
        private const int versionIndex = 19;
        private const int versionLength = 3;
        private const int checkIndex = 22;
        private const int checkLength = 22;
        private const int bodyIndex_ONEWAY = 44;
        /// <summary>
        /// A free-mode message has only the 5-character prefix before its body.
        /// </summary>
        private const int bodyIndex_FREE = 5;
        private const int drlLength = 26;

        private const int overviewMask = 0x1;
        private const int eventsAndFaultsMask = 0x2;
        private const int detailedSpeedMask = 0x4;
        private const int technicalDataMask = 0x8;
        private const int cardDownloadMask = 0x30;
        private const int activitiesDataMask = 0x40;
        private const int additionalDataMask = 0x80;

        /// <summary>
        /// Byte offsets in the decoded binary payload: byte 0 holds the PID in its high nibble and
        /// the sequence number in its low nibble, bytes 1 to 16 hold the session ID, and byte 17
        /// holds the message type.
        /// </summary>
        private const int pidIndex = 0;
        private const int pidMask = 0xF0;
        private const int sequenceNumberIndex = 0;
        private const int sequenceNumberMask = 0xF;
        private const int sessionIdIndex = 1;
        private const int sessionIdLength = 16;
        private const int messageTypeIndex = 17;
        private const int authDataIndex = 18;

        /// <summary>
        /// Values of the single call-mode digit; any other digit ends processing of the message.
        /// </summary>
        private const int centerCallMode_FREE = 0;
        private const int centerCallMode_ONEWAY = 1;

        #endregion

        #region Containers

        /// <summary>
        /// All zero means no session is active, and VerifySessionID then accepts any session ID.
        /// </summary>
        private byte[] _activeSessionID = new byte[sessionIdLength];

        #endregion

        #region SmsStruct

        /// <summary>
        /// Parsed header and body of the latest text message; TimeStamp, Version and Check are
        /// filled only for one-way messages.
        /// </summary>
        internal struct Sms
        {
            public string DstApp;
            public string SrcApp;
            public byte CenterCallMode;
            public DateTime TimeStamp;
            public string Version;
            public byte[] Check;
            public string Body;
        }

        #endregion

        private SmsAccount _embeddedAccount;
        
        #region Events
        
        /// <summary>
        /// Activation SMS received event
        /// </summary>
        public event EventHandler ActivationEvent;

        /// <summary>
        /// Deactivation SMS received event
        /// </summary>
        public event EventHandler DeactivationEvent;

        /// <summary>
        /// Wrong connection or checksum SMS received event
        /// </summary>
        public event EventHandler<ClearEventArgs> WrongChecksumEvent;

        /// <summary>
        /// Whole message from data center available
        /// This event means the patch fmi got a complete message, all fragments are taken in
        /// </summary>
        public event EventHandler<MessageAvailableEventArgs> PatchMessageAvailable;

        #endregion

        #region Flags

        /// <summary>
        /// Set when the activation body arrives; inside this class it is cleared only by the
        /// constructor, so callers reset it through the property.
        /// </summary>
        private bool _activationFlag;

        /// <summary>
        /// Indicates that a valid activation SMS arrived
        /// </summary>
        public bool ActivationFlag
        {
            get { return _activationFlag; }
            set { _activationFlag = value; }
       }

        private bool _deactivationFlag;
        /// <summary>
        /// Indicates that a valid deactivation SMS arrived
        /// </summary>
        public bool DeactivationFlag
        {
            get { return _deactivationFlag; }
            set { _deactivationFlag = value; }
        }

        #endregion

        /// <summary>
        /// Replaced by a new Sms at the start of each handled message, so it holds only the most
        /// recent one.
        /// </summary>
        private Sms _smsMessage;
        private PatchMessageContainer _msgContainter;

        /// <summary>
        /// Offset of the body in the current text, chosen from the call mode: 44 for one-way, 5 for
        /// free.
        /// </summary>
        private int _bodyIndex;
        #endregion

        #region Constructors

        /// <summary>
        /// Constructor
        /// </summary>
        public SmsManager(string dstApp, string srcApp)
        {
            // Registers a rule for texts starting with dstApp followed by srcApp (for example
            // "AABB"), at highest priority and intercepting them. It then starts the account and
            // creates the fragment container. Any exception is rethrown unchanged.
            try
            {
                _embeddedAccount = new SmsAccount(SmsProviderType.InProcess);
                SmsRule commandRule = new SmsRule(dstApp + srcApp, SmsRuleCondition.StartsWith);
                commandRule.Notify += new MessageReceivedEventHandler(commandRule_Notify);
                commandRule.Priority = SmsRulePriority.Highest;
                commandRule.Intercept = InterceptionAction.Yes;
                commandRule.CaseSensitive = false;
                _embeddedAccount.AddRule(commandRule);

                _activationFlag = false;
                _deactivationFlag = false;

                _embeddedAccount.Start();

                _msgContainter = new PatchMessageContainer();
                // Routes completed messages to msgCont_MessageAvailable, which re-raises them as
                // PatchMessageAvailable.
                _msgContainter.MessageAvailable += new EventHandler<MessageAvailableEventArgs>(msgCont_MessageAvailable);
            }
            catch (Exception e)
            {
                throw;
            }
        }

        #endregion

        #region Properties

        /// <summary>
        /// Logs the session ID as 32 hex digits at verbose level, then returns true as soon as any
        /// byte is non-zero.
        /// </summary>
        public bool IsSessionActive
        {
            get
            {
                string str = string.Empty;
                for (int i = 0; i < _activeSessionID.Length; i++)
                {
                    str += _activeSessionID[i].ToString("X2");
                }
                Logger.Write("Session active is: " + str, Logging.TraceEventType.Verbose);

                for (int j = 0; j < _activeSessionID.Length; j++)
                {
                    if (_activeSessionID[j] != 0)
                        return true;
                }
                return false;
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Zeroes every byte in place. Afterwards IsSessionActive returns false and VerifySessionID
        /// accepts any session.
        /// </summary>
        public void ClearActiveSessionID()
        {
            string actual = string.Empty;
            string empty = string.Empty;
            for (int i = 0; i < _activeSessionID.Length; i++)
            {
                actual += _activeSessionID[i].ToString("X2");
                _activeSessionID[i] = 0;
                empty += _activeSessionID[i].ToString("X2");
            }
        }

        /// <summary>
        /// Copies bytes 1 to 16 of the decoded payload as the session ID. With no active session it
        /// returns true for any ID; otherwise only an exact byte-for-byte match passes. The payload
        /// needs at least 17 bytes, or Array.Copy throws.
        /// </summary>
        private bool VerifySessionID(byte[] msgPayload)
        {
            byte[] sessionId = new byte[sessionIdLength];

            Array.Copy(msgPayload, sessionIdIndex, sessionId, 0, sessionIdLength);
            if (IsSessionActive)
            {
                for (int i = 0; i < sessionId.Length; i++)
                {
                    if (sessionId[i] != _activeSessionID[i])
                        return false;
                }
            }
            return true;
        }

        #endregion

        /// <summary>
        /// Handles each intercepted text. Texts under 5 characters, a non-digit or unknown mode, or
        /// an unparsable timestamp end processing with no event. Example: "AABB0ACTIVE_YES" yields
        /// DstApp "AA", SrcApp "BB", mode 0 and body "ACTIVE_YES", so the activation flag is set
        /// and ActivationEvent fires.
        /// </summary>
        private void commandRule_Notify(object sender, MessageReceivedEventArgs e)
        {
            string strMessage = e.Message.Message;
            Logger.Write("Text message received: " + strMessage, Logging.TraceEventType.Verbose);
            if (strMessage.Length >= 5)
            {
                _smsMessage = new Sms();
                _smsMessage.DstApp = strMessage.Substring(dstAppIndex, dstAppLength);
                _smsMessage.SrcApp = strMessage.Substring(srcAppIndex, srcAppLength);
                try
                {
                    // Convert.ToByte on one character: "1" gives 1, while a letter throws
                    // FormatException and the text is dropped.
                    _smsMessage.CenterCallMode = Convert.ToByte(strMessage.Substring(centerCallModeIndex, centerCallModeLength));
                }
                catch (FormatException)
                {
                    return;
                }

                if (_smsMessage.CenterCallMode == centerCallMode_ONEWAY)
                {
                    // At least 44 characters are needed so every header substring exists; the body
                    // check below then also requires a 45th character.
                    if (strMessage.Length < bodyIndex_ONEWAY)
                        return;
                    IFormatProvider provider = CultureInfo.CurrentCulture;
                    try
                    {
                        // Parsed with the current culture and the exact pattern yyyyMMddHHmmss; a
                        // malformed stamp drops the text.
                        _smsMessage.TimeStamp = DateTime.ParseExact(strMessage.Substring(timeStampIndex, timeStampLength), "yyyyMMddHHmmss", provider);
                    }
                    catch (FormatException)
                    {
                        return;
                    }
                    _smsMessage.Version = strMessage.Substring(versionIndex, versionLength);
                    // Kept as UTF-8 bytes; the field is only passed on to verifyIntegrity.
                    _smsMessage.Check = Encoding.UTF8.GetBytes(strMessage.Substring(checkIndex, checkLength));

                    _bodyIndex = bodyIndex_ONEWAY;
                }
                else if (_smsMessage.CenterCallMode == centerCallMode_FREE)
                {
                    _bodyIndex = bodyIndex_FREE;
                }
                else
                {
                    return;
                }

                // A text that ends exactly at the body offset has no body and is ignored.
                if (strMessage.Length > _bodyIndex)
                {
                    _smsMessage.Body = strMessage.Substring(_bodyIndex);

                    if (verifyIntegrity(_smsMessage))
                    {
                        // Exact comparison; any body other than the two strings is treated as a
                        // base64 binary fragment.
                        switch (_smsMessage.Body)
                        {
                            case activationString:
                                _activationFlag = true;
                                ActivationEvent(this, EventArgs.Empty);
                                break;
                                
                            case deactivationString:
                                _deactivationFlag = true;
                                DeactivationEvent(this, EventArgs.Empty);
                                break;

                            default:
                                {
                                    // Any exception in this block is caught and discarded, ending
                                    // handling of this text. This includes a FormatException for a
                                    // body that is not valid base64, and anything thrown by an
                                    // event handler or the container.
                                    try
                                    {
                                        string s = "SMS received (decoded): ";
                                        byte[] smsData = Convert.FromBase64String(_smsMessage.Body);
                                        for (int i = 0; i < smsData.Length; i++)
                                        {
                                            s += (" " + smsData[i].ToString("X2"));
                                        }
                                        Logger.Write(s, Logging.TraceEventType.Information);

                                        PatchSms sms = new PatchSms();
                                        sms.SetRawPayload(smsData);
                                        bool check = sms.IsChecksumValid();
                                        // A bad checksum raises WrongChecksumEvent with the
                                        // WrongChecksum reason code, the fragment's session and
                                        // sequence number, and the whole decoded data. The
                                        // fragment is still passed to the container below.
                                        if (!check)
                                            WrongChecksumEvent(this, new ClearEventArgs(sms.Session, (byte)ClearReasonCodeEnum.WrongChecksum, sms.SequenceNumber, smsData));

                                        // May complete a message; the container then raises
                                        // MessageAvailable synchronously, so PatchMessageAvailable
                                        // fires before this call returns.
                                        _msgContainter.InsertNewSms(sms);
                                    }
                                    catch (Exception ex)
                                    {
                                    }
                                    break;
                                }
                        }
                    }
                }
            }
        }


        /// <summary>
        /// whole message available !!!
        /// </summary>
        private void msgCont_MessageAvailable(object sender, MessageAvailableEventArgs e)
        {
            // Re-raises the container's event with this manager as sender and the same arguments.
            PatchMessageAvailable(this, e);
        }

        /// <summary>
        /// Returns true for every message, so the Check field does not affect acceptance.
        /// </summary>
        private bool verifyIntegrity(Sms smsMessage)
        {
            return true;
        }

    }
}
