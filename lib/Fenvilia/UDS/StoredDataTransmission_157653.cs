/*
 * Builds ReadDTCInformation and ClearDiagnosticInformation request frames, sends them through a
 * UdsWorker and turns the replies into typed objects. Each public method first checks its
 * arguments against the byte width they must fit, writes the service ID into byte 0 with the
 * parameters after it, and then calls ServiceExecute with the matching positive-response ID. A
 * Succeeded state leads to decoding each response item. Aborted or Nothing raise
 * NoUdsResponseForRequest, and any exception while decoding is replaced by
 * GenericUdsResponseException. The worker is either built and started by the transport constructor
 * or handed in by the caller.
 */
using System;
using System.Collections.Generic;
using Fenvilia.DiagnosticsUtilities;
using Fenvilia.Logging;
using Fenvilia.Transport;

namespace Fenvilia.UDS
{
    /// <summary>
    /// The implementation of the stored data transmission functional unit Uds service IDs for the 157653 supplier.
    /// </summary>
    public class StoredDataTransmission_157653 : StoredDataTransmission
    {
        /// <summary>
        /// The underlying transport client.
        /// </summary>
        private IIndependentTransportsClient _transportClient;

		/// <summary>
		/// Worker that carries out the requests of both service methods. It is set once by either
		/// constructor and shared by every call on the instance.
		/// </summary>
		UdsWorker _communicationManager;
		
        /// <summary>
        /// Wraps the transport in a new UdsWorker and starts it with Run, so later ServiceExecute
        /// calls go through a worker this instance has already started.
        /// </summary>
        public StoredDataTransmission_157653(Fenvilia.Transport.IIndependentTransportsClient usedTransport)
            : base(usedTransport)
        {
            _transportClient = usedTransport;
            _communicationManager = new UdsWorker(usedTransport);
            _communicationManager.Run();
        }

		/// <summary>
		/// Takes a worker from the caller, so one worker can be shared by several service objects.
		/// The base receives null, and no Run call is made here, so the worker is used in whatever
		/// state it was passed.
		/// </summary>
		public StoredDataTransmission_157653(UdsWorker communicationManager)
			: base(null)
		{
			_transportClient = null;
			_communicationManager = communicationManager;
		}

