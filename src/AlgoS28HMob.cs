/*
 * Describes one 1 Gbit serial NOR flash part and builds the programming steps for it. The
 * constructor fills in fixed device metadata and default values for the status register and five
 * non-volatile configuration registers. Init turns that metadata into a shared settings object
 * (Parameters) and creates the CRC-checked flash region, the power operations, three pre-region
 * operations and the erase operation, all built on the same FPGA API and settings.
 * ConstructOperationQueue orders these into a queue based on the flow type and job enums. Validate
 * checks the register values against the masks and copies them into Parameters. Because the last
 * three methods read Parameters or objects created in Init, Init has to run before any of them.
 */
using System.Collections.Generic;
using System.Linq;
using System;
using System.Collections.ObjectModel;
using AlgoApi;
using WellaVia.AlgoS28H;
using AlgoDioBase;
using AlgoDioBase.StdOperations;
using AlgoFoundation;
using DataIO.Logger;
using DataIO.Viper.DriverBase;
using DataIO.Viper.DriverInterface.Driver;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using ViperExceptions;

namespace WellaVia
{
    /// <summary>
    /// Specific class to load specific protocol and south bridge interface
    /// </summary>
    public class AlgoS28HMob : AlgoS28Hx, IDriverOperationQueue
    {
        /// <summary>
        /// Class for common nodes for the S28HxxxT algo.
        /// </summary>
        public AlgoS28HMob() : base()
        {
            // The constructor only assigns descriptive and default values; nothing talks to
            // hardware until Init builds the operations.
            Name = "Cypress S28Hx support";
            DriverFeature =
                "Status Register, Configuration Registers x5, Advanced Sector Protection Register, Password Register, PPB Access Register, "
                + "AutoBoot Register, Endurance Flex Architecture Selection Register, SSR Protection Control";
            Keywords = "Serial NOR Flash";
            AlgoTypeVersion = 1;
            Version = 2;
            AlgoFlavor = 105;
            DeviceId = 39716;
            MemorySize = "1GBit";
            Manufacturer = ManufacturerList.Infineon;
            DeviceMenuName = "S28HS01GTFPBHI03";
            DevicePackage = "BGA24";
            AdapterListString = "110143,210143";
            // With PageSize 0x200 (512), 0x40000 pages give 262,144 × 512 = 134,217,728 bytes,
            // which is 1 Gbit and matches MemorySize.
            NumUserPages = 0x40000;
            IoVoltage = VoltageLevel.OneEightZeroV;
            HasResetPin = true;
            // Init passes this six-byte ID to Parameters with a six-byte mask whose bytes are all
            // 0xFF.
            ChipId = new byte[] { 0x34, 0x5B, 0x1B, 0x0F, 0x03, 0x90 };
            PartNamesString =
                "S28HS01GTFPBHI03,"
                + "S28HS01GTFPBHV03,"
                + "S28HS01GTFPBHA03,"
                + "S28HS01GTFPBHB03,"
                + "S28HS01GTFPBHM03,"
                + "S28HS01GTGZBHI03,"
                + "S28HS01GTGZBHV03,"
                + "S28HS01GTGZBHA03,"
                + "S28HS01GTGZBHB03,"
                + "S28HS01GTGZBHM03";
            // DriverId is computed from the four values set above, so it must stay after them;
            // changing any of the four changes the id.
            DriverId = CalculateDriverId(DeviceId, Version, AlgoTypeVersion, AlgoFlavor);

            PageSize = 0x200;

            Support4ByteAddressing = true;

            // Init copies these timeouts into Parameters. EraseTimeoutMs is not set in this
            // constructor, so it keeps whatever value it already has.
            InitTimeoutMs = 3000;

            BusyTimeoutMs = 500;

            ClockSpeed = ClockFrequency.Is80000KHz;

            FootNotes =
                "Register definition:\r\n" +
                "Status Register 1 - STR1N:\r\n" +
                "  Bit      Name                                     Settings:    \r\n" +
                "  4-2      LBROT[2:0]                               See Protected Area table\r\n" +
                "\r\n" +
                "Configuration Register 1 - CFR1N:\r\n" +
                "  Bit      Name                                     Settings:    \r\n" +
                "   6       SP4KBS: Split 4kB selection              0: 4k sectors grouped together (Default),   1: 4k sectors split between high and low address\r\n" +
                "   5       TBPROT: Top or Bottom Protection         0: Top half address range (Default),        1: Bottom half address range\r\n" +
                "   4       PLPROT: Permanent Locking                0: Status/Config 1 Unprotected (Default),   1: Status/Config 1 Protected (OTP)\r\n" +
                "   2       TB4KBS: Top or Bottom Address Range      0: 4kb sector at bottom address (Default),  1: 4kb sector at top address range\r\n" +
                "   \r\n" +
                "Configuration Register 2 - CFR2N:\r\n" +
                "  Bit      Name                                     Settings:    \r\n" +
                "   7       ADRBYT: Address Byte Length              0: 3-Byte Addressing (Default),             1: 4-Byte Addressing \r\n" +
                "  3-0      MEMLAT[3:0]: Memory Read Latency         1000: 8 dummy cycles (Default), See Latency code (cycles) table\r\n" +
                "\r\n" +
                "Configuration Register 3 - CFR3N:\r\n" +
                "  Bit      Name                                     Settings:    \r\n" +
                "  7-6      VRGLAT[1:0]: Volatile Read Latency       00: 0/0/32 Latency cycles (Default), See Register Latency code (cycles) table\r\n" +
                "   5       BLKCHK: Blank Check Selection            0: Disabled during erase (Default),         1: Enabled\r\n" +
                "   4       PGMBUF: Program buffer size              0: 256 Bytes (Default),                     1: 512 Bytes\r\n" +
                "   3       UNHYSA: Uniform or Hybrid Sectors        0: Hybrid Sector Architecture (Default),    1: Uniform Sector Architecture\r\n" +
                "\r\n" +
                "Configuration Register 4 - CFR4N:\r\n" +
                "  Bit      Name                                     Settings:    \r\n" +
                "  7-5      IOIMPD[2:0]: I/O Driver Output           000: 45 Ohms, 001: 120, 010: 90, 011: 60, 100: 45, 101: 30 (Default), 110: 20, 111: 15\r\n" +
                "   4       RBSTWP: Read Burst Wrap                  0: Disabled (Default),                      1: Enabled\r\n" +
                "   3       ECC12S: ECC selection                    0: 1-bit Detection/Correction (Default),    1: 1-bit Detection/Correction & 2-bit Error Detection\r\n" +
                "   2       DPDPOR: Deep Power Down                  0: Standby Mode (Default),                  1: Deep Power Down Power Mode\r\n" +
                "  1-0      RBSTWL[1:0]: Read Burst Wrap Length      00: 8-Bytes (Default), 01: 16-Bytes, 10: 32-Bytes, 11: 64-Bytes\r\n" +
                "\r\n" +
                "Configuration Register 5 - CFR5N:\r\n" +
                "  Bit      Name                                     Settings:    \r\n" +
                "   6       Reserved                                 1: Default\r\n" +
                "   1       SDRDDR: Octal SDR/DDR Selection          0: SDR enabled (Default),                   1: DDR enabled\r\n" +
                "   0       OPI-IT: Octal Interface Selection        0: Single SPI (1S-1S-1S) (Default),         1: Octal Protocol (8S-8S-8S, 8D-8D-8D)\r\n";
            //Used for filtering pins available for connection
            PinResourceFilter = new[]
            {
                "EX1", "EX9", "EX10", "EX11&SKIP", "EX12&SKIP", "EX13", "EX14", "EX15", "EX16", "EX17", "EX18"
            };

            AlgoVersioning = new AlgoVersioning("spi_V04");
            AlgoS25HxData = new AlgoS25HxData();
            // Zero passes Validate's status check, since 0x00 | 0x1C equals the mask 0x1C.
            StatusReg = 0x00;
            NonVolatileConfReg1 = 0x00;
            // 1 << 3 is 0x08, the MEMLAT value 1000 from the footnotes. It lies inside the
            // register 2 mask 0x8F, so 0x08 | 0x8F stays 0x8F.
            NonVolatileConfReg2 = 1 << 3;
            NonVolatileConfReg3 = 0x00;
            // 0x80 | 0x20 | 0x08 gives 0xA8, which is IOIMPD 101 in bits 7-5 plus ECC12S in bit 3.
            // Register 4 uses mask 0xFF, so it passes.
            NonVolatileConfReg4 = 0x01 << 7 | 1 << 5 | 1 << 3; 
            // 0x40 sets reserved bit 6, which Validate requires, and leaves SDR/DDR and the octal
            // interface bits clear.
            NonVolatileConfReg5 = 0x01 << 6;
        }

