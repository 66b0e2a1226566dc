// Stand-in for Microsoft.Automotive.DigitalIO: the unit's digital inputs, set by the console's "gpio <n> <0|1>" (the power button is GPIO 0).
using System.Collections.Generic;

namespace Microsoft.Automotive.DigitalIO
{
    public class GeneralPurposeIO
    {
        static readonly Dictionary<int, bool> _inputs = new Dictionary<int, bool>();
        readonly int _pin;

        public GeneralPurposeIO(int pin) { _pin = pin; }

        public bool Input { get { lock (_inputs) { bool v; return _inputs.TryGetValue(_pin, out v) && v; } } }

        internal static void RegisterCommands()
        {
            Host.Register("gpio", args => { lock (_inputs) _inputs[int.Parse(args[0])] = args[1] == "1"; });
        }
    }
}
