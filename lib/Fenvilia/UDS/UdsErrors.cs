using System;

namespace Fenvilia.UDS
{
    public class UDSErrors
    {
        bool _GeneralReject;
        public bool GeneralReject
        {
            get { return _GeneralReject; }
            set { _GeneralReject = value; }
        }

        bool _ServiceNotSupported;
        public bool ServiceNotSupported
        {
            get { return _ServiceNotSupported; }
            set { _ServiceNotSupported = value; }
        }

        bool _SubFunctionNotSupported;
        public bool SubFunctionNotSupported
        {
            get { return _SubFunctionNotSupported; }
            set { _SubFunctionNotSupported = value; }
        }

        bool _Busy;
        public bool Busy
        {
            get { return _Busy; }
            set { _Busy = value; }
        }

        bool _ConditionsNotCorrect;
        public bool ConditionsNotCorrect
        {
            get { return _ConditionsNotCorrect; }
            set { _ConditionsNotCorrect = value; }
        }

        bool _RequestSequenceError;
        public bool RequestSequenceError
        {
            get { return _RequestSequenceError; }
            set { _RequestSequenceError = value; }
        }

        bool _ResponsePending;
        public bool ResponsePending
        {
            get { return _ResponsePending; }
            set { _ResponsePending = value; }
        }

    }

    public enum DTCFormatId : short
    {
        ISO15031_6DTCFormat=0,
        ISO14229_1DTCFormat,
        SAEJ1939_73DTCFormat
    }

    public struct DTCMaskRecord
    {
        public uint value;
    }

    public struct DTCMaskRecordAndSnapshot
    {
        public uint dtcMaskRecord;
        public uint dtcSnapshotRecordNumber;
    }

    public struct DTCMaskRecordAndExtendedData
    {
        public uint dtcMaskRecord;
        public uint dtcExtendedDataRecordNumber;
    }

    public struct DTCExtendedDataRecordNumber
    {
        public uint value;
    }

    public struct DTCAndStatusRecord
    {
        public uint dtc;
        public uint statusOfDTC;
    }

    public struct DTCAndSeverityRecord
    {
        public uint dtcSeverity;
        public uint dtcFunctionalUnit;
        public uint dtc;
        public uint statusOfDTC;
    }

    public struct DTCResponseType01
    {
        //Response for $19 sub-function $01 reportNumberOfDTCByStatusMask
        public uint reportType;
        public uint dtcStatusAvailabilityMask;
        public DTCAndStatusRecord[] dtcAndStatusRecordArray;
    }

    public struct DTCResponseType02
    {
        //Response for $19 sub-function $02 reportDTCByStatusMask
        public uint reportType;
        public uint dtcStatusAvailabilityMask;
        public DTCFormatId dtcFormatIdentifier; 
        public uint dtcCount;
    }

    public struct DTCRecordAndSnapshot
    {
        public uint dtcRecord;
        public uint dtcSnapshotRecordNumber;
    }

    public struct DTCResponseType03
    {
        //Response for $19 sub-function $03 reportDTCSnapshotIdentification
        public uint reportType;
        public DTCRecordAndSnapshot[] dtcRecordAndSnapshotArray;
    }

    public struct DTCExtendedDataRecord
    {
        public UInt32 dtcExtendedDataRecordNumber;
        public byte[] dtcExtendedDataRecord;
    }

    public struct DTCResponseType06
    {
        //Response for $19 sub-function $06 reportDTCExtendedDataRecordByDTCNumber
        public uint reportType;
        public DTCAndStatusRecord dtcAndStatusRecord;
        public DTCExtendedDataRecord[] dtcExtendedDataRecordArray;
    }

#if GENERICUDSECU_V1_DUPLICATES // built once, from GenericUdsECU/DTCComponents.cs
    public struct DTCSnapshotRecordStruct
    {
        public UInt32 dtcSnapshotRecordNumber;
        public DTCSnapshotRecordIdentification[] dtcSnapshotRecordIdentificationArray;
    }
#endif
    
    public struct DTCResponseType04
    {
        // Response for $19 sub-function $04 reportDTCSnapshotRecordByDTCNumber
        public uint reportType;
        public DTCAndStatusRecord dtcAndStatusRecord;
        public DTCSnapshotRecordStruct[] dtcSnapshotRecordStructArray;
    }

    public struct DTCResponseType04Flat
    {
        // Response for $19 sub-function $04 reportDTCSnapshotRecordByDTCNumber
        public uint reportType;
        public DTCAndStatusRecord dtcAndStatusRecord;
        public byte[] dtcSnapshotRecordByteArray;
    }

#if GENERICUDSECU_V1_DUPLICATES // built once, from GenericUdsECU/DTCComponents.cs
    public struct DTCStatusAndSnapshotRecordStruct
     {
     	public DTCAndStatusRecord dtcAndStatusRecord;
     	public DTCSnapshotRecordStruct[] dtcSnapshotRecordStructArray;
     };
#endif

    public struct DTCResponseType05
     {
     	//Response for $19 sub-function $05 reportDTCSnapshotRecordByRecordNumber
     	public uint reportType;
     	public DTCStatusAndSnapshotRecordStruct[] dtcStatusAndSnapshotRecordStructArray;
     };

    public struct DTCResponseType05Flat
     {
     	//Response for $19 sub-function $05 reportDTCSnapshotRecordByRecordNumber
     	public uint reportType;
     	public byte[] dtcStatusAndSnapshotRecordByteArray;
     };

}