        /// <summary>
        /// Override the Init method to perform additional initialization
        /// </summary>
        public override void Init()
        {
            // Splits the comma-separated strings from the constructor into the lists that Init
            // uses.
            AdapterIds = CreateAdapterListFromAdapterString(AdapterListString);
            PartNames = CreatePartNamesListFromPartNamesString(PartNamesString);

            // With "as", FpgaApiV04 is null when FpgaApi is a different type, and every operation
            // built below receives this value.
            FpgaApiV04 = FpgaApi as AlgoFpgaApiv04;

            var flashCrc32ReadQspiCommandParameters = new SQspiCommandParameters("Read 4 Byte Addressing",
                3, 1, 1, 1, 4, 0, 0);
            // Erase uses the read command parameters instead of a set of its own.
            var flashCrc32EraseQspiCommandParameters = flashCrc32ReadQspiCommandParameters;
            var flashCrc32ProgramQspiCommandParameters = new SQspiCommandParameters("Write 4 Byte Addressing",
                2, 1, 1, 1, 4, 0, 0,
                5, 6, 0xFFFFFFFC, 0, 0xFFFFFFBF);

            // Create AlgoSettings
            Parameters = new AlgoS28HAlgorithmSettings(this)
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
                ChipIdMask = new byte[] {0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF},
                BlankState = BlankState,

                // OTP Configurations
                OtpPageSize = 0x20,
                DieCount = 1,
                // Configuration Register Configurations
                ConfigurationRegisterMask1 = new byte[] {0x74},
                ConfigurationRegisterMask2 = new byte[] {0x8F},
                ConfigurationRegisterMask3 = new byte[] {0xF8},
                ConfigurationRegisterMask4 = new byte[] {0xFF},
                ConfigurationRegisterMask5 = new byte[] {0x43},
                StatusRegisterMask = 0x1C,

                SectorSetup = new[] {S25XSectorStructureType.BottomHybridConfiguration},
                InterfaceMode = S25XInterfaceMode.Spi,
            };
            // One row because DieCount is 1. Its six bytes hold, in order, the status register and
            // configuration registers 1 to 5, which Validate writes at indices 0 to 5. Until
            // Validate runs, every byte is zero.
            Parameters.NonVolatileConfRegister = new byte[1][];
            Parameters.NonVolatileConfRegister[0] = new byte[6]; 
            // Runs after the register array exists, because it receives this same Parameters
            // object.
            AlgoS25HxData.Init(FpgaApiV04, Parameters);

