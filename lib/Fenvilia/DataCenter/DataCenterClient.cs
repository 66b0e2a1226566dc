using System;
using System.Threading;
using System.Net;
using System.IO;
using System.Text;
using Microsoft.Automotive.Crypto;
using Microsoft.Automotive.CommunicationServices;
using Microsoft.Automotive.Telephony;
using System.Runtime.InteropServices ;
using Fenvilia.Logging;
using Fenvilia.DTCO;
using Fenvilia.DiagnosticsUtilities;
using System.Collections.Generic;

namespace Fenvilia.DataCenter
{
	/// <summary>
	/// Summary description for DataCenterClient.
	/// </summary>
	public class DataCenterClient
	{
		/// <summary>
		/// Communication indexes for PID
		/// </summary>
		private const int pidValue = 0x00;
		private const int pidIndex = 0x00;
		private const byte pidMask = 0xF0;

		/// <summary>
		/// Communication indexes for sequence number
		/// </summary>
		private const int sequenceNumberIndex = 0x00;
		private const byte sequenceNumberMask = 0x0F;

		/// <summary>
		/// Communication indexes for session id
		/// </summary>
		private const int sessionIdIndex = 0x01;
		private const int sessionIdLength = 16;

		/// <summary>
		/// Communication indexes for message type
		/// </summary>
		private const int messageTypeIndex = 17;

		/// <summary>
		/// Communication indexes for message data
		/// </summary>
		private const int messageDataIndex = 18;

		/// <summary>
		/// Communication indexes for authentication data
		/// </summary>
		private const int authenticationDataIndex = 18;

		/// <summary>
		/// Communication indexes for status
		/// </summary>
		private const int downloadStatusIndex = 18;
		private const int numberOfSectionsIndex = 19;

		/// <summary>
		/// Communication indexes for clear reason
		/// </summary>
		private const int clearReasonIndex = 18;

		private const int maxConnectionRetry = 3;
		
		private static byte _QDCIncomingSequence = 0x00;
		private static byte _QDCOutgoingSequence = 0x00;
		private static object _sequenceNumberLock = new object();

		public static int SessionIdLength = 16;

		private static AutoResetEvent _connectionEstablishedEvent = new AutoResetEvent(false);

		private static AutoResetEvent _MTDataReceivedViaSms= new AutoResetEvent(false);

		private static bool _waitingForAnAnswer = false;

		private static AutoResetEvent _canProcessNewIncomingMessage = new AutoResetEvent(true);

		private static bool isChecksumWrong = false;

        [DllImport("dps.dll")]
        public static extern bool DPS_GetDeviceIDs([In,Out] IntPtr Ids);

		#region Data Center User attributes
        
        private string _srcApp;
		private string _dstApp;
		private string _versionId;
		private string _imsi;
		private string _version;
		private int _expires;
		private PriorityEnum _priority;
		private uint _retryAfter;
		private DeviceCallModeEnum _deviceCallMode;
		private string requestType;
		private string _requestId;
		private string _proxyAddressString;
		private string _uriString;

		/// <summary>
		/// Sequence number. Number incremented in each request that it's sent.
		/// </summary>
		private static byte _sequenceNumber;

		private static byte _MOseqNumber;

		/// <summary>
		/// GPRS connection with SSL support
		/// </summary>
		private NetworkDestination _networkDestination;
		private Connection _gprsConnection;

		/// <summary>
		/// Attributes need for connection management
		/// </summary>
		private int _connectionRetryCounter;
		private bool _connected;
		private int _connectionTimeout;
		private int _httpRequestTimeout;
		private int _maxHttpRetry;
		private int _httpRetryTime;

		public PatchMessage _patchMsgReceived;
		#endregion

		#region Public accessors
		/// <summary>
		/// SrcApp to identify the data center token
		/// </summary>
		public string SrcApp
		{
			get
			{
				return _srcApp;
			}
			set
			{
				_srcApp = value.Trim();
			}
		}

		/// <summary>
		/// DstApp to identify the data center
		/// </summary>
		public string DstApp
		{
			get
			{
				return _dstApp;
			}
			set
			{
				_dstApp = value.Trim();
			}
		}

		/// <summary>
		/// Specifies protocol version
		/// </summary>
		public string VersionId
		{
			get
			{
				return _versionId;
			}
			set
			{
				_versionId = value.Trim();
			}
		}
		/// <summary>
		/// The terminal's IMSI attribute
		/// </summary>
		public string Imsi
		{
			get
			{
				return _imsi;
			}
			set
			{
				_imsi = value.Trim();
			}
		}

		/// <summary>
		/// Specifies the format the data are sent in. Default ""
		/// </summary>
		public string Version
		{
			get
			{
				return _version;
			}
			set
			{
				_version = value.Trim();
			}
		}

		/// <summary>
		/// Specifies the maximum number of seconds that the service is willing to hold the request waiting for a response from a terminal.
		/// This attribute must be less than or equal to 3600 seconds (1 hour). Default 3600 seconds.
		/// </summary>
		public int Expires
		{
			get
			{
				return _expires;
			}
			set
			{
				if (value < 0) 
				{
					_expires = 3600 ;
				} 
				else 
				{
					_expires = value;
				}
			}
		}

		/// <summary>
		/// Specifies the delivery priority of the message. 
		/// If delivery at an urgent priority is required the attribute should be set to Urgent. Default NonUrgent.
		/// </summary>
		public PriorityEnum Priority
		{
			get
			{
				return _priority;
			}
			set
			{
				_priority = value;
			}
		}

		/// <summary>
		/// Specifies a time, in seconds, that the terminal should wait before retrying. This value is only used in control messages from the server.
		/// </summary>
		public uint RetryAfter
		{
			get
			{
				return _retryAfter;
			}
			set
			{
				_retryAfter = value;
			}
		}

		/// <summary>
		/// Specifies whether terminal call handling is synchronous or asynchronous. Default Sync.
		/// </summary>
		public DeviceCallModeEnum DeviceCallMode
		{
			get
			{
				return _deviceCallMode;
			}
			set
			{
				_deviceCallMode = value;
			}
		}

