/*
 * Declares the stored-DTC operations: reading DTC information chosen by a sub-function code, and
 * clearing by group. ReadDTCInformation takes and returns object, so the signature does not fix
 * which concrete types go in or come back, and caller and implementer must agree on them for each
 * sub-function.
 */
namespace Fenvilia.UDS
{
    public struct ItemData
    {
        public uint dataId;
        public byte[] dataRecord;
    }

    /// <summary>
    /// Subfunction values for ReadDTCInformation
    /// </summary>
    public enum ReadDTCInformationSubFunctionEnum:short
    {
        /// <summary>
        /// Members are not listed in numeric order, but among the long names each value from 0x01
        /// to 0x13 appears exactly once.
        /// </summary>
        reportNumberOfDTCByStatusMask                                = 0x01,
        reportDTCByStatusMask                                        = 0x02,
        reportMirrorMemoryDTCByStatusMask                            = 0x0F,
        reportNumberOfMirrorMemoryDTCByStatusMask                    = 0x11,
        reportNumberOfEmissionsRelatedOBDDTCByStatusMask             = 0x12,
        reportEmissionsRelatedOBDDTCByStatusMask                     = 0x13,
        reportDTCSnapshotIdentification                              = 0x03,
        reportDTCSnapshotRecordByDTCNumber                           = 0x04,
        reportDTCSnapshotRecordByRecordNumber                        = 0x05,
        reportDTCExtendedDataRecordByDTCNumber                       = 0x06,
        reportMirrorMemoryDTCExtendedDataRecordByDTCNumber           = 0x10,
        reportSupportedDTC                                           = 0x0A,
        reportFirstTestFailedDTC                                     = 0x0B,
        reportFirstConfirmedDTC                                      = 0x0C,
        reportMostRecentTestFailedDTC                                = 0x0D,
        reportMostRecentConfirmedDTC                                 = 0x0E,
        reportNumberOfDTCBySeverityMaskRecord                        = 0x07,
        reportDTCBySeverityMaskRecord                                = 0x08,
        reportSeverityInformationOfDTC                               = 0x09,
        /// <summary>
        /// Both aliases reuse existing values, so 0x06 and 0x10 each have two names, and ToString
        /// or Enum.GetName on those values may return either name.
        /// </summary>
        reportDTCExtDataRecordByDTCNumber                            = reportDTCExtendedDataRecordByDTCNumber,
        reportMirrorMemoryDTCExtDataRecordByDTCNumber                = reportMirrorMemoryDTCExtendedDataRecordByDTCNumber
    }

    public interface IStoredDataTransmission
    {
        /// <summary>
        /// The subFunctionId value decides how DTCObject is read and what the returned elements
        /// hold.
        /// </summary>
        object[] ReadDTCInformation(ReadDTCInformationSubFunctionEnum subFunctionId, object DTCObject);

        void ClearDiagnosticInformation(uint groupOfDTC);
    }
}
