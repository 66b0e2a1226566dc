using System;
using System.Runtime.InteropServices;

namespace Fenvilia.UDS
{
    #region Structures
    [StructLayout(LayoutKind.Sequential)]
    public struct DataIdentifierStruct
    {
        public byte[] DataRecord;
    }

    public struct AccessTimingParameterResponseData
    {
        public uint timingParameterAccessType;
        public byte[] timingParameterResponseRecord;
    }

#if GENERICUDSECU_V1_DUPLICATES // built once, from GenericUdsECU/
    public struct SecurityAccessResponseData
    {
        public uint securitySeedRequest;
        public byte[] securitySeedRecord;
    }

    public struct ReadDataByIdentifierResponseData
    {
        public uint dataIdentifier;
        public byte[] data;
    }

    public struct ReadScalingDataByIdentifierResponseData
    {
        public uint scalingByte;
        public byte[] scalingType_SerializedData;
    }

    public struct RoutineControlResponseData
    {
        public uint startStopRequest;
        public uint routineId;
        public byte[] routineStatusRecord;
    }

    public struct RequestUploadResponseData
    {
        public uint maxNumberOfBlockLength;
    }

    public struct TransferDataResponseData
    {
        public uint blockSequenceCounter;
        public byte[] transferResponseParameterRecord;
    }

    public struct RequestTransferExitResponseData
    {
        public byte[] transferResponseParameterRecord;
    }
#endif

    #endregion Structures

    #region enums

    public enum ApplicationProtocol
    {
        ISO15765_3=0,
        ISO14230_3
    }

    public enum ReadMemoryByAddressSubFunctionIdEnum
    {
        memoryAddress,
        memoryBlock,
        boot
    }

    public enum DynamicallyDefineDataIdentifierSubFunctionIdEnum
    {
        defineByIdentifier,
        defineByMemoryAddress,
        clearDynamicallyDefinedDataIdentifier
    }

#if GENERICUDSECU_V1_DUPLICATES // built once, from GenericUdsECU/
    public enum RoutineControlTypeEnum
    {
        startRoutine,
        stopRoutine,
        requestRoutineResults
    }

    public enum SessionControl
    {
        defaultSession,
        programming,
        extended,
        systemSupplierSpecific1,
        systemSupplierSpecific2
    }

    public enum TesterPresentControl
    {
        zeroSubFunction,
        zeroSubFunctionSuppressResponse
    }
#endif

    #endregion enums

    #region Classes
    public class DiagnosticSessionControlResponseData
    {
        public UInt32 diagnosticSessionType;
        public byte[] sessionParameterRecord;
    }

    public abstract class DiagnosticAndCommunicationManagement : IDiagnosticAndCommunicationManagement
    {
        Transport.IIndependentTransportsClient transportClient;     //default Initialization

        public DiagnosticAndCommunicationManagement(Transport.IIndependentTransportsClient usedTransport)
        {
        }

        public virtual DiagnosticSessionControlResponseData DiagnosticSessionControl(uint SessionType)
        {
            return null;
        }

        public virtual void ECUReset()
        {
        }

        public virtual SecurityAccessResponseData[] SecurityAccess(uint subFunctionId, byte[] securityData)
        {
            return null;
        }

        public virtual void CommunicationControl()
        {
        }

        public virtual void TesterPresent(uint subFunctionId)
        {
        }

        public virtual AccessTimingParameterResponseData[] AccessTimingParameter(uint subFunctionId, byte[] timingParameterRequestRecord)
        {
            return null;
        }

        public virtual void SecuredDataTransmission()
        {
        }

        public virtual void ControlDTCSetting()
        {
        }

        public virtual void ResponseOnEvent()
        {
        }

        public virtual void LinkControl()
        {
        }
    }

    public abstract class DataTransmission : IDataTransmission
    {
        Transport.IIndependentTransportsClient transportClient;     //default Initialization

        public DataTransmission(Transport.IIndependentTransportsClient usedTransport)
        {
        }

        public virtual ReadDataByIdentifierResponseData[] ReadDataByIdentifier(uint[] dataIdArray)
        {
            return null;
        }

        public virtual void ReadMemoryByAddress()
        {
        }

        public virtual ReadScalingDataByIdentifierResponseData[] ReadScalingDataByIdentifier(uint dataId)
        {
            return null;
        }

        public virtual void ReadDataByPeriodicIdentifier()
        {
        }

        public virtual void DynamicallyDefineDataIdentifier()
        {
        }

        public virtual void WriteDataByIdentifier()
        {
        }

        public virtual void WriteMemoryByAddress()
        {
        }
    }

    public abstract class StoredDataTransmission : IStoredDataTransmission
    {
        Transport.IIndependentTransportsClient transportClient;     //default Initialization

