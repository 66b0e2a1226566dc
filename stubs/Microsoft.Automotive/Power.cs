// Stand-in for Microsoft.Automotive.Power: the unit's power state, set by the console's
// "power <ExtendedAutomotivePowerState> [PowerStates]" (raises Notify) and "wake <AutomotiveWakeSource>".
using System;
using System.Collections.Generic;

namespace Microsoft.Automotive.Power
{
    [Flags]
    public enum PowerStates : uint
    {
        None = 0, On = 0x00010000, POWER_STATE_ON = 0x00010000, Full_On = 0x00010000, Off = 0x00020000, Critical = 0x00040000,
        Boot = 0x00080000, Idle = 0x00100000, Suspend = 0x00200000, Reset = 0x00800000, Password = 0x10000000,
        RunningAuto = 0x00000001, ReadyToSuspend = 0x00000002, ClosePower = 0x00000004, TelephoneKeyPress = 0x00000008,
        PowerStateCoreBit = 0x00000010, RTCEvent = 0x00000020, FirstAppDeployed = 0x00000040
    }

    public enum ExtendedAutomotivePowerState
    {
        Unknown = 0, None, Invalid, Off, KeyOff, KeyAcc, KeyOn, AccOff, KeyOff_AccOn, KeyOn_EngineCranking,
        EngineOff_WrongKeyStatus, EfficientIdle, WaitSuspend, WaitOn, SuspendingConvenience, SuspendingNow, KeepAlive,
        StandByHeart, ShutDown, S, S4, ReadyToExit, LogisticsMode, BlindBoot,
        /// <summary>017's platform version names the key-on state so (PowerButton.IsKeyOn).</summary>
        IpodPlaybackReady = KeyOn,
        /// <summary>007's platform version names the key-on state so (Tachograph.IsKeyOn).</summary>
        KeyOn_EngineNotRunning = KeyOn
    }

    public enum PowerStateOption { None = 0, Force, Reset, SkipMessages, PowerOption, PowerOption0, LastFullReactivationReasonChargerActive }

    [Flags]
    public enum PowerNotificationTypes : uint { Transition = 1, Resume = 2, PowerStatusChange = 4, PowerInfoChange = 8, All = 0xFFFFFFFF }

    public enum AutomotiveWakeSource : uint
    {
        Unknown = 0, CustomInput = 0x800, CustomInput1 = CustomInput, Ring = 0x820, GsmVoice = 0x821, GsmPower = 0x822, RecycleTimerWakeUp = 0x830, Watchdog = 0x840
    }

    [Flags]
    public enum PowerState { None = 0, FastBoot = 1 }

    public struct SystemPowerState
    {
        public PowerState FootprintAndStateMask;
        public ExtendedAutomotivePowerState ExtendedState;
    }

    public class AutomotivePowerNotificationEventArgs : EventArgs
    {
        public AutomotivePowerNotificationEventArgs(PowerNotificationTypes message, PowerStates state, ExtendedAutomotivePowerState extended)
        { Message = message; PowerState = state; ExtendedPowerState = extended; }
        public PowerNotificationTypes Message { get; private set; }
        public PowerStates PowerState { get; private set; }
        public ExtendedAutomotivePowerState ExtendedPowerState { get; private set; }
        // Battery figures of the power-info notification (printed by 018); a unit on its supply reports none
        public int ACLineStatus, BackupBatteryStatus, BackupBatteryFullLifetime, BackupBatteryLifePercent, BackupBatteryLifetime,
            BatteryStatus, BatteryFullLifetime, BatteryLifePercent, BatteryLifetime;
    }

    public delegate void AutomotivePowerNotificationsEventHandler(object sender, AutomotivePowerNotificationEventArgs e);

    public class AutomotivePowerNotifications : IDisposable
    {
        static readonly List<AutomotivePowerNotifications> _started = new List<AutomotivePowerNotifications>();
        static PowerStates _state = PowerStates.On;
        static ExtendedAutomotivePowerState _extended = ExtendedAutomotivePowerState.KeyOn;

        public const PowerNotificationTypes AllNotifications = PowerNotificationTypes.All;

        /// <summary>Milliseconds of activity a SetKeyOffActivityEvent buys at key off.</summary>
        public static int ActivityTimeout { get { return 60000; } }

        public static AutomotiveWakeSource WakeSource { get; private set; }

        /// <summary>True while the unit is about to reboot on its own; an idle unit never is.</summary>
        public static bool DelayedReboot { get { return false; } }

        public AutomotivePowerNotifications() { }
        public AutomotivePowerNotifications(int queueLength) { }

        public event AutomotivePowerNotificationsEventHandler Notify;

        public void Start(PowerNotificationTypes types) { lock (_started) _started.Add(this); }

        public void Stop() { lock (_started) _started.Remove(this); }

        public void Dispose() { Stop(); }

        public static PowerStates GetSystemPowerState(out string name, out ExtendedAutomotivePowerState extended)
        {
            name = _extended == ExtendedAutomotivePowerState.KeyOn ? "keyon" : _extended.ToString().ToLowerInvariant();
            extended = _extended;
            return _state;
        }

        public static SystemPowerState GetSystemPowerState()
        {
            SystemPowerState s = new SystemPowerState();
            s.ExtendedState = _extended;
            return s;
        }

        public static void SetSystemPowerState(PowerStates state, ExtendedAutomotivePowerState extended, PowerStateOption option)
        {
            Host.Print("power-set:", state + " " + extended + " " + option);
        }

        /// <summary>An application asks the unit to stay up a while longer at key off.</summary>
        public static void SetKeyOffActivityEvent() { Host.Print("keep-alive:", ActivityTimeout + " ms"); }

        internal static void RegisterCommands()
        {
            Host.Register("power", args => Set((ExtendedAutomotivePowerState)Enum.Parse(typeof(ExtendedAutomotivePowerState), args[0], true),
                args.Length > 1 ? (PowerStates)Enum.Parse(typeof(PowerStates), args[1], true) : PowerStates.On));
            Host.Register("wake", args => WakeSource = (AutomotiveWakeSource)Enum.Parse(typeof(AutomotiveWakeSource), args[0], true));
        }

        /// <summary>The vehicle changes the power state: every started listener is notified.</summary>
        public static void Set(ExtendedAutomotivePowerState extended, PowerStates state)
        {
            _extended = extended;
            _state = state;
            AutomotivePowerNotifications[] listeners;
            lock (_started) listeners = _started.ToArray();
            foreach (AutomotivePowerNotifications n in listeners)
            {
                AutomotivePowerNotificationsEventHandler h = n.Notify;
                if (h != null) h(n, new AutomotivePowerNotificationEventArgs(PowerNotificationTypes.PowerStatusChange, state, extended));
            }
        }
    }
}
