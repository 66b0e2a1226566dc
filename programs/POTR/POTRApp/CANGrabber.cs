/*
 * Wraps a native CAN capture library behind a lazily created singleton that polls the library on a
 * background thread and turns its output into .NET events. Init starts the native library and then
 * the acquisition thread. The thread loops on GetData, which fills a DM1Message and a CANMessage
 * through pointers and returns a code: 1 becomes a DM1DataStruct of at most ten faults raised
 * through DM1Event, 2 raises CANEvent with the raw message, and any other code is ignored. Dispose
 * clears the shared running flag, releases the native side and waits up to three seconds for the
 * thread. Event handlers run on the acquisition thread, not on the caller's thread.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using Fenvilia.Convergence.Logging;

namespace POTRApp
{
    /// <summary>
    /// Class that adds a wrapper on top of CANGrabber API
    /// </summary>
    class CANGrabber
    {
        #region Events
        /// <summary>
        /// Raised when GetData returns 1. Subscribers run on the background acquisition thread.
        /// </summary>
        public delegate void DM1EventHandler(Object sender, DM1EventArgs e);
        public event DM1EventHandler DM1Event;

        /// <summary>
        /// Raised when GetData returns 2, once per raw message read.
        /// </summary>
        public delegate void CANEventHandler(Object sender, CANEventArgs e);
        public event CANEventHandler CANEvent;
        #endregion

        #region DLLImports

        [DllImport("cangrabber.dll")]
        static extern Boolean InitCANGrabber(byte canID, Int32 busType);

        [DllImport("cangrabber.dll")]
        static extern Boolean DisposeCANGrabber();

        /// <summary>
        /// Writes into both structs through the pointers and returns a code that the acquisition
        /// loop switches on.
        /// </summary>
        [DllImport("cangrabber.dll")]
        unsafe static extern Int32 GetData(DM1Message* dm1message, CANMessage* canMessage);

        [DllImport("cangrabber.dll")]
        static extern Boolean AddRawMessageFilter(UInt32 canID);

        [DllImport("cangrabber.dll")]
        static extern Boolean InterruptGetData();

        #endregion

        /// <summary>
        /// Creates the single instance on first access. The private constructor makes this the only
        /// way to get one.
        /// </summary>
        public static CANGrabber Instance
        {
            get
            {
                if (canGrabber == null)
                    canGrabber = new CANGrabber();
                return canGrabber;
            }
        }

        #region Implementation
        /// <summary>
        /// True while the native library is up and the thread is launched. Dispose reuses it to
        /// mean that a teardown step failed.
        /// </summary>
        private Boolean _bIsInitialized = false;

        private Thread canAcquisitionThread = null;
        /// <summary>
        /// Loop condition read by the acquisition thread. It is set before Start so the loop does
        /// not exit at once, and Dispose clears it.
        /// </summary>
        private Boolean acquisitionThreadRunning = false;

        static CANGrabber canGrabber = null;

        private CANGrabber()
        {
        }

        #region Public methods
        /// <summary>
        /// Returns true at once if already initialized. If the native init succeeds but the thread
        /// cannot be launched, the native side is disposed again and false is returned.
        /// </summary>
        public Boolean Init(byte canID, Int32 busType)
        {
            LogManager.WriteLine("[CANGrabber::Init] Initializing CANGrabber...");

            if (_bIsInitialized)
            {
                LogManager.WriteLine("[CANGrabber::Init] CANGrabber already initialized.");
                return (true);
            }

            // Catches failures of the P/Invoke itself, such as DllNotFoundException or
            // EntryPointNotFoundException when the library or function cannot be loaded.
            try
            {
                _bIsInitialized = InitCANGrabber(canID, busType);
            }
            catch (Exception ex)
            {
                LogManager.WriteLine("[CANGrabber::Init] Exception while pinvoking initialization: " + ex.Message);
                _bIsInitialized = false;
                return (false);
            }

            if (_bIsInitialized)
            {
                // The native init result is replaced by the thread launch result, so Init succeeds
                // only when both steps succeed.
                _bIsInitialized = LaunchCANAcquisitionThread();
                if (!_bIsInitialized)
                {
                    LogManager.WriteLine("[CANGrabber::Init] Unable to launch CANGrabber thread.");
                    DisposeCANGrabber();
                }
                else
                    LogManager.WriteLine("[CANGrabber::Init] CANGrabber initialized.");
            }
            else
                LogManager.WriteLine("[CANGrabber::Init] Unable to initialize CANGrabber.");

            return (_bIsInitialized);
        }

        /// <summary>
        /// Returns true when nothing is initialized. The flag is cleared first so the loop stops
        /// once its current GetData call returns. After that the native side is released and the
        /// thread is joined.
        /// </summary>
        public Boolean Dispose()
        {
            LogManager.WriteLine("[CANGrabber::Dispose] Finalizing CANGrabber...");

            if (!_bIsInitialized)
            {
                LogManager.WriteLine("[CANGrabber::Dispose] CANGrabber already finalized.");
                return (true);
            }

            acquisitionThreadRunning = false;

            // The result of the native dispose is only logged here, because the next assignment
            // overwrites it.
            _bIsInitialized = !DisposeCANGrabber();
            if (!_bIsInitialized)
                LogManager.WriteLine("[CANGrabber::Dispose] CANGrabber finalized.");
            else
                LogManager.WriteLine("[CANGrabber::Dispose] Unable to finalize CANGrabber.");

            // True only when a thread exists and Join gives up after 3000 ms. A null thread counts
            // as terminated. The method's return value reflects only this join result.
            _bIsInitialized = canAcquisitionThread != null && !canAcquisitionThread.Join(3000);
            if (!_bIsInitialized)
                LogManager.WriteLine("[CANGrabber::Dispose] Acquisition thread has been terminated successfully.");
            else
                LogManager.WriteLine("[CANGrabber::Dispose] Acquisition thread termination timedout. It may be zombie!");

            // Cleared so that a later Init starts a new thread. LaunchCANAcquisitionThread treats
            // any non-null reference as already launched.
            canAcquisitionThread = null;

            return (!_bIsInitialized);
        }

        /// <summary>
        /// Returns false before Init. Otherwise it passes on the native result for this CAN ID.
        /// </summary>
        public Boolean AddRawMsgFilter(UInt32 canID)
        {
            LogManager.WriteLine("[CANGrabber::AddRawMsgFilter] Adding " + canID + " message to CAN raw list...");

            if (!_bIsInitialized)
            {
                LogManager.WriteLine("[CANGrabber::AddRawMsgFilter] CANGrabber is not initialized yet!");
                return (false);
            }

            return (AddRawMessageFilter(canID)); 
        }

        /// <summary>
        /// Returns false before Init. Otherwise it forwards to the native InterruptGetData and
        /// returns its result.
        /// </summary>
        public Boolean InterruptGetDataOp()
        {
            LogManager.WriteLine("[CANGrabber::InterruptGetDataOp] Stopping CAN read operation...");

            if (!_bIsInitialized)
            {
                LogManager.WriteLine("[CANGrabber::InterruptGetDataOp] CANGrabber is not initialized yet!");
                return (false);
            }

            return (InterruptGetData());
        }
        #endregion

        #region Private methods
        /// <summary>
        /// Reports success without starting a second thread if one already exists. The background
        /// flag keeps the thread from holding the process open on exit.
        /// </summary>
        private Boolean LaunchCANAcquisitionThread()
        {
            Boolean bResult = false;

            LogManager.WriteLine("[CANGrabber::LaunchCANAcquisitionThread] Launching thread...");

            if (canAcquisitionThread == null)
            {
                canAcquisitionThread = new System.Threading.Thread(CANAcquisitionThreadProcedure);
                if (canAcquisitionThread != null)
                {
                    canAcquisitionThread.IsBackground = true;
                    // Must happen before Start, or the loop condition could already be false when
                    // the thread first checks it.
                    acquisitionThreadRunning = true;
                    canAcquisitionThread.Start();
                    LogManager.WriteLine("[CANGrabber::LaunchCANAcquisitionThread] Thread launched successfully.");
                    bResult = true;
                }
                else
                    LogManager.WriteLine("[CANGrabber::LaunchCANAcquisitionThread] Unable to launche thread.");
            }
            else
            {
                LogManager.WriteLine("[CANGrabber::LaunchCANAcquisitionThread] Thread already launched.");
                bResult = true;
            }

            return (bResult);
        }

        /// <summary>
        /// The local copy keeps an unsubscribe between the null check and the call from leaving a
        /// null delegate to invoke.
        /// </summary>
        private void OnDM1Event(DM1EventArgs e)
        {
            // copy to a temporary variable to be thread-safe.
            DM1EventHandler h = DM1Event;
            if (h != null)
                h(this, e);

        }

        /// <summary>
        /// Uses the same local-copy pattern as OnDM1Event, for the same reason.
        /// </summary>
        private void OnCANEvent(CANEventArgs e)
        {
            // copy to a temporary variable to be thread-safe.
            CANEventHandler h = CANEvent;
            if (h != null)
                h(this, e);

        }

        /// <summary>
        /// The same two struct locals are reused on every pass. An exception in one pass is logged
        /// and the loop continues until the running flag is cleared.
        /// </summary>
        private unsafe void CANAcquisitionThreadProcedure()
        {
            DM1Message dm1Message = new DM1Message();
            CANMessage canMessage = new CANMessage();

            while (acquisitionThreadRunning == true)
            {
                try
                {
                    int res = 0;
                    // Taking addresses of these locals needs no pinning, because they are
                    // unmanaged structs on this thread's stack.
                    DM1Message* pdm1Message = &dm1Message;
                    CANMessage* pcanMessage = &canMessage;

                    res = GetData(pdm1Message, pcanMessage);

                    dm1Message = *pdm1Message;
                    canMessage = *pcanMessage;

                    switch (res)
                    {
                        case (0):
                            break;
                        case (1):       // DM1 is received
                            {
                                DM1DataStruct dm1Data = new DM1DataStruct(dm1Message.ID_ECU);

                                // Clamped to 10, the size of the fixed arrays. For example,
                                // NumOfFault 14 reads only entries 0 to 9.
                                uint numOfFault = Math.Min((uint)dm1Message.NumOfFault, 10u);
                                for (uint i = 0; i < numOfFault; i++)
                                {
                                    DM1ECUFaultStruct dm1Fault = new DM1ECUFaultStruct();
                                    dm1Fault.DTC = dm1Message.GetSPN(i);
                                    dm1Fault.FMI = dm1Message.GetVal(i, DM1Message.ValType.FMI);
                                    dm1Fault.OC = dm1Message.GetVal(i, DM1Message.ValType.OC);
                                    dm1Fault.CM = dm1Message.GetVal(i, DM1Message.ValType.CM);
                                    // Entries whose DTC low byte is zero are dropped: 0x1200 is
                                    // skipped, 0x1201 is kept. The event is still raised if no
                                    // fault is kept.
                                    if ((dm1Fault.DTC & 0xFF) != 0x00)
                                        dm1Data.addECUFault(dm1Fault);
                                }

                                DM1EventArgs eDM1 = new DM1EventArgs(dm1Data);
                                OnDM1Event(eDM1);
                                break;
                            }
                        case (2):
                            {
                                CANEventArgs eCANMessage = new CANEventArgs();
                                // CANMessage is a struct, so handlers receive a copy that the next
                                // GetData does not overwrite.
                                eCANMessage.canMessage = canMessage;
                                OnCANEvent(eCANMessage);
                                break;
                            }
                        default:
                            break;
                    }
                }
                catch (Exception ex)
                {
                    LogManager.WriteLine("[CANGrabber::CANAcquisitionThreadProcedure] Exception while reading message: " + ex.Message);
                }
            }
        }
        #endregion
        #endregion
    };

    #region Structures
    public unsafe partial struct DM1Message
    {
        /// <summary>
        /// Field order and sizes form the layout that the native GetData writes through the
        /// pointer, so reordering or resizing them changes what is read.
        /// </summary>
        byte _ID_ECU;
        byte _NumOfFault;
        /// <summary>
        /// Each array has 10 slots, which sets the ten-fault limit applied in the acquisition loop.
        /// </summary>
        fixed UInt32 _SPN[10];
        fixed byte _FMI[10];
        fixed byte _OC[10];
        fixed byte _CM[10];

        /// <summary>
        /// Selects which per-fault byte array GetVal reads, matching the FMI, OC and CM arrays
        /// above.
        /// </summary>
        public enum ValType : int
        {
            FMI = 0,
            OC = 1,
            CM = 2
        }

        public byte ID_ECU
        {
            get
            {
                return _ID_ECU;
            }
        }
        public byte NumOfFault
        {
            get
            {
                return _NumOfFault;
            }
        }

    }


    /// <summary>
    /// Carries the parsed DM1 record to DM1Event subscribers. It is set once in the constructor and
    /// exposed read-only.
    /// </summary>
    public class DM1EventArgs : EventArgs
    {
        DM1DataStruct dm1Data;

        public DM1DataStruct DM1Data
        {
            get
            {
                return (dm1Data);
            }
        }
        public DM1EventArgs(DM1DataStruct dm1Data)
        {
            this.dm1Data = dm1Data;
        }
    }

    public class CANEventArgs : EventArgs
    {
        /// <summary>
        /// Public field set by the acquisition loop just before CANEvent is raised.
        /// </summary>
        public CANMessage canMessage;
    }
    #endregion
}
