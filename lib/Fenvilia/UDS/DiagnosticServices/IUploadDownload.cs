/*
 * Contract for UDS upload and download: request an upload, transfer blocks numbered by a sequence
 * counter, and request transfer exit.
 */
using System;


namespace Fenvilia.UDS
{
    public interface IUploadDownload
    {
        void RequestDownload();

        /// <summary>
        /// Address and size come as byte arrays, each with its length passed separately.
        /// </summary>
        RequestUploadResponseData[] RequestUpload(uint dataFormatId, uint memoryAddressLength, byte[] memoryAddress, UInt32 memorySizeLength, byte[] memorySize);

        TransferDataResponseData[] TransferData(uint blockSequenceCounter, byte[] transferRequestParameterRecord);

        RequestTransferExitResponseData[] RequestTransferExit(byte[] transferRequestParameterRecord);
    }
}
