using System;
using System.Collections.Generic;
using Fenvilia.Logging;
using Fenvilia.Convergence;
using RegistryManager = Fenvilia.Convergence.RegistryManager;
using Fenvilia.DiagnosticsUtilities;

namespace Fenvilia.DataCenter
{
    /// <summary>
    /// A class to hold stash that is common for a Patch Company Card session.
    /// </summary>
	public class Session
	{
        private bool _isSessionActive;
        private List<byte> _sessionId;
        private byte _rxSequence;
        private byte _txSequence;
        private ClearReasonCodeEnum _currentClearReasonCode;
        private List<PatchMessage> _history; // Will be a simple queue

        public bool IsActive
        {
            get { return _isSessionActive; }
        }

        public ClearReasonCodeEnum ClearReason
        {
            get { return _currentClearReasonCode; }
            set { _currentClearReasonCode = value; }
        }

        public bool ClearDetected
        {
            get
            {
                if (_currentClearReasonCode == ClearReasonCodeEnum.NoError)
                    return false;
                else
                    return true;

            }
        }

        /// <summary>
        /// Adds a RDTCO message to the message queue that is managed in the session object.
        /// </summary>
        /// <param name="msg">The message to be added</param>
        public void AddToHistory(PatchMessage msg)
        {
            _history.Add((PatchMessage)msg.Clone());
        }

        public bool IsLastMsgSentAvailable
        {
            get
            {
                if (LastMsgSent != null)
                    return true;
                else
                    return false;
            }
        }

        public bool IsLastMsgReceivedAvailable
        {
            get
            {
                if (LastMsgReceived != null)
                    return true;
                else
                    return false;
            }
        }

        public PatchMessage LastMsgSent
        {
            get
            {
                if (_history.Count > 0)
                {
                    for (int i = _history.Count - 1; i >= 0; i--)
                    {
                        if (_history[i].Direction == RDTCOMsgDirection.MO)
                            return (PatchMessage)_history[i].Clone();
                    }
                }

                return null;
            }
        }

        public PatchMessage LastMsgReceived
        {
            get
            {
                if (_history.Count > 0)
                {
                    for (int i = _history.Count-1; i >= 0; i--)
                    {
                        if (_history[i].Direction == RDTCOMsgDirection.MT)
                            return (PatchMessage)_history[i].Clone();
                    }
                }
                
                return null;
            }
        }

        /// <summary>
        /// Check to see that the sequence number of cmdReceived is as expected with knowledge of shipment state.
        /// </summary>
        public bool CheckSequence(PatchMessage cmdReceived)
        {
            switch (cmdReceived.Command)
            {
                // N.B not exactly what the specification says, according do PCC everything starts at 0.

                case RDTCOCmdEnum.CallC_KeyC:
                    if (cmdReceived.SequenceNumber == 0)
                        return true;
                    break;

                case RDTCOCmdEnum.KeyR:
                    if (cmdReceived.SequenceNumber == 0 && (_rxSequence == 15))
                    {
                        _rxSequence = (byte)((cmdReceived.SequenceNumber + (cmdReceived.NumberOfFragments - 1)));
                        WriteSequenceNumbersToRegistry();
                        return true;
                    }
                    else if (cmdReceived.SequenceNumber == (_rxSequence+1))
                    {
                        _rxSequence = (byte)((cmdReceived.SequenceNumber + (cmdReceived.NumberOfFragments - 1)));
                        if (_rxSequence > 15) _rxSequence -= 16;
                        WriteSequenceNumbersToRegistry();
                        return true;
                    }
                   break;

                case RDTCOCmdEnum.AuthenticatedC:
                case RDTCOCmdEnum.DownloadC:
                case RDTCOCmdEnum.ClearC:
                    if (cmdReceived.SequenceNumber == _txSequence) // This seq number is correct according to the received one
                    {
                        _txSequence++;
                        if (_txSequence > 15) _txSequence = 0;
                        WriteSequenceNumbersToRegistry();
                        return true;
                    }
                    break;

                case RDTCOCmdEnum.ClearR:
                    if (cmdReceived.SequenceNumber == 0 && (_rxSequence == 15))
                    {
                        _rxSequence = 0;
                        WriteSequenceNumbersToRegistry();
                        return true;
                    }
                    else if (cmdReceived.SequenceNumber == (_rxSequence + 1))
                    {
                        _rxSequence++;
                        if (_rxSequence > 15) _rxSequence -= 16;
                        WriteSequenceNumbersToRegistry();
                        return true;
                    }
                    break;
            }
            
            return false;
        }