        public StoredDataTransmission(Transport.IIndependentTransportsClient usedTransport)
        {
        }

        public virtual object[] ReadDTCInformation(ReadDTCInformationSubFunctionEnum subFunctionId, object DTCObject)
        {
            return null;
        }

        public virtual void ClearDiagnosticInformation(uint groupOfDTC)
        {
        }
    }

    public abstract class InputOutputControl : IInputOutputControl
    {
        Transport.IIndependentTransportsClient transportClient;     //default Initialization

        public InputOutputControl(Transport.IIndependentTransportsClient usedTransport)
        {
        }

        public virtual void InputOutputControlByidentifier()
        {
        }
    }

    public abstract class RemoteActivationOfRoutine : IRemoteActivationOfRoutine
    {
        Transport.IIndependentTransportsClient transportClient;     //default Initialization

        public RemoteActivationOfRoutine(Transport.IIndependentTransportsClient usedTransport)
        {
        }

        public virtual RoutineControlResponseData[] RoutineControl(RoutineControlTypeEnum subFunctionId, uint routineId, byte[] routineControlOptionRecord)
        {
            return null;
        }
    }

    public abstract class UploadDownload : IUploadDownload
    {
        Transport.IIndependentTransportsClient transportClient;     //default Initialization

        public UploadDownload(Transport.IIndependentTransportsClient usedTransport)
        {
        }

        public virtual void RequestDownload()
        {
        }

        public virtual RequestUploadResponseData[] RequestUpload(uint dataFormatId, uint memoryAddressLength,
                                                                 byte[] memoryAddress, uint memorySizeLength, byte[] memorySize)
        {
            return null;
        }

        public virtual TransferDataResponseData[] TransferData(uint blockSequenceCounter, byte[] transferRequestParameterRecord)
        {
            return null;
        }

        public virtual RequestTransferExitResponseData[] RequestTransferExit(byte[] transferRequestParameterRecord)
        {
            return null;
        }
    }

    public abstract class GenericUdsECU: IGenericUdsECU
    {
        DiagnosticAndCommunicationManagement _diagnosticAndCommunicationManagement;
        DataTransmission _dataTransmission;
        StoredDataTransmission _storedDataTransmission;
        InputOutputControl _inputOutputControl;
        RemoteActivationOfRoutine _remoteActivationOfRoutine;
        UploadDownload _uploadDownload;
        Transport.IndependentTransportsClient _transportClient;

        public Transport.IIndependentTransportsClient TransportClient
        {
            get { return _transportClient; }
            set { _transportClient = (Transport.IndependentTransportsClient)value; }
        }

        public abstract void TesterPresentControl(TesterPresentControl controlRequest);
        public abstract Guid DiagnosticSessionControl(SessionControl controlRequest);
        public abstract Guid DiagnosticSessionControl(Guid sessionID, SessionControl controlRequest);
        public abstract void ThrowExceptionIfErrorsOccurred(UDSErrors unmanagedConditions);

        public GenericUdsECU(Transport.IIndependentTransportsClient itcl)
        {
            TransportClient = itcl;
        }

        public GenericUdsECU(string XmlConfigPath, Transport.IIndependentTransportsClient itcl){}

        public GenericUdsECU(System.Xml.XmlDocument XmlConfigDocument, Transport.IIndependentTransportsClient itcl){}


        public IDiagnosticAndCommunicationManagement diagnosticAndCommunicationManagement
        {
            get { return _diagnosticAndCommunicationManagement; }
            set { _diagnosticAndCommunicationManagement = (UDS.DiagnosticAndCommunicationManagement)value; }
        }
        
        public IDataTransmission dataTransmission
        {
            get { return _dataTransmission; }
            set { _dataTransmission = (UDS.DataTransmission)value; }
        }

        public IStoredDataTransmission storedDataTransmission
        {
            get { return _storedDataTransmission; }
            set { _storedDataTransmission = (UDS.StoredDataTransmission)value; }
        }

        public IInputOutputControl inputOutputControl
        {
            get { return _inputOutputControl; }
            set { _inputOutputControl = (UDS.InputOutputControl)value; }
        }

        public IRemoteActivationOfRoutine remoteActivationOfRoutine
        {
            get { return _remoteActivationOfRoutine; }
            set { _remoteActivationOfRoutine = (UDS.RemoteActivationOfRoutine)value; }
        }

        public IUploadDownload uploadDownload
        {
            get { return _uploadDownload; }
            set { _uploadDownload = (UDS.UploadDownload)value; }
        }

        public Transport.IIndependentTransportsClient transportClient
        {
            get { return _transportClient; }
            set { _transportClient = (Transport.IndependentTransportsClient)value; }
        }
    }
    #endregion Classes
}
