/*
 * Target addressing modes; Physical (0) is what the base socket always reports.
 */
namespace Fenvilia.Transport
{
    public enum TargetAddressType : int
    {
        Physical = 0,
        Functional = 1
     }
}