        /// <summary>
        /// This service allows an external client to request DTC information from a server.
        /// </summary>
        /// <param name="subFunctionId"></param>
        /// <param name="DTCObject"></param>
        /// <returns></returns>
        public override object[] ReadDTCInformation(ReadDTCInformationSubFunctionEnum subFunctionId, object DTCObject)
        {
            // The frame is sized inside each switch branch. Byte 1 holds the sub-function and any
            // parameters follow it. Byte 0 is left for the service ID, which is written after the
            // switch.
            UdsWorkerRequest request = new UdsWorkerRequest();
            // These parameter holders start at zero and are set only by the branch that needs
            // them. Each is range-checked before it is narrowed to bytes, so a bad value throws
            // instead of being silently truncated.
            uint DTCSnapshotRecordNumber = 0;
            uint DTCSeverityMask = 0;
            uint DTCMaskRecord = 0;
            uint DTCExtendedDataRecordNumber = 0;
            uint DTCStatusMask = 0;
            UdsWorkerResponses udsResponseSet;
            List<object> retVal = new List<object>();

            switch (subFunctionId)
            {
                // Status-mask sub-functions send a three-byte frame: service ID, sub-function and
                // a one-byte mask.
                case ReadDTCInformationSubFunctionEnum.reportNumberOfDTCByStatusMask:
                case ReadDTCInformationSubFunctionEnum.reportDTCByStatusMask:
                case ReadDTCInformationSubFunctionEnum.reportMirrorMemoryDTCByStatusMask:
                case ReadDTCInformationSubFunctionEnum.reportNumberOfMirrorMemoryDTCByStatusMask:
                case ReadDTCInformationSubFunctionEnum.reportNumberOfEmissionsRelatedOBDDTCByStatusMask:
                case ReadDTCInformationSubFunctionEnum.reportEmissionsRelatedOBDDTCByStatusMask:
                    // For these sub-functions DTCObject must be a DTCStatusMask. Any other type
                    // makes the cast throw InvalidCastException before anything is sent.
                    DTCStatusMask = ((Fenvilia.UDS.DTCStatusMask)DTCObject).value;
                    // The mask goes out as a single byte, so values above 0xFF are rejected rather
                    // than cut down by the byte cast.
                    if (0xFF < DTCStatusMask)
                    {
                        Logger.Write("Argument " + DTCStatusMask + " out of range", TraceEventType.Verbose);
                        throw new ArgumentOutOfRangeException("DTCStatusMask");
                    }
                    request.requestContent = new byte[3];
                    request.requestContent[1] = (byte)subFunctionId;
                    request.requestContent[2] = (byte)DTCStatusMask;
                    break;
                // This sub-function takes no parameters, so the frame is just the service ID and
                // the sub-function.
                case ReadDTCInformationSubFunctionEnum.reportDTCSnapshotIdentification:
                    request.requestContent = new byte[2];
                    request.requestContent[1] = (byte)subFunctionId;
                    break;
                // The DTC mask record is sent as three big-endian bytes followed by the snapshot
                // record number, which makes a six-byte frame. DTCObject must be a
                // DTCMaskRecordAndSnapshot.
                case ReadDTCInformationSubFunctionEnum.reportDTCSnapshotRecordByDTCNumber:
                    DTCMaskRecord = ((DTCMaskRecordAndSnapshot)DTCObject).dtcMaskRecord;
                    // A DTC is three bytes wide, so anything above 0xFFFFFF cannot be encoded and
                    // is rejected.
                    if (0xFFFFFF < DTCMaskRecord)
                    {
                        Logger.Write("Argument " + DTCMaskRecord + " out of range", TraceEventType.Verbose);
                        throw new ArgumentOutOfRangeException("DTCMaskRecord");
                    }
                    DTCSnapshotRecordNumber = ((DTCMaskRecordAndSnapshot)DTCObject).dtcSnapshotRecordNumber;
                    if (0xFF < DTCSnapshotRecordNumber)
                    {
                        Logger.Write("Argument " + DTCSnapshotRecordNumber + " out of range", TraceEventType.Verbose);
                        throw new ArgumentOutOfRangeException("DTCSnapshotRecordNumber");
                    }
                    request.requestContent = new byte[6];
                    request.requestContent[1] = (byte)subFunctionId;
                    // The most significant byte goes first. For example, 0x123456 becomes 0x12,
                    // 0x34 and 0x56 in bytes 2, 3 and 4.
                    request.requestContent[2] = (byte)((DTCMaskRecord & 0xFF0000) >> 16);
                    request.requestContent[3] = (byte)((DTCMaskRecord & 0xFF00) >> 8);
                    request.requestContent[4] = (byte)(DTCMaskRecord & 0xFF);
                    request.requestContent[5] = (byte)DTCSnapshotRecordNumber;
                    break;
                // Snapshot by record number carries only a one-byte record number taken from a
                // DTCSnapshotRecordNumber object.
                case ReadDTCInformationSubFunctionEnum.reportDTCSnapshotRecordByRecordNumber:
                    DTCSnapshotRecordNumber = ((Fenvilia.UDS.DTCSnapshotRecordNumber)DTCObject).value;
                    if (0xFF < DTCSnapshotRecordNumber)
                    {
                        Logger.Write("Argument " + DTCSnapshotRecordNumber + " out of range", TraceEventType.Verbose);
                        throw new ArgumentOutOfRangeException("DTCSnapshotRecordNumber");
                    }
                    request.requestContent = new byte[3];
                    request.requestContent[1] = (byte)subFunctionId;
                    request.requestContent[2] = (byte)DTCSnapshotRecordNumber;
                    break;
                // Both extended-data sub-functions use the same six-byte layout as the
                // snapshot-by-DTC case. Here the last byte holds the extended data record number
                // instead of the snapshot number.
                case ReadDTCInformationSubFunctionEnum.reportDTCExtDataRecordByDTCNumber:
                case ReadDTCInformationSubFunctionEnum.reportMirrorMemoryDTCExtDataRecordByDTCNumber:

				    DTCMaskRecord = ((DTCMaskRecordAndExtendedData)DTCObject).dtcMaskRecord;
                    if (0xFFFFFF < DTCMaskRecord)
                    {
                        Logger.Write("Argument " + DTCMaskRecord + " out of range", TraceEventType.Verbose);
                        throw new ArgumentOutOfRangeException("DTCMaskRecord");
                    }
                    DTCExtendedDataRecordNumber = ((DTCMaskRecordAndExtendedData)DTCObject).dtcExtendedDataRecordNumber;
                    if (0xFF < DTCExtendedDataRecordNumber)
                    {
                        Logger.Write("Argument " + DTCExtendedDataRecordNumber + " out of range", TraceEventType.Verbose);
                        throw new ArgumentOutOfRangeException("DTCExtendedDataRecordNumber");
                    }
                    request.requestContent = new byte[6];
                    request.requestContent[1] = (byte)subFunctionId;
                    request.requestContent[2] = (byte)((DTCMaskRecord & 0xFF0000) >> 16);
                    request.requestContent[3] = (byte)((DTCMaskRecord & 0xFF00) >> 8);
                    request.requestContent[4] = (byte)(DTCMaskRecord & 0xFF);
                    request.requestContent[5] = (byte)DTCExtendedDataRecordNumber;
                    break;
                // These report sub-functions take no parameters and send only the service ID and
                // sub-function.
                case ReadDTCInformationSubFunctionEnum.reportSupportedDTC:
                case ReadDTCInformationSubFunctionEnum.reportFirstTestFailedDTC:
                case ReadDTCInformationSubFunctionEnum.reportFirstConfirmedDTC:
                case ReadDTCInformationSubFunctionEnum.reportMostRecentTestFailedDTC:
                case ReadDTCInformationSubFunctionEnum.reportMostRecentConfirmedDTC:
                    request.requestContent = new byte[2];
                    request.requestContent[1] = (byte)subFunctionId;
                    break;
                // Severity sub-functions send the severity mask and then the status mask, one byte
                // each, in a four-byte frame. Both values are read from one DTCSeverityMaskRecord.
                case ReadDTCInformationSubFunctionEnum.reportNumberOfDTCBySeverityMaskRecord:
                case ReadDTCInformationSubFunctionEnum.reportDTCBySeverityMaskRecord:
                    DTCSeverityMask = ((DTCSeverityMaskRecord)DTCObject).dtcSeverityMask;
                    if (0xFF < DTCSeverityMask)
                    {
                        Logger.Write("Argument " + DTCSeverityMask + " out of range", TraceEventType.Verbose);
                        throw new ArgumentOutOfRangeException("DTCSeverityMask");
                    }
                    DTCStatusMask = ((DTCSeverityMaskRecord)DTCObject).dtcStatusMask;
                    if (0xFF < DTCStatusMask)
                    {
                        Logger.Write("Argument " + DTCStatusMask + " out of range", TraceEventType.Verbose);
                        throw new ArgumentOutOfRangeException("DTCStatusMask");
                    }
                    request.requestContent = new byte[4];
                    request.requestContent[1] = (byte)subFunctionId;
                    request.requestContent[2] = (byte)DTCSeverityMask;
                    request.requestContent[3] = (byte)DTCStatusMask;
                    break;
                // Severity information for a single DTC sends a five-byte frame: service ID,
                // sub-function and the three DTC bytes in big-endian order.
                case ReadDTCInformationSubFunctionEnum.reportSeverityInformationOfDTC:
                    DTCMaskRecord = ((Fenvilia.UDS.DTCMaskRecord)DTCObject).value;
                    if (0xFFFFFF < DTCMaskRecord)
                    {
                        Logger.Write("Argument " + DTCMaskRecord + " out of range", TraceEventType.Verbose);
                        throw new ArgumentOutOfRangeException("DTCMaskRecord");
                    }
                    request.requestContent = new byte[5];
                    request.requestContent[1] = (byte)subFunctionId;
                    request.requestContent[2] = (byte)((DTCMaskRecord & 0xFF0000) >> 16);
                    request.requestContent[3] = (byte)((DTCMaskRecord & 0xFF00) >> 8);
                    request.requestContent[4] = (byte)(DTCMaskRecord & 0xFF);
                    break;
            }
			
			// Generic formatting:
			request.requestContent[0] = (byte)Service.ReadDTCInformation;

            // The request is paired with the positive-response ID expected for ReadDTCInformation.
            // The result carries a state and a set of response items.
            udsResponseSet = _communicationManager.ServiceExecute(request, PosResponseServiceID.ReadDTCInformation);
            switch (udsResponseSet.State)
            {
                case UdsWorkerResponseState.Succeeded:
                    {
                        try
                        {
                            int tmpidx = 0;
                            int tmpLength = 0;
                            // Each response item becomes one entry of the returned array, in the
                            // order the worker lists them.
                            foreach (UdsWorkerResponse response in udsResponseSet.Items)
                            {
                                object tempRespData = new Object();
                                // Byte 1 of each reply is taken as the report type. That byte, not
                                // the sub-function requested above, chooses the decoder.
                                switch (response.responseContent[1])
                                {
                                    // These report types carry a status availability mask in byte
                                    // 2, followed by four-byte records of three DTC bytes and one
                                    // status byte.
                                    case 0x02:
                                    case 0x0A:
                                    case 0x0B:
                                    case 0x0C:
                                    case 0x0D:
                                    case 0x0E:
                                    case 0x0F:
                                    case 0x13:
                                        DTCResponseType01 temp01 = new DTCResponseType01();
                                        temp01.reportType = response.responseContent[1];
                                        temp01.dtcStatusAvailabilityMask = response.responseContent[2];
                                        List<DTCAndStatusRecord> dtcAndStatusRecordArrayList = new List<DTCAndStatusRecord>();
                                        // The loop starts at index 3 and steps by four. An 11-byte
                                        // reply therefore yields records at 3 and 7, two in all.
                                        // If the tail is not a multiple of four, an index runs
                                        // past the end, and the exception becomes
                                        // GenericUdsResponseException.
                                        for (tmpidx = 3; tmpidx < response.responseContent.Length; )
                                        {
                                            DTCAndStatusRecord temp = new DTCAndStatusRecord();
                                            temp.dtc = ((uint)response.responseContent[tmpidx] << 16) /*byte0*/ +
                                                ((uint)response.responseContent[tmpidx + 1] << 8) /*byte1*/+
                                                (uint)response.responseContent[tmpidx + 2] /*byte2*/;
                                            temp.statusOfDTC = response.responseContent[tmpidx + 3];
                                            dtcAndStatusRecordArrayList.Add(temp);
                                            tmpidx += 4;
                                        }
                                        temp01.dtcAndStatusRecordArray = dtcAndStatusRecordArrayList.ToArray();
                                        tempRespData = temp01;
                                        break;
                                    // Count report types hold the availability mask, a format
                                    // identifier in byte 3 and a two-byte big-endian DTC count in
                                    // bytes 4 and 5.
                                    case 0x01:
                                    case 0x07:
                                    case 0x11:
                                    case 0x12:
                                        DTCResponseType02 temp02 = new DTCResponseType02();
                                        temp02.reportType = response.responseContent[1];
                                        temp02.dtcStatusAvailabilityMask = response.responseContent[2];
                                        temp02.dtcFormatIdentifier = (DTCFormatId)response.responseContent[3];
                                        // For example, bytes 0x01 and 0x2C give a count of 0x012C,
                                        // which is 300.
                                        temp02.dtcCount = ((uint)response.responseContent[4] << 8) /*byte1*/ +
                                            (uint)response.responseContent[5];
                                        tempRespData = temp02;
                                        break;
                                    // Snapshot identification replies have no availability mask.
                                    // Their four-byte records (three DTC bytes and a snapshot
                                    // record number) therefore start at index 2.
                                    case 0x03:
                                        DTCResponseType03 temp03 = new DTCResponseType03();
                                        temp03.reportType = response.responseContent[1];
                                        List<DTCRecordAndSnapshot> dtcRecordAndSnapshotArrayList = new List<DTCRecordAndSnapshot>();
                                        for (tmpidx = 2; tmpidx < response.responseContent.Length; )
                                        {
                                            DTCRecordAndSnapshot temp = new DTCRecordAndSnapshot();
                                            temp.dtcRecord = ((uint)response.responseContent[tmpidx] << 16) /*byte0*/ +
                                                ((uint)response.responseContent[tmpidx + 1] << 8) /*byte1*/ +
                                                (uint)response.responseContent[tmpidx + 2] /*byte2*/;
                                            temp.dtcSnapshotRecordNumber = response.responseContent[tmpidx + 3];
                                            dtcRecordAndSnapshotArrayList.Add(temp);
                                            tmpidx += 4;
                                        }
                                        temp03.dtcRecordAndSnapshotArray = dtcRecordAndSnapshotArrayList.ToArray();
                                        tempRespData = temp03;
                                        break;
                                    // One DTC and its status sit in bytes 2 to 5. Everything from
                                    // byte 6 on is kept as raw snapshot bytes and is not decoded
                                    // further.
                                    case 0x04:
                                        DTCResponseType04Flat temp04 = new DTCResponseType04Flat();
                                        temp04.reportType = response.responseContent[1];
                                        temp04.dtcAndStatusRecord.dtc = ((uint)response.responseContent[2] << 16) /*byte0*/ +
                                            ((uint)response.responseContent[3] << 8) /*byte1*/+
                                            (uint)response.responseContent[4] /*byte2*/;
                                        temp04.dtcAndStatusRecord.statusOfDTC = response.responseContent[5];
                                        // For example, a 20-byte reply leaves 14 bytes of snapshot
                                        // data. A reply shorter than 6 bytes gives a negative
                                        // length, and the allocation throws.
                                        tmpLength = response.responseContent.Length - 6;
                                        temp04.dtcSnapshotRecordByteArray = new byte[tmpLength];
                                        Utils.bufferCopy(response.responseContent, 6, (uint)response.responseContent.Length, temp04.dtcSnapshotRecordByteArray, 0, (uint)tmpLength);
                                        tempRespData = temp04;
                                        break;
                                    // The whole tail from byte 2 is kept raw, with status and
                                    // snapshot bytes stored together and no DTC split out.
                                    case 0x05:
                                        DTCResponseType05Flat temp05 = new DTCResponseType05Flat();
                                        temp05.reportType = response.responseContent[1];
                                        tmpLength = response.responseContent.Length - 2;
                                        temp05.dtcStatusAndSnapshotRecordByteArray = new byte[tmpLength];
                                        Utils.bufferCopy(response.responseContent, 2, (uint)response.responseContent.Length, temp05.dtcStatusAndSnapshotRecordByteArray, 0, (uint)tmpLength);
                                        tempRespData = temp05;
                                        break;
                                    // Extended data replies use the same layout as report type
                                    // 0x04: DTC and status in bytes 2 to 5, then raw extended data
                                    // from byte 6.
                                    case 0x06:
                                    case 0x10:
                                        DTCResponseType06Flat temp06 = new DTCResponseType06Flat();
                                        temp06.reportType = response.responseContent[1];
                                        temp06.dtcAndStatusRecord.dtc = ((uint)response.responseContent[2] << 16)/*byte0*/ +
                                            ((uint)response.responseContent[3] << 8)/*byte1*/+
                                            (uint)response.responseContent[4]/*byte2*/;
                                        temp06.dtcAndStatusRecord.statusOfDTC = response.responseContent[5];
                                        tmpLength = response.responseContent.Length - 6;
                                        temp06.dtcExtendedDataRecordByteArray = new byte[tmpLength];
                                        Utils.bufferCopy(response.responseContent, 6, (uint)response.responseContent.Length, temp06.dtcExtendedDataRecordByteArray, 0, (uint)tmpLength);
                                        tempRespData = temp06;                                        
                                        break;
                                    // Severity reports use six-byte records after the availability
                                    // mask at byte 2. Each record holds severity, functional unit,
                                    // three DTC bytes and status, so a 15-byte reply holds two
                                    // records.
                                    case 0x08:
                                    case 0x09:
                                        DTCResponseType07 temp07 = new DTCResponseType07();
                                        temp07.reportType = response.responseContent[1];
                                        temp07.dtcStatusAvailabilityMask = response.responseContent[2];
                                        List<DTCAndSeverityRecord> dtcAndSeverityRecordArrayList = new List<DTCAndSeverityRecord>();
                                        for (tmpidx = 3; tmpidx < response.responseContent.Length; )
                                        {
                                            DTCAndSeverityRecord temp = new DTCAndSeverityRecord();
                                            temp.dtcSeverity = response.responseContent[tmpidx];
                                            temp.dtcFunctionalUnit = response.responseContent[tmpidx + 1];
                                            temp.dtc = (((uint)response.responseContent[tmpidx + 2] << 16) /*byte0*/ +
                                                ((uint)response.responseContent[tmpidx + 3] << 8) /*byte1*/+
                                                (uint)response.responseContent[tmpidx + 4]) /*byte2*/;
                                            temp.statusOfDTC = response.responseContent[tmpidx + 5];
                                            dtcAndSeverityRecordArrayList.Add(temp);
                                            tmpidx += 6;
                                        }
                                        temp07.dtcAndSeverityRecordArray = dtcAndSeverityRecordArrayList.ToArray();
                                        tempRespData = temp07;
                                        break;
                                }
                                // Report types not handled in the switch still add an entry here:
                                // the plain object created at the top of the loop, which holds no
                                // data.
                                retVal.Add(tempRespData);
                            }
                        }
                        catch (Exception)
                        {
                            // Any decoding failure, such as an index past the end of a short reply
                            // or a null content array, is reported as GenericUdsResponseException.
                            // The original exception is not passed on.
                            throw new GenericUdsResponseException();
                        }
                    }
                    break;
                // Aborted and Nothing both end the call with NoUdsResponseForRequest. Any state
                // not listed here skips decoding, and an empty array is returned.
                case UdsWorkerResponseState.Aborted:
                case UdsWorkerResponseState.Nothing:
                    throw (new NoUdsResponseForRequest("ReadDTCInformation"));
            }

            return retVal.ToArray();
        }

