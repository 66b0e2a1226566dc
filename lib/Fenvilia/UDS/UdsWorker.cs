using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading;
using Fenvilia.Configuration;
using Microsoft.Automotive.Power;
using Fenvilia.Transport;
using Fenvilia.Logging;
using Fenvilia.DiagnosticsUtilities;

namespace Fenvilia.UDS
{
	public class UdsMessage
	{
		private Guid  msgId;
		private byte[] msgFrame;

		public UdsMessage()
		{
		}
	}
	
	public class UdsWorkerRequest
	{
		public ManualResetEvent callerReference;
		public byte[] requestContent;
		public DateTime timeStamp;
		public int expectedResponses = 1;
		public int timeout = 5000;
	}
	
	public class UdsWorkerResponse
	{
		public DateTime timeStamp;
		public byte[] responseContent;
	}
	
	public class UdsWorkerResponses
	{
		public UdsWorkerResponseState State;
		public ManualResetEvent callerReference;
		public List<UdsWorkerResponse> Items;
	}

	public class UdsWorker
	{
		
		// queue of requests
		private Queue<UdsWorkerRequest> RequestQueue;
		// queue of responses
		private Queue<UdsWorkerResponses> ResponseQueue;
		// the actual transport layer
		private IIndependentTransportsClient _itcl;
		// the communication layer element that manages exceptions
		private Ecu157653ExceptionHandler _exceptionHandler;
		// internal data
		private ManualResetEvent _eventEnqueued;
		// command output processing state
		private enum ServiceExecuteState {Start = 0, Sent, Received, Succeeded, Aborted};
		private int serviceTimeout;
		// the basic socket receive timeout to be reset after every ServiceExecute
		// call eventually set to a different value after UDS 0x7F 78 ResponsePending occurrence
		private int basicReceiveTimeout;
		// size of the buffer used to receive a single response
		private int maxResponseByteSize;
		// retry in case to artefacts occur (number of time to resend a request if no response was sent)
		private uint maxRetry;
		// delay in milliseconds to be used in case of a WaitAndRetry response
		private int delay;
	
		public Ecu157653ExceptionHandler ExceptionHandler
		{
			get { return this._exceptionHandler; }
			set { this._exceptionHandler = value; }
		}
	
		public UdsWorker(IIndependentTransportsClient itc)
		{
			try
			{
				_itcl = itc;
				_exceptionHandler = new Ecu157653ExceptionHandler();
				RequestQueue = new Queue<UdsWorkerRequest>();
				ResponseQueue = new Queue<UdsWorkerResponses>();
				_eventEnqueued = new ManualResetEvent(false);
			}
			catch(Exception _e)
			{
				throw new SystemException(_e.Message, _e);
			}
			
			ConfigurationSettings _settings = new ConfigurationSettings();
			serviceTimeout			= Convert.ToInt32(_settings.AppSettings.Get("ServiceTimeout"), 10);
			maxResponseByteSize		= Convert.ToInt32(_settings.AppSettings.Get("MaxResponseByteSize"), 10); 
			delay					= Convert.ToInt32(_settings.AppSettings.Get("DelayForWaitAndRetry"), 10);
			maxRetry				= Convert.ToUInt32(_settings.AppSettings.Get("MaxRetry"), 10);
			basicReceiveTimeout		= _itcl.ReceiveTimeout;
		}
		
		private ManualResetEvent SetRequest(UdsWorkerRequest request)
		{
			try
			{
				// assign the request a ManualResetEvent to synchronize caller access
				request.callerReference = new ManualResetEvent(false);
				
				// enqueue the request
				lock (RequestQueue)
					RequestQueue.Enqueue(request);
				_eventEnqueued.Set();
			}
			catch(Exception e)
			{
				Logger.Write("UdsWorker: SetRequest throws exception: " + e.Message, TraceEventType.Error);
				throw new SystemException(e.Message, e);
			}

			return request.callerReference;
		}