        /// <summary>
        /// Gets the sequence number that will be assigned to the next outbound sms.
        /// </summary>
        public byte GetNextSequence(PatchMessage cmdToSend)
        {
            switch (cmdToSend.Command)
            {
                case RDTCOCmdEnum.CallC_KeyC:
                case RDTCOCmdEnum.ClearC:
                    return _rxSequence;

                case RDTCOCmdEnum.AuthenticatedI:
                case RDTCOCmdEnum.DownloadI:
                case RDTCOCmdEnum.ClearR:
                    return _txSequence;

                default:
                    return 255;
            }
        }

        /// <summary>
        /// Checks whether the command to be sent expects a reply.
        /// </summary>
        public bool DoesCmdNeedReply(PatchMessage cmdToSend)
        {
            switch (cmdToSend.Command)
            {
                case RDTCOCmdEnum.CallC_KeyC:
                case RDTCOCmdEnum.AuthenticatedI:
                case RDTCOCmdEnum.DownloadI:
                case RDTCOCmdEnum.ClearR:
                case RDTCOCmdEnum.ClearI_bis:
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Class contructor, initialises all the data structures.
        /// </summary>
        public Session()
		{
			_isSessionActive = false;
            _sessionId = new List<byte>(16);
            _rxSequence = 0;
            _txSequence = 0;
            _currentClearReasonCode = ClearReasonCodeEnum.NoError;
            _history = new List<PatchMessage>();
		}

        /// <summary>
        /// Clears the object and sets it back to it's original state.
        /// </summary>
        public void Clear()
        {
            Logger.Write("Clearing old session data !!", Logging.TraceEventType.Information);
            // First clear the registry fields
            if (_isSessionActive)
                RegistryManager.RegistryMgr.WriteRegistry(Microsoft.Win32.Registry.LocalMachine,
                        "Software\\Fenvilia\\TachoApplication",
                        "Session",
                        "0");

            // Data members
            _isSessionActive = false;
            _sessionId.Clear();
			_rxSequence = 0;
			_txSequence = 0;
			_currentClearReasonCode = ClearReasonCodeEnum.NoError;
            _history.Clear();
            WriteSequenceNumbersToRegistry();
        }

        /// <summary>
        /// Sets the session as started, and sets the session id.
        /// </summary>
        /// <param name="newSession">The new session id to be set.</param>
        /// <returns>A boolean value indicating the result of the operation.</returns>
        public bool StartNewSession(byte[] newSession)
        {
            return StartNewSession(newSession, true);
        }

        /// <summary>
        /// Sets the session as started, and sets the session id.
        /// </summary>
        /// <param name="newSession">The new session id to be set.</param>
        /// <param name="clearOldData">Flag to be set to true if clearing the old data is wanted.</param>
        /// <returns>A boolean value indicating the result of the operation.</returns>
        public bool StartNewSession(byte[] newSession, bool clearOldData)
        {
            if(_isSessionActive)
            {
                Logger.Write("StartNewSession: session is already active !", Fenvilia.Logging.TraceEventType.Information);
                return false;
            }

            if(clearOldData)
                Clear();

            _isSessionActive = true;
            _sessionId.AddRange(newSession);

            // Conver the contents of newSession[] into hex string representation
            string sessionLog = String.Empty;
            foreach (byte b in newSession)
                sessionLog += b.ToString("X2");

            Logger.Write("StartNewSession: New session started: " + sessionLog, Fenvilia.Logging.TraceEventType.Information);
            RegistryManager.RegistryMgr.WriteRegistry(Microsoft.Win32.Registry.LocalMachine,
                       "Software\\Fenvilia\\TachoApplication",
                       "Session",
                       sessionLog);

            Logger.Write("SNS: _rxSequence = " + _rxSequence + " _txSequence = " + _txSequence, Fenvilia.Logging.TraceEventType.Information);
            return true;
        }

        /// <summary>
        /// Writes the sequence numbers for the uplink and downlink communications channels to
        /// the registry.
        /// </summary>
        public void WriteSequenceNumbersToRegistry()
        {
            RegistryManager.RegistryMgr.WriteRegistry(Microsoft.Win32.Registry.LocalMachine,
                   "Software\\Fenvilia\\TachoApplication",
                   "RxSeq",
                   _rxSequence.ToString());
            RegistryManager.RegistryMgr.WriteRegistry(Microsoft.Win32.Registry.LocalMachine,
                   "Software\\Fenvilia\\TachoApplication",
                   "TxSeq",
                   _txSequence.ToString());
        }

        /// <summary>
        /// Loads the saved session id if it is active.
        /// </summary>
        /// <returns>The session id if valid, otherwise null.</returns>
        public byte[] LoadSavedSessionId()
        {
            object data = new object();
            object rxseq = new object();
            object txseq = new object();
            RegistryManager.RegistryMgr.ReadRegistry(Microsoft.Win32.Registry.LocalMachine,
                       "Software\\Fenvilia\\TachoApplication",
                       "Session",
                       out data);
            RegistryManager.RegistryMgr.ReadRegistry(Microsoft.Win32.Registry.LocalMachine,
                       "Software\\Fenvilia\\TachoApplication",
                       "RxSeq",
                       out rxseq);
            RegistryManager.RegistryMgr.ReadRegistry(Microsoft.Win32.Registry.LocalMachine,
                       "Software\\Fenvilia\\TachoApplication",
                       "TxSeq",
                       out txseq);
            _rxSequence = Byte.Parse((string)rxseq);
            _txSequence = Byte.Parse((string)txseq);

            // Convert the session back from the hex string
            List<byte> sessionId = new List<byte>();
            // If the logstring is not empty
            if ((string)data != "0")
            {
                for (int i = 0; i < ((string)data).Length; i += 2)
                {
                    byte tempByte = Byte.Parse(((string)data).Substring(i, 2),
                        System.Globalization.NumberStyles.HexNumber);
                    sessionId.Add(tempByte);
                }
            }
            else
                sessionId = null;

            Logger.Write("LSS: _rxSequence = " + _rxSequence + " _txSequence = " + _txSequence, Fenvilia.Logging.TraceEventType.Information);

            return sessionId != null ? sessionId.ToArray() : null;
        }

        /// <summary>
        /// Called to verify that the session id in message matches the session stored in
        /// the session object.
        /// </summary>
        /// <param name="sessionToCheck">The session id to be checked.</param>
        /// <returns>A boolean value is returned indicating the result.</returns>
        public bool IsInSession(List<byte> sessionToCheck)
        {
            if (!_isSessionActive)
                return false;
            else
                return Utils.ByteListCompare(_sessionId, sessionToCheck);
        }

        /// <summary>
        /// Called to verify that the session id in message matches the session stored in
        /// the session object.
        /// </summary>
        /// <param name="sessionToCheck">The session id to be checked.</param>
        /// <returns>A boolean value is returned indicating the result.</returns>
        public bool IsInSession(byte[] sessionToCheck)
        {
            List<byte> temp = new List<byte>();
            temp.AddRange(sessionToCheck);
            return IsInSession(temp);
        }

        /// <summary>
        /// Called to verify that the session id in message matches the session stored in
        /// the session object.
        /// </summary>
        /// <param name="inMsg">The patch message that should have it's session id checked.</param>
        /// <returns>A boolean value is returned indicating the result.</returns>
        public bool IsInSession(PatchMessage inMsg)
        {
            return IsInSession(inMsg.Session);
        }

        /// <summary>
        /// Gets the session id from the session object.
        /// </summary>
        public byte[] Id
        {
            get { return _sessionId.ToArray(); }
        }
	}
}
