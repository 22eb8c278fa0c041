// Stand-in for the programmer's host framework: only the types and members that src uses,
// written from how src calls them. The real host, its framework and the programmer hardware
// cannot be had here.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using AlgoApi;
using AlgoFoundation;
using DataIO.Viper.DriverInterface.Driver;

namespace ViperExceptions
{
    /// <summary>Error thrown by a driver; carries the host error code.</summary>
    public class ViperException : Exception
    {
        public ViperException(ErrorCodes code, string message) : base(message)
        {
        }
    }
}

namespace DataIO.Logger
{
    /// <summary>Console logger.</summary>
    public class DAIOLogger
    {
        public void Info(string message, params object[] args)
        {
            Console.WriteLine(args == null || args.Length == 0 ? message : string.Format(message, args));
        }
    }

    public static class DAIOLogManager
    {
        public static DAIOLogger GetCurrentClassLogger() => new DAIOLogger();
    }
}

namespace AlgoBase
{
    public static class Attributes { }
}

// Host namespaces that src imports without taking a type from them.
namespace DataIO.Viper.DriverInterface.Utils { internal static class Marker { } }
namespace DataIO.Viper.DriverBase { internal static class Marker { } }
namespace DataIO.LumenX.Utilities { internal static class Marker { } }
namespace ShippableInterface { internal static class Marker { } }
namespace DataIO.Viper.DriverInterface.Driver.Algo.Nvm.Interfaces { internal static class Marker { } }

namespace AlgoFoundation
{
    /// <summary>Host error codes; spellings with the same role share one value.</summary>
    public enum ErrorCodes
    {
        ExecutionFailure = 1, UnknownStateFlow = 1, InvalidParameter = 1, DriverSetupValidationFailed = 1, InvalidInput = 1, CommandUnsupported = 1,
        StateVerify = 2, IdCheckError = 2, DeviceIDMismatch = 2, DeviceIdError = 2,
        AlgorithmStateNotReady = 3, DeviceEraseTimeOutError = 3,
        VerificationError = 4, ProgramFailure = 4, VerifyFailed = 4, DeviceFailedParameterVerification = 4, DeviceComparison = 4,
        FailedOutputVerification = 4, RegistersCheckFailed = 4, ConfigReadback_FAIL = 4,
        ApiError = 5, ApiException = 5, HardError = 5, FpgaJobFailed = 5, DUTcomError = 5, TestExecutionError = 5,
        ReadError = 6, ReadFailure = 6, FLASH_READ_VERIFY = 6, EraseVerify = 6, VerifyFail = 6, ReadVerifyFailure = 6,
        OTPVerifyCheckFail = 7, OtpNotBlank = 7,
        ProgrammingError = 8, AnalyzeFail = 8, OtpFailedToClear = 8,
        ConfigOutOfBounds = 9, SETUP_BAD_VALUE = 9, RangeOutOfRange = 9, ParameterInvalid = 9,
        OtpProtectionBits = 10, FATAL_FLASH_PROG_ERROR = 10, RegisterFail = 10, OtpBitsAlreadySet = 10,
        SpiMismatch = 11, Shmoo = 11, OperationFailed = 12, AlgorithmRestricted = 13, Erasing = 14, Programming = 15,
        FLASH_VERIFY_ERROR = 16, PreRegisterConfig_FAIL = 17,
    }

    public enum ErrorGroup
    {
        DriverApi = 200,
    }

    public class AlgoVersioning
    {
        public AlgoVersioning(string version)
        {
        }
    }
}

namespace AlgoApi
{
    public enum ClockFrequency
    {
        DcSlow = 6, ClockMhz_6 = 6, Freq_8_MHz = 8, ClkSioDiv8 = 8, Mhz15 = 15, Clock_16_9MHz = 16, ClockSpeed16Mhz = 16,
        Freq20 = 20, Clocks_25MHZ = 25, P25_0MHz = 25, C50MHz = 50, Clock75Mhz = 75, Freq80 = 80, Is80000KHz = 80,
    }

