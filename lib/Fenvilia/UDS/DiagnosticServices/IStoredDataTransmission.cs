/*
 * Contract for reading stored DTC information by sub-function and clearing DTCs by group.
 */
using System;


namespace Fenvilia.UDS
{
    /// <summary>
    /// Values are explicit, for example reportSeverityInfoOfDTC is 0x09; 0x07 and 0x08 have no
    /// member.
    /// </summary>
    public enum ReadDTCInformationSubFunctionEnum
    {
        reportNumberOfDTCByStatusMask = 0x01,
        reportDTCByStatusMask = 0x02,
        reportDTCSnapshotIdentification = 0x03,
        reportDTCSnapshotRecordByDTCNumber = 0x04,
        reportDTCSnapshotRecordByRecordNumber = 0x05,
        reportDTCExtendedDataRecordByDTCNumber = 0x06,
        reportSeverityInfoOfDTC = 0x09
    }

    public interface IStoredDataTransmission
    {
        /// <summary>
        /// Argument and result are untyped objects, so the caller must pass and cast the types
        /// matching the chosen sub-function.
        /// </summary>
        object[] ReadDTCInformation(ReadDTCInformationSubFunctionEnum subFunctionId, object DTCObjcect);
        void ClearDiagnosticInformation(UInt32 groupOfDTC);
    }
}