            var optionalCrcFields = new Dictionary<string, string>();
            // The size is passed as a string. 8388608 equals 0x800000.
            optionalCrcFields.Add("MaxSubRangeSize", "8388608");
            FlashCrc32 = new FlashOperationCrc32("Flash", NumUserPages, optionalCrcFields,
                FpgaApiV04, Parameters, flashCrc32ReadQspiCommandParameters, flashCrc32EraseQspiCommandParameters, flashCrc32ProgramQspiCommandParameters);


            // The program and verify steps in ConstructOperationQueue target region 0.
            MemoryRegions.Add(FlashCrc32);
            PowerUp = new PowerUpOperation(FpgaApiV04, Parameters);
            PowerDown = new PowerDownOperation(FpgaApiV04, Parameters);

            // ConstructOperationQueue reads PreRegionOperations at positions 0, 1 and 2 and labels
            // them ID check, clear status and configuration setup. These three adds must keep this
            // order to match those positions.
            PreRegionOperations.Add(new AlgoS28HxIdCheck(FpgaApiV04, Parameters, AlgoS25HxData));
            PreRegionOperations.Add(new AlgoS28HxClearStatusRegister(FpgaApiV04, Parameters));
            PreRegionOperations.Add(new AlgoS28HxConfigurationRegisterSetup(FpgaApiV04, Parameters, AlgoS25HxData));
            
