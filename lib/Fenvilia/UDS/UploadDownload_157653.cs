/*
 * Sends the memory transfer services (request download, request upload, transfer data and request
 * transfer exit) through a UdsWorker and returns the reply payloads. Each method packs its
 * parameters after a service ID byte and calls ServiceExecute with the matching positive-response
 * ID. For each Succeeded item, the bytes after the reply's header are copied into a response data
 * object. Decoding failures become GenericUdsResponseException. Missing replies become
 * NoUdsResponseForRequest, except that an aborted TransferData raises a plain Exception. The
 * worker is built and started by the transport constructor or supplied by the caller.
 */
using System;
using System.Collections.Generic;
using Fenvilia.DiagnosticsUtilities;
using Fenvilia.Logging;
using Fenvilia.Transport;

namespace Fenvilia.UDS
{
    /// <summary>
    /// The implementation of the upload download functional unit diagnostic service IDs for the 157653 supplier.
    /// </summary>
    public class UploadDownload_157653 : UploadDownload
    {
        /// <summary>
        /// The underlying transport client.
        /// </summary>
        private IIndependentTransportsClient _transportClient;

        /// <summary>
        /// Worker used by all four service methods. It is assigned once in a constructor and shared
        /// by every call on the instance.
        /// </summary>
        UdsWorker _communicationManager;       

        /// <summary>
        /// Creates its own UdsWorker over the transport and starts it with Run before any service
        /// method can use it.
        /// </summary>
        public UploadDownload_157653(Fenvilia.Transport.IIndependentTransportsClient usedTransport)
            : base(usedTransport)
        {
            _transportClient = usedTransport;
            _communicationManager = new UdsWorker(usedTransport);
            _communicationManager.Run();
        }

		/// <summary>
		/// Uses a worker supplied by the caller and passes null to the base. No Run call happens
		/// here, so the worker is used as it was handed in.
		/// </summary>
		public UploadDownload_157653(UdsWorker communicationManager)
			: base(null)
		{
			_transportClient = null;
			_communicationManager = communicationManager;
		}

		/// <summary>
		/// Checks the address and size descriptors, packs them into a RequestDownload frame and
		/// returns one object per reply item, holding that reply's bytes after the header.
		/// </summary>
		public RequestDownloadResponseData[] RequestDownload(uint dataFormatId, uint memoryAddressLength, byte[] memoryAddress, uint memorySizeLength, byte[] memorySize)
        {

            // The data format identifier occupies a single byte, so values above 255 are rejected.
            if (255 < dataFormatId)
            {
                Logger.Write("Argument " + dataFormatId + " out of range", TraceEventType.Verbose);
                throw new ArgumentOutOfRangeException("dataFormatId");
            }
            // The address length and size length share one byte as two four-bit fields, so each
            // must be at most 15.
            if (15 < memoryAddressLength)
            {
                Logger.Write("Argument " + memoryAddressLength + " out of range", TraceEventType.Verbose);
                throw new ArgumentOutOfRangeException("memoryAddressLength");
            }
            // Only the first memoryAddressLength bytes are sent, so the buffer may be longer but
            // not shorter. A null buffer throws NullReferenceException on this line.
            if ((memoryAddress.Length < memoryAddressLength))
            {
                Logger.Write("Argument " + memoryAddressLength + " exceeds the memoryAddress buffer length", TraceEventType.Verbose);
                throw new OverflowException("memoryAddressLength");
            }
            if (15 < memorySizeLength)
            {
                Logger.Write("Argument " + memorySizeLength + " out of range", TraceEventType.Verbose);
                throw new ArgumentOutOfRangeException("memorySizeLength");
            }
            if (memorySize.Length < memorySizeLength)
            {
                Logger.Write("Argument " + memorySizeLength + " exceeds the memorySize buffer length", TraceEventType.Verbose);
                throw new OverflowException("memorySizeLength");
            }

            UdsWorkerRequest request = new UdsWorkerRequest();
            // The frame holds the service ID, format ID and length byte, plus the two variable
            // fields. For example, an address length of 4 and a size length of 2 give 3 + 4 + 2 =
            // 9 bytes.
            request.requestContent = new byte[3 + memoryAddressLength + memorySizeLength];
            request.requestContent[0] = (byte)Service.RequestDownload;
            request.requestContent[1] = (byte)dataFormatId;
            // The high nibble is the size length and the low nibble is the address length. For
            // example, size 2 and address 4 give (2 << 4) + 4 = 0x24.
            request.requestContent[2] = (byte)((memorySizeLength << 4) + memoryAddressLength);
            // The address bytes are placed from index 3 and the size bytes follow directly after
            // them, in the order the caller's arrays hold them.
            Utils.bufferCopy(memoryAddress, 0, memoryAddressLength, request.requestContent, 3, 3 + memoryAddressLength);
            Utils.bufferCopy(memorySize, 0, memorySizeLength, request.requestContent, 3 + memoryAddressLength, 3 + memoryAddressLength + memorySizeLength);

            UdsWorkerResponses udsResponseSet = _communicationManager.ServiceExecute(request, PosResponseServiceID.RequestDownload);
            List<RequestDownloadResponseData> formattedResponseSet = new List<RequestDownloadResponseData>();
            switch (udsResponseSet.State)
            {
                case UdsWorkerResponseState.Succeeded:
                    {
                        try
                        {
                            foreach (UdsWorkerResponse response in udsResponseSet.Items)
                            {
                                RequestDownloadResponseData iframe = new RequestDownloadResponseData();
                                // Bytes 0 and 1 of each reply are skipped, and the rest is stored
                                // as maxNumberOfBlockLength. A reply shorter than two bytes gives
                                // a negative length, the allocation throws, and the catch below
                                // reports GenericUdsResponseException.
                                int iframeLength = response.responseContent.Length - 0x02;
                                iframe.maxNumberOfBlockLength = new byte[iframeLength];
                                Utils.bufferCopy(response.responseContent, 0x02, (uint)response.responseContent.Length, iframe.maxNumberOfBlockLength, 0x00, (uint)iframeLength);
                                formattedResponseSet.Add(iframe);
                            }    
                        }
                        catch (Exception)
                        {
                            throw new GenericUdsResponseException();
                        }
                    }
                    break;
                case UdsWorkerResponseState.Aborted:
                case UdsWorkerResponseState.Nothing:
                    throw (new NoUdsResponseForRequest("RequestDownload"));
            }
            return formattedResponseSet.ToArray();
        }        

