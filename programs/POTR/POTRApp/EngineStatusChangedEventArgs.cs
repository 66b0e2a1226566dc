/*
 * Carries one engine status value as event data; the constructor stores it and the read-only
 * EngineStatus property returns it.
 */
using System;

using Fenvilia.Convergence.VehiclePerformanceRecord;

namespace POTRApp 
{

    public class EngineStatusChangedEventArgs : System.EventArgs
    {
        private EngineStatusVpr.hEngineStatus _engStat;
        public EngineStatusVpr.hEngineStatus EngineStatus
        {
            get
            {
                return _engStat;
            }
        }

        /// <summary>
        /// With no setter, every handler reads the status passed here.
        /// </summary>
        public EngineStatusChangedEventArgs(EngineStatusVpr.hEngineStatus NewEngineStatus)
        {
            _engStat = NewEngineStatus;
        }
    }
}
