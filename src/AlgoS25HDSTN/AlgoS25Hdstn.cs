/*
 * Describes one serial NOR flash device to the driver framework and builds the work done on it.
 * The constructor sets fixed device facts and default register values. Init turns them into a
 * settings object, creates the data layer, the power, register-setup, supply and erase operations,
 * and the CRC-checked flash region. ConstructOperationQueue picks those operations by list index
 * and queues them as passes separated by power cycles. Validate checks the status and four
 * configuration register values against bit masks and copies them into the settings, so Init must
 * run before ConstructOperationQueue or Validate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Threading;
using AlgoApi;
using AlgoFoundation;
using AlgoBase;
using AlgoDioBase;
using AlgoDioBase.StdOperations;
using DataIO.Viper.DriverInterface.Driver;
using DataIO.Viper.DriverInterface.Utils;
using ViperExceptions;


namespace WellaVia.AlgoS25HDSTN
{
    /// <summary>
    /// This algorithm supports the Cypress S25Hx Valderia part - S25HS01GTDPBHV03 MINOZO.
    /// </summary>
    public class AlgoS25Hdstn : AlgoS25Hx
    {
        /// <summary>
        /// Validate checks this value against StatusRegisterMask and copies it into slot 0 of
        /// NonVolatileConfRegister[0].
        /// </summary>
        [Configurable("Status Register (Bit: 7-0)", ConfigurationAccess.PrePostRegister, "See Notes for more info... ", ConfigurationPresentation.Hex)]
        public byte StatusReg { get; set; }

        /// <summary>
        /// Validate checks this value against ConfigurationRegisterMask1 and copies it into slot 1
        /// of NonVolatileConfRegister[0].
        /// </summary>
        [Configurable("Nonvolatile Configuration Register 1 (Bit: 7-0) Setup", ConfigurationAccess.PrePostRegister, "See Notes for more info... ", ConfigurationPresentation.Hex)]
        public byte NonVolatileConfReg1 { get; set; }

        /// <summary>
        /// Validate checks this value against ConfigurationRegisterMask2 and copies it into slot 2.
        /// </summary>
        [Configurable("Nonvolatile Configuration Register 2 (Bit: 7-0) Setup", ConfigurationAccess.PrePostRegister, "See Notes for more info... ", ConfigurationPresentation.Hex)]
        public byte NonVolatileConfReg2 { get; set; }

        /// <summary>
        /// Validate checks this value against ConfigurationRegisterMask3 and copies it into slot 3.
        /// </summary>
        [Configurable("Nonvolatile Configuration Register 3 (Bit: 7-0) Setup", ConfigurationAccess.PrePostRegister, "See Notes for more info... ", ConfigurationPresentation.Hex)]
        public byte NonVolatileConfReg3 { get; set; }

        /// <summary>
        /// Validate checks this value against ConfigurationRegisterMask4 and copies it into slot 4.
        /// That mask is 0xFF, so no value is rejected.
        /// </summary>
        [Configurable("Nonvolatile Configuration Register 4 (Bit: 7-0) Setup", ConfigurationAccess.PrePostRegister, "See Notes for more info... ", ConfigurationPresentation.Hex)]
        public byte NonVolatileConfReg4 { get; set; }

        /// <summary>
        /// The default 0xFE set in the constructor equals the value the register-setup operation
        /// writes and verifies at register address 80 (0x50).
        /// </summary>
        [Configurable("EnduraFlex Architecture Selection Register 0 Bit: (1-0) Setup ", ConfigurationAccess.PrePostRegister, "See Notes for more info... ", ConfigurationPresentation.Hex)]
        public byte EndureFlex0X50dtn { get; set; }

        /// <summary>
        /// Constructor, initializes all class variables.
        /// 
        /// </summary>
        public AlgoS25Hdstn()
        {
            // These values are exposed for customer and/or used to identify them
            Name = "Cypress S25Hx support";
            DriverFeature = "Valderia S25H Algo flow";
            Keywords = "Serial NOR Flash";
            ReleaseStatus = DriverReleaseStatus.Spec;
            AlgoTypeVersion = 1;
            Version = 3;
            AlgoFlavor = 0;
            // DeviceId is one of the four inputs to CalculateDriverId below.
            DeviceId = 0xA02A;
            MemorySize = "1GBit";
            Manufacturer = ManufacturerList.Cypress;
            DeviceMenuName = "S25HS01GTDPBHV03 MINOZO";
            DevicePackage = "BGA24";
            AdapterListString = "110120"; // Available BGA24 Adapters
            // With the 512-byte PageSize set below, 262,144 pages give 134,217,728 bytes, which is
            // 1 Gbit and matches MemorySize.
            NumUserPages = 262144; // See datasheet - 262,144 pages in Main Memory Array
            IoVoltage = VoltageLevel.V1_80; // Valderia - default value for FPGA is V3_33
            HasResetPin = true; // Valderia - default value is false for new parts 
            OptimizedProgrammingConfiguration = new byte[] { 0x00, 0x08, 0x00, 0x08 };

            // Init pairs this with a six-byte mask of all 0xFF, so every byte must match.
            ChipId = new byte[6]; // This value shouldn't contain partition value
            ChipId[0] = 0x34; // Manufacturer ID
            ChipId[1] = 0x2B; // CFI byte 1
            ChipId[2] = 0x1B; // CFI byte 2
            ChipId[3] = 0x0F; // CFI byte 3
            ChipId[4] = 0x03; // CFI byte 4 with partition 3:0
            ChipId[5] = 0x90; // IDF_quad bit[7]=1, IDF_qpi bit[6]=0,IDF_ospi[5,3,1]=0b010,IDF_hspi[2,0]=0b01

            // Enumerated part number strings - usually one per UDT subkey - with possibility for multiple spaces if someone designs a multi-die part using our algo.
            PartNamesString = "S25HS01GTDPBHV03 MINOZO"; // Name array for UDT

            // This must follow the assignments of DeviceId, Version, AlgoTypeVersion and
            // AlgoFlavor, because it reads their values at this point.
            DriverId = CalculateDriverId(DeviceId, Version, AlgoTypeVersion, AlgoFlavor); 

            PageSize = 512; // This parts support page programming 512 bytes.

            // These settings, like the timeouts below, are only copied into the algorithm settings
            // when Init runs. EraseTimeoutMs is not set here and keeps whatever value the base
            // class gives it.
            Support4ByteAddressing = true;
            InitTimeoutMs = 3000;
            BusyTimeoutMs = 500;
            ClockSpeed = ClockFrequency.Freq80; // Through testing, 80MHz should work.  It might not work at HTOL due to timing margins.

            // The register values listed here are the defaults assigned to the configurable
            // properties at the end of the constructor.
            FootNotes = "Register definition:\r\n" +
                        "Status Register 1 - STR1N: 0x00\r\n" +
                        "\r\n" +
                        "Configuration Register 1 - CFR1N: 0x04\r\n" +
                        "Configuration Register 2 - CFR2N: 0x08\r\n" +
                        "Configuration Register 3 - CFR3N: 0x00\r\n" +
                        "Configuration Register 4 - CFR4N: 0x08\r\n" +
                        "\r\n" +
                        "EnduraFlex 0 - EFX0O: 0xFE\r\n";

            // HasResetPin is set to true just above, so the first list is the one used. The two
            // lists differ only by "EX17".
            if (HasResetPin)
            {
                PinResourceFilter = new string[] { "EX1", "EX9", "EX10", "EX11&SKIP", "EX12&SKIP", "EX17", "EX18" }; // Valderia: Driver requires that RESET high level VCC2(VCCL2,VCCD2). 
            }
            else
            {
                PinResourceFilter = new string[] { "EX1", "EX9", "EX10", "EX11&SKIP", "EX12&SKIP", "EX18" }; 
            }

            // The default of 3 makes ConstructOperationQueue enqueue both the erase and the first
            // erase verify in the functional flow.
            JobBceProcessEnum = JobBceProcessMinozo.BlankCheckErase;

            AlgoVersioning = new AlgoVersioning("spi_V04"); // Valderia: change AlgoVersioning from "spi_V01" to "spi_V04"

            // The data layer is only created here. It is bound to the API and the settings later,
            // in Init.
            AlgoS25HxData = new AlgoS25HxData();

            // These defaults pass the masks in Validate. For example, 4 | 0x77 is 0x77 for
            // register 1, and 8 | 0xEF is 0xEF for register 2.
            StatusReg = 0;
            NonVolatileConfReg1 = 4; 
            NonVolatileConfReg2 = 8;
            NonVolatileConfReg3 = 0;
            NonVolatileConfReg4 = 8;

            EndureFlex0X50dtn = 0xFE;
        }

        /// <summary>
        /// Initializes the memory regions of the algo.
        /// 
        /// </summary>
        public override void Init()
        {
            // The string forms set in the constructor are parsed here, so a subclass that changes
            // AdapterListString or PartNamesString must do so before Init.
            AdapterIds = CreateAdapterListFromAdapterString(AdapterListString); // Creates proper values from adapter code string
            PartNames = CreatePartNamesListFromPartNamesString(PartNamesString); // Creates proper values from "Part Names" string

            // The "as" cast yields null when FpgaApi is not an AlgoFpgaApiv04. Every operation
            // created below receives this converted reference.
            FpgaApiV04 = FpgaApi as AlgoFpgaApiv04; // Valderia change from V01 to V04

            // The same read command object is passed twice to the CRC flash region below.
            SQspiCommandParameters readCrc = new SQspiCommandParameters("Read 4 Byte Addressing - Qpi",
                                                                   0xEC,
                                                                   4,
                                                                   4,
                                                                   4,
                                                                   4,
                                                                   0x55,
                                                                   1,
                                                                   8);

            SQspiCommandParameters programCrc = new SQspiCommandParameters("Write 4 Byte Addressing - Qqi",
                                                                                0x12,
                                                                                4,
                                                                                4,
                                                                                4,
                                                                                4,
                                                                                0,
                                                                                0,
                                                                                0x05,
                                                                                0x06,
                                                                                0xFFFFFFFC,
                                                                                0,
                                                                                0xFFFFFFBF);
            // Only filled after the erase operation is created, and used only for the CRC flash
            // region.
            IDictionary<string, string> DataOptions;

            // These parameters will be used by the functions/operations that are added to the various lists
            AlgoS25HxAlgorithmSettings parameters = new AlgoS25HxAlgorithmSettings(this)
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
                OtpPageSize = 0x20, //Change to 32 bytes
                DieCount = 1,
                ConfigurationRegisterMask1 = new byte[] { 0b01110111 },
                ConfigurationRegisterMask2 = new byte[] { 0b11101111 },
                ConfigurationRegisterMask3 = new byte[] { 0b11111101 },
                ConfigurationRegisterMask4 = new byte[] { 0b11111111 },
                StatusRegisterMask = 156, // SR mask for checking bad erase Status bits - 0b10011100
                SectorSetup = new S25XSectorStructureType[] { S25XSectorStructureType.BottomHybridConfiguration },
                InterfaceMode = S25XInterfaceMode.Spi,
                DoHighLowVerify = true, // High-Low verify is enabled with Valderia
            };

            // The array is allocated after assignment with one row per die (DieCount is 1) and
            // five bytes for the status register plus four configuration registers. Validate fills
            // that row later.
            Parameters = parameters;
            Parameters.NonVolatileConfRegister = new byte[1][];
            Parameters.NonVolatileConfRegister[0] = new byte[5]; // Status Register + 4 Configuration Register 

            // The data layer must be initialised after the settings are complete, because the
            // operations created next share it with the settings.
            AlgoS25HxData.Init(FpgaApiV04, Parameters);

            // PowerUp and PowerDown are queued between passes by ConstructOperationQueue to
            // power-cycle the device.
            PowerUp = new PowerUpOperation(FpgaApiV04, Parameters);
            PowerDown = new PowerDownOperation(FpgaApiV04, Parameters);

            // These operations are setup/cleanup operations that could be done independent of the main process - 
            // specific to the operation name
            PreRegionOperations.Add(new AlgoS25HxIdCheck(FpgaApiV04, Parameters, AlgoS25HxData));
            // Register setup with flag 0 lands at PreRegionOperations index 1, after the ID check
            // at index 0. Flags 1 and 2 follow at indexes 2 and 3, and ConstructOperationQueue
            // depends on this order.
            PreRegionOperations.Add(new AlgoS25HxPreRegisterSetupLanlevo(FpgaApiV04, Parameters, AlgoS25HxData, 0));
            PreRegionOperations.Add(new AlgoS25HxPreRegisterSetupLanlevo(FpgaApiV04, Parameters, AlgoS25HxData, 1));
            PreRegionOperations.Add(new AlgoS25HxPreRegisterSetupLanlevo(FpgaApiV04, Parameters, AlgoS25HxData, 2));
            // The order fixes the indexes the queue uses: 0 is low supply, 1 is high supply and 2
            // is nominal supply.
            PreRegionOperationsSet2.Add(new SetSupplyLow(FpgaApiV04, Parameters));
            PreRegionOperationsSet2.Add(new SetSupplyHigh(FpgaApiV04, Parameters));
            PreRegionOperationsSet2.Add(new SetSupplyNominal(FpgaApiV04, Parameters));

            EraseOperation = new AlgoS25HxErase(FpgaApiV04, Parameters, AlgoS25HxData);

            // 8 * 1024 * 1024 gives a maximum sub-range of 8,388,608 bytes, which is 16,384 pages
            // of 512 bytes.
            DataOptions = new Dictionary<string, string>()
            {
                {"MaxSubRangeSize", $"{8 * 1024 * 1024}"},
            };

            FlashCrc32 = new FlashOperationCrc32("Flash",
                NumUserPages,
                DataOptions,
                FpgaApiV04,
                Parameters,
                readCrc,
                readCrc,
                programCrc);

            // This is the only memory region, so region index 0 in ConstructOperationQueue refers
            // to it.
            MemoryRegions.Add(FlashCrc32);
        }

        /// <summary>
        /// Modify contained commands to align with customer's flow/temperature requirements.
        /// 
        /// </summary>
        /// <param name="type">ExecutionFlowType, whether it is functional or characterization</param>
        /// <param name="enabledRegions">array of region IDs which is enabled only if this device has more than one flash region.</param>
        /// <returns>Operation queue to run</returns>
        public override Queue<DriverOperation> ConstructOperationQueue(ExecutionFlowType type, int[] enabledRegions)
        {
            // With the defaults (job 0, BCE 3, regions {0}) the functional flow queues 23 entries.
            // Set nominal, check ID and set up with flag 0, then erase and power-cycle. Set
            // nominal, set up with flag 0, set low and verify erased, then power-cycle. Set
            // nominal, set up with flag 1, run the unstable erase verify and power-cycle. Set
            // nominal, set up with flag 2, set low and verify erased, then set high and verify
            // erased.
            Queue<DriverOperation> operations = new Queue<DriverOperation>();
            // Only the value 0 selects an erase job. Every other value selects a program job, and
            // the register-setup operations later read that choice from JobOperation.
            int jobProcessInt = Convert.ToInt32(JobProcessEnum);

            if (type == ExecutionFlowType.Functional)
            {

                switch (jobProcessInt)
                {
                    case 0: //Valderia: do Erase
                        Parameters.JobOperation = JobOperation.Erase;
                        break;
                    default: // Valderia: do Program operation
                        Parameters.JobOperation = JobOperation.Program;
                        break;
                };

                // Each pass starts at nominal supply and then runs a register-setup operation,
                // which branches on JobOperation set above.
                operations.Enqueue(new DriverOperation(DriverOperationType.FunctionOperation, PreRegionOperationsSet2[2]));
                operations.Enqueue(new DriverOperation(DriverOperationType.FunctionOperation, PreRegionOperations[0]));
                operations.Enqueue(new DriverOperation(DriverOperationType.FunctionOperation, PreRegionOperations[1]));

                int jobBceProcessEnum = Convert.ToInt32(JobBceProcessEnum);
                // 1 (erase only) and 3 (erase and blank check) enqueue the erase. 2 and 0 skip it.
                if (jobBceProcessEnum == 4 || jobBceProcessEnum == 3 || jobBceProcessEnum == 1)
                {
                    operations.Enqueue(new DriverOperation(DriverOperationType.Erase, EraseOperation));
                }

                // The operation types are given as cast integers. Each PowerDown is paired with a
                // PowerUp so that the next pass starts from a fresh power-up.
                operations.Enqueue(new DriverOperation((DriverOperationType)2, PowerDown));
                operations.Enqueue(new DriverOperation((DriverOperationType)1, PowerUp));

                operations.Enqueue(new DriverOperation(DriverOperationType.FunctionOperation, PreRegionOperationsSet2[2]));
                operations.Enqueue(new DriverOperation(DriverOperationType.FunctionOperation, PreRegionOperations[1]));
                // Low supply is applied before the erase verify, so blankness is checked at the
                // low level.
                operations.Enqueue(new DriverOperation(DriverOperationType.FunctionOperation, PreRegionOperationsSet2[0]));

                // Do a verify erase
                if (jobBceProcessEnum == 4 || jobBceProcessEnum == 3 || jobBceProcessEnum == 2)
                {
                    operations.Enqueue(new DriverOperation(DriverOperationType.VerifyErasedOperation, null, new int[] { 0 }));
                }
                operations.Enqueue(new DriverOperation((DriverOperationType)2, PowerDown));
                operations.Enqueue(new DriverOperation((DriverOperationType)1, PowerUp));

                operations.Enqueue(new DriverOperation(DriverOperationType.FunctionOperation, PreRegionOperationsSet2[2]));
                // Index 2 is the register setup with flag 1.
                operations.Enqueue(new DriverOperation(DriverOperationType.FunctionOperation, PreRegionOperations[2]));

                // Only do if erase only
                if (enabledRegions != null && enabledRegions.Contains(0) && jobProcessInt == 0)
                {
                    // Queued only for an erase job with region 0 enabled, and skipped when
                    // enabledRegions is null.
                    operations.Enqueue(new DriverOperation(DriverOperationType.EraseVerifyUnstable, null, new int[] { 0 }));
                }
                operations.Enqueue(new DriverOperation((DriverOperationType)2, PowerDown));
                operations.Enqueue(new DriverOperation((DriverOperationType)1, PowerUp));

                operations.Enqueue(new DriverOperation(DriverOperationType.FunctionOperation, PreRegionOperationsSet2[2]));
                // Index 3 is the register setup with flag 2. The verifies that follow run at low
                // and then high supply.
                operations.Enqueue(new DriverOperation(DriverOperationType.FunctionOperation, PreRegionOperations[3]));
                operations.Enqueue(new DriverOperation(DriverOperationType.FunctionOperation, PreRegionOperationsSet2[0]));

                if (enabledRegions != null && enabledRegions.Contains(0))
                {
                    operations.Enqueue(new DriverOperation(DriverOperationType.VerifyErasedOperation, null, new int[] { 0 }));
                }
                // Switches to high supply between the two erase verifies, so region 0 is checked
                // at both extremes.
                operations.Enqueue(new DriverOperation(DriverOperationType.FunctionOperation, PreRegionOperationsSet2[1]));
                                                                                                                            // Do a verify blank/pass
                if (enabledRegions != null && enabledRegions.Contains(0))
                {
                    operations.Enqueue(new DriverOperation(DriverOperationType.VerifyErasedOperation, null, new int[] { 0 }));
                }
            }
            else if (type == ExecutionFlowType.BlankCheck) // For handlers etc. - runs limited flow
            {
                // Not supported by this algo - try to run anyway (maybe the flow is being tested)
                Parameters.JobOperation = JobOperation.None; // not doing an Erase or Program

                // With JobOperation None, the register-setup operation at index 1 only configures
                // the interface and writes no nonvolatile registers.
                operations.Enqueue(new DriverOperation(DriverOperationType.FunctionOperation, PreRegionOperations[0]));
                operations.Enqueue(new DriverOperation(DriverOperationType.FunctionOperation, PreRegionOperations[1]));

                // A null or empty region list stops the flow with InvalidParameter instead of
                // returning an empty queue.
                if (enabledRegions != null && enabledRegions.Length > 0)
                {
                    operations.Enqueue(new DriverOperation(DriverOperationType.VerifyMultiregionEmptyOperation, null, enabledRegions));
                }
                else
                { // Stop
                    throw new ViperException(ErrorCodes.InvalidParameter, "ConstructOperationQueue has been called without a region enabled.");
                }
            }

            // For flow types other than Functional and BlankCheck, no branch runs and the returned
            // queue is empty.
            return operations; // Return the queue of operations
        }

        /// <summary>
        /// Validates the operations and the user register settings against the usable bit masks.
        /// </summary>
        /// <param name="errors">Collection the validation errors are added to</param>
        /// <returns>true if an error was found</returns>
        public override bool Validate(ref Collection<DriverValidationError> errors)
        {
            // Starts from the result of the shared operation checks, and each register check below
            // can only set the flag to true.
            bool hasErrors = ValidateOperations(ref errors, PreRegionOperations, PreRegionOperationsSet2, PostRegionOperations, PostRegionOperationsSet2);

            // OR-ing in the mask changes the result only when the value has bits outside the mask.
            // For example, with mask 0x9C, the value 0x01 gives 0x9D, which is not 0x9C, so it is
            // reported.
            if ((StatusReg | Parameters.StatusRegisterMask) != Parameters.StatusRegisterMask)
            {
                errors.Add(new DriverValidationError(200,
                    $"Invalid value in Status Register - Value:0x{StatusReg:X2} - Usable bit Mask:0x{Parameters.StatusRegisterMask:X2} "));
                hasErrors = true;
            }
            if ((NonVolatileConfReg1 | Parameters.ConfigurationRegisterMask1[0]) != Parameters.ConfigurationRegisterMask1[0])
            {
                errors.Add(new DriverValidationError(200,
                    $"Invalid value in Non Volatile Configuration Register 1 - Value:0x{NonVolatileConfReg1:X2} - Usable bit Mask:0x{Parameters.ConfigurationRegisterMask1[0]:X2} "));
                hasErrors = true;
            }
            if ((NonVolatileConfReg2 | Parameters.ConfigurationRegisterMask2[0]) != Parameters.ConfigurationRegisterMask2[0])
            {
                errors.Add(new DriverValidationError(200,
                    $"Invalid value in Non Volatile Configuration Register 2 - Value:0x{NonVolatileConfReg2:X2} - Usable bit Mask:0x{Parameters.ConfigurationRegisterMask2[0]:X2} "));
                hasErrors = true;
            }
            if ((NonVolatileConfReg3 | Parameters.ConfigurationRegisterMask3[0]) != Parameters.ConfigurationRegisterMask3[0])
            {
                errors.Add(new DriverValidationError(200,
                    $"Invalid value in Non Volatile Configuration Register 3 - Value:0x{NonVolatileConfReg3:X2} - Usable bit Mask:0x{Parameters.ConfigurationRegisterMask3[0]:X2} "));
                hasErrors = true;
            }
            // Mask 4 is 0xFF, so this condition never holds for a byte value.
            if ((NonVolatileConfReg4 | Parameters.ConfigurationRegisterMask4[0]) != Parameters.ConfigurationRegisterMask4[0])
            {
                errors.Add(new DriverValidationError(200,
                    $"Invalid value in Non Volatile Configuration Register 4 - Value:0x{NonVolatileConfReg4:X2} - Usable bit Mask:0x{Parameters.ConfigurationRegisterMask4[0]:X2} "));
                hasErrors = true;
            }

            // Status Register + 4 Configuration Register
            Parameters.NonVolatileConfRegister[0][0] = StatusReg;
            // The values are copied even when errors were found. This needs the array that Init
            // allocated, so Validate run before Init would fail here.
            Parameters.NonVolatileConfRegister[0][1] = NonVolatileConfReg1;
            Parameters.NonVolatileConfRegister[0][2] = NonVolatileConfReg2;
            Parameters.NonVolatileConfRegister[0][3] = NonVolatileConfReg3;
            Parameters.NonVolatileConfRegister[0][4] = NonVolatileConfReg4;

            // True means at least one error was added to the collection.
            return hasErrors;
        }

        /// <summary>
        /// ConstructOperationQueue reads this as an integer. 1 and 3 enqueue the erase, and 2 and 3
        /// enqueue the first erase verify.
        /// </summary>
        public enum JobBceProcessMinozo
        {
            [Description("No BlankCheck or Erase enabled")]
            None = 0,
            [Description("Erase only")]
            Erase = 1,
            [Description("Blank Check only")]
            BlankCheck = 2,
            [Description("Erase and Blank Check")]
            BlankCheckErase = 3,
        }
    }
}
