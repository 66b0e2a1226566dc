/*
 * Pairs one HMI event with the parameter objects that travel with it.
 */
namespace Fenvilia.Convergence.HmiMachine
{
    public struct EventStruct
    {
        public HmiEventsEnum HmiEvent;
        public object[] EventParameters;
    }
}
