using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using ViperExceptions;
using AlgoFoundation;
using AlgoApi;
using AlgoDioBase;
using AlgoDioBase.StdOperations;
using DataIO.Viper.DriverBase.Driver;
using DataIO.Viper.DriverInterface.Driver;
using Newtonsoft.Json;

#pragma warning disable 1591

namespace WellaVia.AlgoS70FS01GS
{
    /// <summary>
    /// This is the driver for the dual-die S70FS part. It holds the per-die register values the
    /// user enters, builds the operation queue for each job and validates the register values
    /// against the usable-bit masks.
    /// </summary>
    public class AlgoS70Fs01Gs : AlgoS25Hx, IDriverOperationQueue
    {
        #region Constructor

        // The Constructor intializes the default configuration of the driver.
        public AlgoS70Fs01Gs()
        {
            Name = "Infineon S70FS01GS support";
            DriverFeature = "Basic S70FS support";
            Keywords = "Serial NOR Flash";
            ReleaseStatus = DriverReleaseStatus.Limited;

            AlgoTypeVersion = 1;
            Version = 0;
            AlgoFlavor = 0;
            StatusReg = 0;

            // Device identification
            DeviceId = 0x57AF;
            MemorySize = "1GBit";
            Manufacturer = ManufacturerList.Cypress;
            DeviceMenuName = "S70FS01GSSGBHI21";
            DevicePackage = "BGA24";
            AdapterListString = "110119";

            // Flash size
            NumUserPages = 256 * 1024; // 256K pages with 512 bytes per page

            NonVolatileConfReg1 = 0x00;
            NonVolatileConfReg2 = 0x08;
            NonVolatileConfReg3 = 0x00;
            NonVolatileConfReg4 = 0x10;

            // Die 2 defaults mirror die 1, so both halves start with the same configuration.
            Die2NonVolatileConfReg1 = 0x00;
            Die2NonVolatileConfReg2 = 0x08;
            Die2NonVolatileConfReg3 = 0x00;
            Die2NonVolatileConfReg4 = 0x10;

            OptimizedProgrammingConfiguration = new byte[] { 0x02, 0x88, 0x30, 0x10 }; // Set optmized key for efficiency on programming

            // The ID check compares this against the device response through a mask of six 0xFF
            // bytes. Every byte must therefore match exactly.
            ChipId = new byte[] { 0x01, 0x02, 0x21, 0x4D, 0x00, 0x81 };

            PartNamesString = "S70FS01GSAGBHI21,S70FS01GSAGBHV21,S70FS01GSAGBHA21,S70FS01GSAGBHB21,S70FS01GSAGBHM21," +
                "S70FS01GSDSBHI21,S70FS01GSDSBHV21,S70FS01GSDSBHA21,S70FS01GSDSBHB21,S70FS01GSDSBHM21";

            // The ID is derived from DeviceId, Version, AlgoTypeVersion and AlgoFlavor. It must be
            // computed after all four are assigned above, or it will use stale values.
            DriverId = CalculateDriverId(DeviceId, Version, AlgoTypeVersion, AlgoFlavor);

            HasResetPin = true;
            IoVoltage = VoltageLevel.V1250To2000;
            PageSize = 512;
            Support4ByteAddressing = true;

            InitTimeoutMs = 3000;
            BusyTimeoutMs = 500;
            ClockSpeed = ClockFrequency.ClockSpeed16Mhz;
            FootNotes = "Register definition:" +
'\r' +
'\n' + "Status Register 1 - STR1N:" +
'\r' +
'\n' + "  Bit        Name                              Settings:    " +
'\r' +
'\n' + "   7       SRWR_NV: SR1NV, SR1V, CR1NV CR1V    0: WP based protection disabled(Default), 1: Enabled" +
'\r' +
'\n' + "  4-2      LBROT[2:0]                          See Protected Area table" +
'\r' +
'\n' +
'\r' +
'\n' + "Configuration Register 1 - CR1NV:" +
'\r' +
'\n' + "  Bit      Name                                Settings:    " +
'\r' +
'\n' + "   5       TBPROT_O: Top or Bottom protection  0=Top half address range(Default), 1=Bottom half address range (OTP)" +
'\r' +
'\n' + "   3       BPNV_O: Configure BP2-0 in SR       0=Non-Volatile(Default), 1=Volatile (OTP)" +
'\r' +
'\n' + "   2       TBPARM_O: Top or Bottom Addr. Range 0=4kb at bottom address(Default), 1=4kb at top address range" +
'\r' +
'\n' + "   1       QUADIT: Quad SPI interface          0=1- or 2-bide wide(Default), 1=4-bit wide(4x- QUAD)" +
'\r' +
'\n' + "   " +
'\r' +
'\n' + "Configuration Register 2 - CR2NV:" +
'\r' +
'\n' + "  Bit      Name                                Settings:    " +
'\r' +
'\n' + "   7       ADRBYT: Address byte length         0=3Byte addressing(default), 1=4Byte addressing " +
'\r' +
'\n' + "   6       OPT-IT: QPI Interface               0=1- or 2-bide wide(Default), 1=4-bit wide QPI" +
'\r' +
'\n' + "   5       DQ3RST: DQ3 and Reset               0=DQ3 has no multiplex function(Default), 1=DQ3 is reset pin" +
'\r' +
'\n' + "  3-0      MEMLAT[3:0]:Memory Read Latency     1000= 8 dummy cycles(default), value from '0' to 'F'" +
'\r' +
'\n' +
'\r' +
'\n' + "Configuration Register 3 - CR3NV:" +
'\r' +
'\n' + "  Bit      Name                                Settings:    " +
'\r' +
'\n' + "   5       BC_NV: Blank Check Selection        0=Disabled during erase(default), 1=Enabled" +
'\r' +
'\n' + "   4       02h_NV: Program buffer size         0=256Bytes(default), 1=512Bytes" +
'\r' +
'\n' + "   3       20h_NV: Uniform or Hybrid Sectors   0=Hybrid Sectors(default), 1=Uniform" +
'\r' +
'\n' + "   0       F0h_NV: Legacy SW Reset             0=Disabled(default), 1=Enabled" +
'\r' +
'\n' +
'\r' +
'\n' + "Configuration Register 4 - CR4NV:" +
'\r' +
'\n' + "  Bit      Name                                Settings:    " +
'\r' +
'\n' + "  7-5      OI_O[2:0]:I/O Driver Output         000=45ohm(default).001=120, 010=90, 011=60, 100=45, 101=30, 110=20, 111=15" +
'\r' +
'\n' + "   4       WE_O: Read Burst Wrap               0=Disabled(default), 1=Enabled" +
'\r' +
'\n' + "  1-0      WL_O[1:0]:Read Burst Wrap Length    00=8Bytes(default), 01=16Bytes, 10=32Bytes, 11=64Bytes";

            PinResourceFilter = new[] { "EX1&SKIP", "EX9", "EX10", "EX11", "EX12", "EX18" };

            AlgoVersioning = new AlgoVersioning("spi_V04");

            AlgoS25HxData = new AlgoS25HxData();
        }