    public enum VoltageLevel
    {
        Vtt330 = 330, V1_80 = 180, Voltage180 = 180, OneEightZeroV = 180, Low = 180, V1250To2000 = 180,
    }

    public enum DataBusWidth
    {
        QuadWidth = 4,
    }

    public enum QspiDeviceWidth
    {
        Single = 1,
    }

    /// <summary>Which job the operations carry out; set by a driver, read by its operations.</summary>
    [Flags]
    public enum JobOperation
    {
        None = 0, Program = 1, Verify = 2, Read = 4, Write = 8, Erase = 0x10, Set = 0x20, Clear = 0x40, Setup = 0x80, Otp = 0x100,
        Pgm = 0x200, JobProgram = 0x400, JobBce = 0x800, InitOperationOff = 0x1000, PreRegOnly = 0x2000, ReadId = 0x4000,
        ProcessData = 0x8000, BlankCheck = 0x10000, Unknown = 0x20000, VirginProgram = 0x40000, EraseAndProgram = 0x80000,
        ReadChipForDatagrind = 0x100000,
    }

    public enum spiApiResponseStatus
    {
        Success = 0, apiResponseSuccess = 0, ApiOk = 0,
    }

    public class spiApiResponse
    {
        public bool Fail { get; set; }
        public uint ResponseValue { get; set; }
        public string ResponseString { get; set; }
    }

    public class apiResponseDetails
    {
        public spiApiResponseStatus Status { get; set; }
        public byte[] ResponseData { get; set; }
    }

    public class DriverValidationError
    {
        public int Code { get; }
        public string Message { get; }

        public DriverValidationError(int code, string message)
        {
            Code = code;
            Message = message;
        }

        public override string ToString() => $"{Code}: {Message}";
    }

    /// <summary>One SPI command frame as the FPGA sends it.</summary>
    public class SQspiCommandParameters
    {
        public uint CommandCode { get; }
        public uint Cycle { get; }

        public SQspiCommandParameters(string name, uint commandCode, uint cycle, uint readPortWidth, uint writePortWidth, uint addressLength = 0,
            uint numDummbyBytes = 0, uint dataLength = 0, uint instructionReg0ReadLatency = 0, uint instructionReg0BurstLength = 0,
            uint instructionReg0Mode = 0, uint instructionReg0Mask = 0, uint instructionReg0Data = 0)
        {
            CommandCode = commandCode;
            Cycle = cycle;
        }

        public SQspiCommandParameters(string name, uint commandCode, uint clockModeCommand, uint clockModeAddress, uint clockModeData, uint addressLength)
            : this(name, commandCode, clockModeCommand, clockModeAddress, clockModeData, addressLength, 0)
        {
        }
    }

    public interface IOperation
    {
        string Name { get; }
        bool Optional { get; }
        bool Enabled { get; set; }
        bool ModifiesDevice { get; }
        bool Validate(Collection<DriverValidationError> errors);
        bool Test(Collection<DriverValidationError> errors);
        string Get(string msg);
        string Put(string cmd);
    }

    public interface IRun : IOperation
    {
        bool RunSerial { get; }
        void Run();
        byte[] GetData(byte[] dat);
        byte[] PutData(byte[] dat);
    }

    public interface IAlgoApi
    {
        ClockFrequency ClockSpeed { get; set; }
        apiResponseDetails ReadSpecialData(SQspiCommandParameters command, uint length, uint dummyCycles = 0, int delay = 0);
        apiResponseDetails ReadSpecialData(byte command, uint length, uint dummyCycles = 0, int delay = 0);
        apiResponseDetails ReadSpecialMemory(byte[] command, uint length, uint dummyCycles = 0, int delay = 0, uint mask = 0, uint commandModeCollection = 0);
        bool SendCommand(out uint status, byte command, uint arg2 = 0, uint arg3 = 0, uint arg4 = 0);
        string CreateStringFromBuffer(string prefix, byte[] buffer);
        void ResetCommandInterface();
        void WriteSpecialMemory(byte[] command, byte[] data, int arg3, int arg4);
    }

