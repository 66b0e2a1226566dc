using System;
using System.Runtime.InteropServices;
using System.Threading;

using BRARITIA.Utils;

namespace BRARITIA.Diagnostic
{
	/// <summary>
	/// Class handler of CANGrabber.
	/// </summary>
	public partial class CANGrabber
	{
		/// <summary>
		/// Delegate of DM1EventHandler.
		/// </summary>
		public delegate void DM1EventHandler( object sender, DM1EventArgs e );
		/// <summary>
		/// Delegate of CANEventHandler.
		/// </summary>
		public delegate void CANEventHandler( object sender, CANEventArgs e );
		public delegate void AliveEventHandler( object sender);

		public const int NUMBER_OF_FRAME_FOR_ALIVE=30;
		int FrameCounter=0;

		/// <summary>
		/// Number of fault entries held by a DM1Message.
		/// </summary>
		private const uint DM1_MAX_FAULTS = 10;
		
		/// <summary>
		/// CAN Grabber singleton.
		/// </summary>
		private static CANGrabber canGrabber = null;
		/// <summary>
		/// Flag stating whether CAN Grabber has been initialized or not.
		/// We use an helper property to access its value as a readonly flag.
		/// </summary>
		private bool _bIsInitialized = false;
		/// <summary>
		/// Handle to CANGrabber acquisition thread.
		/// </summary>
		private Thread canAcquisitionThread = null;
		/// <summary>
		/// Flag stating whether acquisition thread loop is running or not.
		/// </summary>
		private bool acquisitionThreadRunning = false;
		
		private DM1EventHandler dm1EventHandler = null;
		private CANEventHandler canEventHandler = null;
		private AliveEventHandler aliveEventHandler = null;

		/// <summary>
		/// DM1 event handler.
		/// </summary>
		public event DM1EventHandler DM1Event
		{
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
			add
			{ 
				dm1EventHandler += value; 
			}
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
			remove
			{ 
				dm1EventHandler -= value; 
			}
		}

		/// <summary>
		/// CAN event handler.
		/// </summary>
		public event CANEventHandler CANEvent
		{
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
			add
			{ 
				canEventHandler += value; 
			}
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
			remove
			{ 
				canEventHandler -= value; 
			}
		}
		
		/// <summary>
		/// Alive event handler.
		/// </summary>
		public event AliveEventHandler AliveEvent
		{
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
			add
			{ 
				aliveEventHandler += value; 
			}
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
			remove
			{ 
				aliveEventHandler -= value; 
			}
		}
		
		/// <summary>
		/// Read-only flag telling whether CAN grabber has been initialized or not.
		/// </summary>
		public bool IsInitilized
		{
			get { return( _bIsInitialized ); }
		}

		/// <summary>
		/// CAN Grabber singleton property.
		/// </summary>
		public static CANGrabber Instance
		{
			get
			{
				if( canGrabber == null )
				{
					canGrabber = new CANGrabber();
				}
				return( canGrabber );
			}
		}
		
		/// <summary>
		/// Constructor.
		/// </summary>
		private CANGrabber()
		{
			
		}

		/// <summary>
		/// Unmanaged CANGrabber initialisation method.
		/// </summary>
		/// <param name="canID"></param>
		/// <param name="busType"></param>
		[DllImport( "cangrabber.dll" )]
		private static extern bool InitCANGrabber( byte canID, int busType );

		/// <summary>
		/// Unmanaged CANGrabber finalisation method.
		/// </summary>
		[DllImport( "cangrabber.dll" )]
		private static extern bool DisposeCANGrabber();

		/// <summary>
		/// Unmanaged CANGrabber GetData method.
		/// </summary>
		/// <param name="dm1message"></param>
		/// <param name="canMessage"></param>
		/// <returns></returns>
		[DllImport( "cangrabber.dll" )]
		private static unsafe extern int GetData( DM1Message* dm1message, CANMessage* canMessage );

		/// <summary>
		/// Unmanaged AddRawMessageFilter method.
		/// </summary>
		/// <param name="canID"></param>
		/// <returns></returns>
		[DllImport( "cangrabber.dll" )]
		private static extern bool AddRawMessageFilter( uint canID );

		/// <summary>
		/// Unmanaged InterruptCANGrabberOp method.
		/// </summary>
		/// <returns></returns>
		[DllImport( "cangrabber.dll" )]
		private static extern bool InterruptGetData();