        #endregion

        #region User-configurable properties

        private byte statusReg;
        private byte nonVolatileConfReg1;
        private byte nonVolatileConfReg2;
        private byte nonVolatileConfReg3;
        private byte nonVolatileConfReg4;
        private byte die2StatusReg;
        private byte die2NonVolatileConfReg1;
        private byte die2NonVolatileConfReg2;
        private byte die2NonVolatileConfReg3;
        private byte die2NonVolatileConfReg4;
        public AlgoS70FsParameters S70FsParameters { get; set; }

        /// <summary>
        ///   Status register for s25h.
        /// </summary>
        [Configurable("Die 1: Status Register (Bit: 7-0)", ConfigurationAccess.ReadWrite, "See Notes for more info... ", ConfigurationPresentation.Hex)]
        public byte StatusReg
        {
            get => statusReg;
            set => statusReg = value;
        }

        /// <summary>
        ///   Nonvolatile Configuration Register 1 for s25fx.
        /// </summary>

        [Configurable("Die 1: Nonvolatile Configuration Register 1 (Bit: 7-0)", ConfigurationAccess.ReadWrite, "See Notes for more info... ", ConfigurationPresentation.Hex)]
        public byte NonVolatileConfReg1
        {
            get => nonVolatileConfReg1;
            set => nonVolatileConfReg1 = value;
        }

