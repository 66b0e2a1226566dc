
/*
 * Reports whether the vehicle is moving fast enough for driver distraction. It uses the
 * wheel-based speed signal and falls back to the tachograph speed only when the wheel-based signal
 * has no value.
 */
using Fenvilia.Convergence.Logging;
using Fenvilia.Convergence.VehiclePerformanceRecord;

using BRARITIA.Utils;

using Fenvilia.Convergence;

namespace Assistance
{
    class MyDriverDistraction
    {

        public static SignalAbstraction signalAbs = SignalAbstraction.Instance;
        

        /// <summary>
        /// One use, as soon as possible
        /// </summary>
        public static void Init()
        {
            // Registers both signals that IsDistracted later reads; this must run before
            // IsDistracted is used.
            signalAbs.UseSignal("CCVS.wheel_vehicle_speed");
            signalAbs.UseSignal("TCO1.TCO_vhe_speed");
        }

        /// <summary>
        /// Distraction only when driving
        /// </summary>
       public static bool IsDistracted
               {
                   get
                   {
                       bool CCVS_Was_Null = false;
                       // With the key off, the result is always false, whatever the speed.
                       if (PowerEventDispatcher.IsKeyOn)
                       {
                           SignalVal speedVal = signalAbs.GetSignalValue("CCVS.wheel_vehicle_speed");
                           if (speedVal == null)
                           {
                               CCVS_Was_Null = true;
                           }
                           else
                           {
                               // The range is exclusive at both ends: with the threshold at 4, a
                               // speed of 4 is not distracted, 50 is, and 180 is not.
                               if ((double)speedVal > ANSParameters.DISTRACTION_TRESHOLD && (double)speedVal < 180) return true;
                               else CCVS_Was_Null = false;
                           }

                           //if not use CCVS
                           if (CCVS_Was_Null)
                           {
                               // This branch runs only when the wheel speed is null. A wheel speed
                               // that is present but out of range gives false without checking
                               // this signal.
                               speedVal = signalAbs.GetSignalValue("TCO1.TCO_vhe_speed");
                               if (speedVal == null)
                               {
                                   CCVS_Was_Null = false;
                               }
                               else
                               {
                                   if ((double)speedVal > ANSParameters.DISTRACTION_TRESHOLD && (double)speedVal < 180) CCVS_Was_Null = true;
                                   else CCVS_Was_Null = false;
                               }
                           }

                           // At this point the flag no longer means "null"; it is true only when
                           // the fallback speed is inside the range.
                           return CCVS_Was_Null;

                       }
                       else return false;
                   }
               }
        }
 
}
