/*
 * Upload and download contract with reply structs whose lengths and parameters stay raw byte
 * arrays for the caller to decode.
 */
namespace Fenvilia.UDS
{
    public struct RequestDownloadResponseData
    {
        /// <summary>
        /// The block length stays as bytes, so its width and byte order are left to the code that
        /// reads it.
        /// </summary>
        public byte[] maxNumberOfBlockLength;
    }

    public struct RequestTransferExitResponseData
    {
        public byte[] transferResponseParameterRecord;
    }

    public struct RequestUploadResponseData
    {
        public byte[] maxNumberOfBlockLength;
    }

    /// <summary>
    /// RequestUpload takes the address and the size as byte arrays with separate length counts,
    /// which callers must keep consistent with those arrays.
    /// </summary>
    public interface IUploadDownload
    {

        /// <summary>
        /// Request Download
        /// </summary>
        void RequestDownload();

        /// <summary>
        /// Request Upload
        /// </summary>
        RequestUploadResponseData[] RequestUpload(uint dataFormatId, uint memoryAddressLength, byte[] memoryAddress, uint memorySizeLength, byte[] memorySize);

        /// <summary>
        /// Transfer Data
        /// </summary>
        TransferDataResponseData[] TransferData(uint blockSequenceCounter, byte[] transferRequestParameterRecord);

        /// <summary>
        /// Request Transfer Exit
        /// </summary>
        RequestTransferExitResponseData[] RequestTransferExit(byte[] transferRequestParameterRecord);
    }
}