		private UdsWorkerResponses GetResponse(ManualResetEvent callerReference)
		{
			UdsWorkerResponses _response = new UdsWorkerResponses();
			
			try
			{
				if (callerReference.WaitOne(serviceTimeout, false))
				{
					lock (ResponseQueue)
						for (int i = 0; (i <= 10) && (ResponseQueue.Count > 0); i ++)
							_response = ResponseQueue.Dequeue();
					
					callerReference.Reset();
				}
				else
				{
					lock (ResponseQueue)
						if (ResponseQueue.Count > 0)
							ResponseQueue.Clear();
					
					throw new NoUdsResponseForRequest("GetResponse timed out");
				}
			}
			catch(NoUdsResponseForRequest _uds)
			{
				Logger.Write("UdsWorker: GetResponse timed out, after " 
				             + serviceTimeout + " milliseconds.", TraceEventType.Error);
				throw _uds;
			}
			catch(Exception e)
			{
				Logger.Write("UdsWorker: Never enter here !!!!", TraceEventType.Error);
				throw new SystemException(e.Message, e);
			}
			return _response;
		}

		/// <summary>
		/// This method is the one which is exposed to the other layers and manages decisions
		/// and exceptions as well. The request is queued for the worker thread and the
		/// response is checked against the positive response code; negative responses are
		/// passed to the exception handler, which decides whether to abort or to resend
		/// the same request after a delay, up to the given number of retries.
		/// </summary>
		/// <param name="request">
		/// A <see cref="UdsWorkerRequest"/>
		/// </param>
		/// <returns>
		/// A <see cref="UdsWorkerResponses"/>
		/// </returns>
		public UdsWorkerResponses ServiceExecute(UdsWorkerRequest request, uint positiveCode, int delay, uint retry)
		{
			ManualResetEvent _event = new ManualResetEvent(false);
			UdsWorkerResponses r = new UdsWorkerResponses();
			r.State = UdsWorkerResponseState.Nothing;
			request.timeout = basicReceiveTimeout;
			uint count = 0;
			ServiceExecuteState state = ServiceExecuteState.Start;
			while ((int) state < 3)
			{
				switch (state)
				{
					case ServiceExecuteState.Start:
						_event = SetRequest(request);
						state = ServiceExecuteState.Sent;
						break;
					case ServiceExecuteState.Sent:
						r = GetResponse(_event);
						state = ServiceExecuteState.Received;
						break;
					case ServiceExecuteState.Received:
						if (r == null){
							throw new NullReferenceException();
						}
						if (r.Items.Count <= 0) {throw new NoUdsResponseForRequest("");}
						
						if (r.Items[0].responseContent[0] == (byte)positiveCode)
						{
							r.State = UdsWorkerResponseState.Succeeded;
							state = ServiceExecuteState.Succeeded;
						}
						else
						{
							Logger.Write("Ecu157653: bad response !!!", TraceEventType.Verbose);
							if (r.Items[0].responseContent[0] == 0x7f && 
							    r.Items[0].responseContent[1] == request.requestContent[0])
							{
								Logger.Write("Ecu157653: rc[1] = " + r.Items[0].responseContent[1], TraceEventType.Verbose);
								
								// Handling communication exceptions
								switch(_exceptionHandler.ExceptionHandling(
									r.Items[0].responseContent[2], r.Items[0].responseContent[1]))
								{
									case UdsBehaviour.None:
										r.State = UdsWorkerResponseState.Aborted;
										state = ServiceExecuteState.Aborted;
										break;
									
									case UdsBehaviour.WaitAndRetry:
										// The response demands the client for a resend
										// the request
										state = ServiceExecuteState.Start;
										count ++;
										Thread.Sleep(delay);
										break;
									default:
										r.State = UdsWorkerResponseState.Nothing;
										state = ServiceExecuteState.Aborted;										
										break;
								}
							}
							else
							{
								Logger.Write("Ecu157653: else branch: rc[0] = " + r.Items[0].responseContent[0], TraceEventType.Verbose);
								lock (RequestQueue)
								while(RequestQueue.Count > 0){
									RequestQueue.Dequeue();
								}
								lock (ResponseQueue)
								while(ResponseQueue.Count > 0){
									ResponseQueue.Dequeue();   //in case responder is faster than dequeing operations
								}
								
								r.State = UdsWorkerResponseState.Aborted;
								state = ServiceExecuteState.Aborted;
							}
							
						}
						if (count > retry)
						{
							r.State = UdsWorkerResponseState.Aborted;
							state = ServiceExecuteState.Aborted;
						}
						break;
				}
			}
			return r;
		}
		
