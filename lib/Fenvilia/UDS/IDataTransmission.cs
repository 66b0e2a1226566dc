using System;

namespace Fenvilia.UDS {


    /// <summary>
    /// dataArray is one flat byte array with no per-identifier lengths. It cannot be split by
    /// identifier from this struct alone.
    /// </summary>
    public struct ReadDataByIdentifierResponseData
    {
        public uint[] dataIdArray;
        public byte[] dataArray;
    }

    public struct ReadScalingDataByIdentifierResponseData
    {
        public uint dataId;
        public byte[] scalingDataArray;
    }


    /// <summary>
    /// Data Transmission
    /// </summary>
    public interface IDataTransmission
    {
        /// <summary>
        /// Several identifiers can be requested in one call. The result is an array of response
        /// records.
        /// </summary>
        ReadDataByIdentifierResponseData[] ReadDataByIdentifier(uint[] dataIdArray);


        /// <summary>
        /// Read Memory By Address
        /// </summary>
        void ReadMemoryByAddress();

        /// <summary>
        /// Read Scaling Data By Identifier
        /// </summary>
        ReadScalingDataByIdentifierResponseData[] ReadScalingDataByIdentifier(uint dataId);


        /// <summary>
        /// Read Data By Periodic Identifier
        /// </summary>
        void ReadDataByPeriodicIdentifier();


        /// <summary>
        /// Dynamically Define Data Identifier
        /// </summary>
        void DynamicallyDefineDataIdentifier();


        /// <summary>
        /// Write Data By Identifier
        /// </summary>
        void WriteDataByIdentifier();


        /// <summary>
        /// Write Memory By Address
        /// </summary>
        void WriteMemoryByAddress();
    }
}
