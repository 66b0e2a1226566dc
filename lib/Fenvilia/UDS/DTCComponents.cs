/*
 * Plain value structs that hold parsed DTC report results and carry no logic. Their array fields
 * are references, so copying one of these structs shares the same array rather than duplicating
 * it.
 */
namespace Fenvilia.UDS {
    /// <summary>
    /// Holds one DTC with its status, and keeps the extended data as undecoded bytes.
    /// </summary>
    public struct DTCResponseType06Flat {
        public uint reportType;
        public DTCAndStatusRecord dtcAndStatusRecord;
        public byte[] dtcExtendedDataRecordByteArray;
    }


    public struct DTCResponseType07 {
        public uint reportType;
        public uint dtcStatusAvailabilityMask;
        public DTCAndSeverityRecord[] dtcAndSeverityRecordArray;
    }


    /// <summary>
    /// DTC Severity Mask Record
    /// </summary>
    public struct DTCSeverityMaskRecord {
        public uint dtcSeverityMask;
        public uint dtcStatusMask;
    }


    public struct DTCSnapshotRecord {
        public uint dataIdentifier;
        public byte[] snapshotData;
    }

    /// <summary>
    /// DTC Snapshot Record Number
    /// </summary>
    public struct DTCSnapshotRecordNumber {
        public uint value;
    }

    /// <summary>
    /// DTC Snapshot Record Structure
    /// </summary>
    public struct DTCSnapshotRecordStruct {
        /// <summary>
        /// The identifier count is stored apart from dtcSnapshotRecordArray, so nothing keeps it
        /// equal to the array length, and whoever fills the struct must set both.
        /// </summary>
        public uint dtcSnapshotRecordNumber;
        public uint dtcSnapshotRecordNumberOfIdentifiers;
        public DTCSnapshotRecord[] dtcSnapshotRecordArray;
    }



    /// <summary>
    /// Holds the same snapshot layout as DTCSnapshotRecordStruct, with the DTC status record added;
    /// the count and the array must also be kept in step here.
    /// </summary>
    public struct DTCStatusAndSnapshotRecordStruct {
        public uint dtcSnapshotRecordNumber;
        public DTCAndStatusRecord dtcAndStatusRecord;
        public uint dtcSnapshotRecordNumberOfIdentifiers;
        public DTCSnapshotRecord[] dtcSnapshotRecordArray;
    }

    /// <summary>
    /// DTC Status Mask
    /// </summary>
    public struct DTCStatusMask {
        public uint value;
    }
}
