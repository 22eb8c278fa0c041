// Stand-in for the programmer's host framework: the driver base class and the standard
// settings, written from how src uses them.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using AlgoApi;
using AlgoFoundation;
using DataIO.Viper.DriverInterface.Driver;
using AlgoDioBase.StdOperations;

namespace AlgoDioBase
{
    /// <summary>Settings the host hands to every operation of a driver.</summary>
    public class StdSpiAlgorithmSettings
    {
        public ClockFrequency ClockSpeed { get; set; }
        public JobOperation JobOperation { get; set; }
        public VoltageLevel IoVoltage { get; set; }
        public bool DoHighLowVerify { get; set; }
        public bool HasResetPin { get; set; }
        public bool Support4ByteAddressing { get; set; }
        public byte StatusRegisterMask { get; set; }
        public byte[] ChipId { get; set; }
        public byte[] UniqueId { get; set; }
        public int BusyTimeoutMs { get; set; }
        public int DutId { get; set; }
        public int EraseTimeoutMs { get; set; }
        public int InitTimeoutMs { get; set; }
        public long NumUserPages { get; set; }
        public long OtpPageSize { get; set; }
        public long PageSize { get; set; }
        public object BlankState { get; set; }
        public object DataMode { get; set; }
        public object DataWidth { get; set; }
    }

    /// <summary>Base of every driver: its identity, settings, operation lists and memory regions.</summary>
    public abstract class BaseAlgo
    {
        public string Name { get; set; }
        public string DriverFeature { get; set; }
        public string Keywords { get; set; }
        public DriverReleaseStatus ReleaseStatus { get; set; }
        public int AlgoTypeVersion { get; set; }
        public int Version { get; set; }
        public int AlgoFlavor { get; set; }
        public int DeviceId { get; set; }
        public int DriverId { get; set; }
        public int DutId { get; set; }
        public string MemorySize { get; set; }
        public ManufacturerList Manufacturer { get; set; }
        public string DeviceMenuName { get; set; }
        public string DevicePackage { get; set; }
        public string AdapterListString { get; set; }
        public string PartNamesString { get; set; }
        public object AdapterIds { get; set; }
        public object PartNames { get; set; }
        public long NumUserPages { get; set; }
        public long PageSize { get; set; }
        public VoltageLevel IoVoltage { get; set; }
        public bool HasResetPin { get; set; }
        public bool Support4ByteAddressing { get; set; }
        public byte[] ChipId { get; set; }
        public int InitTimeoutMs { get; set; }
        public int BusyTimeoutMs { get; set; }
        public int EraseTimeoutMs { get; set; }
        public ClockFrequency ClockSpeed { get; set; }
        public string FootNotes { get; set; }
        public string[] PinResourceFilter { get; set; }
        public AlgoVersioning AlgoVersioning { get; set; }
        public object DataWidth { get; set; }
        public object DataMode { get; set; }
        public object BlankState { get; set; }
        public Enum JobProcessEnum { get; set; }
        public Enum JobBceProcessEnum { get; set; }

        public IAlgoApi FpgaApi { get; set; }
        public AlgoFpgaApiv04 FpgaApiV04 { get; set; }
        public FlashOperationCrc32 FlashCrc32 { get; set; }
        public IRun EraseOperation { get; set; }
        public IRun PowerUp { get; set; }
        public IRun PowerDown { get; set; }
        public Collection<IMemoryRegion> MemoryRegions { get; } = new Collection<IMemoryRegion>();
        public Collection<IRun> PreRegionOperations { get; } = new Collection<IRun>();
        public Collection<IRun> PreRegionOperationsSet2 { get; } = new Collection<IRun>();
        public Collection<IRun> PostRegionOperations { get; } = new Collection<IRun>();
        public Collection<IRun> PostRegionOperationsSet2 { get; } = new Collection<IRun>();

        public abstract void Init();

        public virtual string CollectDeviceInfo() => "{}";

        public virtual bool Validate(ref Collection<DriverValidationError> errors) => ValidateOperations(ref errors, PreRegionOperations, PreRegionOperationsSet2, PostRegionOperations, PostRegionOperationsSet2);

        /// <summary>Runs Validate of every operation in the lists; true when one reported an error.</summary>
        public bool ValidateOperations(ref Collection<DriverValidationError> errors, params Collection<IRun>[] lists)
        {
            bool failed = false;
            foreach (IRun operation in lists.SelectMany(list => list))
            {
                failed |= operation.Validate(errors);
            }
            return failed;
        }

        public int CalculateDriverId(int deviceId, int version, int algoTypeVersion, int algoFlavor)
        {
            return (deviceId << 16) | ((version & 0xFF) << 8) | ((algoTypeVersion & 0xF) << 4) | (algoFlavor & 0xF);
        }

        public object CreateAdapterListFromAdapterString(string adapters)
        {
            return adapters.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(int.Parse).ToList();
        }

        public object CreatePartNamesListFromPartNamesString(string partNames)
        {
            return partNames.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
        }
    }
}
