/*
 * Scaling shapes: a data id paired with scaling bytes, each with extension bytes.
 */
namespace Fenvilia.UDS
{
    public struct ScalingItemData
    {
        public uint scalingByte;
        public byte[] scalingByteExtension;
    }

    public struct ScalingData
    {
        public uint dataId;
        public ScalingItemData[] scalingRecord;
    }
}