            // Used by the Erase step that ConstructOperationQueue queues for BCE values 1, 3 and
            // 4.
            EraseOperation = new AlgoS25HxErase(FpgaApiV04, Parameters, AlgoS25HxData);
        }

        /// <summary>
        /// Gets device unique information such as device serial number and security register content
        /// </summary>
        /// <returns>JSON string containing any device unique information</returns>
        public override string CollectDeviceInfo()
        {
            // Reads Parameters, so Init must have run first.
            var uniqueIdHex = FpgaApi.CreateStringFromBuffer("", Parameters.UniqueId);
            var uniqueId = new { Unique_ID = uniqueIdHex };
            // An empty anonymous object serializes as {}, so the output always looks like
            // {"Device_Info":{"Unique_ID":"..."},"Security_Register":{}}.
            var securityRegister = new { };

            var deviceInfo = new { Device_Info = uniqueId, Security_Register = securityRegister };

            // Serialize the anonymous type to a JSON string
            return JsonConvert.SerializeObject(deviceInfo);
        }

        /// <inheritdoc />
        public virtual Queue<DriverOperation> ConstructOperationQueue(ExecutionFlowType type, int[] enabledRegions)
        {
            var queue = new Queue<DriverOperation>();

            // The enum is converted to int and then cast to uint. Any value other than 0 or 1
            // matches no case in the region switch below.
            var algoJobProcessEnum = (uint)Convert.ToInt32(JobProcessEnum);
            // This Algo flow sets Parameters.JobOperation as a side effect, and the operations
            // that later read Parameters see that value.
            if (type == ExecutionFlowType.Algo)
            {
                //Write operation, set to default JobOperation
                Parameters.JobOperation = JobOperation.Program;

                //Erase operation
                if (algoJobProcessEnum != 0)
                    Parameters.JobOperation = JobOperation.Verify;

                //BCE operation
                var jobBceProcessEnum = Convert.ToInt32(JobBceProcessEnum);

                // The ID check is queued first on every Algo run, before any register or erase
                // step.
                queue.Enqueue(new DriverOperation(DriverOperationType.OperationRun, PreRegionOperations[0])); // Id Check
                
                // Any nonzero JobProcessEnum switches to Verify, so in that case only the ID
                // check runs and the register setup steps are skipped.
                if (Parameters.JobOperation == JobOperation.Program)
                {
                    queue.Enqueue(new DriverOperation(DriverOperationType.OperationRun, PreRegionOperations[1])); // Clear Status Register
                    queue.Enqueue(new DriverOperation(DriverOperationType.OperationRun, PreRegionOperations[2])); // Config Register setup
                }

                //Region Enable
                if (jobBceProcessEnum == 4)
                {
                    // The RegionEnable step is queued only for BCE value 4, and it goes before the
                    // erase and blank check steps.
                    queue.Enqueue(new DriverOperation(DriverOperationType.RegionEnable, regions: enabledRegions));
                }

                // Resulting sequences by BCE value: 4 gives RegionEnable, Erase, BlankCheck; 3
                // gives Erase, BlankCheck; 1 gives Erase only; 2 gives BlankCheck only; 0 and any
                // other value add none of these steps.
                if (jobBceProcessEnum == 4 || jobBceProcessEnum == 3 || jobBceProcessEnum == 1)
                {
                    queue.Enqueue(new DriverOperation(DriverOperationType.Erase, EraseOperation));
                }

                if (jobBceProcessEnum == 4 || jobBceProcessEnum == 3 || jobBceProcessEnum == 2)
                {
                    queue.Enqueue(new DriverOperation(DriverOperationType.BlankCheck, regions: enabledRegions));
                }

                // If enabledRegions is null or lacks 0, no program or verify step is queued.
                // Unlike the ExternalApi branch, this does not throw.
                if (enabledRegions != null && enabledRegions.Contains(0))
                {
                    switch (algoJobProcessEnum)
                    {
                        // Value 0 programs region 0 and then verifies it. Value 1 already switched
                        // JobOperation to Verify above, so it only verifies.
                        case 0:
                            queue.Enqueue(new DriverOperation(DriverOperationType.Program, null,
                                new[] { 0 }));
                            queue.Enqueue(new DriverOperation(DriverOperationType.VerifyResult,
                                null, new[] { 0 }));
                            break;
                        case 1:
                            queue.Enqueue(new DriverOperation(DriverOperationType.VerifyResult, null,
                                new[] { 0 }));
                            break;
                    }
                }
            }
            else if(type == ExecutionFlowType.ExternalApi)
            {
                    //Write operation, set to default JobOperation
                    Parameters.JobOperation = JobOperation.None;


                    // The ExternalApi flow sets JobOperation to None and skips the clear status
                    // step at position 1. It still runs the ID check and then the configuration
                    // setup.
                    queue.Enqueue(new DriverOperation(DriverOperationType.OperationRun, PreRegionOperations[0])); // Id Check
                    queue.Enqueue(new DriverOperation(DriverOperationType.OperationRun, PreRegionOperations[2])); // Config Register setup

                    // Queues one ReadStatus step that covers every enabled region.
                    if (enabledRegions != null && enabledRegions.Length > 0)
                    {
                        queue.Enqueue(new DriverOperation(DriverOperationType.ReadStatus, regions:enabledRegions));
                    }
                    else
                    {
                        // A null or empty region list throws here, so the caller gets no queue at
                        // all.
                        throw new ViperException(ErrorCodes.InvalidInput, $"ConstructOperationQueue has been called without a region enabled.");
                    }
                }
            // A flow type other than Algo or ExternalApi returns an empty queue.
            return queue;
        }

