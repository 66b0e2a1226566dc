/*
 * Transfer-data reply pairing the block sequence counter with raw response parameter bytes.
 */
namespace Fenvilia.UDS
{
    public struct TransferDataResponseData
    {
        public uint blockSequenceCounter;
        public byte[] transferResponseParameterRecord;
    }
}