		public UdsWorkerResponses ServiceExecute(UdsWorkerRequest request, uint positiveCode, int delay)
		{
			return ServiceExecute(request, positiveCode, delay, maxRetry);
		}
		
		public UdsWorkerResponses ServiceExecute(UdsWorkerRequest request, uint positiveCode)
		{
			return ServiceExecute(request, positiveCode, delay);
		}
		
		
		/// <summary>
		/// This is the separate working thread that gets a request from the
		/// UdsWorkerRequest (the queued requests) and issues the actual request via
		/// the transport interface ... then it gets the response from that interface
		/// and put it back to the caller via the UdsWorkerResponse.
		/// </summary>
		private void UdsWorkerThread()
		{
			long returnCode = 0;
			ExtendedAutomotivePowerState eapsDetails = default(ExtendedAutomotivePowerState);
			string connection = null;
			
			IndependentTransportsStream itStream = _itcl.GetStream();
			UDSErrors _uErrors;
			try
			{
				_uErrors = new UDSErrors();
			}
			catch (Exception)
			{
                _uErrors = new UDSErrors();
			}
			
			// Outer while loop is to manage the actual thread
			while(true)
			{
				try
				{
					// initialize continuation on binary semaphores
					bool keepGoing = true;
					bool broadcastRequest = false;

					if (RequestQueue.Count == 0)
					{
						_eventEnqueued.WaitOne();
						_eventEnqueued.Reset();
					}
				
					UdsWorkerRequest _request;
					try
					{
						lock (RequestQueue)
							_request = RequestQueue.Dequeue();
						if (_request.expectedResponses < 0)
						{
							Logger.Write("_request.expectedResponses < 0", TraceEventType.Error);
							throw new ArgumentOutOfRangeException("expectedResponses < 0");	
						}
					}
					catch(Exception _exc)
					{
						Logger.Write("-----> Problem during RequestQueue.Dequeue(), due to exception: " + 
						             _exc.Message,	TraceEventType.Error);
						continue;
					}

					UdsWorkerResponses _response = new UdsWorkerResponses();
					_response.Items = new List<UdsWorkerResponse>();
					_response.callerReference = _request.callerReference;
					for (uint i = 0; i < _request.expectedResponses; i ++)
					{
						UdsWorkerResponse _r = new UdsWorkerResponse();
						byte[] responseBuffer = new byte[maxResponseByteSize];
						
						_itcl.ReceiveTimeout = basicReceiveTimeout;
						try
						{
							int responseBytes = -1;
							// Loop is necessary to handle a ResponsePending and diferrentiate it
							// from a SocketTimeout exception
							bool repeatLoop = true;
							uint resendCount = 0;
							while(repeatLoop)
							{
								repeatLoop = false;

								if (keepGoing)
								{
									try
									{
										if (broadcastRequest)
										{
											itStream.Write(new byte[] {0x10, 0x7e}, 0, 2);
											byte[] dummyResponseBuffer = new byte[maxResponseByteSize];
											responseBytes = itStream.ReadWithTimestamp(dummyResponseBuffer, 0, Math.Min(4095, dummyResponseBuffer.Length), out returnCode);
											broadcastRequest = false;
										}
										
										itStream.Write(_request.requestContent, 
										             0, 
										             _request.requestContent.Length);
										keepGoing = false;
									}
									catch (Exception _e)
									{
										throw new TransportWriteException("Error while writing request on the stream", _e);
									}
								}
								
								try
								{
									responseBytes = itStream.ReadWithTimestamp(responseBuffer, 0, Math.Min(4095, responseBuffer.Length), out returnCode);

									PowerStates systemPowerState = AutomotivePowerNotifications.GetSystemPowerState (out connection, out eapsDetails);
									if (((systemPowerState & PowerStates.POWER_STATE_ON) == PowerStates.POWER_STATE_ON) && ((eapsDetails == ExtendedAutomotivePowerState.Off) || (eapsDetails == ExtendedAutomotivePowerState.Unknown)))
									{
										// power is off although the POWER_STATE_ON bit is still set: treat it as a timeout
										SocketException powerOffED = new SocketException(10060);
										throw powerOffED;
									}
								}
								catch (SocketException _se)
								{
									// no response: build a fake negative response 0x7f 0x00 <code>
									responseBytes = 3;
									responseBuffer[0] = 0x7f;
									responseBuffer[1] = _request.requestContent[0];
								
									if (_se.ErrorCode == 10060) // Timeout
									{
										if (_request.expectedResponses > 1)
										{
											responseBuffer[2] = 0x03; //means a broadcast request
										}
										else
										{
											responseBuffer[2] = 0x02; //means not a broadcast request
										}
									}
									else
									{
										responseBuffer[2] = 0x01; //generic socket failure
									}
								}

								// That's the beginning of what the node is able to respond
								if (responseBuffer[0] == 0x7F)
								{
									switch (responseBuffer[2])
									{
										// ResponsePending
										case 0x78:
											if (!_uErrors.ResponsePending)
											{
												if (_itcl.ReceiveTimeout == basicReceiveTimeout)
												{
													_itcl.ReceiveTimeout += _itcl.ResponsePendingTimeout;
												}
												repeatLoop = true;
											}
											break;
											
										// 0x7f 0x0 0x2 = timeout on a non-broadcast request: send it again
										case 0x2:
											if (resendCount++ < maxRetry)
											{
												keepGoing = true;
												repeatLoop = true;
												broadcastRequest = true;
											}
											break;
									}
								}
							} // this is the closure of the while'loop opened before
							
							_r.responseContent = new byte[responseBytes];
							_r.timeStamp = DateTime.Now;
							for (uint j = 0; j < responseBytes; j ++)
								_r.responseContent[j] = responseBuffer[j];

							// debug response
							string _rc = " Length:" + responseBytes.ToString() + " ";
							for (uint j = 0; j < responseBytes; j ++)
								_rc += responseBuffer[j].ToString("X2") + " ";
							Logger.Write("ResponseReceived:" + _rc, TraceEventType.Verbose);

							_response.Items.Add(_r);
						}
						catch(Exception _e)
						{
							Logger.Write("Error inside UDSWorkerThread, CAN write-read cycle. " + 
							        "Exception: " + 
							             _e.Message,	TraceEventType.Error);
							throw _e;
						}
					}
				
					lock (ResponseQueue)
						ResponseQueue.Enqueue(_response);
				
					_response.callerReference.Set();
				}
				catch (Exception)
				{
					lock (RequestQueue)
					while (RequestQueue.Count > 0) 
					{RequestQueue.Dequeue();}
					lock (ResponseQueue)
					while (ResponseQueue.Count > 0) 
					{ResponseQueue.Dequeue();}
				}
			}
		}
			
		public void Run()
		{
			Thread _mainThread = new Thread(UdsWorkerThread);
			_mainThread.IsBackground = true;
			_mainThread.Start();
		}
	}
}
