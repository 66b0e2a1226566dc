/*
 * Transport address families, which endpoints cast to System.Net.Sockets.AddressFamily by their
 * numeric value.
 */
namespace Fenvilia.Transport
{
    public enum IndependentTransportsAddressFamily : short
    {
        Unspecified = 0,
        Can = 33,
        KLine = 34
    }
}