        /// <summary>
        ///   Nonvolatile Configuration Register 2 for s25fx.
        /// </summary>

        [Configurable("Die 1: Nonvolatile Configuration Register 2 (Bit: 7-0)", ConfigurationAccess.ReadWrite, "See Notes for more info... ", ConfigurationPresentation.Hex)]
        public byte NonVolatileConfReg2
        {
            get => nonVolatileConfReg2;
            set => nonVolatileConfReg2 = value;
        }

        /// <summary>
        ///   Nonvolatile Configuration Register 3 for s25fx.
        /// </summary>

        [Configurable("Die 1: Nonvolatile Configuration Register 3 (Bit: 7-0)", ConfigurationAccess.ReadWrite, "See Notes for more info... ", ConfigurationPresentation.Hex)]
        public byte NonVolatileConfReg3
        {
            get => nonVolatileConfReg3;
            set => nonVolatileConfReg3 = value;
        }

        /// <summary>
        ///   Nonvolatile Configuration Register 4 for s25fx.
        /// </summary>

        [Configurable("Die 1: Nonvolatile Configuration Register 4 (Bit: 7-0)", ConfigurationAccess.ReadWrite, "See Notes for more info... ", ConfigurationPresentation.Hex)]
        public byte NonVolatileConfReg4
        {
            get => nonVolatileConfReg4;
            set => nonVolatileConfReg4 = value;
        }
        /// <summary>
        ///   Status register for s25h.
        /// </summary>
        [Configurable("Die 2: Status Register (Bit: 7-0)", ConfigurationAccess.ReadWrite, "See Notes for more info... ", ConfigurationPresentation.Hex)]
        public byte Die2StatusReg
        {
            get => die2StatusReg;
            set => die2StatusReg = value;
        }
        /// <summary>
        ///   Nonvolatile Configuration Register 1 for s25fx.
        /// </summary>

        [Configurable("Die 2: Nonvolatile Configuration Register 1 (Bit: 7-0)", ConfigurationAccess.ReadWrite, "See Notes for more info... ", ConfigurationPresentation.Hex)]
        public byte Die2NonVolatileConfReg1
        {
            get => die2NonVolatileConfReg1;
            set => die2NonVolatileConfReg1 = value;
        }

        /// <summary>
        ///   Nonvolatile Configuration Register 2 for s25fx.
        /// </summary>

        [Configurable("Die 2: Nonvolatile Configuration Register 2 (Bit: 7-0)", ConfigurationAccess.ReadWrite, "See Notes for more info... ", ConfigurationPresentation.Hex)]
        public byte Die2NonVolatileConfReg2
        {
            get => die2NonVolatileConfReg2;
            set => die2NonVolatileConfReg2 = value;
        }

        /// <summary>
        ///   Nonvolatile Configuration Register 3 for s25fx.
        /// </summary>

        [Configurable("Die 2: Nonvolatile Configuration Register 3 (Bit: 7-0)", ConfigurationAccess.ReadWrite, "See Notes for more info... ", ConfigurationPresentation.Hex)]
        public byte Die2NonVolatileConfReg3
        {
            get => die2NonVolatileConfReg3;
            set => die2NonVolatileConfReg3 = value;
        }