    public interface IAlgoFpgaV04 : IAlgoApi
    {
        bool ReadPin(string pin);
        void SetPin(string pin, bool level);
        spiApiResponse ReadDataFifo(SQspiCommandParameters command, uint address, uint arg3, uint length, out byte[] data);
        spiApiResponse WriteCmdFifoData(SQspiCommandParameters command, uint address, byte[] data, bool arg4 = false, bool arg5 = false);
    }
}

namespace DataIO.Viper.DriverInterface.Driver
{
    public enum Condition
    {
        Equals = 0, EqualTo = 0, BooleanIsEqual = 0, ShowWhenConfigEquals = 0,
    }

    [Flags]
    public enum ConfigurationAccess
    {
        ReadOnly = 1, PrePostRegisterReadOnly = 1, RegisterBank = 1, Engineering = 1, ConfigurationFile = 1, EngineeringSettingOtp = 1,
        EngineeringSetting = 1,
        ReadWrite = 0x10, StandardReadWrite = 0x10, RegisterRun = 0x10, UserInterface = 0x10, TestProgram = 0x10,
        PrePostRegister = 0x131,
    }

    [Flags]
    public enum ConfigurationPresentation
    {
        Numeric = 1, Hex = 2, Hexadecimal = 2, HexadecimalByte = 2, HexByteField1d = 2, TextLarge = 4, WantsNewLine = 8,
        RegularExpression = 0x10, LengthBytesInsensitive = 0x20,
    }

    /// <summary>Marks a driver or operation property the user can set.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class ConfigurableAttribute : Attribute
    {
        public string Name { get; }

        public ConfigurableAttribute(string name, ConfigurationAccess access, string description = null, ConfigurationPresentation presentation = 0)
        {
            Name = name;
        }

        public ConfigurableAttribute(string name, ConfigurationAccess access, ConfigurationPresentation preferredUi, string description)
            : this(name, access, description, preferredUi)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Property, AllowMultiple = true)]
    public class DependentConfigurableAttribute : Attribute
    {
        public DependentConfigurableAttribute(string configurableName, Condition condition, bool value) { }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class MemoryRegionAttribute : Attribute
    {
        public MemoryRegionAttribute(string name) { }
    }

    /// <summary>Queue step types; spellings with the same role share one value.</summary>
    public enum DriverOperationType
    {
        Pre = 0, DriverRun = 0, FunctionOperation = 0, SingleOperation = 0, OperationRun = 0, RunOperation = 0,
        RunIfChecked = 3, DriverOperation = 3, Erase = 3,
        PreRegion = 4, Program = 4,
        PostRegion = 5, CalculateBackgroundCrc = 5, Verify = 5, VerifyResult = 5,
        Special = 6, LogicalAddressOffset = 6, SingleStatusOperation = 6, ReadStatus = 6, CustomCommand = 6,
        BeginConditionExclusive = 7, ResetReadCount = 7, RegionEnable = 7, VerifyBlankCheck = 7,
        RunIfUnchecked = 9, ResetByteCount = 9, EraseCheck = 9, BlankCheck = 9, VerifyBlank = 9, VerifyErasedOperation = 9,
        EraseVerifyUnstable = 9, VerifyMultiregionEmptyOperation = 9,
    }

    /// <summary>Flow types; every driver tests a main flow (0) and a limited flow (1).</summary>
    public enum ExecutionFlowType
    {
        ApplyFromPreToPost = 0, Predefined = 0, Functional = 0, PreOperationQueuePhase = 0, Algo = 0, ProgramVerify = 0,
        ApplyFromPreThroughSpecific = 1, Single = 1, BlankCheck = 1, ValidateOnly = 1, ExternalApi = 1, CustomCommand = 1,
    }

    public enum DriverReleaseStatus
    {
        FullRelease, Production, Spec, Limited,
    }

    public enum ManufacturerList
    {
        Cypress, Infineon,
    }

    public enum ProcessEnum
    {
        Program = 0, Verify = 1,
    }

    public enum JobBlankCheckErase
    {
        EraseAndProgramOperation = 1, BlankCheck = 2, BlankAndErase = 3, Erase = 4,
    }

    /// <summary>One step of a driver's operation queue.</summary>
    public class DriverOperation
    {
        public DriverOperationType Type { get; }
        public IRun Operation { get; }
        public int[] Regions { get; }

        public DriverOperation(DriverOperationType type, IRun operation = null, int[] regions = null)
        {
            Type = type;
            Operation = operation;
            Regions = regions;
        }

        public DriverOperation(DriverOperationType type, int[] regionIndices) : this(type, null, regionIndices)
        {
        }
    }

    public interface IDriverOperationQueue
    {
        Queue<DriverOperation> ConstructOperationQueue(ExecutionFlowType type, int[] enabledRegions);
    }

    /// <summary>A memory region; the host programs, verifies, blank-checks and reads it.</summary>
    public interface IMemoryRegion
    {
        string Name { get; }
        void Program(byte[] data);
        void Verify(byte[] data);
        void BlankCheck();
        byte[] Read();
    }

    public interface IMultiSlice
    {
        byte[] Data { get; }
        long Length { get; }
        long NumberOfSlices { get; }
        long SliceOffset { get; }
    }

    public interface ISliceOperation : IOperation
    {
        long SliceSize { get; }
        void BeginRange(IMemoryRegion region, long startSliceIndex);
        void EndRange();
    }

    public interface IConsumeData : ISliceOperation
    {
        void BeginWrite(IMultiSlice slice);
        void EndWrite(IMultiSlice slice);
    }

    public interface IConsumeDataV3 : ISliceOperation
    {
        void BeginWrite(IMultiSlice slice);
        void EndWrite(IMultiSlice slice);
        void EndRange(int[] rangeCrcs);
    }

    public interface IRepeatDataV3 : IConsumeDataV3
    {
        long RepeatLength { get; set; }
        byte[] RepeatData { get; set; }
    }

    public interface IProduceData : ISliceOperation
    {
        void Read(IMultiSlice slice);
    }
}