		/// <summary>
		/// Specifies any of the available values for the request type.
		/// </summary>
		public string RequestType
		{
			get
			{
				return requestType;
			}
			set
			{
				requestType = value.Trim();
			}
		}

		/// <summary>
		/// A unique identifier (usually a GUID) for the incomming datagram.
		/// If not set the Data Center assigns one.
		/// </summary>
		public string RequestId
		{
			get
			{
				return _requestId;
			}
			set
			{
				_requestId = value;
			}
		}

		public string ProxyAddressString
		{
			get
			{
				return _proxyAddressString;
			}
			set
			{
				_proxyAddressString = value;
			}
		}

		public string UriString
		{
			get
			{
				return _uriString;
			}
			set
			{
				_uriString = value;
			}
		}
		
		public static byte SequenceNumber
		{
			get
			{
				return _sequenceNumber;
			}
			set
			{
				lock (_sequenceNumberLock)
				{
				_sequenceNumber = value;
				}
			}
		}

		public static byte QDCSequence
		{
			get
			{
				return _QDCIncomingSequence;
			}
			set
			{
				_QDCIncomingSequence = value;
			}
		}

		private byte[] payloadReceived;
		public byte[] PayloadReceivedViaSms
		{
			get
			{
				return payloadReceived;
			}
			set
			{
				payloadReceived = value;
			}
		}

		public static bool IsChecksumWrong
		{
			get
			{
				return isChecksumWrong;
			}
			set
			{
				isChecksumWrong = value;
			}
		}
		#endregion

		public void SignalMTDataReceived()
		{
			if (_waitingForAnAnswer)
			{
				Logger.Write("§§§§§§§§§§ Set !!!", TraceEventType.Warning);
				_MTDataReceivedViaSms.Set();
			}
			else
				Logger.Write("§§§§§§§§§§ Skip set !!!", TraceEventType.Warning);
		}

		
		/// <summary>
		/// Initializes all the data center client attributes
		/// </summary>
		private void initDefaultValues()
		{
			_versionId = "1.0";
			_version = "0.9";
			_expires = 3600;
			_priority = PriorityEnum.Normal;
			_deviceCallMode = DeviceCallModeEnum.Sync;
			_imsi = Microsoft.Automotive.Telephony.ImsiNumber.Value;
		}

		#region Constructors
		public DataCenterClient(string proxyAddress, string uri, string srcApp, string dstApp, int connectionTimeout, int httpRequestTimeout, int maxHttpRetry, int httpRetryTime)
		{
			initDefaultValues();
			_sequenceNumber = 0x00;
			_MOseqNumber = 0x00;
			_proxyAddressString = proxyAddress;
			_uriString = uri;
			_srcApp = srcApp;
			_dstApp = dstApp;
			_connectionTimeout = connectionTimeout;
			_httpRequestTimeout = httpRequestTimeout;
			_maxHttpRetry = maxHttpRetry;
			_httpRetryTime = httpRetryTime;

			_networkDestination = new NetworkDestination(new Guid("436EF144-ABCD-4863-A041-8F905A62C572"));
			_connectionRetryCounter = 0;
		}

		public DataCenterClient(string proxyAddress, string uri, string srcApp, string dstApp, int connectionTimeout, int httpRequestTimeout, int maxHttpRetry, int httpRetryTime, string versionId) : this(proxyAddress, uri, srcApp, dstApp, connectionTimeout, httpRequestTimeout, maxHttpRetry, httpRetryTime)
		{
			_versionId = versionId;
		}

		#endregion

		private object _testAndSetSequenceNumberLock = new object();

		private byte incrementSequenceNumber()
		{
			lock (_testAndSetSequenceNumberLock)
			{
				if (_sequenceNumber == 15)
				{
					_sequenceNumber = 0;
				}
				else
				{
					_sequenceNumber++;
				}
				return _sequenceNumber;
			}
		}

		private bool checkSequenceNumber(byte sequenceNum, ResponseTypeEnum responseType)
		{
			lock (_testAndSetSequenceNumberLock)
			{
				switch (responseType)
				{
					case ResponseTypeEnum.DownloadedAck:
						if (sequenceNum != _MOseqNumber)
							return false;
						return true;
				}

				// The sequence number received must be the same as the one sent
				if (_sequenceNumber != sequenceNum)
				{
					// The two numbers are not the same
						return false;
				}
				else 
				{
					// The two numbers are the same
					return true;
				}
			}
		}

		public void Disconnect()
		{
			if (_gprsConnection != null)
			{
				_gprsConnection.StatusChanged -= new ConnectionStatusEventHandler(connectionStatusChanged);
				_gprsConnection.Release();
				_gprsConnection = null;
			}
			_connected = false;
		}

		public void Connect()
		{
			if (_gprsConnection != null)
			{
				if (_gprsConnection.Status == ConnectionStatus.Established)
					return;
			}

			Disconnect();

			// Our connection should start with 1
			_connectionRetryCounter++;

			// Creating the connection
			_gprsConnection = new Connection(_networkDestination, ConnectionPriority.UpgradeAlways);
			// Registering for connection events
			_gprsConnection.StatusChanged += new ConnectionStatusEventHandler(connectionStatusChanged);
			// Establishing the connection
			_gprsConnection.Establish();

			// Blocking until the connection is done or connection timeout expires
            _connectionEstablishedEvent.WaitOne(_connectionTimeout, false);
		}

		private void connectionStatusChanged(object sender, ConnectionStatusEventArgs e)
		{
			switch (e.Status)
			{
				case ConnectionStatus.Established:
					_connected = true;
                    _connectionEstablishedEvent.Set();
					_connectionRetryCounter = 0;
					break;

				// Any of these states are terminal,so we reconnect until the max retry
                case ConnectionStatus.CouldNotSelectCoverage:
				case ConnectionStatus.DestinationAddressUnavailable:
				case ConnectionStatus.EvdoCallFailed:
				case ConnectionStatus.GprsCallFailed:
				case ConnectionStatus.HighSpeedCallFailed:
				case ConnectionStatus.Link16CallFailed:
				case ConnectionStatus.Released:
				case ConnectionStatus.SatelliteCallFailed:
				case ConnectionStatus.SmsCallFailed:
				case ConnectionStatus.UnableToConnect:
				case ConnectionStatus.WimaxCallFailed:
					if (!_connected && _connectionRetryCounter < 3)
					{
						Connect();
					}
					break;
				// The connection is in progress, we don't do anything
				case ConnectionStatus.Establishing:
				case ConnectionStatus.Releasing:
					break;
			}
		}