        /// <summary>
        ///   Nonvolatile Configuration Register 4 for s25fx.
        /// </summary>

        [Configurable("Die 2: Nonvolatile Configuration Register 4 (Bit: 7-0)", ConfigurationAccess.ReadWrite, "See Notes for more info... ", ConfigurationPresentation.Hex)]
        public byte Die2NonVolatileConfReg4
        {
            get => die2NonVolatileConfReg4;
            set => die2NonVolatileConfReg4 = value;
        }
        #endregion

        #region IDriver implementation
        /// <summary>
        ///   Initializes the driver by defining the driver's operation queue.
        /// </summary>
        public override void Init()
        {
            // Convert adapter list string into adapter list.
            AdapterIds = CreateAdapterListFromAdapterString(AdapterListString);

            // Convert part list string into part names list.
            PartNames = CreatePartNamesListFromPartNamesString(PartNamesString);

            // The "as" cast yields null when FpgaApi is not an AlgoFpgaApiv04. Every operation
            // built below receives that same reference.
            FpgaApiV04 = FpgaApi as AlgoFpgaApiv04;

            // Note that this driver uses custom-crafted QSPI commands. Custom commands are used because:
            // a) for this flash, there is no standard method to change the dummy cycles used during 4byte
            // addressing that works in all means BUT linearity. Custom commands allow for this

            // For CRC operations, linearity is ON and we declare the size of the response
            SQspiCommandParameters linCommandRead4Byte = new SQspiCommandParameters("Read 4 Byte Addressing", 0x13, 1, 1, 1, 4, 0, 0);

            // For Program and Erase the command to read the status register does not require linearity
            SQspiCommandParameters linCommandWrite4Byte = new SQspiCommandParameters("Write 4 Byte Addressing", 0x12, 1, 1, 1, 4, 0, 8, 0x65, 6, 0xFFFFFFFC, 0x00, 0xFFFFFFBF);

            // 4194304 bytes is 4 MiB, which is 8192 pages of 512 bytes. That gives 16 sub-ranges
            // per die and 32 over the whole part.
            var flashIndependentOperationArguments = new Dictionary<string, string> { { "MaxSubRangeSize", "4194304" } };

            // These values are copied once, when Init runs. Later changes to the non-register
            // properties do not reach the hardware parameters. Only the register values are
            // re-sent, through TransferParameters when a queue is built.
            S70FsParameters = new AlgoS70FsParameters(this)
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
                DieCount = 2, //2 dies.
                DieOffset = 0x4000000, //Offset added to the base address to access the second die.
                ConfigurationRegisterMask1 = new byte[] { 0x37, 0x37 }, //Configuration Register 1 usable bits per die
                ConfigurationRegisterMask2 = new byte[] { 0xEF, 0xEF }, //Configuration Register 2 usable bits per die
                ConfigurationRegisterMask3 = new byte[] { 0x39, 0x39 }, //Configuration Register 3 usable bits per die
                ConfigurationRegisterMask4 = new byte[] { 0xF3, 0xF3 }, //Configuration Register 4 usable bits per die
                ConfigOtpMasksBytes = new byte[] { 0x1C, 0x2C, 0xEF, 0x39, 0xF3 },
                StatusRegisterMask = 0x9C,
                ConfigurationClearRegisterMask = new byte[] { 0x9C, 0x04, 0x00, 0x08, 0x00 },
                SectorSetup = new[] { S25XSectorStructureType.BottomHybridConfiguration, S25XSectorStructureType.BottomHybridConfiguration }, //The first half of the flash is for D0 and the secong one is for D1. the sectors will be symetric.
                InterfaceMode = S25XInterfaceMode.Spi
            };

