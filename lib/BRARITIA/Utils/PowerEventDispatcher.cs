/*
 * Subscribes to the automotive power notification service and turns its state changes into static
 * events: ReadyToSuspend, KeyOn, KeyOff, Suspend and Shutdown. Subscribers register through
 * synchronized add and remove accessors; OnPowerEvent raises the events from the notification
 * callback. In safe mode, Init also starts a background thread that polls the ignition key state
 * every 500 ms and raises KeyOn or KeyOff itself once a change has stayed stable, unless
 * OnPowerEvent already raised one. The IsEventLaunched flag, shared by the callback and that
 * thread, keeps a detected change from being reported twice.
 */
using System;
using Microsoft.Automotive.Power;
using Fenvilia.Convergence.Logging;
using System.Runtime.CompilerServices;
using System.Threading;

namespace BRARITIA.Utils
{
    /// <summary>
    /// Class to receive and dispatch events event:
    /// ReadyToSuspend, KeyOn, KeyOff, Shutdown, Suspend
    /// </summary>
    public class PowerEventDispatcher
    {
        /// <summary>
        /// bIsInittialized makes Init run once; bSafeKey both selects safe mode and keeps the
        /// polling loop alive.
        /// </summary>
        static bool bIsInittialized = false;
        static bool bSafeKey = false;
        /// <summary>
        /// Set by OnPowerEvent on KeyOn or KeyOff and cleared by the polling thread when a stable
        /// change finishes counting, so that change is not reported a second time.
        /// </summary>
        static bool IsEventLaunched = false;

        /// <summary>
        /// A key change must be seen in NumOfControl consecutive samples taken msInterval ms apart
        /// before the polling thread reports it.
        /// </summary>
        const int NumOfControl = 3;
        const int msInterval = 500;

        #region events

        public delegate void ReadyToSuspendEventHandler(System.EventArgs e);
        public delegate void KeyOnEventHandler(System.EventArgs e);
        public delegate void KeyOffEventHandler(System.EventArgs e);
        public delegate void ShutdownEventHandler();
        public delegate void SuspendEventHandler();

        #endregion events

        /// <summary>
        /// ReadyToSuspend Event
        /// </summary>
        private static ReadyToSuspendEventHandler ReadyToSuspendEvent;

        /// <summary>
        /// ReadyToSuspend Event
        /// </summary>
        public static event ReadyToSuspendEventHandler ReadyToSuspend
        {
            // Synchronized on a static accessor locks on the type object, so concurrent
            // subscriptions cannot lose each other's delegate combinations.
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                ReadyToSuspendEvent += value;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                ReadyToSuspendEvent -= value;
            }
        }


        /// <summary>
        /// KeyOn Event
        /// </summary>
        private static KeyOnEventHandler KeyOnEvent;

