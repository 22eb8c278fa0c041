/*
 * Describes one serial NOR flash part to a device-programming framework and builds the ordered
 * list of operations that run against it. The constructor fills in fixed part data and the
 * defaults for the register settings a user can edit. Init turns those properties into one shared
 * settings object, the two memory regions and the pre, post and erase steps, all tied to the same
 * FPGA interface. ConstructOperationQueue then arranges those steps in order for a job. Validate
 * checks the user's register values against bit masks and copies them into the shared settings.
 * Init must run before the other two methods, because both read Parameters and the operation lists
 * it fills.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AlgoApi;
using AlgoDioBase;
using AlgoDioBase.StdOperations;
using AlgoFoundation;
using DataIO.Viper.DriverInterface.Driver;
using System.Collections.ObjectModel;
using ViperExceptions;
using Newtonsoft.Json;

namespace WellaVia
{
    public class AlgoS25Hx : BaseAlgo, IDriverOperationQueue
    {
        public AlgoS25Hx()
        {
            Name = "Cypress S25Hx support";
            DriverFeature = "Basic S25H support";
            Keywords = "Serial NOR Flash";
            ReleaseStatus = DriverReleaseStatus.FullRelease;
            AlgoTypeVersion = 1;
            Version = 2;
            AlgoFlavor = 0;
            DeviceId = 0X4181;
            MemorySize = "1GBit";
            Manufacturer = ManufacturerList.Cypress;
            DeviceMenuName = "S25HL01GTDPBHV03";

            DevicePackage = "BGA24";
            AdapterListString = "110120";
            NumUserPages = 262144;
            IoVoltage = VoltageLevel.Vtt330;           
            HasResetPin = true;

            OptimizedProgrammingConfiguration = new byte[] { 0x02, 0x88, 0x30, 0x08 };
            ChipId = new byte[] { 0x34, 0x2A, 0x1B, 0x0F, 0x03, 0x90 };
            PartNamesString = "S25HL01GTDPBHV03,S25HL01GTDPBHI03,S25HL01GTFABHV03,S25HL01GTFABHI03,S25HL01GTDPBHB03,S25HL01GTDPBHA03,S25HL01GTDPBHM03,S25HL01GTFABHB03,S25HL01GTFABHA03,S25HL01GTFABHM03";

            // Computed from four fields set just above, so this line must stay after them or the
            // ID is built from unset values.
            DriverId = CalculateDriverId(DeviceId, Version, AlgoTypeVersion, AlgoFlavor);
            PageSize = 512;
            Support4ByteAddressing = true;
            InitTimeoutMs = 3000;
            BusyTimeoutMs = 500;
            ClockSpeed = ClockFrequency.Mhz15;

            FootNotes =
                "Register definition:\r\nStatus Register 1 - STR1N:\r\n  Bit        Name                                Settings:    \r\n   7       STCFWR: SR1, CR1-4 protection         0: WP based protection disabled(Default), 1: Enabled\r\n  4-2      LBROT[2:0]                            See Protected Area table\r\n\r\nConfiguration Register 1 - CFR1N:\r\n  Bit      Name                                  Settings:    \r\n   6       SP4KBS: Split 4kB selection           0=4k grouped together(default), 1=4k split between high and low address\r\n   5       TBPROT: Top or Bottom protection      0=Top half address range(Default), 1=Bottom half address range\r\n   4       PLPROT: Permanent Locking             0=Not protectedDisabled(Default), 1=Protected\r\n   2       TB4KBS: Top or Bottom Addr. Range     0=4kb at bottom address(Default), 1=4kb at top address range\r\n   1       QUADIT: Quad SPI interface            0=1- or 2-bide wide(Default), 1=4-bit wide(4x- QUAD)\r\n   \r\nConfiguration Register 2 - CFR2N:\r\n  Bit      Name                                  Settings:    \r\n   7       ADRBYT: Address byte length           0=3Byte addressing(default), 1=4Byte addressing \r\n   6       OPT-IT: QPI Interface                 0=1- or 2-bide wide(Default), 1=4-bit wide QPI\r\n   5       DQ3RST: DQ3 and Reset                 0=DQ3 has no multiplex function(Default), 1=DQ3 is reset pin\r\n  3-0      MEMLAT[3:0]:Memory Read Latency       1000= 8 dummy cycles(default), value from '0' to 'F'\r\n\r\nConfiguration Register 3 - CFR3N:\r\n  Bit      Name                                  Settings:    \r\n  7-6      VRGLAT[1:0]:Volatile Read Latency     00= 0/0/32 Latency cycles(default). values:00,01,10&11\r\n   5       BLKCHK: Blank Check Selection         0=Disabled during erase(default), 1=Enabled\r\n   4       PGMBUF: Program buffer size           0=256Bytes(default), 1=512Bytes\r\n   3       UNHYSA: Uniform or Hybrid Sectors     0=Hybrid Sectors(default), 1=Uniform\r\n   2       CLSRSM: Clear Status                  0=Clear Status Register(default), 1=Resume transaction\r\n   0       LSFRST: Legacy SW Reset               0=Disabled(default), 1=Enabled\r\n\r\nConfiguration Register 4 - CFR4N:\r\n  Bit      Name                                  Settings:    \r\n  7-5      IOIMPD[2:0]:I/O Driver Output         000=45ohm(default).001=120, 010=90, 011=60, 100=45, 101=30, 110=20, 111=15\r\n   4       RBSTWP: Read Burst Wrap               0=Disabled(default), 1=Enabled\r\n   3       ECC12S: ECC selection                 0=1bit detect&correct(default), 1=1bit detect&correct & detect 2bit error\r\n   2       DPDPOR: Deep Power Down               0=Standby mode after POR(default), 1=Deep Pwoer Down\r\n  1-0      RBSTWL[1:0]:Read Burst Wrap Length    00=8Bytes(default), 01=16Bytes, 10=32Bytes, 11=64Bytes\r\n\r\nEnduraFlex Architecture Selection Register 0 - EFX0\r\n  Bit      Name                                  Settings:    \r\n  7-2      Reserved                              1\r\n   1       GBLSEL: All Sectors based Region type 1=High Endurance Sectors(default), 0=Long Retention Sectors\r\n   0       WRLVEN: Wear Leveling Selection       1=Wear Leveling Enabled(default), 0=Wear Leveling Disabled\r\n";

            // HasResetPin is set a few lines earlier, so this constructor always takes the first
            // branch. The two filters differ only in the "EX17" entry, which appears only when a
            // reset pin exists.
            if (HasResetPin)
            {
                PinResourceFilter = new[] { "EX1", "EX9", "EX10", "EX11&SKIP", "EX12&SKIP", "EX17", "EX18" };
            }
            else
            {
                PinResourceFilter = new[] { "EX1", "EX9", "EX10", "EX11&SKIP", "EX12&SKIP", "EX18" };
            }
            AlgoVersioning = new AlgoVersioning("spi_V04");
            AlgoS25HxData = new AlgoS25HxData();

            // These defaults must fit the masks that Validate checks. For example,
            // NonVolatileConfReg2 = 0x08 gives 0x08 | 0xEF = 0xEF, and NonVolatileConfReg4 = 0x08
            // passes against 0xFF.
            StatusReg = 0;
            NonVolatileConfReg1 = 0;
            NonVolatileConfReg2 = 8;
            NonVolatileConfReg3 = 0;
            NonVolatileConfReg4 = 8;
        }
        /// <summary>
        /// Shared device state handed to the ID check, both register-setup steps and erase, so all
        /// of them work on the same instance.
        /// </summary>
        public AlgoS25HxData AlgoS25HxData { get; set; }

        /// <summary>
        /// Null until Init runs; CollectDeviceInfo, ConstructOperationQueue and Validate all
        /// dereference it.
        /// </summary>
        public AlgoS25HxAlgorithmSettings Parameters { get; set; }

        /// <summary>
        /// Passed unchanged to the pre-register setup step in Init; this class never reads the
        /// bytes itself.
        /// </summary>
        public byte[] OptimizedProgrammingConfiguration { get; set; }
        /// <summary>
        /// The attribute exposes the byte for user editing; Validate rejects any bit outside
        /// StatusRegisterMask (0x9C).
        /// </summary>
        [Configurable("Status Register (Bit: 7-0)", ConfigurationAccess.PrePostRegister, "See Notes for more info... ", ConfigurationPresentation.Hex)]
        public byte StatusReg { get; set; }

        [Configurable("Nonvolatile Configuration Register 1 (Bit: 7-0)", ConfigurationAccess.PrePostRegister, "See Notes for more info... ", ConfigurationPresentation.Hex)]
        public byte NonVolatileConfReg1 { get; set; }

        [Configurable("Nonvolatile Configuration Register 2 (Bit: 7-0)", ConfigurationAccess.PrePostRegister, "See Notes for more info... ", ConfigurationPresentation.Hex)]
        public byte NonVolatileConfReg2 { get; set; }

        [Configurable("Nonvolatile Configuration Register 3 (Bit: 7-0)", ConfigurationAccess.PrePostRegister, "See Notes for more info... ", ConfigurationPresentation.Hex)]
        public byte NonVolatileConfReg3 { get; set; }

        [Configurable("Nonvolatile Configuration Register 4 (Bit: 7-0)", ConfigurationAccess.PrePostRegister, "See Notes for more info... ", ConfigurationPresentation.Hex)]
        public byte NonVolatileConfReg4 { get; set; }

        /// <summary>
        /// Assigned in Init and added to MemoryRegions second, which makes it region 1 in the
        /// operation queue.
        /// </summary>
        [MemoryRegion("Secure Silicon Region")]
        public AlgoS25HxSsr OtpRegion { get; set; }

        /// <summary>
        /// Unlike the register bytes above, these four are marked read-only, and nothing in this
        /// class assigns them.
        /// </summary>
        [Configurable("Region Lock Bits - Byte 0x10 (Region 7 - 0): ", ConfigurationAccess.PrePostRegisterReadOnly)]
        public byte RegionLockBits0X10 { get; set; }

        [Configurable("Region Lock Bits - Byte 0x11 (Region 15 - 8): ", ConfigurationAccess.PrePostRegisterReadOnly)]
        public byte RegionLockBits0X11 { get; set; }

        [Configurable("Region Lock Bits - Byte 0x12 (Region 23 - 16): ", ConfigurationAccess.PrePostRegisterReadOnly)]
        public byte RegionLockBits0X12 { get; set; }

        [Configurable("Region Lock Bits - Byte 0x13 (Region 31 - 24): ", ConfigurationAccess.PrePostRegisterReadOnly)]
        public byte RegionLockBits0X13 { get; set; }

        public override void Init()
        {
            // Converts the comma or string lists set in the constructor into collections. This
            // must happen here, not in the constructor, because the framework calls Init after
            // construction.
            AdapterIds = CreateAdapterListFromAdapterString(AdapterListString);
            PartNames = CreatePartNamesListFromPartNamesString(PartNamesString);
            // An "as" cast yields null when FpgaApi is some other type, and that null would then
            // be passed to every operation built below.
            FpgaApiV04 = FpgaApi as AlgoFpgaApiv04;

            // These three command descriptors go only to the flash CRC region. The first two are
            // plain single-width reads and writes (opcodes 0x03 and 0x02), and the third is the
            // quad-width read.
            SQspiCommandParameters OfflineCommand = new SQspiCommandParameters("Read 4 Byte Addressing", 0x03, 1, 1, 1, 4, 0, 0);
            SQspiCommandParameters OfflineSetupCommand = new SQspiCommandParameters("Write 4 Byte Addressing", 0x02, 1, 1, 1, 4, 0, 0, 5, 6, 4294967292, 0, 4294967231);
            SQspiCommandParameters OfflineCommand4x = new SQspiCommandParameters("Read 4 Byte Addressing - Quad", 0x6C, 1, 1, 4, 4, 0, 8);

            // Copies the driver's properties into one settings object shared by every operation.
            // Edits made to the properties after Init do not reach it, except the register bytes
            // that Validate copies later.
            Parameters = new AlgoS25HxAlgorithmSettings(this)
            {
                DutId = DutId,
                PageSize = PageSize,
                NumUserPages = NumUserPages,
                ClockSpeed = ClockSpeed,
                DataWidth = DataWidth,
                DataMode = DataMode,
                IoVoltage = IoVoltage,
                Support4ByteAddressing = Support4ByteAddressing,
                HasResetPin = HasResetPin,
                InitTimeoutMs = InitTimeoutMs,
                BusyTimeoutMs = BusyTimeoutMs,
                EraseTimeoutMs = EraseTimeoutMs,
                ChipId = ChipId,
                ChipIdMask = new byte[] { 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF },
                BlankState = BlankState,
                OtpPageSize = 32,
                DieCount = 1,
                ConfigurationRegisterMask1 = new byte[] { 0x77 },
                ConfigurationRegisterMask2 = new byte[] { 0xEF },
                ConfigurationRegisterMask3 = new byte[] { 0xFD },
                ConfigurationRegisterMask4 = new byte[] { 0xFF },
                StatusRegisterMask = 0x9C,
                SectorSetup = new S25XSectorStructureType[] { S25XSectorStructureType.BottomHybridConfiguration },
                InterfaceMode = S25XInterfaceMode.Spi
            };
            // One row per die (DieCount is 1) holding five bytes: the status register first, then
            // configuration registers 1 to 4. Validate fills it in that order.
            Parameters.NonVolatileConfRegister = new byte[1][];
            Parameters.NonVolatileConfRegister[0] = new byte[5];

            // Must follow the construction of Parameters, because it receives that object.
            AlgoS25HxData.Init(FpgaApiV04, Parameters);

            var flashIndependentOperationArguments = new Dictionary<string, string>
                        {
                            {
                                "MaxSubRangeSize",
                                "8388608"
                            }
                        };
            // The flash region is region 0 and the Secure Silicon Region is region 1. Their indices
            // in MemoryRegions must match the region numbers that ConstructOperationQueue tests.
            FlashCrc32 = new FlashOperationCrc32("Flash", NumUserPages, flashIndependentOperationArguments, FpgaApiV04, Parameters, OfflineCommand, OfflineCommand4x, OfflineSetupCommand);

            // Both MemoryRegions.Add calls must stay in this order for the indices to hold.
            MemoryRegions.Add(FlashCrc32);
            OtpRegion = new AlgoS25HxSsr("Secure Silicon Region", new Dictionary<string, string> { { "IsDataAlgoBound", "true" } }, FpgaApiV04, Parameters);
            MemoryRegions.Add(OtpRegion);
            PowerUp = new PowerUpOperation(FpgaApiV04, Parameters);
            PowerDown = new PowerDownOperation(FpgaApiV04, Parameters);
            // ConstructOperationQueue uses PreRegionOperations by index, so the ID check must
            // remain at index 0 and the clear and pre-register setup at index 1.
            PreRegionOperations.Add(new AlgoS25HxIdCheck(FpgaApiV04, Parameters, AlgoS25HxData));
            PreRegionOperations.Add(new AlgoS25HxClearAndPreRegisterSetup(FpgaApiV04, Parameters, AlgoS25HxData, 0, OptimizedProgrammingConfiguration));
            // Index 0 here is the step that ConstructOperationQueue appends last in every flow.
            PostRegionOperations.Add(new AlgoS25HxPostRegisterSetup(FpgaApiV04, Parameters, AlgoS25HxData));
            EraseOperation = new AlgoS25HxErase(FpgaApiV04, Parameters, AlgoS25HxData);
        }


        //******************************************************************************
        //
        // @brief           This method collects the device specific
        //                  unique id and protection state information
        //                  and returns it to the caller as a JSON string.
        //
        //******************************************************************************
        public override string CollectDeviceInfo()
        {
            // Reads Parameters.UniqueId as it stands when called, so the result reflects whatever
            // an earlier operation stored there. ProtectionStates is created empty and no fields
            // are set on it here.
            var uniqueDeviceId = new UniqueDeviceId<string>(FpgaApi.CreateStringFromBuffer("", Parameters.UniqueId));
            var protectionStates = new ProtectionStates();

            return JsonConvert.SerializeObject(new ManufacturerAndProtocol<UniqueDeviceId<string>, ProtectionStates>(uniqueDeviceId,
                protectionStates));
        }

        /// <summary>
        /// Builds the steps in a fixed order: the two pre-region operations, optional erase or
        /// blank-check markers, the region operations, and finally the post-register setup. If type
        /// matches neither flow handled below, the queue holds only that final step.
        /// </summary>
        public virtual Queue<DriverOperation> ConstructOperationQueue(ExecutionFlowType type, int[] enabledRegions)
        {
            Queue<DriverOperation> driverOperations = new Queue<DriverOperation>();
            // Any value other than 0 selects Verify for the job operation below. The region
            // switches, however, act only on 0 and 1, so other values enqueue no region work.
            int job = Convert.ToInt32(JobProcessEnum);

            //
            //NOR Pre and Post Region Operations
            //
            if (type == ExecutionFlowType.ApplyFromPreToPost)
            {
                Parameters.JobOperation = (job == 0) ? JobOperation.Program : JobOperation.Verify;

                //Pre-Region Operations
                driverOperations.Enqueue(new DriverOperation(DriverOperationType.Pre, PreRegionOperations[0]));
                // The ID check and the pre-register setup both run before any conditional or
                // region work.
                driverOperations.Enqueue(new DriverOperation(DriverOperationType.Pre, PreRegionOperations[1]));

                //Run If Checked Operations
                int bce = Convert.ToInt32(JobBceProcessEnum);

                // Traced by value: 4 enqueues all three markers; 3 enqueues the erase and
                // RunIfUnchecked; 1 enqueues the erase only; 2 enqueues RunIfUnchecked only. Any
                // other value, including 0, enqueues none of them.
                if (bce == 4)
                {
                    driverOperations.Enqueue(new DriverOperation(DriverOperationType.BeginConditionExclusive, null, new int[] { 0 }));
                }
                if (bce == 4 || bce == 3 || bce == 1)
                {
                    driverOperations.Enqueue(new DriverOperation(DriverOperationType.RunIfChecked, EraseOperation));
                }
                if (bce == 4 || bce == 3 || bce == 2)
                {
                    driverOperations.Enqueue(new DriverOperation(DriverOperationType.RunIfUnchecked, null, new int[] { 0 }));
                }

                //Region Operations
                if (enabledRegions != null && enabledRegions.Contains(0))
                {
                    // Program (0) runs both the pre-region and post-region steps on the flash
                    // region. Verify (1) runs only the post-region step.
                    switch (job)
                    {
                        case 0:
                            driverOperations.Enqueue(new DriverOperation(DriverOperationType.PreRegion, null, new int[] { 0 }));
                            driverOperations.Enqueue(new DriverOperation(DriverOperationType.PostRegion, null, new int[] { 0 }));
                            break;
                        case 1:
                            driverOperations.Enqueue(new DriverOperation(DriverOperationType.PostRegion, null, new int[] { 0 }));
                            break;
                    }
                }

                //Bank Operations
                if (enabledRegions != null && enabledRegions.Contains(1))
                {
                    // Same pattern as above, for the secure silicon region (index 1).
                    switch (job)
                    {
                        case 0:
                            driverOperations.Enqueue(new DriverOperation(DriverOperationType.PreRegion, null, new int[] { 1 }));
                            driverOperations.Enqueue(new DriverOperation(DriverOperationType.PostRegion, null, new int[] { 1 }));
                            break;
                        case 1:
                            driverOperations.Enqueue(new DriverOperation(DriverOperationType.PostRegion, null, new int[] { 1 }));
                            break;
                    }
                }
            }

            //
            //NOR Specific Operations for special jobs
            //
            if (type == ExecutionFlowType.ApplyFromPreThroughSpecific)
            {
                //Pre-Region Operations
                Parameters.JobOperation = JobOperation.PreRegOnly;


                // These are enqueued before the region check, but the throw below discards the
                // whole queue, so nothing partial is returned.
                driverOperations.Enqueue(new DriverOperation(DriverOperationType.Pre, PreRegionOperations[0]));
                driverOperations.Enqueue(new DriverOperation(DriverOperationType.Pre, PreRegionOperations[1]));

                // Special Operations
                if (enabledRegions != null && enabledRegions.Length > 0)
                {
                    // The caller's array is passed as is, so every listed region gets the special
                    // operation in one entry.
                    driverOperations.Enqueue(new DriverOperation(DriverOperationType.Special, null, enabledRegions));
                }
                else
                {
                    throw new ViperException(ErrorCodes.ExecutionFailure, "ConstructOperationQueue has been called without a region enabled.");
                }
            }

            // Wrapped with the Pre type even though it comes from PostRegionOperations, and it is
            // appended in both flows.
            driverOperations.Enqueue(new DriverOperation(DriverOperationType.Pre, PostRegionOperations[0]));

            return driverOperations;
        }

        /// <summary>
        /// Returns true when validation failed, which is the reverse of a success flag. Errors are
        /// appended to the caller's collection.
        /// </summary>
        public override bool Validate(ref Collection<DriverValidationError> errors)
        {
            bool validationFailed = ValidateOperations(ref errors, PreRegionOperations, PreRegionOperationsSet2, PostRegionOperations, PostRegionOperationsSet2);

            // (value | mask) differs from the mask only when the value has a bit set outside the
            // mask. With mask 0x9C: 0x80 gives 0x9C and passes, while 0x01 gives 0x9D and fails.
            if ((StatusReg | Parameters.StatusRegisterMask) != Parameters.StatusRegisterMask)
            {
                errors.Add(new DriverValidationError(200, string.Format("Invalid value in Status Register - Value:0x{0:X2} - Usable bit Mask:0x{1:X2} ", StatusReg, Parameters.StatusRegisterMask)));
                validationFailed = true;
            }

            // Same test with mask 0x77. Setting bit 3, for example 0x08, gives 0x7F and is
            // rejected.
            if ((NonVolatileConfReg1 | Parameters.ConfigurationRegisterMask1[0]) != Parameters.ConfigurationRegisterMask1[0])
            {
                errors.Add(new DriverValidationError(200, string.Format("Invalid value in Non Volatile Configuration Register 1 - Value:0x{0:X2} - Usable bit Mask:0x{1:X2} ", NonVolatileConfReg1, Parameters.ConfigurationRegisterMask1[0])));
                validationFailed = true;
            }
            if ((NonVolatileConfReg2 | Parameters.ConfigurationRegisterMask2[0]) != Parameters.ConfigurationRegisterMask2[0])
            {
                errors.Add(new DriverValidationError(200, string.Format("Invalid value in Non Volatile Configuration Register 2 - Value:0x{0:X2} - Usable bit Mask:0x{1:X2} ", NonVolatileConfReg2, Parameters.ConfigurationRegisterMask2[0])));
                validationFailed = true;
            }
            if ((NonVolatileConfReg3 | Parameters.ConfigurationRegisterMask3[0]) != Parameters.ConfigurationRegisterMask3[0])
            {
                errors.Add(new DriverValidationError(200, string.Format("Invalid value in Non Volatile Configuration Register 3 - Value:0x{0:X2} - Usable bit Mask:0x{1:X2} ", NonVolatileConfReg3, Parameters.ConfigurationRegisterMask3[0])));
                validationFailed = true;
            }
            if ((NonVolatileConfReg4 | Parameters.ConfigurationRegisterMask4[0]) != Parameters.ConfigurationRegisterMask4[0])
            {
                errors.Add(new DriverValidationError(200, string.Format("Invalid value in Non Volatile Configuration Register 4 - Value:0x{0:X2} - Usable bit Mask:0x{1:X2} ", NonVolatileConfReg4, Parameters.ConfigurationRegisterMask4[0])));
                validationFailed = true;
            }

            // These copies run even when a check above failed, so Parameters always ends up
            // holding the latest user values, valid or not.
            Parameters.NonVolatileConfRegister[0][0] = StatusReg;
            Parameters.NonVolatileConfRegister[0][1] = NonVolatileConfReg1;
            Parameters.NonVolatileConfRegister[0][2] = NonVolatileConfReg2;
            Parameters.NonVolatileConfRegister[0][3] = NonVolatileConfReg3;
            Parameters.NonVolatileConfRegister[0][4] = NonVolatileConfReg4;

            return validationFailed;
        }
    }
}
