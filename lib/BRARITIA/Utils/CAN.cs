/*
 * Supplies odometer and network-time readings from vehicle signals, with a registry fallback. Init
 * must run first: it subscribes to the total-distance signal and creates the VPR date-time engine
 * that NetworkTime reads. CurrentOdometer takes its source in this order: a value staged by
 * LoadOdometer, returned once; the live signal while the key is on; otherwise the LastGoodOdometer
 * registry value. SaveOdometer writes the current reading back to that registry value, and
 * LoadOdometer stages the stored value for the next read.
 */
using System.Collections.Generic;
using Fenvilia.Convergence.Logging;
using System.Globalization;
using Microsoft.Win32;
using Fenvilia.Convergence;

using Fenvilia.Convergence.VehiclePerformanceRecord;
using Fenvilia.Convergence.RegistryManager;
namespace BRARITIA.Utils
{
    public class CANInfo
    {
        #region SIGNALS
        /// <summary>
        /// Null until Init runs; while it is null, NetworkTime returns 0.
        /// </summary>
        private static DateTimeVpr _vprdt;

        /// <summary>
        /// Staged by LoadOdometer. IsLoaded makes the next CurrentOdometer read return this value
        /// once, and that read then clears the flag.
        /// </summary>
        private static double LoadedOdometer = 0.0;
        private static bool IsLoaded = false;
        public static string Device
        {
            get
            {
                return SignalAbstraction.Instance.DeviceType;
            }
        }
        public static void Init()
        {
            SignalAbstraction.Instance.UseSignal("VDHR.TotalDistance");
            
            _vprdt = new DateTimeVpr((Dictionary<string, object>)null);
        }
        public static double NetworkTime
        {

            get
            {
                double val = (double)0.0;

                VprEngine vpr = _vprdt;
                if (vpr != null)
                {
                    string value = null;

                    
                    try
                    {
                        value = (string)vpr.Value;

                        // Parsed with the current culture, unlike the odometer values, which use
                        // the invariant culture; a null or unparsable value gives 0.
                        val = (double)double.Parse(value);
                    }
                    catch {
                        val = 0.0;
                    }
                }


                LogManager.WriteLine("[CANInfo::NetworkTime] Value retrieved: " + val.ToString());

                return val;
            }
        }
        public static double CurrentOdometer
        {
            get
            {
                double val = (double)0.0;

                // One-shot: the flag is cleared on this read, so the following read goes back to
                // the signal or the registry, even with the key on.
                if (IsLoaded)
                {
                    IsLoaded = false;
                    return LoadedOdometer;
                }

                if (PowerEventDispatcher.IsKeyOn)
                {
                    SignalVal t = SignalAbstraction.Instance.GetSignalValue("VDHR.TotalDistance");

                    if (t != null)
                    {
                        try
                        {
                            LogManager.WriteLine("[CANInfo::CurrentOdometer] VPR Value: " + (string)t);
                            // Any failing conversion of the signal value, including the string
                            // cast in the log line above, leaves 0.
                            val = (double)(double)t;

                        }
                        catch
                        {
                            val = 0.0;
                        }
                    }
                }
                else
                {
                    try
                    {
                        object returnValue;
                        RegistryMgr.ReadRegistry(Registry.LocalMachine, "Software\\Fenvilia\\BRARITIA_Utils", "LastGoodOdometer", out returnValue);

                        // Key off: the last saved reading is used; a missing or unparsable value
                        // gives 0.
                        val = double.Parse((string)returnValue, CultureInfo.InvariantCulture);
                     
                    }
                    catch
                    {
                        val = 0.0;
                    }
                }

                LogManager.WriteLine("[CANInfo::CurrentOdometer] Value retrieved: " + val.ToString("#0.0", CultureInfo.InvariantCulture));

                return val;
            }
        }
        /// <summary>
        /// Writes only when the reading is positive and differs from the stored one.
        /// CurrentOdometer is read up to three times, and the first read consumes any value staged
        /// by LoadOdometer, so later reads may come from another source. With the key off,
        /// CurrentOdometer reads this same registry value, so nothing is written. The format keeps
        /// one decimal: 12345.67 is stored as "12345.7".
        /// </summary>
        public static void SaveOdometer()
        {
            object oldDistanceObj;
            double oldDistance;
            try
            {
                RegistryMgr.ReadRegistry(Registry.LocalMachine, "Software\\Fenvilia\\BRARITIA_Utils", "LastGoodOdometer", out oldDistanceObj);

                oldDistance = double.Parse((string)oldDistanceObj, CultureInfo.InvariantCulture);

            }
            catch
            {
                oldDistance = 0;
            }
            if (CurrentOdometer != oldDistance && CurrentOdometer > 0.0)
            {
                    LogManager.WriteLine("[CANInfo::SaveOdometer]Saving odometer");
                    RegistryMgr.WriteRegistry(Registry.LocalMachine, "Software\\Fenvilia\\BRARITIA_Utils", "LastGoodOdometer", CurrentOdometer.ToString("##########0.0", CultureInfo.InvariantCulture));
            } 
        }
        /// <summary>
        /// Stages the stored odometer so the next CurrentOdometer read returns it regardless of key
        /// state; a read or parse failure stages 0.
        /// </summary>
        public static void LoadOdometer()
        {
            LogManager.WriteLine("[CANInfo::LoadOdometer]Loading odometer");
            object RetValue;
            try
            {
                RegistryMgr.ReadRegistry(Registry.LocalMachine, "Software\\Fenvilia\\BRARITIA_Utils", "LastGoodOdometer", out RetValue);

                LoadedOdometer = double.Parse((string)RetValue, CultureInfo.InvariantCulture);
            }
            catch
            {
                LoadedOdometer = 0.0;
            }

            IsLoaded = true;
        }
        #endregion
    }
}