        /// <summary>
        /// KeyOn Event
        /// </summary>
        public static event KeyOnEventHandler KeyOn
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                KeyOnEvent += value;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                KeyOnEvent -= value;
            }
        }

        /// <summary>
        /// KeyOff Event
        /// </summary>
        private static KeyOffEventHandler KeyOffEvent;

        /// <summary>
        /// KeyOff Event
        /// </summary>
        public static event KeyOffEventHandler KeyOff
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                KeyOffEvent += value;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                KeyOffEvent -= value;
            }
        }

        /// <summary>
        /// Shutdown Event
        /// </summary>
        private static ShutdownEventHandler ShutdownEvent;

        /// <summary>
        /// Shutdown Event
        /// </summary>
        public static event ShutdownEventHandler Shutdown
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                ShutdownEvent += value;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                ShutdownEvent -= value;
            }
        }

        /// <summary>
        /// Suspend Event
        /// </summary>
        private static SuspendEventHandler SuspendEvent;

        /// <summary>
        /// Suspend Event
        /// </summary>
        public static event SuspendEventHandler Suspend
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                SuspendEvent += value;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                SuspendEvent -= value;
            }
        }

        /// <summary>
        /// Module initialization
        /// </summary>
        public static void Init()
        {
            // The parameterless overload never starts the polling thread.
            Init(false);
        }
        /// <summary>
        /// Module initialization
        /// </summary>
        public static void Init(bool SafeMode)
        {
            Thread oKeyStatusControlThread;

            // Later calls do nothing, so the SafeMode passed on the first call is the one that
            // stays in effect.
            if (!bIsInittialized)
            {
                // Initialize and register for power notifications
                _power = new AutomotivePowerNotifications(15);
                // The handler is attached before Start so that no notification arrives without a
                // subscriber.
                _power.Notify += new AutomotivePowerNotificationsEventHandler(OnPowerEvent);
                _power.Start(PowerNotificationTypes.All);

                bIsInittialized = true;
                bSafeKey = SafeMode;
                if (SafeMode)
                {
                    oKeyStatusControlThread = new Thread(KeyStatusControlThread);

                    // A background thread does not keep the process alive at exit.
                    oKeyStatusControlThread.IsBackground = true;
                    oKeyStatusControlThread.Start();
                }
            }
        }


        /// <summary>
        /// Power event manager
        /// </summary>
        static AutomotivePowerNotifications _power = null;

        /// <summary>
        /// OnPowerEvent callback
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public static void OnPowerEvent(object sender, AutomotivePowerNotificationEventArgs e)
        {
            // Exceptions from the service or from any subscriber are logged here, so one failing
            // handler stops the rest of this notification but not later ones.
            try
            {
                // Power management
                LogManager.WriteLine("[PowerEventDispatcher::OnPowerEvent] _________________________________");
                LogManager.WriteLine("[PowerEventDispatcher::OnPowerEvent] POWER STATE EXT: " + e.ExtendedPowerState.ToString());
                LogManager.WriteLine("[PowerEventDispatcher::OnPowerEvent] POWER STATE: " + e.PowerState.ToString());
                LogManager.WriteLine("[PowerEventDispatcher::OnPowerEvent] WAKE SOURCE: " + AutomotivePowerNotifications.WakeSource.ToString());
                LogManager.WriteLine("[PowerEventDispatcher::OnPowerEvent] _________________________________");


                #region PowerState

                // PowerState and ExtendedPowerState are checked independently, so one notification
                // can raise both ReadyToSuspend and one of the extended-state events.
                switch (e.PowerState)
                {
                    // Ready to suspend
                    case PowerStates.ReadyToSuspend:
                        // Each event is raised only when at least one handler is attached.
                        if (ReadyToSuspendEvent != null) ReadyToSuspendEvent(new EventArgs());
                        break;

                    // Full_On
                    case PowerStates.Full_On:
                        break;
                }

                #endregion

                #region ExtendedPowerState

                switch (e.ExtendedPowerState)
                {
                    // PowerStABridge_KeyOff_eAll
                    case ExtendedAutomotivePowerState.KeyOff:
                        {
                            if (KeyOffEvent != null) KeyOffEvent(new EventArgs());

                            // Recording that KeyOff was sent lets the polling thread skip its own
                            // KeyOff report for the same change.
                            IsEventLaunched = true;
                        }
                        break;

                    // PowerStABridge_KeyAcc_eAll transition
                    // useless on non GEN1/GEN2 (transient state wihch lasts a few seconds)
                    case ExtendedAutomotivePowerState.KeyAcc:
                        break;

                    // PowerStABridge_ReadyToExit_eAll
                    case ExtendedAutomotivePowerState.ReadyToExit:
                        // The ReadyToExit state is what raises the Suspend event.
                        if (SuspendEvent != null) SuspendEvent();
                        break;

                    case ExtendedAutomotivePowerState.ShutDown:
                        if (ShutdownEvent != null) ShutdownEvent();
                        break;

                    // PowerStABridge_KeyOn_eAll                 
                    case ExtendedAutomotivePowerState.KeyOn:
                        {
                            if (KeyOnEvent != null) KeyOnEvent(new EventArgs());

                            // Same role as the flag set on KeyOff.
                            IsEventLaunched = true;
                        }
                        break;
                    // PowerStABridge_None_eAll
                    // should never happen (SUSPEND is transmitted) => no action here
                    case ExtendedAutomotivePowerState.None:
                        break;

                    // PowerStABridge_StandByHeart_eAll
                    // should never happen (SUSPEND is transmitted) => no action here
                    case ExtendedAutomotivePowerState.StandByHeart:
                        break;
                }

                #endregion
            }
            catch (Exception ex)
            {
                LogManager.WriteLine("[PowerStatesManager::OnPowerEvent] Exception: " + ex.Message + " / " + ex.StackTrace);
            }
        }

        /// <summary>
        /// IsKeyOn
        /// </summary>
        public static bool IsKeyOn
        {
            // Queries the service on every read instead of caching the value, so each access
            // reflects the current state.
            get
            {
                string stext;
                ExtendedAutomotivePowerState state = ExtendedAutomotivePowerState.None;

                // Retrieve the current extended power state using the Automotive Power API
                AutomotivePowerNotifications.GetSystemPowerState(out stext, out state);

                // Both the text and the enum must agree; any other combination, including another
                // case of the text, counts as key off.
                if ((stext == "keyon") && (state == ExtendedAutomotivePowerState.KeyOn))
                    return true;
                else
                    return false;
            }
        }

        /// <summary>
        /// KeyStatusControlThread
        /// </summary>
        public static void KeyStatusControlThread()
        {
            // The first sample is only a baseline; no event is raised for the state at startup.
            bool CurrentSatus = IsKeyOn;
            int Control = 0;
            LogManager.WriteLine("[PowerEventDispatcher::KeyStatusControlThread]Start Thread!!");
            // Runs while bSafeKey stays true, sampling the key once per pass.
            while (bSafeKey)
            {
                if (Control > 0)
                {
                    // Compares against the previous pass's sample, read again at the bottom of the
                    // loop.
                    if (CurrentSatus == IsKeyOn)
                    {
                        Control--;
                        // Example: a change is seen, so Control becomes 2 (step 1); the next equal
                        // sample makes it 1 (step 2), the one after makes it 0 (step 3), about
                        // 1000 ms after the change was first seen.
                        LogManager.WriteLine("[PowerEventDispatcher::KeyStatusControlThread]Control Key Status step " + (NumOfControl - Control) + " out of " + NumOfControl + " !!");

                        if (Control == 0)
                        {
                            // When OnPowerEvent has not raised KeyOn or KeyOff, the thread raises
                            // the event matching the settled state.
                            if (!IsEventLaunched)
                            {
                                if (CurrentSatus)
                                {
                                    LogManager.WriteLine("[PowerEventDispatcher::KeyStatusControlThread]Send Safe KeyOn Event!!");
                                    if (KeyOnEvent != null) KeyOnEvent(new EventArgs());
                                }
                                else
                                {
                                    LogManager.WriteLine("[PowerEventDispatcher::KeyStatusControlThread]Send Safe KeyOff Event!!");
                                    if (KeyOffEvent != null) KeyOffEvent(new EventArgs());
                                }
                            }
                            else
                            {
                                LogManager.WriteLine("[PowerEventDispatcher::KeyStatusControlThread]Event Already Launched!!");
                                // Clearing the flag here means one notification suppresses only
                                // one polling report; a flag set while no count is running stays
                                // set and suppresses the next count that completes.
                                IsEventLaunched = false;
                            }
                        }
                    }
                    else
                    {
                        LogManager.WriteLine("[PowerEventDispatcher::KeyStatusControlThread]Status changed recontrol set to 0!!");
                        // The new reading becomes the baseline at the bottom of the loop, so a new
                        // count starts only when a later sample differs from it again.
                        Control = 0;
                    }
                }
                else
                {
                    if (CurrentSatus != IsKeyOn)
                    {
                        // Set to NumOfControl - 1 because this sample is already the first of the
                        // three.
                        Control = NumOfControl - 1;
                        LogManager.WriteLine("[PowerEventDispatcher::KeyStatusControlThread]Control Key Status step 1 out of " + NumOfControl + " !!");
                    }
                }

                // IsKeyOn is read again here rather than reusing the value compared above, so the
                // baseline is the latest state.
                CurrentSatus = IsKeyOn;
                Thread.Sleep(msInterval);
            }
        }
    }
}
