using ShellPowerButton;

namespace PowerButtonManager
{
    /// <summary>
    /// Power button related events
    /// </summary>
    public delegate void PowerButtonEventHandler();

    /// <summary>
    /// Condition defining what triggers notification of power button events.
    /// </summary>
    public enum PowerButtonNotificationTrigger
    {
        /// <summary>
        /// Power button event is triggered when the power button has been released.
        /// </summary>
        OnPowerButtonUp,
        /// <summary>
        /// Power button event is triggered when the power button has been pressed.
        /// </summary>
        OnPowerButtonDown,
		/// <summary>
		/// Power button event is triggered when the power button changes state (press or release).
		/// </summary>
		OnPowerButtonChangeState
    }

	/// <summary>
	/// Condition defining what triggers notification of power state events.
	/// </summary>
	public enum PowerStateNotificationTrigger
	{
		/// <summary>
		/// Power state change is triggered when key is off.
		/// </summary>
		OnKeyOff,
		/// <summary>
		/// Power state change is triggered when key is on.
		/// </summary>
		OnKeyOn,
		/// <summary>
		/// Power state change is always triggered.
		/// </summary>
		Always,
	}
}
