// Stand-in for Microsoft.Automotive.LocationServices (the GPS receiver, console "gps <lat> <lon> [sats]" / "gps none")
// and Microsoft.Automotive.AutoDateTimeSignal (the network's date and time: the host clock, in UTC).
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Microsoft.Automotive.LocationServices
{
    public enum GpsQuality { Unknown = 0, Autonomous, NormalFix, Differential, DifferentialFix, DeadReckoned, ManualEstimate }

    public class GpsCoordinate
    {
        public GpsQuality Quality { get; set; }
        public int SatelliteCount { get; set; }
        public DateTime DateTimeOfFix { get; set; }
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public float Heading { get; set; }
        public float GeoidalHeight { get; set; }
        public override string ToString() { return Latitude.ToString(CultureInfo.InvariantCulture) + "," + Longitude.ToString(CultureInfo.InvariantCulture) + " " + Quality + " " + SatelliteCount; }
    }

    public class GpsSatellite
    {
        public int ID { get; set; }
    }

    public class GpsService
    {
        static readonly GpsService _value = new GpsService();
        GpsCoordinate _fix = new GpsCoordinate();

        public static GpsService Value { get { return _value; } }

        /// <summary>The satellites in view: as many as the fix counts.</summary>
        public List<GpsSatellite> Satellites
        {
            get
            {
                List<GpsSatellite> list = new List<GpsSatellite>();
                for (int i = 1; i <= _fix.SatelliteCount; i++) list.Add(new GpsSatellite { ID = i });
                return list;
            }
        }

        /// <summary>The last fix; its time is the host clock's (UTC) while there is a fix.</summary>
        public GpsCoordinate CurrentFix
        {
            get
            {
                GpsCoordinate f = _fix;
                if (f.Quality != GpsQuality.Unknown) f.DateTimeOfFix = DateTime.UtcNow;
                return f;
            }
        }

        internal static void RegisterCommands()
        {
            Host.Register("gps", args =>
            {
                GpsCoordinate f = new GpsCoordinate();
                if (!args[0].Equals("none", StringComparison.OrdinalIgnoreCase))
                {
                    f.Latitude = double.Parse(args[0], CultureInfo.InvariantCulture);
                    f.Longitude = double.Parse(args[1], CultureInfo.InvariantCulture);
                    f.SatelliteCount = args.Length > 2 ? int.Parse(args[2]) : 6;
                    f.Quality = GpsQuality.NormalFix;
                    f.DateTimeOfFix = DateTime.UtcNow;
                }
                _value._fix = f;
            });
        }
    }
}

namespace Microsoft.Automotive.AutoDateTimeSignal
{
    public class AutoNetworkDateTime
    {
        public DateTime DateTime { get { return System.DateTime.UtcNow; } }
    }
}