namespace AlgoApi
{
    /// <summary>Serial flash command opcodes.</summary>
    public enum S25FlCommands : byte
    {
        WREN = 0x06, WRAR = 0x71, RDAR = 0x65,
    }

    /// <summary>Named command, register and frame values of the QSPI command set.</summary>
    public static class QspiCommand
    {
        public enum Read : uint { ReadRegisterS25SQspi = 0x65, ReadDyBits = 0xFA }
        public enum Write : uint { WriteRegisterS25SQspi = 0x71, ProgramDyBits = 0xFB }
        public enum AdvancedSectorProtectionRegister : uint { AdvancedSectorProtectionRegister = 0x30 }
        public enum NonvolatileConfigurationRegister : uint { NonvolatileCfg1 = 0x02, NonvolatileCfg3 = 0x04 }
        public enum AutoBootRegister : uint { AutoBootRegisterAddress0 = 0x42 }
        public enum NumberOfLunes : uint { Zero = 1, One = 1 }
        public enum TransmitMode : uint { SingleSpi = 1 }
        public enum ReceiveMode : uint { Disabled = 1 }
        public enum ClockPolarity : uint { NormalPolarity = 4 }
        public enum ClockMode : uint { Mode0 = 0 }
        public enum SecurityProtectionMode : uint { Legacy = 0 }
        public enum DataState : uint { Zero = 5 }
        public enum Poll : uint { True = 6 }
        public enum Bit : uint { Bit0Mask = 0xFE }
        public enum Polarity : uint { Zero = 0 }
        public enum NumberOfBytes : uint { OneByte = 1 }
        public enum DummyCycles : uint { Eight = 8 }
    }
}