		/// <summary>
		/// Uses the same range checks and frame layout as RequestDownload, but is sent with the
		/// upload service ID and its positive-response ID.
		/// </summary>
		public override RequestUploadResponseData[] RequestUpload(uint dataFormatId, uint memoryAddressLength, byte[] memoryAddress, uint memorySizeLength, byte[] memorySize)
        {

            if (255 < dataFormatId)
            {
                Logger.Write("Argument " + dataFormatId + " out of range", TraceEventType.Verbose);
                throw new ArgumentOutOfRangeException("dataFormatId");
            }
            if (15 < memoryAddressLength)
            {
                Logger.Write("Argument " + memoryAddressLength + " out of range", TraceEventType.Verbose);
                throw new ArgumentOutOfRangeException("memoryAddressLength");
            }
            if ((memoryAddress.Length < memoryAddressLength))
            {
                Logger.Write("Argument " + memoryAddressLength + " exceeds the memoryAddress buffer length", TraceEventType.Verbose);
                throw new OverflowException("memoryAddressLength");
            }
            if (15 < memorySizeLength)
            {
                Logger.Write("Argument " + memorySizeLength + " out of range", TraceEventType.Verbose);
                throw new ArgumentOutOfRangeException("memorySizeLength");
            }
            if (memorySize.Length < memorySizeLength)
            {
                Logger.Write("Argument " + memorySizeLength + " exceeds the memorySize buffer length", TraceEventType.Verbose);
                throw new OverflowException("memorySizeLength");
            }

            UdsWorkerRequest request = new UdsWorkerRequest();
            request.requestContent = new byte[3 + memoryAddressLength + memorySizeLength];
            request.requestContent[0] = (byte)Service.RequestUpload;
            request.requestContent[1] = (byte)dataFormatId;
            // Uses the same nibble packing as RequestDownload: the size length in the high four
            // bits, the address length in the low four.
            request.requestContent[2] = (byte)((memorySizeLength << 4) + memoryAddressLength);
            Utils.bufferCopy(memoryAddress, 0, memoryAddressLength, request.requestContent, 3, 3 + memoryAddressLength);
            Utils.bufferCopy(memorySize, 0, memorySizeLength, request.requestContent, 3 + memoryAddressLength, 3 + memoryAddressLength + memorySizeLength);

            UdsWorkerResponses udsResponseSet = _communicationManager.ServiceExecute(request, PosResponseServiceID.RequestUpload);
            List<RequestUploadResponseData> formattedResponseSet = new List<RequestUploadResponseData>();
            switch (udsResponseSet.State)
            {
                case UdsWorkerResponseState.Succeeded:
                    {
                        try
                        {
                            foreach (UdsWorkerResponse response in udsResponseSet.Items)
                            {
                                RequestUploadResponseData iframe = new RequestUploadResponseData();
                                // As for download replies, the first two bytes are skipped and the
                                // remainder becomes maxNumberOfBlockLength.
                                int iframeLength = response.responseContent.Length - 0x02;
                                iframe.maxNumberOfBlockLength = new byte[iframeLength];
                                Utils.bufferCopy(response.responseContent, 0x02, (uint)response.responseContent.Length, iframe.maxNumberOfBlockLength, 0x00, (uint)iframeLength);
                                formattedResponseSet.Add(iframe);
                            }
                        }
                        catch (Exception)
                        {
                            throw new GenericUdsResponseException();
                        }
                    }
                    break;
                case UdsWorkerResponseState.Aborted:
                case UdsWorkerResponseState.Nothing:
                    throw (new NoUdsResponseForRequest("RequestUpload"));
            }
            return formattedResponseSet.ToArray();
        }

