/*
 * Builds a timestamp from the separate seconds, minutes, hours, day, month and year signals and
 * stores it in the record's double value as seconds since the Unix epoch. Only the seconds signal
 * has a receive handler, so each new seconds sample triggers the whole assembly, with the other
 * parts read as their last known values. Samples with missing parts are ignored. Implausible parts
 * and timeouts clear the value through Reset.
 */
using System;
using System.Collections.Generic;
using Fenvilia.Convergence.Logging;

namespace Fenvilia.Convergence.VehiclePerformanceRecord
{
    public class DateTimeVpr : VprEngine
    {

        /// <summary>
        /// Lower bound for the assembled timestamp; anything earlier resets the record.
        /// </summary>
        private DateTime _minAcceptableDateTime = new DateTime(2009, 05, 26);

        public DateTimeVpr(Dictionary<string, object> calibrationParams) : base(calibrationParams)
        {
            // Init objects
            // Signal "Seconds" must be the first one since as soon as a message arrive all date is retrieved
            _signalAbstraction.UseSignal("TimeDate.t_seconds", 1,
                                         new SignalEntity.SignalAbstractionEventHandler(
                                        OnSignalReceived));
            _signalAbstraction.UseSignal("TimeDate.t_minutes");
            _signalAbstraction.UseSignal("TimeDate.t_hours");
            _signalAbstraction.UseSignal("TimeDate.t_day");
            _signalAbstraction.UseSignal("TimeDate.t_month");
            _signalAbstraction.UseSignal("TimeDate.t_year");

            _vprType = typeof(double);
            SerializationEnabled = false;
        }

        public override void SignalTimeout()
        {
            Reset();
        }

        protected override void ReInitThresholds()
        {
            
        }

        public override void OnSignalReceived(SignalVal e)
        {
            base.OnSignalReceived(e);

            SignalAbstraction signalAbstraction = _signalAbstraction;
            int seconds = (int)e;
            SignalVal minVal = signalAbstraction.GetSignalValue("TimeDate.t_minutes");
            SignalVal hourVal = signalAbstraction.GetSignalValue("TimeDate.t_hours");
            SignalVal dayVal = signalAbstraction.GetSignalValue("TimeDate.t_day");
            SignalVal monthVal = signalAbstraction.GetSignalValue("TimeDate.t_month");
            SignalVal yearVal = signalAbstraction.GetSignalValue("TimeDate.t_year");
            // If any part has not arrived yet, the sample is dropped and the previous value is
            // kept, unlike the range checks below, which reset.
            if (minVal == null || hourVal == null || dayVal == null || monthVal == null || yearVal == null)
            {
                return;
            }

            // A year at or below the fixed cutoff, or a zero month or day, is rejected and clears
            // the value.
            if ((int)yearVal <= 2007 || (int)monthVal == 0 || (int)dayVal == 0)
            {
                Reset();
                return;
            }

            // The day is read as a double and floored. This version is only logged. The DateTime
            // constructor throws ArgumentOutOfRangeException when any part is out of range.
            DateTime currDateTime = new DateTime((int)yearVal,
                                                                   (int)monthVal,
                                                                   (int)Math.Floor((double)dayVal),
                                                                   (int)hourVal,
                                                                   (int)minVal,
                                                                   seconds,
                                                                   0);
            
            // The stored timestamp rounds the day up once its fraction reaches 0.25: day 3.25
            // gives floor(4.0) = 4, and day 3.2 gives floor(3.95) = 3.
            DateTime patchedDateTime = new DateTime((int)yearVal,
                                                                   (int)monthVal,
                                                                   (int)Math.Floor((double)dayVal + 0.75),
                                                                   (int)hourVal,
                                                                   (int)minVal,
                                                                   seconds,
                                                                   0);

            // Logs both forms only when the inherited _logCount is a multiple of 40, such as 0, 40
            // or 80.
            if ((_logCount % 40) == 0)
            {
                LogManager.WriteLine("[DateTimeVpr.OnSignalReceived] Current DateTime: " + currDateTime.ToString());
                LogManager.WriteLine("[DateTimeVpr.OnSignalReceived] Patched DateTime: " + patchedDateTime.ToString());
            }

            if ( patchedDateTime < _minAcceptableDateTime )
            {
                Reset();
                return;
            }

            // No time zone conversion is made: the parts are taken as given, and the difference is
            // expressed as total seconds.
            TimeSpan tspan = patchedDateTime - (new DateTime(1970, 1, 1, 0, 0, 0));


            lock (this)
            {
                _vprValue.dValue = tspan.TotalSeconds;
            }
        }
    }
}
