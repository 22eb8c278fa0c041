/*
 * Defines a device driver algorithm for a two-die 2-Gbit serial NOR flash that extends AlgoS25Hx
 * and builds an operation queue for the host. The constructor fixes the device identity, geometry,
 * timing, pin filter and default register values. Init must run next, since it builds the shared
 * Parameters object, the flash CRC region and the pre-, set-2 and post-region operations that
 * later calls index. ConstructOperationQueue first copies the user-editable per-die register
 * properties into Parameters, then enqueues the ID check, optional register setup, erase and
 * blank-check steps, per-region program or CRC steps, and the post-register setup last. Validate
 * checks the same properties against per-die bit masks held in Parameters.
 */
namespace WellaVia.AlgoS25Hx2die
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Collections.ObjectModel;

    using Newtonsoft.Json;

    using AlgoApi;
    using AlgoDioBase;
    using AlgoDioBase.StdOperations;
    using AlgoFoundation;

    using DataIO.Viper.DriverInterface.Driver;
    using ViperExceptions;
    using WellaVia.S25HL02GT.Tools;


    /// <summary>
    /// Adds a second die to the AlgoS25Hx base: the configuration registers, masks and non-volatile
    /// register buffers are kept per die, with die 1 at index 0 and die 2 at index 1 throughout
    /// Init, TransferParameters and Validate.
    /// </summary>
    public class AlgoS25Hx2die : AlgoS25Hx, IDriverOperationQueue
    {
        #region Constructor

        /// <summary>
        /// Implements the algo's constructor
        /// </summary>
        public AlgoS25Hx2die()
        {

            #region Setup the Algo properties
            Name = "Cypress S25Hx2G support";
            DriverFeature = "Basic S25H support";
            Keywords = "Serial NOR Flash";

            ReleaseStatus = DriverReleaseStatus.Production;
            AlgoTypeVersion = 1;
            Version = 2; //V01-V99
            AlgoFlavor = 0; // 0=Standard, 1..n = proprietary to a device

            // Default register values for both dies; Die2StatusReg is not set here, so it keeps
            // the byte default of zero, matching StatusReg.
            StatusReg = 0x00;
            DeviceId = 0x4c32;
            MemorySize = "2GBit";
            Manufacturer = ManufacturerList.Cypress;
            DeviceMenuName = "S25HL02GTFABHV05";
            DevicePackage = "BGA24";
            AdapterListString = "110120";
            // 0x0002 * 0x1000 * 0x40 = 2 * 4096 * 64 = 524,288 pages; at the 512-byte PageSize set
            // below that is 268,435,456 bytes, which is 2 Gbit.
            NumUserPages = (0x0002 * 0x1000) * 0x40; //2Gbit / 512Byte
            IoVoltage = VoltageLevel.Low;
            HasResetPin = true;

            NonVolatileConfReg1 = 0x00;
            NonVolatileConfReg2 = 0x88;
            NonVolatileConfReg3 = 0x08;
            NonVolatileConfReg4 = 0x08;

            // Die 2 starts from the same defaults as die 1, and these defaults pass Validate: 0x00
            // | 0x77 gives 0x77, 0x88 | 0xEF gives 0xEF and 0x08 | 0xFD gives 0xFD.
            Die2NonVolatileConfReg1 = 0x00;
            Die2NonVolatileConfReg2 = 0x88;
            Die2NonVolatileConfReg3 = 0x08;
            Die2NonVolatileConfReg4 = 0x08;

            // Handed unchanged to the multi-die clear-and-pre-register setup operation in Init; it
            // is separate from the user-configurable register properties and Validate does not
            // check it.
            OptimizedProgrammingConfiguration = new byte[] { 2, 136, 48, 8 };

            //Chip-Id information
            ChipId = new byte[] { 0x34, 0x2A, 0x1C, 0x0F, 0x00, 0x90 };

            //Part names
            PartNamesString = "S25HL02GTFABHV05,S25HL02GTDPBHV05,S25HL02GTDPBHI05,S25HL02GTDPBHB05,S25HL02GTDPBHM05,"+
                "S25HL02GTDZBHB05,S25HL02GTDPBHA05,S25HL02GTDZBHM05,S25HL02GTFABHA05,S25HL02GTFABHB05,S25HL02GTFABHM05";

            // Computed from DeviceId, Version, AlgoTypeVersion and AlgoFlavor, so those four must
            // be assigned before this line, and the result follows any change to them.
            DriverId = CalculateDriverId(DeviceId, Version, AlgoTypeVersion, AlgoFlavor);
            PageSize = 512L;

            Support4ByteAddressing = true;

            //Timer values set to max expected busy time
            InitTimeoutMs = 3000;
            // InitTimeoutMs and BusyTimeoutMs are copied into Parameters in Init; EraseTimeoutMs
            // is not assigned in this class and reaches Parameters with the value inherited from
            // the base.
            BusyTimeoutMs = 500;
            ClockSpeed = ClockFrequency.P25_0MHz;

            // Reference text for the register bits that the configurable properties' descriptions
            // point to with "See Notes"; it is display text only and nothing in this class parses
            // it.
            FootNotes =
                @"Register definition:
Status Register 1 - STR1N:
  Bit        Name                              Settings:    
   7       STCFWR: SR1, CR1-4 protection       0: WP based protection disabled(Default), 1: Enabled
  4-2      LBROT[2:0]                          See Protected Area table

Configuration Register 1 - CFR1N:
  Bit      Name                                Settings:    
   6       SP4KBS: Split 4kB selection         0=4k grouped together(default), 1=4k split between high and low address
   5       TBPROT: Top or Bottom protection    0=Top half address range(Default), 1=Bottom half address range
   4       PLPROT: Permanent Locking           0=Not protectedDisabled(Default), 1=Protected
   2       TB4KBS: Top or Bottom Addr. Range   0=4kb at bottom address(Default), 1=4kb at top address range
   1       QUADIT: Quad SPI interface          0=1- or 2-bide wide(Default), 1=4-bit wide(4x- QUAD)
   
Configuration Register 2 - CFR2N:
  Bit      Name                                Settings:    
   7       ADRBYT: Address byte length         0=3Byte addressing(default), 1=4Byte addressing 
   6       OPT-IT: QPI Interface               0=1- or 2-bide wide(Default), 1=4-bit wide QPI
   5       DQ3RST: DQ3 and Reset               0=DQ3 has no multiplex function(Default), 1=DQ3 is reset pin
  3-0      MEMLAT[3:0]:Memory Read Latency     1000= 8 dummy cycles(default), value from '0' to 'F'

Configuration Register 3 - CFR3N:
  Bit      Name                                Settings:    
  7-6      VRGLAT[1:0]:Volatile Read Latency   00= 0/0/32 Latency cycles(default). values:00,01,10&11
   5       BLKCHK: Blank Check Selection       0=Disabled during erase(default), 1=Enabled
   4       PGMBUF: Program buffer size         0=256Bytes(default), 1=512Bytes
   3       UNHYSA: Uniform or Hybrid Sectors   0=Hybrid Sectors(default), 1=Uniform
   2       CLSRSM: Clear Status                0=Clear Status Register(default), 1=Resume transaction
   0       LSFRST: Legacy SW Reset             0=Disabled(default), 1=Enabled

Configuration Register 4 - CFR4N:
  Bit      Name                                Settings:    
  7-5      IOIMPD[2:0]:I/O Driver Output       000=45ohm(default).001=120, 010=90, 011=60, 100=45, 101=30, 110=20, 111=15
   4       RBSTWP: Read Burst Wrap             0=Disabled(default), 1=Enabled
   3       ECC12S: ECC selection               0=1bit detect&correct(default), 1=1bit detect&correct & detect 2bit error
   2       DPDPOR: Deep Power Down             0=Standby mode after POR(default), 1=Deep Power Down
  1-0      RBSTWL[1:0]:Read Burst Wrap Length  00=8Bytes(default), 01=16Bytes, 10=32Bytes, 11=64Bytes";

            // With a reset pin the filter adds EX17; both lists otherwise hold the same entries,
            // and HasResetPin is assigned true above, so the first list applies as constructed.
            if (HasResetPin)
            {
                PinResourceFilter = new string[] { "EX1", "EX9", "EX10", "EX11&SKIP", "EX12&SKIP", "EX17", "EX18" };
            }
            else
            {
                PinResourceFilter = new string[] { "EX1", "EX9", "EX10", "EX11&SKIP", "EX12&SKIP", "EX18" };
            }

            // AlgoS25HxData is only created here; it is bound to the FPGA API and Parameters later
            // by AlgoS25HxData.Init inside Init.
            AlgoVersioning = new AlgoVersioning("spi_V03");
            AlgoS25HxData = new AlgoS25HxData();
            #endregion
        }

        #endregion

        #region Configurable Variables
        /// <summary>
        /// Each property below is exposed for reading and writing in hex; TransferParameters copies
        /// them into Parameters before each queue is built, and Validate checks them against the
        /// die's bit mask.
        /// </summary>
        [ConfigurableAttribute("Die 1: Status Register (Bit: 7-0)", ConfigurationAccess.ReadWrite, @"See Notes for more info... ",
ConfigurationPresentation.Hex)]
        public byte StatusReg { get; set; }

        [ConfigurableAttribute("Die 1: Nonvolatile Configuration Register 1 (Bit: 7-0)", ConfigurationAccess.ReadWrite, @"See Notes for more info... ",
ConfigurationPresentation.Hex)]
        public byte NonVolatileConfReg1 { get; set; }

        [ConfigurableAttribute("Die 1: Nonvolatile Configuration Register 2 (Bit: 7-0)", ConfigurationAccess.ReadWrite, @"See Notes for more info... ",
ConfigurationPresentation.Hex)]
        public byte NonVolatileConfReg2 { get; set; }

        [ConfigurableAttribute("Die 1: Nonvolatile Configuration Register 3 (Bit: 7-0)", ConfigurationAccess.ReadWrite, @"See Notes for more info... ",
ConfigurationPresentation.Hex)]
        public byte NonVolatileConfReg3 { get; set; }

        [ConfigurableAttribute("Die 1: Nonvolatile Configuration Register 4 (Bit: 7-0)", ConfigurationAccess.ReadWrite, @"See Notes for more info... ",
ConfigurationPresentation.Hex)]
        public byte NonVolatileConfReg4 { get; set; }

        /// <summary>
        /// Die-2 properties mirror die 1 and map to index 1 of the per-die buffers and mask arrays.
        /// </summary>
        [ConfigurableAttribute("Die 2: Status Register (Bit: 7-0)", ConfigurationAccess.ReadWrite, @"See Notes for more info... ",
ConfigurationPresentation.Hex)]
        public byte Die2StatusReg { get; set; }

        [ConfigurableAttribute("Die 2: Nonvolatile Configuration Register 1 (Bit: 7-0)", ConfigurationAccess.ReadWrite, @"See Notes for more info... ",
ConfigurationPresentation.Hex)]
        public byte Die2NonVolatileConfReg1 { get; set; }

        [ConfigurableAttribute("Die 2: Nonvolatile Configuration Register 2 (Bit: 7-0)", ConfigurationAccess.ReadWrite, @"See Notes for more info... ",
ConfigurationPresentation.Hex)]
        public byte Die2NonVolatileConfReg2 { get; set; }

        [ConfigurableAttribute("Die 2: Nonvolatile Configuration Register 3 (Bit: 7-0)", ConfigurationAccess.ReadWrite, @"See Notes for more info... ",
ConfigurationPresentation.Hex)]
        public byte Die2NonVolatileConfReg3 { get; set; }

        [ConfigurableAttribute("Die 2: Nonvolatile Configuration Register 4 (Bit: 7-0)", ConfigurationAccess.ReadWrite, @"See Notes for more info... ",
ConfigurationPresentation.Hex)]
        public byte Die2NonVolatileConfReg4 { get; set; }
        #endregion

        #region Init()

        /// <summary>
        /// Builds every object the queue and validation use; it must run after the constructor and
        /// before ConstructOperationQueue, Validate or CollectDeviceInfo, since all of them read
        /// Parameters or the operation lists filled here.
        /// </summary>
        public override void Init()
        {
            // Adapter IDs and part names are parsed from the strings set in the constructor.
            AdapterIds = CreateAdapterListFromAdapterString(AdapterListString);
            PartNames = CreatePartNamesListFromPartNamesString(PartNamesString);

            // The "as" cast yields null when FpgaApi is not an AlgoFpgaApiv04, and that null would
            // then be passed to every operation built below.
            FpgaApiV04 = FpgaApi as AlgoFpgaApiv04;

            // 0x02 Page Program 4-Byte AddressinG
            var pageProgramCommand = new SQspiCommandParameters(
                "Write 4 Byte Addressing",
               0x02, 1, 1, 1, 4, 0, 0, 0x65, 6, 0xfffffffc, 0x00, 0xffffffbf);


            // 0x6C Quad Read 4-Byte Addressing, 8 dummy cycles
            var readQuadWithDummyCommand = new SQspiCommandParameters(
                    "Read 4 Byte Addressing - Quad",
                    0x6C, 1, 1, 4, 4, 0, 8);

            // Mask arrays hold die 1 at [0] and die 2 at [1], the indexing Validate uses, and
            // DieCount 2 sizes the register buffers below. DieOffset 0x8000000 is 134,217,728
            // bytes, exactly half of the 268,435,456-byte user area.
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
                OtpPageSize = 0x20,
                DieCount = 2,
                DieOffset = 0x8000000,
                ConfigurationRegisterMask1 = new byte[] { 0x77, 0x77 },
                ConfigurationRegisterMask2 = new byte[] { 0xEF, 0xEF },
                ConfigurationRegisterMask3 = new byte[] { 0xFD, 0xFD },
                ConfigurationRegisterMask4 = new byte[] { 0xFF, 0xFF },
                StatusRegisterMask = 0x9C,
                
                SectorSetup = new[] {
                        S25XSectorStructureType.BottomHybridConfiguration,
                        S25XSectorStructureType.BottomHybridConfiguration
                },
                InterfaceMode = S25XInterfaceMode.Spi
            };
            
            // One five-byte buffer per die, sized by DieCount; TransferParameters fills slot 0
            // with the status register and slots 1 to 4 with configuration registers 1 to 4, so
            // this layout and that method must change together.
            Parameters.NonVolatileConfRegister = new byte[Parameters.DieCount][];
            Parameters.NonVolatileConfRegister[0] = new byte[5];
            Parameters.NonVolatileConfRegister[1] = new byte[5];

            // Called only after Parameters and its register buffers exist, since it receives them.
            AlgoS25HxData.Init(FpgaApiV04, Parameters);

            var attr = new Dictionary<string, string>();
            // 4,194,304 bytes is 4 MiB, that is 8,192 pages of 512 bytes; the CRC region receives
            // it as a string attribute.
            attr.Add("MaxSubRangeSize", "4194304");

            // Added as a memory region with NumUserPages, reading with the 0x6C quad command and
            // programming with the 0x02 command built above.
            FlashCrc32 = new FlashOperationCrc32(
                "Flash", NumUserPages, attr, FpgaApiV04,
                Parameters,
                readQuadWithDummyCommand,
                pageProgramCommand);

            MemoryRegions.Add(FlashCrc32);
            PowerUp = new PowerUpOperation(FpgaApiV04, Parameters);
            PowerDown = new PowerDownOperation(FpgaApiV04, Parameters);

            // ConstructOperationQueue enqueues element 0 of each of these three lists, so these
            // must stay the first entries: the multi-die ID check, the clear-and-pre-register
            // setup and the post-register setup.
            PreRegionOperations.Add(new AlgoS25HxIdCheckMultiDie(FpgaApiV04, Parameters, AlgoS25HxData));
            PreRegionOperationsSet2.Add(new AlgoS25HxMultiDieClearAndPreRegisterSetup(FpgaApiV04, Parameters, AlgoS25HxData, 0, OptimizedProgrammingConfiguration));
            PostRegionOperations.Add(new AlgoS25HxMultiDiePostRegisterSetup(FpgaApiV04, Parameters, AlgoS25HxData));

            // Erase is not put in any list; the queue adds it directly as a driver operation when
            // the blank-check/erase setting asks for it.
            EraseOperation = new AlgoS25HxErase(FpgaApiV04, Parameters, AlgoS25HxData);
        }
        #endregion
        /// <summary>
        /// Packs the device's unique ID, turned into a string by the FPGA API, and a newly
        /// constructed Sfdp object into a DeviceInformation value and returns it as JSON text from
        /// Newtonsoft.Json.
        /// </summary>
        public override string CollectDeviceInfo()
        {
            var otp = new Otp<string>(FpgaApi.CreateStringFromBuffer("", Parameters.UniqueId));
            var sfdp = new Sfdp();

            return JsonConvert.SerializeObject(new DeviceInformation<Otp<string>, Sfdp>(otp, sfdp));
        }
        #region Queue
        /// <summary>
        /// Builds the ordered steps for one run: ID check first, post-register setup last, and in
        /// between the steps chosen by flow type, job and blank-check/erase setting. For a flow
        /// type other than Predefined or Single, only the post-register setup is queued.
        /// </summary>
        public Queue<DriverOperation> ConstructOperationQueue(ExecutionFlowType type, int[] enabledRegions)
        {
            // Runs first so the per-die buffers hold the current property values before any queued
            // operation reads them.
            TransferParameters();

            var queue = new Queue<DriverOperation>();
            // Job 0 means program and any other value is treated as verify; the region steps below
            // only act on 0 and 1.
            var job = Convert.ToInt32(JobProcessEnum);


            if (type == ExecutionFlowType.Predefined)
            {
                Parameters.JobOperation = (job == 0) ? JobOperation.Program : JobOperation.Verify;

                queue.Enqueue(new DriverOperation(DriverOperationType.DriverRun, PreRegionOperations[0], null));

                if (Parameters.JobOperation == JobOperation.Program)
                {
                    // Must be created and handle here due to disable DRPD for the Erase operation later
                    queue.Enqueue(new DriverOperation(DriverOperationType.DriverRun, PreRegionOperationsSet2[0], null));
                }

                // The setting selects: 4 resets the read count, erases and then resets the byte
                // count; 3 erases and resets the byte count; 2 only resets the byte count; 1 only
                // erases; any other value adds none of these steps.
                int bceProcessType = Convert.ToInt32(JobBceProcessEnum);
                if (bceProcessType == 4)
                {
                    // Combined Blank Check and Erase operation
                    queue.Enqueue(new DriverOperation(DriverOperationType.ResetReadCount, null, new int[] { 0 }));
                }

                if ((bceProcessType == 4) || (bceProcessType == 3) || (bceProcessType == 1))
                {
                    queue.Enqueue(new DriverOperation(DriverOperationType.DriverOperation, EraseOperation, null));
                }

                if ((bceProcessType == 4) || (bceProcessType == 3) || (bceProcessType == 2))
                {
                    // Blank Check operation
                    queue.Enqueue(new DriverOperation(DriverOperationType.ResetByteCount, null, new int[] { 0 }));
                }

                // For job 0 a region gets program then background CRC, for job 1 background CRC
                // only, and for other jobs nothing; a null region array skips both regions.
                if (enabledRegions != null && enabledRegions.Contains(0))
                {
                    switch (job)
                    {
                        case 0:
                            queue.Enqueue(new DriverOperation(DriverOperationType.Program, null, new int[] { 0 }));
                            queue.Enqueue(new DriverOperation(DriverOperationType.CalculateBackgroundCrc, null, new int[] { 0 }));
                            break;

                        case 1:
                            queue.Enqueue(new DriverOperation(DriverOperationType.CalculateBackgroundCrc, null, new int[] { 0 }));
                            break;

                        default:
                            break;
                    }
                }

                // Region 1 gets the same steps; when both regions are enabled, region 0's steps
                // are queued first.
                if (enabledRegions != null && enabledRegions.Contains(1))
                {
                    switch (job)
                    {
                        case 0:
                            queue.Enqueue(new DriverOperation(DriverOperationType.Program, null, new int[] { 1 }));
                            queue.Enqueue(new DriverOperation(DriverOperationType.CalculateBackgroundCrc, null, new int[] { 1 }));
                            break;

                        case 1:
                            queue.Enqueue(new DriverOperation(DriverOperationType.CalculateBackgroundCrc, null, new int[] { 1 }));
                            break;

                        default:
                            break;
                    }
                }
            }
            else if (type == ExecutionFlowType.Single)
            {
                // The single flow only reads the ID and then passes the whole enabled-region array
                // as the logical address offset step.
                Parameters.JobOperation = JobOperation.ReadId;
                queue.Enqueue(new DriverOperation(DriverOperationType.DriverRun, PreRegionOperations[0], null));

                // A null or empty region array throws instead of returning, so the caller never
                // gets a partial queue.
                if (enabledRegions != null && enabledRegions.Length > 0)
                {
                    queue.Enqueue(new DriverOperation(DriverOperationType.LogicalAddressOffset, null, enabledRegions));
                }
                else { throw new ViperException(ErrorCodes.UnknownStateFlow, $"ConstructOperationQueue has been called without a region enabled."); }

            }

            // PostRegionOperations[0] is added unconditionally, so the queue is never empty on
            // return.
            queue.Enqueue(new DriverOperation(DriverOperationType.DriverRun, PostRegionOperations[0], null));


            return queue;
        }

        /// <summary>
        /// Copies the ten configurable register bytes into Parameters; it needs Parameters and the
        /// buffers allocated in Init, or indexing them throws.
        /// </summary>
        private void TransferParameters()
        {
            Parameters.NonVolatileConfRegister[0][0] = StatusReg;
            Parameters.NonVolatileConfRegister[0][1] = NonVolatileConfReg1;
            Parameters.NonVolatileConfRegister[0][2] = NonVolatileConfReg2;
            Parameters.NonVolatileConfRegister[0][3] = NonVolatileConfReg3;
            Parameters.NonVolatileConfRegister[0][4] = NonVolatileConfReg4;

            Parameters.NonVolatileConfRegister[1][0] = Die2StatusReg;
            Parameters.NonVolatileConfRegister[1][1] = Die2NonVolatileConfReg1;
            Parameters.NonVolatileConfRegister[1][2] = Die2NonVolatileConfReg2;
            Parameters.NonVolatileConfRegister[1][3] = Die2NonVolatileConfReg3;
            Parameters.NonVolatileConfRegister[1][4] = Die2NonVolatileConfReg4;
        }
        #endregion

        #region Validation
        /// <summary>
        /// Starts from the result of ValidateOperations over all four operation lists, then sets
        /// the result true and adds an error for every register value with a bit outside its mask;
        /// all ten checks run, so every bad value is reported.
        /// </summary>
        public override bool Validate(ref Collection<DriverValidationError> errors)
        {
            bool ret = ValidateOperations(ref errors, PreRegionOperations, PreRegionOperationsSet2, PostRegionOperations, PostRegionOperationsSet2);

            // A value passes only if OR-ing it into the mask leaves the mask unchanged. Example
            // with mask 0x9C: 0x84 | 0x9C = 0x9C passes, while 0x01 | 0x9C = 0x9D fails.
            if ((StatusReg | Parameters.StatusRegisterMask) != Parameters.StatusRegisterMask)
            {
                errors.Add(new DriverValidationError(200, $"Invalid value in Status Register - Value:0x{StatusReg:X2} - Usable bit Mask:0x{Parameters.StatusRegisterMask:X2} "));
                ret = true;
            }
            // Die-1 configuration checks use element [0] of each mask and error code 100, unlike
            // code 200 for the status register; the 0xFF mask for register 4 lets any value pass.
            if ((NonVolatileConfReg1 | Parameters.ConfigurationRegisterMask1[0]) != Parameters.ConfigurationRegisterMask1[0])
            {
                errors.Add(new DriverValidationError(100, $"Invalid value in Non Volatile Configuration Register 1 - Value:0x{NonVolatileConfReg1:X2} - Usable bit Mask:0x{Parameters.ConfigurationRegisterMask1[0]:X2} "));
                ret = true;
            }
            if ((NonVolatileConfReg2 | Parameters.ConfigurationRegisterMask2[0]) != Parameters.ConfigurationRegisterMask2[0])
            {
                errors.Add(new DriverValidationError(100, $"Invalid value in Non Volatile Configuration Register 2 - Value:0x{NonVolatileConfReg2:X2} - Usable bit Mask:0x{Parameters.ConfigurationRegisterMask2[0]:X2} "));
                ret = true;
            }
            if ((NonVolatileConfReg3 | Parameters.ConfigurationRegisterMask3[0]) != Parameters.ConfigurationRegisterMask3[0])
            {
                errors.Add(new DriverValidationError(100, $"Invalid value in Non Volatile Configuration Register 3 - Value:0x{NonVolatileConfReg3:X2} - Usable bit Mask:0x{Parameters.ConfigurationRegisterMask3[0]:X2} "));
                ret = true;
            }
            if ((NonVolatileConfReg4 | Parameters.ConfigurationRegisterMask4[0]) != Parameters.ConfigurationRegisterMask4[0])
            {
                errors.Add(new DriverValidationError(100, $"Invalid value in Non Volatile Configuration Register 4 - Value:0x{NonVolatileConfReg4:X2} - Usable bit Mask:0x{Parameters.ConfigurationRegisterMask4[0]:X2} "));
                ret = true;
            }

            // The die-2 status register is checked against the same StatusRegisterMask. The
            // die-2 configuration registers use element [1] of each mask array.
            if ((Die2StatusReg | Parameters.StatusRegisterMask) != Parameters.StatusRegisterMask)
            {
                // All die-2 failures, status and configuration alike, use error code 200.
                errors.Add(new DriverValidationError(200, $"Invalid value in Status Register - Value:0x{Die2StatusReg:X2} - Usable bit Mask:0x{Parameters.StatusRegisterMask:X2} "));
                ret = true;
            }
            if ((Die2NonVolatileConfReg1 | Parameters.ConfigurationRegisterMask1[1]) != Parameters.ConfigurationRegisterMask1[1])
            {
                errors.Add(new DriverValidationError(200, $"Invalid value in Non Volatile Configuration Register 1 - Value:0x{Die2NonVolatileConfReg1:X2} - Usable bit Mask:0x{Parameters.ConfigurationRegisterMask1[1]:X2} "));
                ret = true;
            }
            if ((Die2NonVolatileConfReg2 | Parameters.ConfigurationRegisterMask2[1]) != Parameters.ConfigurationRegisterMask2[1])
            {
                errors.Add(new DriverValidationError(200, $"Invalid value in Non Volatile Configuration Register 2 - Value:0x{Die2NonVolatileConfReg2:X2} - Usable bit Mask:0x{Parameters.ConfigurationRegisterMask2[1]:X2} "));
                ret = true;
            }
            if ((Die2NonVolatileConfReg3 | Parameters.ConfigurationRegisterMask3[1]) != Parameters.ConfigurationRegisterMask3[1])
            {
                errors.Add(new DriverValidationError(200, $"Invalid value in Non Volatile Configuration Register 3 - Value:0x{Die2NonVolatileConfReg3:X2} - Usable bit Mask:0x{Parameters.ConfigurationRegisterMask3[1]:X2} "));
                ret = true;
            }
            if ((Die2NonVolatileConfReg4 | Parameters.ConfigurationRegisterMask4[1]) != Parameters.ConfigurationRegisterMask4[1])
            {
                errors.Add(new DriverValidationError(200, $"Invalid value in Non Volatile Configuration Register 4 - Value:0x{Die2NonVolatileConfReg4:X2} - Usable bit Mask:0x{Parameters.ConfigurationRegisterMask4[1]:X2} "));
                ret = true;
            }
            // A false result needs ValidateOperations to return false and every register check to
            // pass.
            return ret;
        }
        #endregion
    }
}
