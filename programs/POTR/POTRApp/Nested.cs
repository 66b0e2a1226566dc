namespace POTRApp
{
    /// <summary>
    /// Holds the single instance of each manager. Each one is built on its first use by its own
    /// holder, so a constructor that reaches another manager's Instance builds that one only.
    /// </summary>
    internal static class Nested
    {
        internal static Activation instance_Activation { get { return Holder<Activation>.instance; } }
        internal static Display instance_Display { get { return Holder<Display>.instance; } }
        internal static PowerStatesManager instance_PowerStatesManager { get { return Holder<PowerStatesManager>.instance; } }
        internal static MenuManager instance_MenuManager { get { return Holder<MenuManager>.instance; } }
        internal static DriverHandling instance_DriverHandling { get { return Holder<DriverHandling>.instance; } }
        internal static C3DateTime instance_C3DateTime { get { return Holder<C3DateTime>.instance; } }
        internal static Missions instance_Missions { get { return Holder<Missions>.instance; } }
        internal static Messages instance_Messages { get { return Holder<Messages>.instance; } }
        internal static CalibrationManager instance_CalibrationManager { get { return Holder<CalibrationManager>.instance; } }

        private static class Holder<T> where T : new()
        {
            // Explicit static constructor: the instance is built on first use, not before.
            static Holder() { }

            internal static readonly T instance = new T();
        }
    }
}