            // There are two dies with five bytes each: one status register and four configuration
            // registers. These rows must exist before AlgoS25HxData.Init and before
            // TransferParameters writes into them.
            S70FsParameters.NonVolatileConfRegister = new byte[2][];
            S70FsParameters.NonVolatileConfRegister[0] = new byte[5];
            S70FsParameters.NonVolatileConfRegister[1] = new byte[5];
            S70FsParameters.DeviceNvConfRegisterValue = new byte[2][];
            S70FsParameters.DeviceNvConfRegisterValue[0] = new byte[5];
            S70FsParameters.DeviceNvConfRegisterValue[1] = new byte[5];
            // This is called only after both register arrays are allocated, so the data object
            // sees the full two-die layout.
            AlgoS25HxData.Init(FpgaApiV04, S70FsParameters);


            // Set CRC properties
            FlashCrc32 = new FlashOperationCrc32("Flash", NumUserPages, flashIndependentOperationArguments, FpgaApiV04, S70FsParameters, linCommandRead4Byte, linCommandWrite4Byte);
            // The CRC region is the one memory region this driver registers.
            MemoryRegions.Add(FlashCrc32);

            // set PowerUp/PowerDown
            PowerUp = new PowerUpOperation(FpgaApiV04, S70FsParameters);
            PowerDown = new PowerDownOperation(FpgaApiV04, S70FsParameters);

            // Add IdCheck
            this.PreRegionOperations.Add(new AlgoS70FsIdCheck(FpgaApiV04, S70FsParameters, AlgoS25HxData));

            // Add Flavor 0 operation set
            PreRegionOperationsSet2.Add(new AlgoS70FsClearAndPreRegisterSetup(FpgaApiV04, S70FsParameters, AlgoS25HxData, 0, OptimizedProgrammingConfiguration));
            // The post-region setup is index 0 and ends every queue.
            PostRegionOperations.Add(new AlgoS70FsPostRegisterSetup(FpgaApiV04, S70FsParameters, AlgoS25HxData));

            // Add erase
            EraseOperation = new AlgoS70FsErase(FpgaApiV04, S70FsParameters, AlgoS25HxData);
        }

        /// <summary>
        ///   Collect device information that will be sent back to
        ///   the users.
        /// </summary>
        /// <returns> Device status information found in the Cypress flash </returns>
        public override string CollectDeviceInfo()
        {
            return JsonConvert.SerializeObject(new
            {
                Die0 = new {},
                Die1 = new{}
            });
        }

