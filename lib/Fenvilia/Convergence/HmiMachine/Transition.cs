/*
 * Describes one state-machine transition by name: the incoming event, the action, its parameter
 * name, and the resulting states keyed by string.
 */
using System.Collections.Generic;

namespace Fenvilia.Convergence.HmiMachine
{
    public struct Transition
    {
        public string InEventName;
        public string ActionName;
        public string ActionParameterName;
        public Dictionary<string, string> ResultingStateDictionary;
    }
}