        /// <summary>
        /// This service is used by the client to transfer data from the client to a server (download) or
        /// from a server to the client (upload).
        /// </summary>
        /// <param name="blockSequenceCounter">Counter of the UDS message (between 0 and 255)</param>
        /// <param name="transferRequestParameterRecord">data to be sent to the server</param>
        /// <returns></returns>
		public override TransferDataResponseData[] TransferData(uint blockSequenceCounter, byte[] transferRequestParameterRecord)
        {
            // The counter travels as one byte, so it is rejected above 255 rather than wrapped. A
            // caller going past 255 must restart the count itself.
            if (255 < blockSequenceCounter)
            {
                Logger.Write("Argument " + blockSequenceCounter + " out of range", TraceEventType.Verbose);
                throw new ArgumentOutOfRangeException("blockSequenceCounter");
            }

            UdsWorkerRequest request = new UdsWorkerRequest();
			// The frame is the service ID, then the counter, then the whole record copied from
			// index 2. A null record throws before anything is logged or sent.
			request.requestContent = new byte[2 + transferRequestParameterRecord.Length];
			request.requestContent[0] = (byte)Service.TransferData;
			request.requestContent[1] = (byte)blockSequenceCounter;

			transferRequestParameterRecord.CopyTo(request.requestContent, 2);

			// This block only logs. Byte 3 is the record's second byte, and when it equals 0x02
			// three more bytes are logged. A record shorter than two bytes makes the index throw,
			// the outer catch logs the frame length, and the request is still sent.
			try
			{
				if (request.requestContent[3] != 0x02)
				{
				    Logger.Write("Req Content size: " + (transferRequestParameterRecord.Length + 2) + " --> [0]=0x36 [1]=0x" + ((byte) blockSequenceCounter).ToString("X2") +
						" [2]=0x" + request.requestContent[2].ToString("X2") + " [3]=0x" + request.requestContent[3].ToString("X2"), TraceEventType.Verbose);

				}
                else
                {
                    // Indexes 4 to 6 exist only when the record has at least five bytes. Otherwise
                    // this catch logs an error, and sending continues unaffected.
                    try
                    {
                        Logger.Write("Req Content size: " + (transferRequestParameterRecord.Length + 2) + " --> [0]=0x36 [1]=0x" + ((byte)blockSequenceCounter).ToString("X2") +
                            " [2]=0x" + request.requestContent[2].ToString("X2") + " [3]=0x" + request.requestContent[3].ToString("X2") +
                            " [4]=0x" + request.requestContent[4].ToString("X2") + " [5]=0x" + request.requestContent[5].ToString("X2") +
                            " [6]=0x" + request.requestContent[6].ToString("X2"), TraceEventType.Verbose);
                    }
                    catch
                    {
                        Logger.Write("Exception while logging TransferData bytes !", TraceEventType.Error);
                    }
                }
			}
			catch(Exception e)
			{
				Logger.Write("Aaaaaaaaaaaaaaargh !!!!! requestContent.Length = " + request.requestContent.Length + " " + e.Message, TraceEventType.Error);
			}

			UdsWorkerResponses udsResponseSet = _communicationManager.ServiceExecute(request, PosResponseServiceID.TransferData);
            List<TransferDataResponseData> formattedResponseSet = new List<TransferDataResponseData>();
            switch (udsResponseSet.State)
            {
                case UdsWorkerResponseState.Succeeded:
                    {
                        try
                        {
                            // Debug setting
                            foreach (UdsWorkerResponse response in udsResponseSet.Items)
                            {
                                TransferDataResponseData iframe = new TransferDataResponseData();
                                // The hex dump of each reply is written to the log and does not
                                // affect the result. A failure while dumping is logged, and
                                // decoding of that reply still goes ahead.
                                string dbgstr = string.Empty;
                                try
                                {
                                    for (int i = 0; i < response.responseContent.Length; i++)
                                    {
                                        dbgstr += response.responseContent[i].ToString("X2") + " ";
                                    }
                                    Logger.Write("TransferData result dump: " + dbgstr, TraceEventType.Information);
                                }
                                catch
                                {
                                    Logger.Write("Sgrung !!! Exception dumping !!!", TraceEventType.Error);
                                }

                                // Byte 1 of the reply is stored as the block sequence counter, and
                                // bytes from index 2 on become the transfer response record.
                                iframe.blockSequenceCounter = response.responseContent[1];

                                int iframeLength = response.responseContent.Length - 0x02;
                                iframe.transferResponseParameterRecord = new byte[iframeLength];
                                Utils.bufferCopy(response.responseContent, 0x02, (uint)response.responseContent.Length, iframe.transferResponseParameterRecord, 0x00, (uint)iframeLength);
                                formattedResponseSet.Add(iframe);
                            }
                        }
                        catch (Exception e)
                        {
							// The original message is logged here because the exception thrown
							// next does not carry it.
							Logger.Write("UploadDownload exception: " + e.Message, TraceEventType.Error);
                            throw new GenericUdsResponseException();
                        }
                    }
                    break;
                // Unlike the other methods in this class, an aborted transfer throws a plain
                // Exception. Code that catches only NoUdsResponseForRequest will therefore not
                // catch it.
                case UdsWorkerResponseState.Aborted:

					Logger.Write("TransferData exception: state = " + udsResponseSet.State, TraceEventType.Error);
					throw (new Exception("Error while receiveing UDS command"));

                case UdsWorkerResponseState.Nothing:

					Logger.Write("TransferData exception: state = " + udsResponseSet.State, TraceEventType.Error);
					throw (new NoUdsResponseForRequest("TransferData"));
            }
            return formattedResponseSet.ToArray();
        }