        /// <summary>
        ///   Constructs and returns the engine operation queue.
        /// </summary>
        /// <param name="type">Execution flow type.</param>
        /// <param name="enabledRegions">Regions that are enabled for programming or reading.</param>
        /// <returns>Engine operation queue.</returns>
        public Queue<DriverOperation> ConstructOperationQueue(ExecutionFlowType type, int[] enabledRegions)
        {
            // Transfer properties.
            TransferParameters();

            // Create the returned queue.
            var opQueue = new Queue<DriverOperation>();

            // 0 selects the program path. Any other value makes the job a BCE job, which skips the
            // register setup below.
            int job = Convert.ToInt32(JobProcessEnum);
            // Create the operation queue.
            switch (type)
            {
            case ExecutionFlowType.ProgramVerify:
                S70FsParameters.JobOperation = job == 0 ? JobOperation.JobProgram : JobOperation.JobBce;

                //Check the ID from the flash
                opQueue.Enqueue(new DriverOperation(DriverOperationType.RunOperation, PreRegionOperations[0]));

                // Register clearing and setup only runs when programming. A BCE-only job leaves
                // the device registers untouched.
                if (S70FsParameters.JobOperation == JobOperation.JobProgram)
                {
                    opQueue.Enqueue(new DriverOperation(DriverOperationType.RunOperation, PreRegionOperationsSet2[0]));
                }

                // The BCE value selects the steps as follows. 4 runs blank check, erase and verify
                // blank. 3 runs erase and verify blank. 1 runs erase only. 2 runs verify blank
                // only. Any other value adds none of these steps.
                int jobBceEnum = Convert.ToInt32(JobBceProcessEnum);
                // Blank check comes before erase, so the device contents are inspected before
                // anything is cleared.
                if (jobBceEnum == 4)
                {
                    //Blank check
                    opQueue.Enqueue(new DriverOperation(DriverOperationType.VerifyBlankCheck, regionIndices: new[] { 0 }));
                }

                //Erase if JobBCE = erase or erase-program
                if (jobBceEnum == 4 || jobBceEnum == 3 || jobBceEnum == 1)
                {
                    //Erase regions included, both
                    opQueue.Enqueue(new DriverOperation(DriverOperationType.Erase, EraseOperation));
                }

                // Verify blank comes after erase, so on values 3 and 4 it confirms the erase
                // result.
                if (jobBceEnum == 4 || jobBceEnum == 3 || jobBceEnum == 2)
                {
                    opQueue.Enqueue(new DriverOperation(DriverOperationType.VerifyBlank, regionIndices: new[] { 0 }));
                }



                //Program Flash
                //Only regions that are usef from the Flash Standard Test Type Helper
                //Add PR 0
                if (enabledRegions != null && enabledRegions.Contains(0))
                {
                    // Region 0 is programmed and then verified when the job is 0, and only verified
                    // when it is 1. Other values queue nothing. A null or empty region list skips
                    // the region entirely.
                    switch (job)
                    {
                    //JobProgram
                    case 0:
                        //Program-Programming operation - Only valid when JobOperation is Program
                        opQueue.Enqueue(new DriverOperation(DriverOperationType.Program, regionIndices: new[] { 0 }));

                        //Verify - Only if case of JobBce
                        opQueue.Enqueue(new DriverOperation(DriverOperationType.Verify, regionIndices: new[] { 0 }));
                        break;
                    case 1:
                        //Verify only
                        opQueue.Enqueue(new DriverOperation(DriverOperationType.Verify, regionIndices:new []{0}));
                        break;
                    default:
                        break;
                    }
                }
                //Only regions that are usef from the Flash Standard Test Type Helper
                //Add PR 1
                if (enabledRegions != null && enabledRegions.Contains(1))
                {
                    // Region 1 follows the same rules as region 0 and is always queued after it.
                    switch (job)
                    {
                    //JobProgram
                    case 0:
                        //Program operation Only valid whe JobOperation is Program
                        opQueue.Enqueue(new DriverOperation(DriverOperationType.Program, regionIndices: new[] { 1 }));
                        //Verify - Only if case of JobBce
                        opQueue.Enqueue(new DriverOperation(DriverOperationType.Verify, regionIndices: new[] { 1 }));
                        break;
                    case 1:
                        //Verify only
                        opQueue.Enqueue(new DriverOperation(DriverOperationType.Verify, regionIndices: new[] { 1 }));
                        break;
                    default:
                        break;
                    }
                }
                break;

            // The job operation is forced to InitOperationOff here, so the register setup
            // operation is never queued in this flow. Only the ID check runs before the custom
            // command.
            case ExecutionFlowType.CustomCommand:
                //JobOperation without importance.
                S70FsParameters.JobOperation = JobOperation.InitOperationOff;
                //Check ID read 0x9F
                opQueue.Enqueue(new DriverOperation(DriverOperationType.RunOperation, PreRegionOperations[0]));
                //Custon command only to selected regions.
                if (enabledRegions != null && enabledRegions.Length > 0)
                {
                    opQueue.Enqueue(new DriverOperation(DriverOperationType.CustomCommand, regionIndices: enabledRegions));
                }
                else
                {
                    throw new ViperException(ErrorCodes.CommandUnsupported, "ConstructOperationQueue has been called without a region enabled.");
                }
                break;
            }

            // Configuration of the warp
            opQueue.Enqueue(new DriverOperation(DriverOperationType.RunOperation, PostRegionOperations[0]));

            return opQueue;
        }
        #endregion