		/// <summary>
		/// Internal method to create at first time all the init http request headers
		/// </summary>
		private HttpWebRequest getRequest()
		{
			// Creating the HttpWebRequest
			HttpWebRequest request = (HttpWebRequest) HttpWebRequest.Create(new Uri(_uriString));		

			if (_proxyAddressString != "NULL")
			{
				// Creating the proxy
				WebProxy proxyObject = new WebProxy("http://" + _proxyAddressString + "/", true);
				// Setting the request proxy
				request.Proxy = proxyObject;	
			}


			// Collecting credentials
			ASCIIEncoding encoding = new ASCIIEncoding();
			NetworkCredential nc = ServiceCredentials.UserNamePassword(null);

            ServiceCredentials.UserNamePassword(null);

            // Add authentication to request        
            request.Credentials = new System.Net.NetworkCredential(nc.UserName, GetPassword());
			// Add authentication to request
			string authInfo = nc.UserName + ":" + GetPassword();
			authInfo = Convert.ToBase64String(encoding.GetBytes(authInfo));
			request.Headers.Add("Authorization", "Basic " + authInfo);

			// Setting general configurations to the request:
			request.KeepAlive = true;
			request.Timeout = _httpRequestTimeout;
			request.Method = "POST";
			request.ContentType = "text/plain";
			request.AllowWriteStreamBuffering = true;
			// Setting Headers configurations to the request:
			appendFieldToRequest(request, "X-SrcApp", _srcApp);
			appendFieldToRequest(request, "X-DstApp", _dstApp);
			appendFieldToRequest(request, "X-IMSI", _imsi);
			appendFieldToRequest(request, "X-VersionID", _versionId);
			request.Headers.Add("X-TimeStamp", DateTime.Now.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss"));
			request.Headers.Add("X-DeviceCallMode", _deviceCallMode.ToString().ToUpper());

			return request;		
		}

		/// <summary>
		/// Returns an instance to the HttpWebRequest with all the HTTP headers configured.
		/// </summary>
		public HttpWebRequest GetRequest(bool includeVersion, bool includeExpires, bool includePriority, bool includeRetryAfter, bool includeDeviceCallMode, bool includeRequestType, bool includeRequestId)
		{
			HttpWebRequest request = getRequest();

			if (includeVersion && _version != null && _version != string.Empty)
			{
					request.Headers.Add("X-Version", _version);
			}
			if (includeExpires)
			{
					request.Headers.Add("X-Expires", _expires.ToString());
			}
			if (includePriority)
			{
					request.Headers.Add("X-Priority", (_priority == PriorityEnum.Normal ? "Non-urgent" : _priority.ToString()));
			}
			if (includeRetryAfter)
			{
					request.Headers.Add("X-RetryAfter", _retryAfter.ToString());
			}
			if (includeDeviceCallMode)
			{
					request.Headers.Add("X-DeviceCallMode", _deviceCallMode.ToString());
			}
			if (includeRequestType && requestType != null && requestType != string.Empty)
			{
					request.Headers.Add("X-RequestType", requestType);
			}
			if (includeRequestId && _requestId != null && _requestId != string.Empty)
			{
					request.Headers.Add("X-RequestID", _requestId);
			}

			return request;
		}

		/// <summary>
		/// Private method to append disposable information to the HTTP headers
		/// </summary>
		private void appendFieldToRequest(HttpWebRequest request, string fieldName, string value)
		{
			// Validate the value to be set
			if (value == null || value == string.Empty)
				throw new ApplicationException("The value of the mandatory field " + fieldName + " is not valid.");

			request.Headers.Add(fieldName, value);
		}

		/// <summary>
		/// This function is used to display a Request Name when a Request is
		/// received. This is only for logging purposes/
		/// </summary>
		/// <param name="value">Value of the Request</param>
		/// <returns>returns a string with the name of a request</returns>
		private string GetNameRequestFromValue(byte value)
		{
			string retval = string.Empty;

			switch ((RequestTypeQCName)value)
			{
				case RequestTypeQCName.Authenticated_I: retval = "Authenticated.I";break;
				case RequestTypeQCName.Call_C_Key_C: retval = "Call.C-Key.C";   break;
				case RequestTypeQCName.Clear_C: retval = "Clear.C";        break;
				case RequestTypeQCName.Clear_I: retval = "Clear.I";        break;
				case RequestTypeQCName.Download_I: retval = "Download.I";     break;
				case RequestTypeQCName.Clear_I_bis: retval = "Clear.I(bis)";        break;
				
				default: retval = "**** No match ****"; break;
			}

			return retval;
		}

		/// <summary>
		/// This function is used to display a Response Name when a Response is
		/// received. This is only for logging purposes/
		/// </summary>
		/// <param name="value">Value of the Response</param>
		/// <returns>returns a string with the name of a response</returns>
		private string GetNameResponseFromValue(byte value)
		{
			string retval = string.Empty;

			switch ((ResponseTypeQCName)value)
			{
				case ResponseTypeQCName.Authenticated_C: retval = "Authenticated.C"; break;
				case ResponseTypeQCName.Call_R: retval = "Call.R";          break;
				case ResponseTypeQCName.Clear_C: retval = "Clear.C";         break;
				case ResponseTypeQCName.Clear_R: retval = "Clear.R";         break;
				case ResponseTypeQCName.Download_C: retval = "Download.C";      break;
				case ResponseTypeQCName.Key_R: retval = "Key.R";      break;
				case ResponseTypeQCName.Clear_R_bis: retval = "Clear.R(bis)";         break;
				
				
				default: retval = "**** No match ****"; break;
			}

			return retval;
		}


		public void ModifyRequestResponseResetEvent(bool bSet)
		{
            if (bSet)
			{
				_canProcessNewIncomingMessage.Set();
				Thread.Sleep(0);
			}
			else
				_canProcessNewIncomingMessage.Reset();
		}

		public void WaitForRequestResponseToFinish()
		{
            var isTimeOut = false;
            var waitingCounter = 0;

            while (!isTimeOut)
            {
                isTimeOut = _canProcessNewIncomingMessage.WaitOne(6000, false);
                
                if (!isTimeOut)
                {
                    Logger.Write("WaitForRequestResponseToFinish: Waiting " + waitingCounter, TraceEventType.Warning);
                    waitingCounter++;
                    if (waitingCounter >= 36)
                    {
                        Logger.Write("WaitForRequestResponseToFinish: Timout expired, exiting! ", TraceEventType.Warning);
                        _canProcessNewIncomingMessage.Set();
                        Thread.Sleep(0);
                        return;
                    }
                }
            }
		}
        
        /// <summary>
		/// Generic method to request and get anything you want in the response. Internally, it creates the request, calls the DataCenter and return the response
		/// </summary>
		private byte[] sendRequest(byte[] postData)
		{
			int retry = 0;
			byte[] responseData = null;

			_canProcessNewIncomingMessage.Reset();

			// Loop to retry several times because KeyReq fails frequently
			while (true)
			{
				try
				{
					// Give error if the length is not what we mean
					if (postData.Length < 17)
						throw new WebException("Wrong postData length");

					// Creation of a http request
					HttpWebRequest request = getRequest();

					// Setting method and body
					request.ContentLength = postData.Length;
					request.Accept = "text/*";
					// Sending data
					Logger.Write("postData.Length = " + postData.Length, TraceEventType.Information);
					

					Stream requestStream = request.GetRequestStream();
					string logMsg = "--------> Data Sent: ";

					requestStream.Write(postData, 0, postData.Length);
					if (postData.Length >= 17)
					{
						logMsg += GetNameRequestFromValue ( postData[messageTypeIndex] );
						for (int tt = 0  ; tt < postData.Length ; tt++)
						{
							logMsg = logMsg + " " + postData[tt].ToString ("X2") ;
							if (tt > 150)
							{
								logMsg += "... TotLength = " + postData.Length;
								break;
							}
						}
					}
					
					Logger.Write(logMsg, TraceEventType.Warning);
					
					requestStream.Close();
					
					// Retrieve response
					System.Net.HttpWebResponse response = (HttpWebResponse)request.GetResponse();
					
					// get the length of the memory stream
					Stream responseStream = response.GetResponseStream();
					MemoryStream responseBuffer = new MemoryStream();
					byte[] readBuffer = new byte[1024];
					int bytesRead;
					while ((bytesRead = responseStream.Read(readBuffer, 0, readBuffer.Length)) > 0)
						responseBuffer.Write(readBuffer, 0, bytesRead);
					responseData = responseBuffer.ToArray();

					// Work-around for Bluetooth HTTP
					int customResponseStreamLength = responseData.Length;

					// Check if there is an X-DataCenter Status error
					string xStatus=response.Headers["X-Status"];
					Logger.Write("X Status: " + xStatus, TraceEventType.Warning);
					if (xStatus != "200 OK")
					{
						// Data from the data center in error!
						response.Close();

						Logger.Write("___ Returning null response !!!", TraceEventType.Critical);

						_canProcessNewIncomingMessage.Set();
						Thread.Sleep(0);

						return null;
					}
							
					// Displaying log:
					logMsg = "--------> Data Received: ";
					if (customResponseStreamLength >= 17)
					{
						logMsg += GetNameResponseFromValue ( responseData[messageTypeIndex] );
				
						for (int tt = 0  ; tt < customResponseStreamLength  ; tt++)
						{
							logMsg = logMsg + " " + responseData[tt].ToString ("X2") ;
						}
						Logger.Write(logMsg, TraceEventType.Warning);
					}
					else
					{
						if (customResponseStreamLength == 0)
							logMsg += " Empty message" ;
						else
							logMsg += customResponseStreamLength.ToString() + " bytes read";
						Logger.Write(logMsg, TraceEventType.Warning);
					}
					
					response.Close();

					_canProcessNewIncomingMessage.Set();
					Thread.Sleep(0);
						
					return responseData;
				}
				catch (WebException ex)
				{
					// This is for wrong post data length
					if (ex.Message == "Wrong postData length")
					{
						Logger.Write("Exception sending data: wrong postData length", TraceEventType.Critical);

						_canProcessNewIncomingMessage.Set();
						Thread.Sleep(0);
                        
                        throw new DataCenterCommunicationException("HTTP communication problem. Max retries achieved.");
					}

					Logger.Write("++ Retry:" + retry + ". SendRequest exception: " + ex.Message, TraceEventType.Critical);

					// Retry if maximum retries hasn't been completed:
					if (++retry > _maxHttpRetry)
					{
						Logger.Write("Throwing exception during SendRequest !!!!!!!!!!!", TraceEventType.Critical);

						_canProcessNewIncomingMessage.Set();
						Thread.Sleep(0);

						throw new DataCenterCommunicationException("HTTP communication problem. Max retries achieved.");
					}
					else
					{
						Thread.Sleep(1000 * _httpRetryTime);
					}
				}
			}

		}

		public byte[] RequestAtr(byte[] sessionId)
		{
			// Creation of the request data
			byte[] requestData = { 177 };
			                     //  0xB1

			// Creation of the response data
			return sendRequestAndGetResponse(0x00, incrementSequenceNumber(), sessionId, requestData, (ResponseTypeEnum)177);
		}

		public void ResetSmsSemaphore()
        {
            _MTDataReceivedViaSms = new AutoResetEvent(false);
			_waitingForAnAnswer = false;
		}

		private byte[] waitForResponseViaSms(ResponseTypeEnum responseType)
		{
				Logger.Write("§§§§§§§§§§ Waiting !!!", TraceEventType.Warning);

				// SLEEP UNTIL THE SMS COMES IN....

				byte[] keyRes;
				bool stillWaiting = true;
				int counter = 0;
				while (stillWaiting)
				{
					bool retVal = _MTDataReceivedViaSms.WaitOne(5000, false);

					if (retVal != false)
					{
						Logger.Write("§§§§§§§§§§ Finished waiting OK!!!", TraceEventType.Warning);


						keyRes = PayloadReceivedViaSms;
				
						Logger.Write("§§§§§§§§§§ Reset !!!", TraceEventType.Warning);

						_waitingForAnAnswer = false;
						stillWaiting = false;

						_MTDataReceivedViaSms.Reset();
						return keyRes;
					}
					else
					{
						// We waited 60 times for 5 seconds, which is 5 minutes
						if (counter >= 60)
						{
							Logger.Write("§§§§§§§§§§ Finished waiting: Timedout !!!", TraceEventType.Warning);
							
							_MTDataReceivedViaSms.Reset();
							_waitingForAnAnswer = false;
							stillWaiting = false;

                            throw new DataCenterCommunicationException("SMS communication problem. No Key.R data recived via sms.");
                            
                        }
						else
						{
							counter ++;
							Logger.Write("§§§§§§§§§§ waitForResponseViaSms: End of wait cycle #" + counter, TraceEventType.Warning);
						}
					}
				}
				
				
			return null;
		}

		
		/// <summary>
		/// General method to send a request from the terminal and get a repsonse from the data center.
		/// </summary>
		private byte[] sendRequestAndGetResponse(byte pid, byte sequenceNum, byte[] sessionId, byte[] requestData, ResponseTypeEnum responseType)
		{
			return sendRequestAndGetResponse(pid, sequenceNum, sessionId, requestData, responseType, false);
		}
		
		private byte[] sendRequestAndGetResponse(byte pid, byte sequenceNum, byte[] sessionId, byte[] requestData, ResponseTypeEnum responseType, bool waitForSmsResponse)
		{
			List<byte> dataToSend = new List<byte>();

			byte sequenceFromRequest = GetSequenceFromRequestType(requestData[0]);
			byte requestSentType = requestData[0];

			// Composition of the data to send
			// Adding PID and sequence number
			dataToSend.Add((byte)((pid & 0xF0) | (sequenceFromRequest & 0x0F)));
			_sequenceNumber =  (byte) (sequenceFromRequest & 0x0F);
			// Adding session id
			dataToSend.AddRange(sessionId);
			// Adding the specific data
			dataToSend.AddRange(requestData);

			// Calculation of the data checksum
            byte checksum = Utils.calculateChecksum(dataToSend.ToArray());
			dataToSend.Add(checksum);

			// Once the request is ready it's ready to send it
			byte[] dataReceived = sendRequest(dataToSend.ToArray());
			if (dataReceived == null)
				throw new DataCenterCommunicationException("HTTP communication problem. Data center returned an error status.");
            				
			// Then if there is an answer process it according to the QDC spec
			if (dataReceived.Length == 0)
			{
				if (waitForSmsResponse)
				{
					_waitingForAnAnswer = true;
					dataReceived = waitForResponseViaSms(responseType);
				}
				else  // GENERIC MESSAGE, RETURN THE RESPONSE AS IS.
				{
				return dataReceived;
				}
			}

			// Checksum check.

			// Separating checksum:
			checksum = dataReceived[dataReceived.Length - 1];
			byte[] dataFields = new byte[dataReceived.Length - 1];
			Array.Copy(dataReceived, 0, dataFields, 0, dataFields.Length);

			// If everything is fine then start dissasembling the response
			// First get sessionId, after it, the messages can be received
			byte[] sessionIdData = new byte[SessionIdLength];
			Array.Copy(dataReceived, sessionIdIndex, sessionIdData, 0, SessionIdLength);

			if (DataCenterClient.IsChecksumWrong == true)
			{
				DataCenterClient.IsChecksumWrong = false;
				throw new DataCenterException( ClearReasonCodeEnum.ChecksumError);
			}

			// If the sequence number is wrong then abort the connection
			if (!ValidateSequenceNumber((byte)(dataReceived[sequenceNumberIndex] & sequenceNumberMask), requestSentType, (byte)(dataReceived[messageTypeIndex] & 0x7F) ))
			{
				throw new DataCenterException( ClearReasonCodeEnum.SequenceNumberError);
			}
			
			// Once we have the session id and the sequence number validated we can get the data from the message
			// now start disecting the body of the response message
			byte[] bodyData = new byte[dataFields.Length - 1 - SessionIdLength];
			Array.Copy(dataFields, messageTypeIndex, bodyData, 0, bodyData.Length);

			// Next processing steps are based on the response type
			if ((bodyData[0] & 0x7F) == (byte)responseType || responseType == ResponseTypeEnum.Download)
			{
				// We have the right response message then we can return the right data
				// Get the data processed in the response
				byte[] data = new byte[bodyData.Length - 1];
				Array.Copy(bodyData, 1, data, 0, data.Length);

				return data;
			}
			else
			{
				// Check if the message received was Clear.R
				if (bodyData[0] == 0x07)
				{
					try
					{
						ClearReasonCodeEnum errorCode = (ClearReasonCodeEnum)bodyData[1];
						throw new DataCenterException(errorCode);
					}
					catch (InvalidCastException)
					{
						// In this case it's an error code not valid:
						throw new DataCenterException( (ClearReasonCodeEnum)0X00 , "Received error code not defined");
					}
				}

				throw new DataCenterException("Received wrong sequence response. Requested  " + responseType.ToString() + ", received " + bodyData[0].ToString());
			}
		}

/// <summary>
/// Send data from smartCardData via Patch Protocl
/// </summary>
/// <param name="sessionId"></param>
/// <param name="data"></param>
public byte[] SendToSmartCard(byte[] sessionId, byte[] data)
{
    // Creation of the request data
    var requestData = new byte[data.Length + 1];
    // FromSmcReq: 0x01
    requestData[0] = 0x01;
    Array.Copy(data, 0, requestData, 1, data.Length);

    return sendRequestAndGetResponse(0x00, _sequenceNumber, sessionId, requestData, (ResponseTypeEnum)0x02, true);
}

public bool SendClearToQfv(Session sessId, ClearReasonCodeEnum reasonCode)
    {
    byte[] data = new byte[1] { (byte)reasonCode };

    if (reasonCode == ClearReasonCodeEnum.ClearRequested)
    {
        byte[] clearIEnc = SendMessageToQfvAndGetReply(sessId, RDTCOCmdEnum.ClearI, null);
    }
    else
    {
        byte[] clearREnc = SendMessageToQfvAndGetReply(sessId, RDTCOCmdEnum.ClearC, data);
    }
        

    return true;
}


public byte[] SendMessageToQfvAndGetReply(Session sessId, RDTCOCmdEnum command)
    {
        return this.SendMessageToQfvAndGetReply(sessId, command, null);
    }

/// <summary>
/// Send message to Qfv And Get Reply
/// <param name="command">command id.</param>   
/// <param name="data">message data.</param>   
/// </summary>
public byte[] SendMessageToQfvAndGetReply(Session sessId, RDTCOCmdEnum command, byte[] data)
{
    PatchMessage msgToSend = new PatchMessage();

    msgToSend.Pid = 0x00;
    msgToSend.Session = sessId.Id;

    msgToSend.Command = command;
    msgToSend.SequenceNumber = sessId.GetNextSequence(msgToSend);
    
    msgToSend.Data= data;

    msgToSend.CreateRawMessageData();
    
    msgToSend.Direction = RDTCOMsgDirection.MO;
    sessId.AddToHistory(msgToSend);


    // Creation of the request data
    byte[] requestData = msgToSend.RawMessageData;

    if (requestData.Length < 17)
    {
        Logger.Write("   Bad PatchMessage: Pid = 0x" + msgToSend.Pid.ToString("X2") , TraceEventType.Critical);
        Logger.Write("   Bad PatchMessage: SeqNumber = " + msgToSend.SequenceNumber.ToString() , TraceEventType.Critical);
        Logger.Write("   Bad PatchMessage: Session length = " + msgToSend.Session.Length.ToString() , TraceEventType.Critical);
        Logger.Write("   Bad PatchMessage: Cmd = " + msgToSend.Command, TraceEventType.Critical);
        Logger.Write("   Bad PatchMessage: data length = " + data.Length.ToString(), TraceEventType.Critical);
        if (msgToSend.Command == RDTCOCmdEnum.ClearR || msgToSend.Command == RDTCOCmdEnum.ClearR) 
        {
            sessId.StartNewSession(sessId.LoadSavedSessionId(), false);

            msgToSend.Session = sessId.Id;
            msgToSend.SequenceNumber = sessId.GetNextSequence(msgToSend);
            msgToSend.CreateRawMessageData();
        }

        Logger.Write("  Bad PatchMessage...new session length = " + msgToSend.Session.Length.ToString(), TraceEventType.Critical);
        
    }

    byte[] dataReceived = sendRequest(msgToSend.RawMessageData);

    if (dataReceived == null)
    {
        Logger.Write("SendMessageToQfvAndGetReply ... got a network error -> Quitting", TraceEventType.Critical);
        sessId.ClearReason = ClearReasonCodeEnum.NetworkError;
        return null;
    }
    
    PatchMessage incMsg;
    
    if (sessId.DoesCmdNeedReply(msgToSend))
    {
        _waitingForAnAnswer = true;
    
        try
        {
            incMsg = waitForPatchResponse(msgToSend, sessId);
            CheckForClearMessages(msgToSend, incMsg, sessId);
        }
        catch
        {
            return null;
        }
    }
    else
    {
        this.ModifyRequestResponseResetEvent(true);
        
        return dataReceived;
    }

    return incMsg.Data;
}

private void CheckForClearMessages(PatchMessage sentMsg, PatchMessage incMsg, Session sessId)
{
    switch (sessId.ClearReason)
    {
        case ClearReasonCodeEnum.NoError:
            break;
            
        }
    }


private PatchMessage waitForPatchResponse(PatchMessage msgSent, Session sess)
{
        PatchMessage incMsg = new PatchMessage();
        
        Logger.Write("§§§§§§§§§§ waitForPatchResponse:Waiting !!!", TraceEventType.Warning);

        bool stillWaiting = true;
        int counter = 0;
        while (stillWaiting)
        {
            bool retVal = _MTDataReceivedViaSms.WaitOne(15000, false);

            if (retVal != false)
            {
                Logger.Write("§§§§§§§§§§ waitForPatchResponse:Finished waiting OK!!!", TraceEventType.Warning);


                incMsg = sess.LastMsgReceived;
                
                Logger.Write("§§§§§§§§§§ waitForPatchResponse:Reset !!!", TraceEventType.Warning);

                _waitingForAnAnswer = false;
                _MTDataReceivedViaSms.Reset();
                stillWaiting = false;
            }
            else
            {
                // We waited 20 times for 15 seconds, which is 5 minutes
                if (counter >= 20)
                {
                    stillWaiting = false;
                    Logger.Write("§§§§§§§§§§ waitForPatchResponse:Finished waiting: Timedout !!!", TraceEventType.Warning);

                    _MTDataReceivedViaSms.Reset();
                    _waitingForAnAnswer = false;
                    
                    sess.ClearReason = ClearReasonCodeEnum.AuthenticationStepTimedOut;
                    throw new DataCenterCommunicationException("SMS communication problem. No Key.R data recived via sms.");

                }
                else
                {
                    counter ++;
                    Logger.Write("§§§§§§§§§§ End of wait cycle #" + counter, TraceEventType.Warning);
                    System.Threading.Thread.Sleep(0);
                }
            }
        }

        return incMsg;
    }
    
		/// <summary>
		/// Requests for a list of downloads to the data center. The request use a Request Download List format.
		/// </summary>
		/// <returns>A DownloadRequestList object</returns>
		public DownloadRequestList RequestDownloadRequestList(byte[] sessionId)
		{
						
			// Creation of the request data
			byte[] requestData = { 0xB2};
			// Creation of the response data
			byte[] responseData = sendRequestAndGetResponse(0x00, incrementSequenceNumber(), sessionId, requestData, (ResponseTypeEnum)0xB2);

			// Creation of the DownloadRequestList object
			DownloadRequestList downloadRequestList = new DownloadRequestList();

			downloadRequestList.Overview= (responseData[0] == 0x00 ? false : true);
			downloadRequestList.EventsAndFaults = (responseData[1] == 0x00 ? false : true);
			downloadRequestList.DetailedSpeed = (responseData[2] == 0x00 ? false : true);
			downloadRequestList.TechnicalData = (responseData[3] == 0x00 ? false : true);
			downloadRequestList.CardDownload = responseData[4];
			downloadRequestList.AdditionalData = responseData[5];
		
			// The next 5 bytes of information refere to calendar with activities.  
			//CalendarDay max is 3 CalendarDay objects.
			downloadRequestList.CalendarDayActivities = new CalendarDay[(responseData.Length - 6)/5];
			int calendarDayActivitiesIndex = 0;
			// Starting wit CalendarDay indexed at 6:
			for (int i = 6; i < responseData.Length;)
			{
				downloadRequestList.CalendarDayActivities[calendarDayActivitiesIndex] = new CalendarDay();
				downloadRequestList.CalendarDayActivities[calendarDayActivitiesIndex]._DataInputType = (DataInputType)responseData[i++];
				// Calculate the date in DateTime format
				downloadRequestList.CalendarDayActivities[calendarDayActivitiesIndex]._CalendarDateTime = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds((responseData[i++] << 24) + (responseData[i++] << 16) + (responseData[i++]<<8) + responseData[i++]);
				calendarDayActivitiesIndex++;
			}

			return downloadRequestList;
		}

		/// <summary>
		/// Send the driver card data to the data center
		/// </summary>
		public void SendDownloadedData(Session session, DownloadInfo downloadedData)
		{

			List<byte> dataToSend = new List<byte>();

			// First Byte = StatusByte
			dataToSend.Add((byte)downloadedData.status);
			// Second Byte = Number of sections
			dataToSend.Add((byte)(downloadedData.data.Count));
			
			Logger.Write("SendDownloadedData # of sections:" + downloadedData.data.Count, TraceEventType.Information);

			foreach (DownloadData dataSection in downloadedData.data)
			{
			    if (dataSection.type == TransferDataType.jobCompleted)
			        dataToSend.Add((byte)TransferDataType.vehicleUnitDownloadData);
			    else
			        dataToSend.Add((byte)dataSection.type);
				
				dataToSend.Add((byte)(dataSection.rawData.Length & 0xFF));
				dataToSend.Add((byte)((dataSection.rawData.Length >> 8) & 0xFF));
				dataToSend.Add((byte)((dataSection.rawData.Length >> 16) & 0xFF));
				dataToSend.Add((byte)(dataSection.rawData.Length >> 24));

				Logger.Write("SendDownloadedData. " + dataSection.type + " section size: " + dataSection.rawData.Length + " bytes" ,  TraceEventType.Information); 

				dataToSend.AddRange(dataSection.rawData);
			}


			// Sending the message and checking if there is a network error
			byte[] DataDownloaded =  SendMessageToQfvAndGetReply(session, RDTCOCmdEnum.DownloadI, dataToSend.ToArray());

			if (DataDownloaded == null)
			{
				// Ouch!, a network error!
				Logger.Write("SendDownloadedData failed due to network error :-(", TraceEventType.Critical);
			}
			else
			// We've created a valid MTDataAcknowledge PatchMessage so let's increment it's sequence
			// '_MOseqNumber' and make sure the seq is [0..15]
			{
				_MOseqNumber ++;
				if (_MOseqNumber > 15)
					_MOseqNumber = 0;
			}
		}


		public void SendError(byte[] sessionId, ClearReasonCodeEnum errorCode, string errorMessage)
		{
			UTF8Encoding encoder = new UTF8Encoding();
			byte[] errorMessageData = encoder.GetBytes(errorMessage);
			byte[] messageData = new byte[errorMessageData.Length + 2];
			messageData[0] = 0x09;
			messageData[1] = (byte) errorCode;

			Array.Copy(errorMessageData, 0, messageData, 2, errorMessageData.Length);

			// Sending the message Error, waiting for SMS for a Response
			sendRequestAndGetResponse(0x00, incrementSequenceNumber(), sessionId, messageData, ResponseTypeEnum.Clear, true);
		}

		public void SendError(byte[] sessionId, ClearReasonCodeEnum errorCode, Exception ex)
		{
			string errorMessage = ex.Message;

			if (ex.InnerException != null)
			{
				errorMessage += "--InnerError: " + ex.InnerException.Message;
			}
			
			this.SendError(sessionId, errorCode, errorMessage);
		}


		public void SendError(byte[] sessionId, ClearReasonCodeEnum errorCode)
		{	
			byte[] messageData = {0X09, (byte)errorCode};

			if (errorCode == ClearReasonCodeEnum.InitialStatusReadError)
				sendRequestAndGetResponse(0x00, incrementSequenceNumber(), sessionId, messageData,  ResponseTypeEnum.Clear, false);
			else
				sendRequestAndGetResponse(0x00, incrementSequenceNumber(), sessionId, messageData,  ResponseTypeEnum.Clear, true);
		}

		public void SendActivationCompleted(byte[] sessionId)
		{
			// Creating the byte array to use it for the request
			byte[] requestData = {22};
			// Sending the message with the index sequence readed. It's needed a response from the DataCenter
			sendRequestAndGetResponse(0x00, _sequenceNumber, sessionId, requestData,  ResponseTypeEnum.Clear);
		}

		public void SendDeactivationCompleted(byte[] sessionId)
		{
			// Creating the byte array to use it for the request
			byte[] requestData = {23};
			// Sending the message with the index sequence readed. It's needed a response from the DataCenter
			sendRequestAndGetResponse(0x00, _sequenceNumber, sessionId, requestData,  ResponseTypeEnum.Clear);
		}


		/// The status byte, sent in Key.C, is to be used by a QDC to indicate to the data center status events of interest to the 
		/// Authority, e.g. low memory on the QDC. This is a free field whose values are to be defined by the Authority and the QDC Supplier

		public void SendStatus(byte[] sessionId, byte statusValue)
		{
			// Creating the byte array to use it for the request
			byte[] requestData = {24,statusValue};
			// Sending the message with the index sequence readed. It's needed a response from the DataCenter
			sendRequestAndGetResponse(0x00, _sequenceNumber, sessionId, requestData,  ResponseTypeEnum.Clear);
		}

		public void SendAuthenticationCompleted(byte[] sessionId)
		{
			// Creating the byte array to use it for the request
			byte[] requestData = {3};
			// Sending the message with the index sequence readed. It's needed a response from the DataCenter
			sendRequestAndGetResponse(0x00, _sequenceNumber, sessionId, requestData,  ResponseTypeEnum.AuthenticationCompleted, true);
		}

		public void SendClearAck(byte[] sessionId, byte clearSequenceNumber)
		{
			// Check if it's an empty session, in this case there is nothing to send
			byte[] messageData = { 0x08 };

			bool isEmptySession = true;
			for (int i = 0; i < sessionId.Length; i++)
			{
				if (sessionId[i] != 0x00)
				{
					isEmptySession = false;
					break;
				}
			}
			
			// Not to send any message if it's an empty session
			if (isEmptySession)
				return;

			// Including the sequence number. We have to force it due to the clear Message. 
			// This data is use when the clear was generate by the data center. The sequence number should be set by that data.
			// When the clear is generate by the device, the value should be 0.
			SequenceNumber = clearSequenceNumber;

			// Sending the message with the forced sequency number received from the Clear's message
			sendRequestAndGetResponse(0x00, clearSequenceNumber, sessionId, messageData,  ResponseTypeEnum.Clear);
		}

		private bool ValidateSequenceNumber(byte inSeq, byte requestSent, byte resp)
		{
			bool validSequence = false;

			switch(requestSent)
			{
				case 0x01: //FromSmcReq 
					// FromSmcRes: 0x02
					if (resp == 0x02)
					{
						if (inSeq == (byte)(_QDCIncomingSequence + 1) || (inSeq == 0x00 && _QDCIncomingSequence == 0x0F))
						{
							_QDCIncomingSequence = (byte)(_QDCIncomingSequence + 1);
							validSequence = true; 
						}
					}

					// Clear.I: 0x07
					if (resp == 0x07)
					{
						if (inSeq == (byte)(_QDCIncomingSequence + 1) || (inSeq == 0x00 && _QDCIncomingSequence == 0x0F))
						{
							_QDCIncomingSequence = (byte)(_QDCIncomingSequence + 1);
							validSequence = true; 
						}
					}
					break;

				case 0x03: //Key.C. Expects Key.R (0x04)
					// Key.R
					if (resp == 0x04)
					{
						if (inSeq == (byte)(_QDCIncomingSequence + 1) || (inSeq == 0x00 && _QDCIncomingSequence == 0x0F))
						{
							_QDCIncomingSequence = (byte)(_QDCIncomingSequence + 1);
							validSequence = true; 
						}
					}

					// Clear.I: 0x07
					if (resp == 0x07)
					{
						if (inSeq == (byte)(_QDCIncomingSequence + 1) || (inSeq == 0x00 && _QDCIncomingSequence == 0x0F))
						{
							_QDCIncomingSequence = (byte)(_QDCIncomingSequence + 1);
							validSequence = true; 
						}
					}
					break;
					
				case 0x05:  // MTDataReqest
					// MTDataAck -> 0x06
					if (resp == 0x06)
					{
						if (inSeq == _QDCOutgoingSequence )
						{
							_QDCOutgoingSequence = (byte)(_QDCOutgoingSequence + 1);
							validSequence = true; 
						}
					}
				
					// Clear.I: 0x07
					if (resp == 0x07)
					{
						if (inSeq == _QDCOutgoingSequence )
						{
							_QDCOutgoingSequence = (byte)(_QDCOutgoingSequence + 1);
							validSequence = true; 
						}
					}
					break;

				case 0x09: 
					// Clear.C -> 0x08
					if (resp == 0x08)
					{
						if (inSeq == _QDCOutgoingSequence )
						{
							_QDCOutgoingSequence = (byte)(_QDCOutgoingSequence + 1);
							validSequence = true; 
						}
					}

					break;

				case 0x02:// FromSmcRes upcoming from a FromSmcReq		
				case 0x04: // Key.C	Waiting for downloads upcoming from a RDTCODonlinad Req				
					break;
			}
			if (_QDCIncomingSequence == 0x10)
				_QDCIncomingSequence = 0x00;

			if (_QDCOutgoingSequence == 0x10)
				_QDCOutgoingSequence = 0x00;

			return validSequence;

		}

		public void ResetOutgoingSequenceNumber()
		{
			_QDCOutgoingSequence = 0x00;
		}

		private byte GetSequenceFromRequestType(byte request)
		{
			byte retval;
			switch(request)
			{
				case 0x01: //FromSmcReq
					retval = _QDCIncomingSequence; 
					break;
				case 0x03: //Key.C
					retval = _QDCIncomingSequence; 
					break;
				case 0x05: //MTDataReqest
					retval = _QDCOutgoingSequence; 
					break;
				case 0x09: //Clear.I
					retval = _QDCOutgoingSequence; 
					_QDCOutgoingSequence = 0x00;
					Logger.Write("_QDCOutgoingSequence set to 0 after Clear.I", TraceEventType.Information);
					break;
				case 0x08: //Clear.C
					retval = _QDCIncomingSequence; 
					_QDCOutgoingSequence = 0x00;
					Logger.Write("_QDCOutgoingSequence set to 0 after Clear.C", TraceEventType.Information);
					break;
				default: throw new Exception("GetSequenceFromRequestType: Wrong request type");
			}
			return retval;
		}

        /// <summary>
		/// Private method used to obtain the DataCenter password based on the kernel device ID.
		/// </summary>
		private static string GetPassword()
		{
			// Collecting device Id to use like DataCenter password
			string password = "";
             var deviceId = Marshal.AllocHGlobal(128);
            try
            {
                DPS_GetDeviceIDs(deviceId);
                for ( int i=16; i<32; i++ )
                    password += Marshal.ReadByte(deviceId, i).ToString("X2") ;
            }
            finally
            {
                Marshal.FreeHGlobal(deviceId);
            }

			return password;
		}
	}
}