		/// <summary>
		/// Initialize CAN Grabber layer.
		/// </summary>
		/// <param name="canID"></param>
		/// <param name="busType"></param>
		/// <returns></returns>
		public bool Init( byte canID, int busType )
		{
			FrameCounter=0;

			Fenvilia.Convergence.Logging.LogManager.WriteLine( "[CANGrabber::Init] Initializing CANGrabber..." );
			
			if( _bIsInitialized == true )
			{
				Fenvilia.Convergence.Logging.LogManager.WriteLine( "[CANGrabber::Init] CANGrabber already initialized." );
				return( true );
			}

			// Finally hoping no exception occurs ...
			try
			{
				_bIsInitialized = InitCANGrabber( canID, busType );
			}
			catch( System.Exception ex )
			{
				Fenvilia.Convergence.Logging.LogManager.WriteLine( "[CANGrabber::Init] Exception while pinvoking initialization: " + ex.Message );
				_bIsInitialized = false;
				return( false );
			}

			// OK...we're going to launch CANGrabber acquisition thread now.
			if( _bIsInitialized == true )
			{
				// Launch thread...
				_bIsInitialized = LaunchCANAcquisitionThread();
				if( _bIsInitialized == false )
				{
					Fenvilia.Convergence.Logging.LogManager.WriteLine( "[CANGrabber::Init] Unable to launch CANGrabber thread." );
					// The CAN Grabber thread object might have been built. However, we need to be sure
					// that it isn't running, so we need to dispose it.
					DisposeCANGrabber();
				}
				else
				{
					Fenvilia.Convergence.Logging.LogManager.WriteLine( "[CANGrabber::Init] CANGrabber initialized." );
				}
			}
			else
			{
				Fenvilia.Convergence.Logging.LogManager.WriteLine( "[CANGrabber::Init] Unable to initialize CANGrabber." );
			}

			return( _bIsInitialized );
		}

		/// <summary>
		/// Dispose CANGrabber handler.
		/// </summary>
		/// <returns></returns>
		public bool Dispose()
		{
			Fenvilia.Convergence.Logging.LogManager.WriteLine( "[CANGrabber::Dispose] Finalizing CANGrabber..." );
			
			// If CANGrabber has never been initialized, there's no mystery here.
			if( _bIsInitialized == false )
			{
				Fenvilia.Convergence.Logging.LogManager.WriteLine( "[CANGrabber::Dispose] CANGrabber already finalized." );
				return( true );
			}
			
			// If acquisition thread is running, stop and join it.
			acquisitionThreadRunning = false;

			// ...finalize CANGrabber.
			_bIsInitialized = !DisposeCANGrabber();

			if( _bIsInitialized == false )
			{
				Fenvilia.Convergence.Logging.LogManager.WriteLine( "[CANGrabber::Dispose] CANGrabber finalized." );
			}
			else
			{
				Fenvilia.Convergence.Logging.LogManager.WriteLine( "[CANGrabber::Dispose] Unable to finalize CANGrabber." );
			}

			// Wait for the CAN Grabber acquisition thread to end.
			_bIsInitialized = canAcquisitionThread != null && !canAcquisitionThread.Join( 3000 );
			if( _bIsInitialized == false )
			{
				Fenvilia.Convergence.Logging.LogManager.WriteLine( "[CANGrabber::Dispose] Acquisition thread has been terminated successfully." );
			}
			else
			{
				Fenvilia.Convergence.Logging.LogManager.WriteLine( "[CANGrabber::Dispose] Acquisition thread termination timedout. It may be zombie!" );
			}

			// Whouahou, everything's dead...
			canAcquisitionThread = null;
			return( !_bIsInitialized );
		}

		/// <summary>
		/// Public CAN Grabber message filtering method.
		/// </summary>
		/// <param name="canID"></param>
		/// <returns></returns>
		public bool AddRawMsgFilter( uint canID )
		{
			Fenvilia.Convergence.Logging.LogManager.WriteLine( "[CANGrabber::AddRawMsgFilter] Adding " + canID + " message to CAN raw list..." );
			
			if( _bIsInitialized == false )
			{
				Fenvilia.Convergence.Logging.LogManager.WriteLine( "[CANGrabber::AddRawMsgFilter] CANGrabber is not initialized yet!" );
				return( false );
			}
			
			return( AddRawMessageFilter( canID ) );
		}
		
		/// <summary>
		/// Stops CANGrabber GetOp. It won't allow any more read from CAN bus to occur. 
		/// </summary>
		/// <returns></returns>
		public bool InterruptGetDataOp()
		{
			Fenvilia.Convergence.Logging.LogManager.WriteLine( "[CANGrabber::InterruptGetDataOp] Stopping CAN read operation..." );
			if( _bIsInitialized == false )
			{
				Fenvilia.Convergence.Logging.LogManager.WriteLine( "[CANGrabber::AddRawMsgFilter] CANGrabber is not initialized yet!" );
				return( false );
			}
			
			return( InterruptGetData() );
		}

