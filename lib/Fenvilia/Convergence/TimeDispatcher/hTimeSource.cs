/*
 * Names where a time value came from; zero marks no valid source.
 */
namespace Fenvilia.Convergence.TimeDispatcher
{
    public enum hTimeSource
    {
        NotValid = 0,
        Loaded,
        ConvCenter,
        Estimated,
        Gps
    }


}
