/*
 * Security access reply carrying the access type and the returned seed bytes.
 */
namespace Fenvilia.UDS
{
    public struct SecurityAccessResponseData
    {
        public uint securityAccessType;
        public byte[] securitySeed;
    }
}
