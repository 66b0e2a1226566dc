namespace POTRApp
{
    /// <summary>
    /// Values of the on-board application parameters (AppParametersStruct) sent by the control center.
    /// </summary>
    public struct ParametersOnBoardApplicationStruct
    {
        /// <summary>ApplicationDriverIdentity: driver id entered on the unit, or taken from the tachograph.</summary>
        public enum AppDriverIdentityType : byte
        {
            MANDATORY = 1,
            OPTIONAL = 2
        }

        /// <summary>ApplicationDriverActivity: driver state entered on the unit, or taken from the tachograph.</summary>
        public enum AppDriverActivityType : byte
        {
            INSERTED = 1,
            TACHO = 2
        }
    }
}
