/*
 * Builds a UDS ECU object whose service groups all talk through one shared UdsWorker created from
 * the given transport client. Each constructor passes its configuration source to the base class
 * and then calls InitializeCommunication, which creates the worker, hands it to the six
 * service-group objects and starts the worker's background thread. Error-policy flags set through
 * ThrowExceptionIfErrorsOccurred go straight to the worker's exception handler, so they apply to
 * every service group at once.
 */
using System;
using Fenvilia.DiagnosticsUtilities;
using Fenvilia.Transport;
using Fenvilia.Configuration;
using System.Xml;
using Fenvilia.Logging;

namespace Fenvilia.UDS
{
	public class Ecu157653 : GenericUdsECU
	{
		// the communication manager
		private UdsWorker _communicationManager;
		
		private VehicleAddress _remoteVuAddress;
		
		private Ecu157653ExceptionHandler _udsExceptionHandler = null;
		
		public Ecu157653(IIndependentTransportsClient itcl)
			: base(itcl)
		{
			InitializeCommunication(itcl);
		}
		
		public Ecu157653(string XmlConfigPath, IIndependentTransportsClient itcl)
			: base(XmlConfigPath, itcl)
		{
			InitializeCommunication(itcl);
		}
		
		public Ecu157653(XmlDocument XmlConfigDocument, IIndependentTransportsClient itcl)
			: base(XmlConfigDocument, itcl)
		{
			InitializeCommunication(itcl);
		}
		
		/// <summary>
		/// Run comes last so the thread starts only once every service group holds the worker;
		/// without it, queued requests are never sent and each call times out in GetResponse.
		/// </summary>
		private void InitializeCommunication(IIndependentTransportsClient itcl)
		{
			_communicationManager 			= new UdsWorker(itcl);
			
			diagnosticAndCommunicationManagement
				= new DiagnosticAndCommunicationManagement_157653(_communicationManager);
			dataTransmission
				= new DataTransmission_157653(_communicationManager);
			storedDataTransmission
				= new StoredDataTransmission_157653(_communicationManager);
			inputOutputControl
				= new InputOutputControl_157653(_communicationManager);
			remoteActivationOfRoutine
				= new RemoteActivationOfRoutine_157653(_communicationManager);
			uploadDownload
				= new UploadDownload_157653(_communicationManager);
			
			_communicationManager.Run();
		}
		
		public override Guid	DiagnosticSessionControl(Guid sessionID, SessionControl controlRequest)
		{
			throw new Exception("The method or operation is not implemented.");
		}
		
		public override Guid	DiagnosticSessionControl(SessionControl controlRequest)
		{
			throw new Exception("The method or operation is not implemented.");
		}
		
		public override void TesterPresentControl(TesterPresentControl controlRequest)
		{
			throw new Exception("The method or operation is not implemented.");
		}
		
		public override void ThrowExceptionIfErrorsOccurred(UDSErrors unmanagedConditions)
		{
			// A flag set to true here makes the matching negative response throw instead of being
			// retried after a delay.
			_communicationManager.ExceptionHandler.ManageableExceptions = unmanagedConditions;
		}
	}
}