        /// <summary>
        /// This service allows an external client to clear diagnostic information in one or more
        /// servers' memory.
        /// </summary>
        /// <param name="groupOfDTC">A three-byte value indicating the group of DTCs the
        /// external client is requesting to be cleared.</param>

        public override void ClearDiagnosticInformation(uint groupOfDTC)
        {
            // The group is sent as three bytes, so values above 0xFFFFFF are rejected before a
            // request is built.
            if (0xFFFFFF < groupOfDTC)
            {
                Logger.Write("Argument " + groupOfDTC + " out of range", TraceEventType.Verbose);
                throw new ArgumentOutOfRangeException("groupOfDTC");
            }
            UdsWorkerRequest request = new UdsWorkerRequest();
            request.requestContent = new byte[4];
            request.requestContent[0] = (byte)Service.ClearDiagnosticInformation;
            // The group is split big-endian. For example, 0xFFFFFF gives 0xFF, 0xFF and 0xFF in
            // bytes 1 to 3, making a four-byte frame together with the service ID.
            request.requestContent[1] = (byte)((groupOfDTC & 0xFF0000) >> 16);
            request.requestContent[2] = (byte)((groupOfDTC & 0xFF00) >> 8);
            request.requestContent[3] = (byte)(groupOfDTC & 0xFF);

            // The positive response is not read, so the outcome depends only on the returned
            // state.
            UdsWorkerResponses udsResponseSet = _communicationManager.ServiceExecute(request, PosResponseServiceID.ClearDiagnosticInformation);
            switch (udsResponseSet.State)
            {
                case UdsWorkerResponseState.Succeeded:
                    {
                        try
                        {
                           
                        }
                        catch (Exception)
                        {
                            throw new GenericUdsResponseException();
                        }
                    }
                    break;
                // Without a usable reply the call throws NoUdsResponseForRequest. On success it
                // simply returns.
                case UdsWorkerResponseState.Aborted:
                case UdsWorkerResponseState.Nothing:
                    throw (new NoUdsResponseForRequest("ClearDiagnosticInformation"));
            }
        }
    }
}
