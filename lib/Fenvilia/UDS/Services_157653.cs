/*
 * Builds UDS diagnostic requests as byte arrays, sends them through a UdsWorker and unpacks the
 * positive replies into result objects. Each class either creates and starts its own worker over a
 * transport or reuses a worker passed in. Each service method checks its argument range and writes
 * the service id, then the sub-function, then any payload. It then calls ServiceExecute with the
 * expected positive response id (request id plus 0x40). On Succeeded it parses each response item,
 * and an exception raised while parsing is replaced by GenericUdsResponseException; Aborted or
 * Nothing throws NoUdsResponseForRequest.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Fenvilia.Logging;
using Fenvilia.UDS;
using Fenvilia.Transport;

namespace Fenvilia.UDS
{
    /// <summary>
    /// 0x71  RoutineControl_157653_Response
    /// </summary>
    public class RemoteActivationOfRoutine_157653 : RemoteActivationOfRoutine
    {
        /// <summary>
        /// Holds the transport when built from one; set to null when an existing worker is supplied
        /// instead.
        /// </summary>
        private IIndependentTransportsClient _transportClient;
        /// <summary>
        /// Every service method sends through this worker's ServiceExecute, so it must be set
        /// before any request is made.
        /// </summary>
        private UdsWorker _communicationManager = null;

        #region Constructors

        /// <summary>
        /// Creates a private worker over the transport and starts it with Run before any request
        /// can be sent.
        /// </summary>
        public RemoteActivationOfRoutine_157653(IIndependentTransportsClient usedTransport)
            : base(usedTransport)
        {
            _transportClient = usedTransport;
            _communicationManager = new UdsWorker(usedTransport);
            _communicationManager.Run();
        }

        /// <summary>
        /// Passes a null transport to the base and keeps the supplied worker; Run is not called on
        /// this path.
        /// </summary>
        public RemoteActivationOfRoutine_157653(UdsWorker communicationManager)
            : base((IIndependentTransportsClient)null)
        {
            _transportClient = null;
            _communicationManager = communicationManager;
        }

        #endregion

        /// <summary>
        /// routineId must fit in 16 bits. A null option record throws when its Length is read,
        /// before anything is sent. Returns one entry per response item the worker collected.
        /// </summary>
        public override RoutineControlResponseData[] RoutineControl(RoutineControlTypeEnum subFunctionId, uint routineId, byte[] routineControlOptionRecord)
        {
            if (routineId > 0xFFFF)
            {
                Logger.Write("Argument " + routineId + " out of range", TraceEventType.Error);
                throw new ArgumentOutOfRangeException("routineId");
            }

            // Create a new request
            UdsWorkerRequest request = new UdsWorkerRequest();

            // Create content for udsMessage
            request.requestContent = new byte[4 + routineControlOptionRecord.Length];
            request.requestContent[0] = 0x31;   // RoutineControl (0x31)
            request.requestContent[1] = (byte)subFunctionId;
            // The routine id is written big-endian: 0x0203 becomes byte 2 = 0x02 and byte 3 =
            // 0x03.
            request.requestContent[2] = (byte)((routineId >> 8) & 0xFF);
            request.requestContent[3] = (byte)(routineId & 0xFF);

            routineControlOptionRecord.CopyTo(request.requestContent, 4);

            // The second argument is the expected positive response id, 0x71 (0x31 + 0x40).
            UdsWorkerResponses responses = _communicationManager.ServiceExecute(request, (uint)0x31 + 0x40);

            #region Response
            List<RoutineControlResponseData> rRoutineControlResponseData = new List<RoutineControlResponseData>();

            // Only Succeeded is parsed; a state matching none of the cases leaves the list empty,
            // and an empty array is returned.
            switch (responses.State)
            {
                case UdsWorkerResponseState.Succeeded:
                {
                    try
                    {
                        foreach (UdsWorkerResponse response in responses.Items)
                        {
                            RoutineControlResponseData routineControlResponseData = new RoutineControlResponseData();

                            // Each reply is laid out as: byte 0 response id, byte 1 echoed control
                            // type, bytes 2–3 routine id, rest status record. For example, 71 01
                            // 02 03 AA gives type 1, id 0x0203 and record {0xAA}.
                            routineControlResponseData.routineControlType = (RoutineControlTypeEnum)(response.responseContent[1]);
                            routineControlResponseData.routineId = (uint)((response.responseContent[2] << 8) + response.responseContent[3]);

                            // A four-byte reply yields an empty status record; shorter replies
                            // fail on the indexing above and surface as
                            // GenericUdsResponseException.
                            int cArrayLength = response.responseContent.Length - 4;
                            routineControlResponseData.routineStatusRecord = new byte[cArrayLength];
                            for (int i = 0; i < cArrayLength; ++i)
                                routineControlResponseData.routineStatusRecord[i] = response.responseContent[i + 4];

                            rRoutineControlResponseData.Add(routineControlResponseData);
                        }
                    }
                    catch (Exception) { throw new GenericUdsResponseException(); }
                }
                break;
                case UdsWorkerResponseState.Aborted:
                case UdsWorkerResponseState.Nothing:
                    // Both states mean no usable reply arrived, so the request is reported by
                    // name.
                    throw new NoUdsResponseForRequest("RoutineControl");
            }

            #endregion

            return rRoutineControlResponseData.ToArray();
        }
    }

    /// <summary>
    /// 0x2F InputOutputControl
    /// </summary>
    public class InputOutputControl_157653 : InputOutputControl
    {
        private IIndependentTransportsClient _transportClient;
        private UdsWorker _communicationManager = null;

        #region Constructors

        public InputOutputControl_157653(IIndependentTransportsClient usedTransport)
            : base(usedTransport)
        {
            _transportClient = usedTransport;
        }

        /// <summary>
        /// Passes a null transport to the base and keeps the given worker in _communicationManager.
        /// </summary>
        public InputOutputControl_157653(UdsWorker communicationManager)
            : base((IIndependentTransportsClient)null)
        {
            _transportClient = null;
            _communicationManager = communicationManager;
        }

        #endregion
    }

    /// <summary>
    /// 0x50 DiagnosticSessionControl_157653_ResponseData <br/>
    /// 0x67 SecurityAccess_157653_Response <br/>
    /// 0x7E TesterPresent_157653_Response <br/>
    /// 0xC3 AccessTimingParameter_157653_Response
    /// </summary>
    public class DiagnosticAndCommunicationManagement_157653 : DiagnosticAndCommunicationManagement
    {
        private IIndependentTransportsClient _transportClient;
        private UdsWorker _communicationManager = null;

        #region Constructors

        /// <summary>
        /// Like the routine-control class, creates and starts a private worker so the service calls
        /// below can send at once.
        /// </summary>
        public DiagnosticAndCommunicationManagement_157653(IIndependentTransportsClient usedTransport)
            : base(usedTransport)
        {
            _transportClient = usedTransport;
            _communicationManager = new UdsWorker(usedTransport);
            _communicationManager.Run();
        }

        public DiagnosticAndCommunicationManagement_157653(UdsWorker communicationManager)
            : base((IIndependentTransportsClient)null)
        {
            _transportClient = null;
            _communicationManager = communicationManager;
        }

        #endregion

        /// <summary>
        /// SessionType must fit in one byte. Only the first response item is read, and a single
        /// object is returned.
        /// </summary>
        public override DiagnosticSessionControlResponseData DiagnosticSessionControl(UInt32 SessionType)
        {
            // Created before validation, so it is returned with default values when the state
            // matches none of the cases.
            DiagnosticSessionControl_157653_Response pDiagnosticSessionControlResponse = new DiagnosticSessionControl_157653_Response();

            if (SessionType > 0xFF)
                throw new ArgumentOutOfRangeException("Session Type");

            // Create a new request
            UdsWorkerRequest request = new UdsWorkerRequest();

            // Create content for UDS message
            request.requestContent = new byte[2];
            request.requestContent[0] = 0x10;   // DiagnosticSessionControl (0x10)
            request.requestContent[1] = (byte)SessionType;

            #region Request/Response

            // Expects positive response id 0x50 (0x10 + 0x40).
            UdsWorkerResponses responses = _communicationManager.ServiceExecute(request, (uint)0x10 + 0x40);

            switch (responses.State)
            {
                case UdsWorkerResponseState.Succeeded:
                {
                    try
                    {
                        pDiagnosticSessionControlResponse.diagnosticSessionType = responses.Items[0].responseContent[1];

                        // Bytes 2–3 hold P2 and bytes 4–5 hold P2x, both big-endian. Exactly four
                        // bytes are copied into the record, so a reply of three to five bytes
                        // throws while indexing and becomes GenericUdsResponseException; a
                        // two-byte reply leaves the record and timings unset.
                        if (responses.Items[0].responseContent.Length > 2)
                        {
                            pDiagnosticSessionControlResponse.sessionParameterRecord = new byte[responses.Items[0].responseContent.Length - 2];
                            pDiagnosticSessionControlResponse.sessionParameterRecord[0] = responses.Items[0].responseContent[2];
                            pDiagnosticSessionControlResponse.sessionParameterRecord[1] = responses.Items[0].responseContent[3];
                            pDiagnosticSessionControlResponse.sessionParameterRecord[2] = responses.Items[0].responseContent[4];
                            pDiagnosticSessionControlResponse.sessionParameterRecord[3] = responses.Items[0].responseContent[5];
                            // For example, 50 03 00 32 01 F4 gives P2 = 0x0032 = 50 and P2x =
                            // 0x01F4 = 500. The raw values are stored unscaled.
                            pDiagnosticSessionControlResponse.P2 = (responses.Items[0].responseContent[2] << 8) + responses.Items[0].responseContent[3];
                            pDiagnosticSessionControlResponse.P2x = (responses.Items[0].responseContent[4] << 8) + responses.Items[0].responseContent[5];
                        }
                    }
                    catch (Exception) { throw new GenericUdsResponseException(); }
                    break;
                }
                case UdsWorkerResponseState.Aborted:
                case UdsWorkerResponseState.Nothing:
                    throw new NoUdsResponseForRequest("DiagnosticSessionControl");
            }

            #endregion

            return pDiagnosticSessionControlResponse;
        }

        /// <summary>
        /// Accepts sub-functions 0 to 0x7E. Each reply gives the access type from byte 1 and a seed
        /// made of the bytes after it.
        /// </summary>
        public override SecurityAccessResponseData[] SecurityAccess(uint subFunctionId, byte[] securityData)
        {
            if (subFunctionId > 0x7E)
            {
                Logger.Write("Argument " + subFunctionId + " out of range", TraceEventType.Error);
                throw new ArgumentOutOfRangeException("subFunctionId");
            }

            // Create a new request
            UdsWorkerRequest request = new UdsWorkerRequest();

            // Create content for IIndependentTransport
            request.requestContent = new byte[2 + securityData.Length];
            request.requestContent[0] = 0x27;   // SecurityAccess (0x27)
            request.requestContent[1] = (byte)subFunctionId;
            // The security data follows the sub-function byte; an empty array yields a two-byte
            // request.
            securityData.CopyTo(request.requestContent, 2);

            // Expects positive response id 0x67 (0x27 + 0x40).
            UdsWorkerResponses responses = _communicationManager.ServiceExecute(request, (uint)0x27 + 0x40);

            #region Response
            List<SecurityAccessResponseData> rSecurityAccessResponseData = new List<SecurityAccessResponseData>();

            switch (responses.State)
            {
                case UdsWorkerResponseState.Succeeded:
                {
                    try
                    {
                        foreach (UdsWorkerResponse response in responses.Items)
                        {
                            SecurityAccessResponseData securityAccess = new SecurityAccessResponseData();

                            securityAccess.securityAccessType = response.responseContent[1];

                            // For example, 67 01 12 34 gives type 1 and seed {0x12, 0x34}. A
                            // two-byte reply gives an empty seed.
                            int cArrayLength = response.responseContent.Length - 2;
                            securityAccess.securitySeed = new byte[cArrayLength];
                            for (int i = 0; i < cArrayLength; ++i)
                                securityAccess.securitySeed[i] = response.responseContent[i + 2];

                            rSecurityAccessResponseData.Add(securityAccess);
                        }
                    }
                    catch (Exception) { throw new GenericUdsResponseException(); }
                }
                break;
                case UdsWorkerResponseState.Aborted:
                case UdsWorkerResponseState.Nothing:
                    throw new NoUdsResponseForRequest("SecurityAccess");
            }

            #endregion

            return rSecurityAccessResponseData.ToArray();
        }

        /// <summary>
        /// Accepts sub-function values 0 to 0x80 and returns nothing. The call only reports
        /// failure, by throwing when no reply arrives.
        /// </summary>
        public override void TesterPresent(uint subFunctionId)
        {
            if (subFunctionId > 0x80)
            {
                Logger.Write("Argument " + subFunctionId + " out of range", TraceEventType.Error);
                throw new ArgumentOutOfRangeException("subFunctionId");
            }

            // Create a new request
            UdsWorkerRequest request = new UdsWorkerRequest();

            // Create content for Fenvilia.Transport.IndependentTransports
            request.requestContent = new byte[2];
            request.requestContent[0] = 0x3E;   // TesterPresent (0x3E)
            request.requestContent[1] = (byte)subFunctionId;

            // Expects positive response id 0x7E (0x3E + 0x40).
            UdsWorkerResponses responses = _communicationManager.ServiceExecute(request, (uint)0x3E + 0x40);

            #region Response

            switch (responses.State)
            {
                case UdsWorkerResponseState.Succeeded:
                {
                    // The try block is empty, so a Succeeded state just falls through to the end
                    // of the method.
                    try
                    {
                        // no positive response data
                    }
                    catch (Exception) { throw new GenericUdsResponseException(); }
                }
                break;
                case UdsWorkerResponseState.Aborted:
                case UdsWorkerResponseState.Nothing:
                    throw new NoUdsResponseForRequest("TesterPresent");
            }

            #endregion
        }

        /// <summary>
        /// Any one-byte sub-function is accepted. A null request record throws when its Length is
        /// read. Parsing follows the same two-byte header layout as SecurityAccess.
        /// </summary>
        public override AccessTimingParameterResponseData[] AccessTimingParameter(UInt32 subFunctionId, byte[] timingParameterRequestRecord)
        {
            if (subFunctionId > 0xFF)
            {
                Logger.Write("Argument " + subFunctionId + " out of range", TraceEventType.Error);
                throw new ArgumentOutOfRangeException("subFunctionId");
            }

            // Create a new request
            UdsWorkerRequest request = new UdsWorkerRequest();

            // Create content for Fenvilia.Transport.IndependentTransports
            request.requestContent = new byte[2 + timingParameterRequestRecord.Length];
            request.requestContent[0] = 0x83;   // AccessTimingParameter (0x83)
            request.requestContent[1] = (byte)subFunctionId;
            timingParameterRequestRecord.CopyTo(request.requestContent, 2);

            // Expects positive response id 0xC3 (0x83 + 0x40).
            UdsWorkerResponses responses = _communicationManager.ServiceExecute(request, (uint)0x83 + 0x40);

            #region Response
            List<AccessTimingParameterResponseData> rAccessTimingParameterResponseData = new List<AccessTimingParameterResponseData>();

            switch (responses.State)
            {
                case UdsWorkerResponseState.Succeeded:
                {
                    try
                    {
                        foreach (UdsWorkerResponse response in responses.Items)
                        {
                            AccessTimingParameterResponseData accessTimingParameterPositiveResposne = new AccessTimingParameterResponseData();

                            accessTimingParameterPositiveResposne.timingParameterAccessType = response.responseContent[1];

                            // For example, C3 01 AB gives access type 1 and response record
                            // {0xAB}.
                            int cArrayLength = response.responseContent.Length - 2;
                            accessTimingParameterPositiveResposne.timingParameterResponseRecord = new byte[cArrayLength];
                            for (int i = 0; i < cArrayLength; ++i)
                                accessTimingParameterPositiveResposne.timingParameterResponseRecord[i] = response.responseContent[i + 2];

                            rAccessTimingParameterResponseData.Add(accessTimingParameterPositiveResposne);
                        }
                    }
                    catch (Exception) { throw new GenericUdsResponseException(); }
                }
                break;
                case UdsWorkerResponseState.Aborted:
                case UdsWorkerResponseState.Nothing:
                    throw new NoUdsResponseForRequest("AccessTimingParameter");
            }

            #endregion

            // Holds one entry per response item, or none when the state matched no case.
            return rAccessTimingParameterResponseData.ToArray();
        }
    }
}