        /// <summary>
        ///   Sets the driver fields to the corresponding hardware-level
        ///   S70FS parameter fields.
        /// </summary>
        private void TransferParameters()
        {
            S70FsParameters.NonVolatileConfRegister[0][0] = StatusReg;
            // Layout per die is index 0 for the status register and 1 to 4 for configuration
            // registers 1 to 4, matching the five-byte rows allocated in Init. Row 0 is die 1 and
            // row 1 is die 2. Init must run first, because the rows and S70FsParameters are only
            // created there.
            S70FsParameters.NonVolatileConfRegister[0][1] = NonVolatileConfReg1;
            S70FsParameters.NonVolatileConfRegister[0][2] = NonVolatileConfReg2;
            S70FsParameters.NonVolatileConfRegister[0][3] = NonVolatileConfReg3;
            S70FsParameters.NonVolatileConfRegister[0][4] = NonVolatileConfReg4;

            S70FsParameters.NonVolatileConfRegister[1][0] = Die2StatusReg;
            S70FsParameters.NonVolatileConfRegister[1][1] = Die2NonVolatileConfReg1;
            S70FsParameters.NonVolatileConfRegister[1][2] = Die2NonVolatileConfReg2;
            S70FsParameters.NonVolatileConfRegister[1][3] = Die2NonVolatileConfReg3;
            S70FsParameters.NonVolatileConfRegister[1][4] = Die2NonVolatileConfReg4;
        }

        #region IDriverValidate implementation