        /// <summary>
        /// This service is used by the client to terminate a data transfer between the client and a server
        /// (upload or download).
        /// </summary>
		public override RequestTransferExitResponseData[] RequestTransferExit(byte[] transferRequestParameterRecord)
        {

            // The exit frame is the service ID followed by the caller's record. An empty record
            // gives a one-byte frame, and a null record throws before sending.
            UdsWorkerRequest request = new UdsWorkerRequest();
            request.requestContent = new byte[1 + transferRequestParameterRecord.Length];
            request.requestContent[0] = (byte)Service.RequestTransferExit;
			transferRequestParameterRecord.CopyTo(request.requestContent, 1);

            UdsWorkerResponses udsResponseSet = _communicationManager.ServiceExecute(request, PosResponseServiceID.RequestTransferExit);
            List<RequestTransferExitResponseData> formattedResponseSet = new List<RequestTransferExitResponseData>();
            switch (udsResponseSet.State)
            {
                case UdsWorkerResponseState.Succeeded:
                    {
                        try
                        {
                            foreach (UdsWorkerResponse response in udsResponseSet.Items)
                            {
                                RequestTransferExitResponseData iframe = new RequestTransferExitResponseData();
                                // Only byte 0 is treated as the header here, unlike the two-byte
                                // skip in the other methods, so the reply's tail from index 1
                                // becomes transferResponseParameterRecord.
                                int iframeLength = response.responseContent.Length - 0x01;
                                iframe.transferResponseParameterRecord = new byte[iframeLength];
                                Utils.bufferCopy(response.responseContent, 0x01, (uint)response.responseContent.Length, iframe.transferResponseParameterRecord, 0x00, (uint)iframeLength);
                                formattedResponseSet.Add(iframe);
                            }
                        }
                        catch (Exception)
                        {
                            throw new GenericUdsResponseException();
                        }
                    }
                    break;
                case UdsWorkerResponseState.Aborted:
                case UdsWorkerResponseState.Nothing:
                    throw (new NoUdsResponseForRequest("RequestTransferExit"));
            }
            return formattedResponseSet.ToArray();
        }
    }
}
