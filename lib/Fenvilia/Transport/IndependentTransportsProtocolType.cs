/*
 * Transport protocol kinds; Unspecified (0) is the default every socket reports.
 */
namespace Fenvilia.Transport
{
    public enum IndependentTransportsProtocolType : int
    {
        Unspecified = 0,
        IsoProtocol15765 = 1,
        IsoProtocol14230 = 2
    }
}
