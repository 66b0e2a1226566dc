using System;
using System.Collections.Generic;
using Fenvilia.DiagnosticsUtilities;
using Fenvilia.Logging;
using Fenvilia.Transport;

namespace Fenvilia.UDS
{
	/// <summary>
	/// This class implements methods belonging to service Data Transmission of ISO 15765-3
	/// </summary>
	public class DataTransmission_157653 : DataTransmission
	{
		// the transport layer used for communication
		IIndependentTransportsClient _transportClient;
		
		// the communication manager
		private UdsWorker _communicationManager;
		
		public DataTransmission_157653(IIndependentTransportsClient usedTransport) : base(usedTransport)
		{
			_transportClient	= usedTransport;
			_communicationManager = new UdsWorker(usedTransport);
			_communicationManager.Run();
		}
		
		public DataTransmission_157653(UdsWorker communicationManager) : base(null)
		{
			_transportClient = null;
			_communicationManager = communicationManager;
		}

		/// <summary>
		/// Synchronous implementation of request "ReadDataByIdentifier", service 0x22
		/// </summary>
		/// <param name="dataIdArray">Its values must be included in the range 0x1 - 0xffff</param>
		public override ReadDataByIdentifierResponseData[] ReadDataByIdentifier(uint[] dataIdArray)
		{
			uint i;
			// check dataIdArray range values
			foreach (uint dataId in dataIdArray)
				if (dataId > 0xffff)
				{
					Logger.Write("Argument " + dataId + " out of range", TraceEventType.Verbose);
					throw new ArgumentOutOfRangeException("dataIdArray");
				}
			
			UdsWorkerRequest _request = new UdsWorkerRequest();
			
			// prepare request data
			_request.requestContent = new byte[1 + dataIdArray.Length * 2];
			_request.requestContent[0] = 0x22;
			// 22 code for this service
			for (i = 0; i < dataIdArray.Length; i ++)
			{
				// high byte
				_request.requestContent[1 + i * 2] = (byte) ((dataIdArray[i] & 0xff00) >> 8);
				
				// low byte
				_request.requestContent[1 + i * 2 + 1] = (byte) (dataIdArray[i] & 0xff);
			}
			
			// 62 is the positive response code for this service
			UdsWorkerResponses _responses = _communicationManager.ServiceExecute(_request, 0x22 + 0x40);
			
			List<ReadDataByIdentifierResponseData> _respData = new List<ReadDataByIdentifierResponseData>();
			
			switch (_responses.State)
			{
				case UdsWorkerResponseState.Succeeded:			
					try
					{
						foreach(UdsWorkerResponse _positiveResponse in _responses.Items)
						{
							ReadDataByIdentifierResponseData _response = new ReadDataByIdentifierResponseData();
							_response.dataIdArray = dataIdArray;
							
							// allocate buffer to store response data
							_response.dataArray = new byte[_positiveResponse.responseContent.Length - 1];
							
							// cut out the actual data of the response
							Utils.bufferCopy(_positiveResponse.responseContent, 1,(uint)_positiveResponse.responseContent.Length,
							                 _response.dataArray, 0, (uint)(_positiveResponse.responseContent.Length - 1));

							_respData.Add(_response);
						}
					}
					catch (Exception)
					{
						throw new GenericUdsResponseException();						
					}
					break;
				case UdsWorkerResponseState.Aborted:
				case UdsWorkerResponseState.Nothing:
					throw new NoUdsResponseForRequest("ReadDataByIdentifier");
				
			}
			
			return _respData.ToArray();
		}

		/// <summary>
		/// Synchronous implementation of request "ReadScalingDataByIdentifier", service 0x24
		/// </summary>
		/// <param name="dataId">Its value must be included in the range 0x1 - 0xffff</param>
		public override ReadScalingDataByIdentifierResponseData[] ReadScalingDataByIdentifier(uint dataId)
		{
			if (dataId > 0xffff)
			{
				Logger.Write("Argument " + dataId + " out of range", TraceEventType.Verbose);
				throw new ArgumentOutOfRangeException("dataId");
			}
			
			UdsWorkerRequest _request = new UdsWorkerRequest();
			
			// prepare request data
			_request.requestContent = new byte[3];
			_request.requestContent[0] = 0x24; // 24 code for this service
			_request.requestContent[1] = (byte) ((dataId & 0xff00) >> 8); // high byte
			_request.requestContent[2] = (byte) (dataId & 0xff); // low byte
			
			UdsWorkerResponses _responses = _communicationManager.ServiceExecute(_request, 0x24 + 0x40);
			// 64 is the positive response code for this service
			
			List<ReadScalingDataByIdentifierResponseData> _respData = new List<ReadScalingDataByIdentifierResponseData>();
			
			switch (_responses.State)
			{
				case UdsWorkerResponseState.Succeeded:			
					try
					{
						foreach(UdsWorkerResponse _positiveResponse in _responses.Items)
						{
							ReadScalingDataByIdentifierResponseData _response = new ReadScalingDataByIdentifierResponseData();
							_response.dataId = dataId;
							
							// compute response buffer length
							int _length = _positiveResponse.responseContent.Length - 3;
							
							// allocate buffer to store response data
							_response.scalingDataArray = new byte[_length];
							
							// cut out the actual data of the response
							Utils.bufferCopy(_positiveResponse.responseContent, 3,(uint)_positiveResponse.responseContent.Length,
							                 _response.scalingDataArray, 0, (uint)_length);
							
							_respData.Add(_response);
						}
					}
					catch (Exception)
					{
						throw new GenericUdsResponseException();						
					}
					break;
				case UdsWorkerResponseState.Aborted:
				case UdsWorkerResponseState.Nothing:
					throw new NoUdsResponseForRequest("ReadScalingDataByIdentifier");
				
			}
			
			return _respData.ToArray();	
		}
	}
	
	public class NoUdsResponseForRequest : Exception
	{
		private string _request;
		public string Request
		{
			get { return _request; }
			set { _request = value; }
		}
		
		public NoUdsResponseForRequest(string message) : base()
		{
			_request = message;
		}
	}
}