		/// <summary>
		/// Launch CANGrabber's acquisition loop. Return boolean stating whether thread has been launched or not.
		/// </summary>
		/// <returns></returns>
		private bool LaunchCANAcquisitionThread()
		{
			bool bStarted = false;
			
			Fenvilia.Convergence.Logging.LogManager.WriteLine( "[CANGrabber::LaunchCANAcquisitionThread] Launching thread..." );

			// Have to ensure the thread can only be created once...
			if( canAcquisitionThread == null )
			{
				canAcquisitionThread = new Thread( new ThreadStart( CANAcquisitionThreadProcedure ) );
				if( canAcquisitionThread != null )
				{
					canAcquisitionThread.IsBackground = true;
					acquisitionThreadRunning = true;
					canAcquisitionThread.Start();
					Fenvilia.Convergence.Logging.LogManager.WriteLine( "[CANGrabber::LaunchCANAcquisitionThread] Thread launched successfully." );
					bStarted = true;
				}
				else
				{
					Fenvilia.Convergence.Logging.LogManager.WriteLine( "[CANGrabber::LaunchCANAcquisitionThread] Unable to launche thread." );
				}
			}
			else
			{
				Fenvilia.Convergence.Logging.LogManager.WriteLine( "[CANGrabber::LaunchCANAcquisitionThread] Thread already launched." );
				bStarted = true;
			}

			return( bStarted );
		}
		
		/// <summary>
		/// Call DM1 event handler delegate if any.
		/// </summary>
		/// <param name="e"></param>
		private void OnDM1Event( DM1EventArgs e )
		{
			try
			{
				if( dm1EventHandler != null )
				{
					dm1EventHandler( this, e );
				}
			}
			catch( System.Exception ex )
			{
				Fenvilia.Convergence.Logging.LogManager.WriteLine( "[CANGrabber::OnDM1Event] Exception : " + ex.Message );
			}
		}

		/// <summary>
		/// Call CAN event handler delegate if any.
		/// </summary>
		/// <param name="e"></param>
		private void OnCANEvent( CANEventArgs e )
		{
			try
			{
				if( canEventHandler != null )
				{
					canEventHandler( this, e );
				}
			}
			catch( System.Exception ex )
			{
				Fenvilia.Convergence.Logging.LogManager.WriteLine( "[CANGrabber::OnCANEvent] Exception : " + ex.Message );
			}
		}
	
		/// <summary>
		/// Call Alive event handler delegate if any.
		/// </summary>
		private void OnAliveEvent()
		{
			if(FrameCounter>NUMBER_OF_FRAME_FOR_ALIVE)
			{
				try
				{
					if(aliveEventHandler!=null)
						aliveEventHandler(this);
					
				}
				catch(System.Exception ex)
				{
					Fenvilia.Convergence.Logging.LogManager.WriteLine("[CANGrabber::OnAliveEvent] Exception : "+ex.Message);
				}
				FrameCounter=0;
			}
			else
			{
				FrameCounter++;
			}	
		}
		
		/// <summary>
		/// CAN Grabber acquisition thread procedure.
		/// </summary>
		private unsafe void CANAcquisitionThreadProcedure()
		{
			DM1Message dm1message = new DM1Message();
			CANMessage canMessage = new CANMessage();
			
			while( acquisitionThreadRunning == true )
			{
			  try
			  {
				// Call CANGrabber::GetData and dispose of data returned.
				// Get the returned message type and dispatch to the corresponding event handler.
				{
					int lMessageType = 0;
					
					DM1Message* pdm1message = &dm1message;
					CANMessage* pcanMessage = &canMessage;
					lMessageType = GetData( pdm1message, pcanMessage );

					// Dispatch events to managed classes...
					switch( lMessageType )
					{	
						case 0:
							this.OnAliveEvent();
							break;
						
						case 1: // DM1
						{
							DM1DataStruct dm1;
							dm1 = new DM1DataStruct( dm1message.ID_ECU );

							// NumOfFault fonction de CANGrabber
							uint lNumOfFault = Math.Min( (uint)dm1message.NumOfFault, DM1_MAX_FAULTS );
							for( uint lIndex = 0; lIndex < lNumOfFault; lIndex++ )
							{
								// Converion for ECU Fault (SPN)
								DM1ECUFaultStruct dm1Fault = new DM1ECUFaultStruct();
								dm1Fault.DTC = dm1message.GetSPN( lIndex ); // SPN(19) + FMI(5)
								dm1Fault.FMI = dm1message.GetVal( lIndex, DM1Message.ValType.FMI ); // FMI(5) ONLY
								dm1Fault.OC = dm1message.GetVal( lIndex, DM1Message.ValType.OC ); // OC
								dm1Fault.CM = dm1message.GetVal( lIndex, DM1Message.ValType.CM ); // CM
							
								// Ecarte les DM1 vides
								if( ( dm1Fault.DTC & 0x000000FF ) != 0 )
								{
									dm1.addECUFault( dm1Fault );
								}
							}

							// Dispatch event
							DM1EventArgs eventArgs = new DM1EventArgs( dm1 );
							this.OnDM1Event( eventArgs );
							this.OnAliveEvent();
							break;
						}

						case 2: // CAN
						{
							CANEventArgs eventArgs = new CANEventArgs();
							eventArgs.canMessage = canMessage;
							this.OnCANEvent( eventArgs );							
							this.OnAliveEvent();
							
							break;
						}

						default:
							break;
					}
				}
			  }
			  catch( System.Exception ex )
			  {
				Fenvilia.Convergence.Logging.LogManager.WriteLine( "[CANGrabber::CANAcquisitionThreadProcedure] Exception while reading message: " + ex.Message );
			  }
			}
		}
	}
}