        /// <summary>
        ///   Validates the file for validation errors
        /// </summary>
        /// <param name="errors">
        ///   Collection of Driver Validation Errors representing
        ///   validation errors found during the validate process.
        /// </param>
        /// <returns>Result of the validation process.</returns>
        public override bool Validate(ref Collection<DriverValidationError> errors)
        {
            // The result starts from the shared operation checks. The register checks below add
            // their own entries to the same error collection.
            bool retVal = ValidateOperations(ref errors, PreRegionOperations, PreRegionOperationsSet2, PostRegionOperations, PostRegionOperationsSet2);

            // A value passes only if it sets no bit outside the usable mask, so OR-ing the mask in
            // must leave the mask unchanged. With mask 0x9C, the value 0x84 gives 0x9C and passes,
            // while 0x01 gives 0x9D and is reported.
            if ((StatusReg | S70FsParameters.StatusRegisterMask) != S70FsParameters.StatusRegisterMask)
            {
                errors.Add(new DriverValidationError(200,
                    string.Format("Invalid value in Status Register - Value:0x{0:X2} - Usable bit Mask:0x{1:X2} ", StatusReg, S70FsParameters.StatusRegisterMask)));
                retVal = true;
            }

            // Same rule for die 1, using index 0 of each mask array. The constructor defaults
            // pass: register 2 is 0x08 and 0x08 | 0xEF = 0xEF, and register 4 is 0x10 and 0x10 |
            // 0xF3 = 0xF3. A value such as 0x08 in register 1 fails, because 0x08 | 0x37 = 0x3F.
            if ((NonVolatileConfReg1 | S70FsParameters.ConfigurationRegisterMask1[0]) !=
                S70FsParameters.ConfigurationRegisterMask1[0])
            {
                errors.Add(new DriverValidationError(
                    100, string.Format("Invalid value in Non Volatile Configuration Register 1 - Value:0x{0:X2} - Usable bit Mask:0x{1:X2} ",
                    NonVolatileConfReg1, S70FsParameters.ConfigurationRegisterMask1[0])));
                retVal = true;
            }

            if ((NonVolatileConfReg2 | S70FsParameters.ConfigurationRegisterMask2[0]) !=
                S70FsParameters.ConfigurationRegisterMask2[0])
            {
                errors.Add(new DriverValidationError(
                    100, string.Format("Invalid value in Non Volatile Configuration Register 2 - Value:0x{0:X2} - Usable bit Mask:0x{1:X2} ",
                    NonVolatileConfReg2, S70FsParameters.ConfigurationRegisterMask2[0])));
                retVal = true;
            }

            if ((NonVolatileConfReg3 | S70FsParameters.ConfigurationRegisterMask3[0]) !=
                S70FsParameters.ConfigurationRegisterMask3[0])
            {
                errors.Add(new DriverValidationError(
                    100, string.Format("Invalid value in Non Volatile Configuration Register 3 - Value:0x{0:X2} - Usable bit Mask:0x{1:X2} ",
                    NonVolatileConfReg3, S70FsParameters.ConfigurationRegisterMask3[0])));
                retVal = true;
            }

            if ((NonVolatileConfReg4 | S70FsParameters.ConfigurationRegisterMask4[0]) !=
                S70FsParameters.ConfigurationRegisterMask4[0])
            {
                errors.Add(new DriverValidationError(
                    100, string.Format("Invalid value in Non Volatile Configuration Register 4 - Value:0x{0:X2} - Usable bit Mask:0x{1:X2} ",
                    NonVolatileConfReg4, S70FsParameters.ConfigurationRegisterMask4[0])));
                retVal = true;
            }

            // Die 2 checks use the same status mask and index 1 of each mask array, and report
            // error code 200. The die 1 configuration checks report 100.
            if ((Die2StatusReg | S70FsParameters.StatusRegisterMask) != S70FsParameters.StatusRegisterMask)
            {
                errors.Add(new DriverValidationError(200,
                    string.Format("Invalid value in Status Register - Value:0x{0:X2} - Usable bit Mask:0x{1:X2} ", Die2StatusReg, S70FsParameters.StatusRegisterMask)));
                retVal = true;
            }

            if ((Die2NonVolatileConfReg1 | S70FsParameters.ConfigurationRegisterMask1[1]) !=
                S70FsParameters.ConfigurationRegisterMask1[1])
            {
                errors.Add(new DriverValidationError(
                    200, string.Format("Invalid value in Non Volatile Configuration Register 1 - Value:0x{0:X2} - Usable bit Mask:0x{1:X2} ",
                    Die2NonVolatileConfReg1, S70FsParameters.ConfigurationRegisterMask1[1])));
                retVal = true;
            }

            if ((Die2NonVolatileConfReg2 | S70FsParameters.ConfigurationRegisterMask2[1]) !=
                S70FsParameters.ConfigurationRegisterMask2[1])
            {
                errors.Add(new DriverValidationError(
                    200, string.Format("Invalid value in Non Volatile Configuration Register 2 - Value:0x{0:X2} - Usable bit Mask:0x{1:X2} ",
                    Die2NonVolatileConfReg2, S70FsParameters.ConfigurationRegisterMask2[1])));
                retVal = true;
            }

            if ((Die2NonVolatileConfReg3 | S70FsParameters.ConfigurationRegisterMask3[1]) !=
                S70FsParameters.ConfigurationRegisterMask3[1])
            {
                errors.Add(new DriverValidationError(
                    200, string.Format("Invalid value in Non Volatile Configuration Register 3 - Value:0x{0:X2} - Usable bit Mask:0x{1:X2} ",
                    Die2NonVolatileConfReg3, S70FsParameters.ConfigurationRegisterMask3[1])));
                retVal = true;
            }

            if ((Die2NonVolatileConfReg4 | S70FsParameters.ConfigurationRegisterMask4[1]) !=
                S70FsParameters.ConfigurationRegisterMask4[1])
            {
                errors.Add(new DriverValidationError(
                    200, string.Format("Invalid value in Non Volatile Configuration Register 4 - Value:0x{0:X2} - Usable bit Mask:0x{1:X2} ",
                    Die2NonVolatileConfReg4, S70FsParameters.ConfigurationRegisterMask4[1])));
                retVal = true;
            }

            return retVal;
        }
        #endregion
    }
}