        /// <inheritdoc />
        public override bool Validate(ref Collection<DriverValidationError> errors)
        {
            // The result from ValidateOperations starts hasError. The method returns true when
            // something is wrong, not when validation passes.
            var hasError = ValidateOperations(ref errors, PreRegionOperations, PreRegionOperationsSet2, PostRegionOperations, PostRegionOperationsSet2);

            // OR-ing a value with its mask leaves the mask unchanged only when the value has no
            // bits outside it. For example, 0x1C passes, but 0x02 gives 0x1E, which differs from
            // 0x1C, so it fails.
            if ((StatusReg | Parameters.StatusRegisterMask) != Parameters.StatusRegisterMask)
            {
                errors.Add(new DriverValidationError((int)ErrorGroup.DriverApi, $"Invalid value in Status Register - Value:0x{StatusReg:X2} - Usable bit Mask:0x{Parameters.StatusRegisterMask:X2} "));
                hasError = true;
            }

            if ((NonVolatileConfReg1 | Parameters.ConfigurationRegisterMask1[0]) != Parameters.ConfigurationRegisterMask1[0])
            {
                errors.Add(new DriverValidationError((int)ErrorGroup.DriverApi, $"Invalid value in Non Volatile Configuration Register 1 - Value:0x{NonVolatileConfReg1:X2} - Usable bit Mask:0x{Parameters.ConfigurationRegisterMask1[0]:X2} "));
                hasError = true;
            }

            // The same mask rule applies to registers 1 to 5, and each failure adds its own error.
            // For example, register 2 = 0x10 gives 0x9F against mask 0x8F, so it fails.
            if ((NonVolatileConfReg2 | Parameters.ConfigurationRegisterMask2[0]) != Parameters.ConfigurationRegisterMask2[0])
            {
                errors.Add(new DriverValidationError((int)ErrorGroup.DriverApi, $"Invalid value in Non Volatile Configuration Register 2 - Value:0x{NonVolatileConfReg2:X2} - Usable bit Mask:0x{Parameters.ConfigurationRegisterMask2[0]:X2} "));
                hasError = true;
            }

            if ((NonVolatileConfReg3 | Parameters.ConfigurationRegisterMask3[0]) != Parameters.ConfigurationRegisterMask3[0])
            {
                errors.Add(new DriverValidationError((int)ErrorGroup.DriverApi, $"Invalid value in Non Volatile Configuration Register 3 - Value:0x{NonVolatileConfReg3:X2} - Usable bit Mask:0x{Parameters.ConfigurationRegisterMask3[0]:X2} "));
                hasError = true;
            }

            // With mask 0xFF, any value from 0 to 255 passes this check.
            if ((NonVolatileConfReg4 | Parameters.ConfigurationRegisterMask4[0]) != Parameters.ConfigurationRegisterMask4[0])
            {
                errors.Add(new DriverValidationError((int)ErrorGroup.DriverApi, $"Invalid value in Non Volatile Configuration Register 4 - Value:0x{NonVolatileConfReg4:X2} - Usable bit Mask:0x{Parameters.ConfigurationRegisterMask4[0]:X2} "));
                hasError = true;
            }

            if ((NonVolatileConfReg5 | Parameters.ConfigurationRegisterMask5[0]) != Parameters.ConfigurationRegisterMask5[0])
            {
                errors.Add(new DriverValidationError((int)ErrorGroup.DriverApi, $"Invalid value in Non Volatile Configuration Register 5 - Value:0x{NonVolatileConfReg5:X2} - Usable bit Mask:0x{Parameters.ConfigurationRegisterMask5[0]:X2} "));
                hasError = true;
            }

            // Bits 1-0 equal to 2 means SDR/DDR is set while the octal interface bit is clear. For
            // example, 0x42 fails here, while 0x43 and 0x41 pass.
            if ((NonVolatileConfReg5 & 3) == 2)
            {
                errors.Add(new DriverValidationError((int)ErrorGroup.DriverApi, $"Invalid value in Non Volatile Configuration Register 5 - Value:0x{NonVolatileConfReg5:X2} - OPI DDR can not be enabled on its own. "));
                hasError = true;
            }
            
            // 64 is bit 6 (0x40). A value such as 0x03 passes the 0x43 mask check but fails here.
            if ((NonVolatileConfReg5 & 64) != 64)
            {
                errors.Add(new DriverValidationError((int)ErrorGroup.DriverApi, $"Invalid value in Non Volatile Configuration Register 5 - Value:0x{NonVolatileConfReg5:X2} - Reserved Bit 6 must be 1. "));
                hasError = true;
            }

            // The registers are copied whether or not errors were found. This writes into the
            // array that Init allocates, so calling Validate before Init fails at this point.
            Parameters.NonVolatileConfRegister[0][0] = StatusReg;
            Parameters.NonVolatileConfRegister[0][1] = NonVolatileConfReg1;
            Parameters.NonVolatileConfRegister[0][2] = NonVolatileConfReg2;
            Parameters.NonVolatileConfRegister[0][3] = NonVolatileConfReg3;
            Parameters.NonVolatileConfRegister[0][4] = NonVolatileConfReg4;
            Parameters.NonVolatileConfRegister[0][5] = NonVolatileConfReg5;

            // True means at least one operation or register check reported a problem.
            return hasError;
        }
    }
}
