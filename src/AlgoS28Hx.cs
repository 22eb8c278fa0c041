/*
 * Defines the driver for one 256 Mbit, 1.8 V serial NOR flash part with a 512-byte page, on top of
 * the AlgoS25Hx base. The constructor sets the part's identity, its timing and its register
 * defaults, and builds the long register help text shown to users. Init must run before anything
 * else: it creates the shared Parameters object, the Flash and Secure Silicon memory regions, and
 * the ordered lists of pre-region and post-region operations, all of which share Parameters.
 * ConstructOperationQueue then picks entries from those lists by position, according to the job
 * and blank-check/erase modes. Validate checks the user's register values against the bit masks
 * and copies them into Parameters for the operations to use.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using AlgoApi;
using WellaVia.AlgoS28H;
using AlgoDioBase.StdOperations;
using AlgoFoundation;
using DataIO.Viper.DriverInterface.Driver;
using String = System.String;

namespace WellaVia
{
    /// <summary>
    /// Device driver class; it meets IDriverOperationQueue through ConstructOperationQueue and
    /// takes the rest of its algorithm behaviour from AlgoS25Hx.
    /// </summary>
    public class AlgoS28Hx : AlgoS25Hx, IDriverOperationQueue
    {
        /// <summary>
        /// Opcodes of the register and PPB commands, and the sector counts of the PPB layouts.
        /// </summary>
        public const byte READ_ANY_REGISTER4 = 0x65, ERASE_PPB = 0xE4, READ_PPB_BITS = 0xE2;
        /// <summary>
        /// Each layout's second count is the first plus 32 (512/544, 256/288), the same +32 the
        /// footnote adds for non-uniform (hybrid) sector layouts.
        /// </summary>
        public const uint Ext512_SectorCount = 512, Ext544_SectorCount = 544, Hilo256_SectorCount = 256, Hilo288_SectorCount = 288;

        /// <summary>
        /// Fills in every descriptive and electrical property, then builds FootNotes, the pin
        /// filter and the register defaults. Model81 is assigned before the text and defaults that
        /// branch on it, so that setting steers them.
        /// </summary>
        public AlgoS28Hx()
        {
            Name = @"Cypress S28Hx support";
            DriverFeature =
                @"Status Register, Configuration Registers x5, Advanced Sector Protection Register, Password Register, PPB Access Register, AutoBoot Register, Endurance Flex Architecture Selection Register, SSR Protection Control";
            Keywords = @"Serial NOR Flash";

            // These three values, together with DeviceId, feed CalculateDriverId below, so
            // changing any of them changes DriverId.
            AlgoTypeVersion = 1;
            Version = 2;
            AlgoFlavor = 0;

            DeviceId = 67629;
            MemorySize = @"256MBit";
            Manufacturer = ManufacturerList.Infineon;
            DeviceMenuName = @"S28HS256TGZBHI81";
             DevicePackage = @"BGA24";
            
            // Comma-separated; Init turns this into AdapterIds with
            // CreateAdapterListFromAdapterString.
            AdapterListString = @"110122,210122,310122";
            // 65536 pages × 512 bytes (PageSize below) = 33,554,432 bytes = 32 MiB, which is the
            // 256 Mbit given in MemorySize.
            NumUserPages = 65536;
            IoVoltage = VoltageLevel.Voltage180;
            HasResetPin = true;
            // Init copies this into Parameters.ChipId and pairs it with a six-byte mask of all
            // 0xFF, one mask byte for each of the six ID bytes here.
            ChipId = new byte[] { 0x34, 0x5B, 0x19, 0x0F, 0x07, 0x90 };
            // Comma-separated; Init turns it into PartNames with
            // CreatePartNamesListFromPartNamesString.
            PartNamesString = "S28HS256TGZBHB81,S28HS256TGZBHM81";
            // Read only inside this constructor, by the footnote branches and by the CFR1/CFR4
            // defaults. Setting it after construction does not rebuild either of them.
            Model81 = true;

            // Do not modify any lines below
            DriverId = CalculateDriverId(DeviceId, Version, AlgoTypeVersion, AlgoFlavor);
            // PageSize, the addressing flag, the timeouts and the clock speed are all copied into
            // Parameters in Init. Changing them after Init has no effect on operations that were
            // already built.
            PageSize = 512;
            Support4ByteAddressing = true;
            InitTimeoutMs = 3000;
            BusyTimeoutMs = 500;
            ClockSpeed = ClockFrequency.Clock75Mhz;

            // FootNotes is built in stages. The parts that differ by Model81 are appended in
            // between the fixed blocks, so the line order of the finished help text depends on the
            // order of these appends.
            FootNotes = string.Format("" +
                "Register definition:" + Environment.NewLine +
                "Status Register 1 - STR1N:" + Environment.NewLine +
                "  Bit      Name                                     Settings:    " + Environment.NewLine +
                "  4-2      LBROT[2:0]                               See Protected Area table" + Environment.NewLine +
                Environment.NewLine +
                "Configuration Register 1 - CFR1N:" + Environment.NewLine +
                "  Bit      Name                                     Settings:");

            // With Model81 the split-4kB setting (SP4KBS = 1) is labelled the default. This
            // matches bit 6 being set in the CFR1 default 0x40 assigned at the end of the
            // constructor.
            if (Model81)
            {
                FootNotes += Environment.NewLine +
                    "   6       SP4KBS: Split 4kB selection              0: 4k sectors grouped together,   1: 4k sectors split between high and low address (Default)";
            }
            else
            {
                FootNotes += Environment.NewLine +
                    "   6       SP4KBS: Split 4kB selection              0: 4k sectors grouped together (Default),   1: 4k sectors split between high and low address";
            }

            FootNotes += Environment.NewLine +
                "   5       TBPROT: Top or Bottom Protection         0: Top half address range (Default),        1: Bottom half address range" + Environment.NewLine +
                "   4       PLPROT: Permanent Locking                0: Status/Config 1 Unprotected (Default),   1: Status/Config 1 Protected (OTP)" + Environment.NewLine +
                "   2       TB4KBS: Top or Bottom Address Range      0: 4kb sector at bottom address (Default),  1: 4kb sector at top address range" + Environment.NewLine +
                "   " + Environment.NewLine +
                "Configuration Register 2 - CFR2N:" + Environment.NewLine +
                "  Bit      Name                                     Settings:    " + Environment.NewLine +
                "   7       ADRBYT: Address Byte Length              0: 3-Byte Addressing (Default),             1: 4-Byte Addressing " + Environment.NewLine +
                "  3-0      MEMLAT[3:0]: Memory Read Latency         1000: 8 dummy cycles (Default), See Latency code (cycles) table" + Environment.NewLine +
                Environment.NewLine +
                "Configuration Register 3 - CFR3N:" + Environment.NewLine +
                "  Bit      Name                                     Settings:    " + Environment.NewLine +
                "  7-6      VRGLAT[1:0]: Volatile Read Latency       00: 0/0/32 Latency cycles (Default), See Register Latency code (cycles) table" + Environment.NewLine +
                "   5       BLKCHK: Blank Check Selection            0: Disabled during erase (Default),         1: Enabled" + Environment.NewLine +
                "   4       PGMBUF: Program buffer size              0: 256 Bytes (Default),                     1: 512 Bytes" + Environment.NewLine +
                "   3       UNHYSA: Uniform or Hybrid Sectors        0: Hybrid Sector Architecture (Default),    1: Uniform Sector Architecture" + Environment.NewLine +
                Environment.NewLine +
                "Configuration Register 4 - CFR4N:" + Environment.NewLine +
                "  Bit      Name                                     Settings:    " + Environment.NewLine +
                "  7-5      IOIMPD[2:0]: I/O Driver Output           000: 45 Ohms, 001: 120, 010: 90, 011: 60, 100: 45, 101: 30 (Default), 110: 20, 111: 15" + Environment.NewLine +
                "   4       RBSTWP: Read Burst Wrap                  0: Disabled (Default),                      1: Enabled";

            // With Model81, ECC12S = 0 is labelled the default. This matches the CFR4 default
            // 0xA0, which has bit 3 clear; the other branch's 0xA8 has bit 3 set.
            if (Model81)
            {
                FootNotes += Environment.NewLine +
                    "   3       ECC12S: ECC selection                    0: 1-bit Detection/Correction (Default),    1: 1-bit Detection/Correction & 2-bit Error Detection";
            }
            else
            {
                FootNotes += Environment.NewLine +
                    "   3       ECC12S: ECC selection                    0: 1-bit Detection/Correction,              1: 1-bit Detection/Correction & 2-bit Error Detection (Default)";
            }

            FootNotes += Environment.NewLine +
                "   2       DPDPOR: Deep Power Down                  0: Standby Mode (Default),                  1: Deep Power Down Power Mode" + Environment.NewLine +
                "  1-0      RBSTWL[1:0]: Read Burst Wrap Length      00: 8-Bytes (Default), 01: 16-Bytes, 10: 32-Bytes, 11: 64-Bytes" + Environment.NewLine +
                Environment.NewLine +
                "Configuration Register 5 - CFR5N:" + Environment.NewLine +
                "  Bit      Name                                     Settings:    " + Environment.NewLine +
                "   6       Reserved                                 1: Default" + Environment.NewLine +
                "   1       SDRDDR: Octal SDR/DDR Selection          0: SDR enabled (Default),                   1: DDR enabled" + Environment.NewLine +
                "   0       OPI-IT: Octal Interface Selection        0: Single SPI (1S-1S-1S) (Default),         1: Octal Protocol (8S-8S-8S, 8D-8D-8D)" + Environment.NewLine +
                Environment.NewLine +
                "Advanced Sector Protection Register - ASPO:" + Environment.NewLine +
                "  Bit      Name                                     Settings:    " + Environment.NewLine +
                "   5       ASPRDP: Read Password Protection Select  1: Disabled (Default),                      0: Enabled (OTP)" + Environment.NewLine +
                "   4       ASPDYB: DYB Protection at Power-Up       1: Disabled (Default),                      0: Enabled (OTP)" + Environment.NewLine +
                "   3       ASPPPB: PPB for Sectors Program Select   1: PPB Erase is Enabled (Default)           0: PPB Erase is Disabled (OTP)" + Environment.NewLine +
                "   2       ASPPWD: Password Protection Select       1: Disabled (Default),                      0: Enabled (OTP)" + Environment.NewLine +
                "   1       ASPPER: Persistent Protection Select     1: Disabled (Default),                      0: Enabled (OTP)" + Environment.NewLine +
                "   0       ASPPRM: Permanent Protection Select      1: Disabled (Default),                      0: Enabled (OTP)" + Environment.NewLine +
                Environment.NewLine +
                "Password Register - PWDO:" + Environment.NewLine +
                "  Bit      Name                                     Settings:   " + Environment.NewLine +
                "  64-0     PWDO[63:0]: Password                     64-bit Password (OTP)" + Environment.NewLine +
                Environment.NewLine +
                "ASP PPB Access Register - PPAV:" + Environment.NewLine +
                "  Bit      Name                                     Settings:   " + Environment.NewLine +
                "  7-0      PPBACS[7:0]: Sector Based PPB Protect    FF: Unprotected Sector (Default)            00: Protected Sector" + Environment.NewLine +
                Environment.NewLine +
                "AutoBoot Register - ATBN:" + Environment.NewLine +
                "  Bit      Name                                     Settings:  " + Environment.NewLine +
                "  32-9     STADR[22:0]: Start Addr to Read          000h: Default                               XXXh: Address Bits" + Environment.NewLine +
                "  8-1      STDLY[7:0]: Read Start Delay             00h: Default                                XXh: Address Bits" + Environment.NewLine +
                "   0       ATBTEN: AutoBoot Feature Selection       0: Disabled (Default)                       1: Enabled" + Environment.NewLine +
                Environment.NewLine +
                "Endurance Flex Architecture Selection Register - EFXx - Pointers 1-4:" + Environment.NewLine +
                "  Bit      Name                                     Settings:  " + Environment.NewLine +
                "  10-2     EPTADx[8:0]: Pointer Addr Select         1FFh: Default                               XXXh: Address of beginning sector (OTP)" + Environment.NewLine +
                "   1       ERGNTx: Pointer based Region Type        1: High Endurance Sectors (Default)         0: Long Retention Sectors (OTP)" + Environment.NewLine +
                "   0       EPTEBx: Pointer Enable# Select           1: Disabled (Default)                       0: Enabled (OTP)" + Environment.NewLine +
                Environment.NewLine +
                "Endurance Flex Architecture Selection Register - EFXx - Pointer 0:" + Environment.NewLine +
                "  Bit      Name                                     Settings:  " + Environment.NewLine +
                "   1       GBLSEL: All Sectors Based Region Type    1: High Endurance Sectors (Default)         0: Long Retention Sectors (OTP)" + Environment.NewLine +
                "   0       WRLVEN: Wear Leveling Enable Select      1: Enabled (Default)                        0: Disabled (OTP)" + Environment.NewLine;

            FootNotes += "" +
                Environment.NewLine +
                "Secure Silicon Region Locking Bits:" + Environment.NewLine +
                "  Bit      Name                                     Settings:  " + Environment.NewLine +
                "  7-0      Region Locking Bits (0x10)               1: Unprotected                              0: Permanent Protected Secure Region (OTP)" + Environment.NewLine +
                " 15-8      Region Locking Bits (0x11)               1: Unprotected                              0: Permanent Protected Secure Region (OTP)" + Environment.NewLine +
                " 23-16     Region Locking Bits (0x12)               1: Unprotected                              0: Permanent Protected Secure Region (OTP)" + Environment.NewLine +
                " 31-24     Region Locking Bits (0x13)               1: Unprotected                              0: Permanent Protected Secure Region (OTP)" + Environment.NewLine;

            // Sector counts for the PPB help text, chosen from NumUserPages. Each branch gives 256
            // KiB uniform sectors (for example 131072 × 512 / 256 = 262,144 bytes) plus 32 extra
            // in the hybrid layout. Here NumUserPages is 65536, so the else branch applies: 128
            // sectors, or 160 when the sectors are not uniform.
            ulong numUsableSectors, numSectorsFiner;
            // The hybrid parts have both uniform sectors and
            // other modes that divide either the bottom or top region into smaller sectors.
            // Thus the number of sectors is not obvious
            if (NumUserPages == 262144)
            {
                numUsableSectors = 512;
                numSectorsFiner = 512 + 32;
            }
            else if (NumUserPages == 131072)
            {
                numUsableSectors = 256;
                numSectorsFiner = 256 + 32;
            }
            else
            {
                numUsableSectors = 128;
                numSectorsFiner = 128 + 32;
            }

                // The counts above are placed into the text as "indexed 0 - (n - 1)". For this
                // part that gives 0 - 127 and 0 - 159.
                FootNotes += "" +
                Environment.NewLine +
                Environment.NewLine +
                "Additional Notes:" +
                Environment.NewLine +
                Environment.NewLine +
                "    Secure Silicon Region (OTP)" +
                Environment.NewLine +
                Environment.NewLine +
                "    Strongly Recommended to offset data file in Secure Silicon Region by 0x20 and only program from 0x20-0x3FF (992 bytes)" +
                Environment.NewLine +
                "    First 16 Bytes (Region 0) has manufactured programmed random number, next 4 bytes are User Configurable for region locking bits, " +
                Environment.NewLine +
                "        remaining 12 bytes in region are reserved. 0x40h to 0x3FFh are available for user programming" +
                Environment.NewLine +
                Environment.NewLine +
                "    Region Locking Bits: 1 bit per secure region (32 bits in total) to permanently protect once set to 0. Bit 0 in Region Locking Bits (0x10) corresponds to Region 0," +
                Environment.NewLine +
                "        Bit 7 in Region Locking Bits (0x13) corresponds to Region 31." +
                Environment.NewLine +
                Environment.NewLine +
                Environment.NewLine +
                Environment.NewLine +
                "    Security Protection" +
                Environment.NewLine +
                "        Read + Password Protection              Protects Read/Program/Erase to Memory Array, ASP Register, PPB Bits, Status & Configuration Register," +
                Environment.NewLine +
                "                                                    but Unprotected Read Sector based on TBPROT" +
                Environment.NewLine +
                "        Password Protection:                    Protects Program/Erase to Memory Array, ASP Register, PPB Bits" +
                Environment.NewLine +
                "        Persistent Protection:                  Protects ASP Register, PPB Bits, Password Register, Configuration Register 1, Configuration Register 3 (Bit 3)" +
                Environment.NewLine +
                "        Permanent Protection:                   Protects ASP Register, PPB Bits" +
                Environment.NewLine +
                "        PPB for all Sectors Programmability:    Disables Erasing PPB Bits" +
                Environment.NewLine +
                "        DYB for all Sectors at Power-Up:        Locks DYB at Power-Up" +
                Environment.NewLine +
                Environment.NewLine +
                "    " +
                Environment.NewLine +
                "    General ASP Guidelines" +
                Environment.NewLine +
                "    " +
                Environment.NewLine +
                "    Persistent protection (ASPPER) and password protection (ASPPWD) are mutually exclusive - only one option can be programmed" +
                Environment.NewLine +
                "    Read password protection (ASPRDP) if desired, must be programmed at the same time as password protection (ASPPWD)" +
                Environment.NewLine +
                "    Once the password is programmed and verified, the password protection scheme (ASPPWD) must be programmed (to 0) to prevent reading the password" +
                Environment.NewLine +
                "    When device is in ASPPWD, Unable to read Password, thus unable to verify Password." +
                Environment.NewLine +
                "    Programming memory spaces or writing registers is not allowed when Read Password Protection Mode is active." +
                Environment.NewLine +
                Environment.NewLine +
                "    " +
                Environment.NewLine +
                "    " +
                Environment.NewLine +
                "    ASP PPB Access Register" +
                Environment.NewLine +
                Environment.NewLine +
                "    PPB Bits will default to 0xFF. Setting a sector to 0x00 will protect the data in that sector from modification." +
                Environment.NewLine+
                "    This device has " + numUsableSectors + " sectors, indexed 0 - " + (numUsableSectors - 1) +
                Environment.NewLine+
                "    If the device is set up to not have uniform sectors, it has " + numSectorsFiner + " sectors, indexed 0 - " + (numSectorsFiner - 1)+
                Environment.NewLine +
                Environment.NewLine +
                "    To set a PPB, enter its index" +
                Environment.NewLine +
                "    Example: To set Sector at index 13, enter 13" +
                Environment.NewLine +
                Environment.NewLine +
                "    To set a range, separate the low and high register indexes with a hyphen" +
                Environment.NewLine +
                "    Example: To set Sectors at indexes 3 - 17, enter 3-17" +
                Environment.NewLine +
                Environment.NewLine +
                "    To specify multiple indexes or ranges, separate the indexes or ranges with a comma" +
                Environment.NewLine +
                "    Example: To set Sectors at indexes 13, 22-27, 31-40 and 47, enter 13,22-27,31-40,47";
            PinResourceFilter = new[]
            {
                // LEFT SIDE
                "EX1",              // Do not allow clock passthrough
                "EX9",
                "EX10",
                "EX11&SKIP",         // Cannot control RESET# pin for this package
                "EX12&SKIP",         // Do not allow DPD passthrough
                // RIGHT SIDE
                "EX13",
                "EX14",
                "EX15",
                "EX16",
                "EX17",
                "EX18"              // Do not allow CS# passthrough
            };
            // Versioning label for the algorithm; Init later casts FpgaApi to AlgoFpgaApiv04,
            // which is the same v04 generation.
            AlgoVersioning = new AlgoFoundation.AlgoVersioning("spi_V04");

            // Shared data object. It is created here but only initialized in Init with FpgaApiV04
            // and Parameters. The ID check, the configuration register setup and the erase
            // operation each receive this same instance.
            AlgoS25HxData = new AlgoS25HxData();
            
            // Defaults for the user-editable status and configuration registers. Validate checks
            // each one against its mask in Parameters and then copies them into
            // Parameters.NonVolatileConfRegister.
            StatusReg = 0;
            // With Model81 this sets only bit 6 (SP4KBS). 0x40 | mask 0x74 = 0x74, so the default
            // passes the CFR1 check in Validate.
            NonVolatileConfReg1 = Model81? (byte) 0x40 : (byte) 0;
            // 0x08 puts MEMLAT[3:0] at 1000, the "8 dummy cycles" default shown in the footnotes,
            // and lies inside the CFR2 mask 0x8F.
            NonVolatileConfReg2 = 0x08;
            NonVolatileConfReg3 = 0x00;
            // Both choices set bits 7 and 5 (IOIMPD = 101, the listed 30 Ohm default). 0xA8 also
            // sets bit 3 (ECC12S).
            NonVolatileConfReg4 = Model81 ? (byte) 0xa0 : (byte) 0xa8;
            // 0x40 sets only the reserved bit 6. Validate rejects any CFR5 value that lacks this
            // bit.
            NonVolatileConfReg5 = 0x40;
        }

        /// <summary>
        /// Returns NonvolatileConfReg5
        /// </summary>
        [Configurable("Nonvolatile Configuration Register 5 (Bit: 7-0)",
            ConfigurationAccess.EngineeringSetting, "See Notes for more info... ",
            ConfigurationPresentation.Hexadecimal)]
        public byte NonVolatileConfReg5 { get; set; }

        /// <summary>
        /// Settings object shared with every region and operation that Init creates. It stays null
        /// until Init runs, so Validate and ConstructOperationQueue both depend on Init having been
        /// called first.
        /// </summary>
        public AlgoS28H.AlgoS28HAlgorithmSettings Parameters { get; set; }


        /// <summary>
        /// Password and the OTP protection flags below are configuration settings that no code in
        /// this class reads. Init hands this whole instance to the AlgoS28HAlgorithmSettings
        /// constructor.
        /// </summary>
        [Configurable("Device Password",
            ConfigurationAccess.EngineeringSettingOtp)]
        public byte[] Password { get; set; }

        [Configurable("Read Password Based Protection Selection - Enable (OTP)",
            ConfigurationAccess.EngineeringSettingOtp)]
        public bool RdpEnabled { get; set; }

        [Configurable(
            "Dynamic Protection for All Sectors at Power-Up Selection - Enable (OTP)",
            ConfigurationAccess.EngineeringSettingOtp)]
        public bool DybEnabled { get; set; }

        [Configurable(
            "Permanent protection bits for All Sectors Programmability Selection - Enable (OTP)",
            ConfigurationAccess.EngineeringSettingOtp)]
        public bool PpbEnabled { get; set; }


        [Configurable("Password Based Protection Selection - Enable (OTP)",
            ConfigurationAccess.EngineeringSettingOtp)]
        public bool PwdEnabled { get; set; }

        [Configurable("Persistent Protection Selection - Enable (OTP)",
            ConfigurationAccess.EngineeringSettingOtp)]
        public bool PerEnabled { get; set; }

        [Configurable("Permanent Protection Selection - Enable (OTP)",
            ConfigurationAccess.EngineeringSettingOtp)]
        public bool PrmEnabled { get; set; }

        /// <summary>
        /// Pointer 0 has only bits [1:0] (GBLSEL, WRLVEN in the footnotes), so it needs a single
        /// byte.
        /// </summary>
        [Configurable("Endurance Flex Architecture Selection 0 [1:0] (OTP)",
            ConfigurationAccess.EngineeringSettingOtp)]
        public byte EnduranceFlexArchitectReg0Lower { get; set; }

        /// <summary>
        /// Pointers 1-4 each carry an 11-bit field (bits 10-0 in the footnotes). It is split into a
        /// Lower byte for [7:0] and an Upper byte for [10:8].
        /// </summary>
        [Configurable("Endurance Flex Architecture Selection 1 [7:0] (OTP)",
            ConfigurationAccess.EngineeringSettingOtp)]
        public byte EnduranceFlexArchitectReg1Lower { get; set; }

        [Configurable("Endurance Flex Architecture Selection 1 [10:8] (OTP)",
            ConfigurationAccess.EngineeringSettingOtp)]
        public byte EnduranceFlexArchitectReg1Upper { get; set; }

        [Configurable("Endurance Flex Architecture Selection 2 [7:0] (OTP)",
            ConfigurationAccess.EngineeringSettingOtp)]
        public byte EnduranceFlexArchitectReg2Lower { get; set; }

        [Configurable("Endurance Flex Architecture Selection 2 [10:8] (OTP)",
            ConfigurationAccess.EngineeringSettingOtp)]
        public byte EnduranceFlexArchitectReg2Upper { get; set; }

        [Configurable("Endurance Flex Architecture Selection 3 [7:0] (OTP)",
            ConfigurationAccess.EngineeringSettingOtp)]
        public byte EnduranceFlexArchitectReg3Lower { get; set; }

        [Configurable("Endurance Flex Architecture Selection 3 [10:8] (OTP)",
            ConfigurationAccess.EngineeringSettingOtp)]
        public byte EnduranceFlexArchitectReg3Upper { get; set; }

        [Configurable("Endurance Flex Architecture Selection 4 [7:0] (OTP)",
            ConfigurationAccess.EngineeringSettingOtp)]
        public byte EnduranceFlexArchitectReg4Lower { get; set; }

        [Configurable("Endurance Flex Architecture Selection 4 [10:8] (OTP)",
            ConfigurationAccess.EngineeringSettingOtp)]
        public byte EnduranceFlexArchitectReg4Upper { get; set; }

        public bool Model81 { get; set; }

        #region IAlgorithm
        /// <summary>
        /// Builds all runtime objects. The order of the PreRegionOperations.Add calls is part of
        /// the contract, because ConstructOperationQueue picks those operations by index rather
        /// than by type.
        /// </summary>
        public override void Init()
        {
            AdapterIds = CreateAdapterListFromAdapterString(AdapterListString);
            PartNames = CreatePartNamesListFromPartNamesString(PartNamesString);
            // An 'as' cast, so FpgaApiV04 becomes null if FpgaApi is some other type. Every region
            // and operation below receives FpgaApiV04.
            FpgaApiV04 = FpgaApi as AlgoFpgaApiv04;
            // Command descriptor for reading. The same instance is passed twice to the Flash CRC
            // region, alongside the program descriptor below.
            SQspiCommandParameters readData4Addr = new SQspiCommandParameters(
                @"Read 4 Byte Addressing",
                0x03,
                1,
                1,
                1,
                4, 0, 0);
            SQspiCommandParameters programPage4Addr = new SQspiCommandParameters(
                @"Write 4 Byte Addressing",
                0x02,
                1,
                1,
                1,
                4, 0, 0, 5, 6, 0xFFFFFFFC, 0, 0xFFFFFFBF);
            // The object initializer copies the current property values. Parameters therefore
            // holds a snapshot from this moment, apart from fields that are set later, such as
            // NonVolatileConfRegister in Validate and JobOperation in ConstructOperationQueue.
            Parameters = new AlgoS28H.AlgoS28HAlgorithmSettings(this)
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
                OtpPageSize = 0x20,
                DieCount = 1,
                ConfigurationRegisterMask1 = new byte[] {0b01110100},
                ConfigurationRegisterMask2 = new byte[] {0b10001111},
                ConfigurationRegisterMask3 = new byte[] {0b11111000},
                ConfigurationRegisterMask4 = new byte[] {0b11111111},
                ConfigurationRegisterMask5 = new byte[] {0b01000011},
                StatusRegisterMask = 0b00011100,
                SectorSetup = new S25XSectorStructureType[] {S25XSectorStructureType.BottomHybridConfiguration},
                InterfaceMode = S25XInterfaceMode.Spi

            };
            // One die (DieCount = 1) and six bytes: index 0 is the status register and 1-5 are
            // CFR1-CFR5. The bytes stay zero until Validate fills them.
            Parameters.NonVolatileConfRegister = new byte[1][];
            //6 cfg registers
            Parameters.NonVolatileConfRegister[0] = new byte[6];
            


            // Initialize data object for storing FPGA register settings of algorithm
            AlgoS25HxData.Init(FpgaApiV04, Parameters);

            // Create memory regions & set erase and program options
            // FlashCrc32 region
            var flashIndependentOperationArguments = new Dictionary<string, string>
            {
                {"MaxSubRangeSize", "8388608"} // AE5-3373, AE5-3408
            };

            // The Flash region is added to MemoryRegions first and the Secure Silicon Region
            // second. ConstructOperationQueue queues program and verify for region numbers 0 and 1
            // separately.
            FlashCrc32 = new FlashOperationCrc32("Flash", NumUserPages, flashIndependentOperationArguments, FpgaApiV04,
                                                                Parameters, readData4Addr, readData4Addr, programPage4Addr);
            MemoryRegions.Add(FlashCrc32);

            var otpMemOptions = new Dictionary<string, string>
            {
                {"IsDataAlgoBound", "true"} // AE5-3367
            };
        
            // The OTP region receives its own options dictionary instead of the MaxSubRangeSize
            // option used for Flash.
            OtpRegion =
                new AlgoS25HxSsr("Secure Silicon Region", otpMemOptions, FpgaApiV04, Parameters);
            MemoryRegions.Add(OtpRegion);

            // Power Up and Down chips operation
            PowerUp = new PowerUpOperation(FpgaApiV04, Parameters);
            PowerDown = new PowerDownOperation(FpgaApiV04, Parameters);

            // Process inside and outside of region operations

            // Pre Region
            PreRegionOperations.Add(new AlgoS28HxIdCheck(FpgaApiV04, Parameters, AlgoS25HxData));
            // PreRegionOperations is positional. 0 is the ID check above, 1 password unlock, 2 OTP
            // bit check, 3 region lock bit check, 4 ASP register check, 5 PPB erase, 6 DYB check,
            // 7 clear status, 8 configuration register setup, 9 clear AutoBoot. Inserting or
            // reordering entries shifts the indexes that ConstructOperationQueue uses.
            PreRegionOperations.Add(new AlgoS28HxPasswordUnlock(FpgaApiV04, Parameters));
            PreRegionOperations.Add(new AlgoS28HxCheckOtpBits(FpgaApiV04, Parameters));
            PreRegionOperations.Add(new AlgoS25HxCheckRegionLockBitsSsr(FpgaApiV04,
                                                                                   Parameters));
            PreRegionOperations.Add(new AlgoS28HxCheckAdvancedSectorProtectionRegister(FpgaApiV04,
                                                                                        Parameters));
            PreRegionOperations.Add(new AlgoS28HxErasePpb(FpgaApiV04, Parameters));
            PreRegionOperations.Add(new AlgoS28HxCheckDybProtection(FpgaApiV04, Parameters));
            PreRegionOperations.Add(new AlgoS28HxClearStatusRegister(FpgaApiV04, Parameters));
            
            // Index 8. Besides the program flow, this is the only pre-region operation other than
            // the ID check that is queued in the ValidateOnly flow.
            PreRegionOperations.Add(new AlgoS28HxConfigurationRegisterSetup(FpgaApiV04,
                                                                             Parameters, AlgoS25HxData));
            PreRegionOperations.Add(new AlgoS28HxClearAutoBoot(FpgaApiV04, Parameters));

            // Post Region
            PostRegionOperations.Add(new AlgoS28HxEnduranceFlexArchitectureRegister(
                                                FpgaApiV04, Parameters));
            // Post-region operations are queued in exactly this list order, so this order is also
            // the order of the register writes after the regions are processed.
            PostRegionOperations.Add(new AlgoS28HxStatusRegister(FpgaApiV04, Parameters));
            PostRegionOperations.Add(new AlgoS28HxConfigurationRegisterOtpBit(FpgaApiV04, Parameters));
            PostRegionOperations.Add(new AlgoS28HxPpbBits(FpgaApiV04, Parameters));
            PostRegionOperations.Add(new AlgoS28HxAutoBootRegister(FpgaApiV04,
                                                                            Parameters, 1));
            PostRegionOperations.Add(new AlgoS28HxPasswordRegister(FpgaApiV04, Parameters));
            PostRegionOperations.Add(new AlgoS28HxAdvancedSectorProtectionRegister(
                                                    FpgaApiV04, Parameters));
            PostRegionOperations.Add(new AlgoS25HxRegionLockBitsSsr(FpgaApiV04,
                                                                     Parameters));

            // Erase operation
            EraseOperation = new AlgoS25HxErase(FpgaApiV04, Parameters,AlgoS25HxData);
        }

        // Exported methods
        public override string CollectDeviceInfo()
        {
            // Anonymous object with a UniqueId.Data string built from Parameters.UniqueId and an
            // empty ProductInfo. ProductInfo therefore serializes as an empty JSON object.
            var deviceInfo = new
            {
                UniqueId = new
                {
                    Data = FpgaApi.CreateStringFromBuffer("", Parameters.UniqueId)
                },
                ProductInfo = new
                {
                }
            };

            // Newtonsoft.Json's default settings give a compact JSON string such as
            // {"UniqueId":{"Data":"..."},"ProductInfo":{}}.
            return Newtonsoft.Json.JsonConvert.SerializeObject(deviceInfo);
        }

        /// <summary>
        /// Builds the run order as a queue. In the pre-operation phase it adds the ID check, then
        /// (when programming) the other pre-region steps, then blank check/erase steps, then
        /// program/verify per region. ValidateOnly adds its own short sequence. Post-region
        /// operations are appended for every type, including types that match neither branch.
        /// </summary>
        public virtual Queue<DriverOperation>
            ConstructOperationQueue(ExecutionFlowType type, int[] enabledRegions)
        {
            var operationQueue = new Queue<DriverOperation>();
            // Job 0 is treated as Program below and every other value as Verify. The result is
            // stored in the shared Parameters, where the operations can read it.
            int job = Convert.ToInt32(JobProcessEnum);
            if (type == ExecutionFlowType.PreOperationQueuePhase)
            {
                Parameters.JobOperation = (job == 0)
                    ? JobOperation.Program
                    : JobOperation.Verify;

                // The ID check at index 0 runs for both program and verify jobs.
                operationQueue.Enqueue(
                   new DriverOperation(
                       DriverOperationType.SingleOperation, PreRegionOperations[0]));

                // Pre-region indexes 1-9 run only for Program. A Verify job goes straight from the
                // ID check to the erase/region steps.
                if (Parameters.JobOperation == JobOperation.Program)
                {
                    operationQueue.Enqueue(
                       new DriverOperation(
                           DriverOperationType.SingleOperation, PreRegionOperations[1]));
                    operationQueue.Enqueue(
                       new DriverOperation(
                           DriverOperationType.SingleOperation, PreRegionOperations[2]));
                    operationQueue.Enqueue(
                       new DriverOperation(
                           DriverOperationType.SingleOperation, PreRegionOperations[3]));
                    operationQueue.Enqueue(
                       new DriverOperation(
                           DriverOperationType.SingleOperation, PreRegionOperations[4]));
                    operationQueue.Enqueue(
                       new DriverOperation(
                           DriverOperationType.SingleOperation, PreRegionOperations[5]));
                    operationQueue.Enqueue(
                       new DriverOperation(
                           DriverOperationType.SingleOperation, PreRegionOperations[6]));
                    operationQueue.Enqueue(
                       new DriverOperation(
                           DriverOperationType.SingleOperation, PreRegionOperations[7]));
                    operationQueue.Enqueue(
                        new DriverOperation(
                            DriverOperationType.SingleOperation, PreRegionOperations[8]));
                    operationQueue.Enqueue(
                        new DriverOperation(
                            DriverOperationType.SingleOperation, PreRegionOperations[9]));
                }

                // How the blank-check/erase modes map to queued steps: BlankAndErase gives
                // BlankCheck, Erase, EraseCheck; Erase gives Erase, EraseCheck;
                // EraseAndProgramOperation gives Erase alone; BlankCheck gives EraseCheck alone.
                // Any other mode adds none of the three.
                int bce = Convert.ToInt32(JobBceProcessEnum);

                // A blank check before erase is queued only for the BlankAndErase job mode.
                if (bce == (int)JobBlankCheckErase.BlankAndErase)
                {
                    // A null operation with the enabled region list; the step applies to those
                    // regions and not to a single operation object.
                    operationQueue.Enqueue(new DriverOperation(DriverOperationType.BlankCheck,
                                                               null,
                                                               enabledRegions));
                }

                // EraseOperation is queued without a region list, unlike the blank and erase
                // checks around it.
                if (bce == (int)JobBlankCheckErase.Erase ||
                    bce == (int)JobBlankCheckErase.BlankAndErase ||
                    bce == (int)JobBlankCheckErase.EraseAndProgramOperation)
                {
                    operationQueue.Enqueue(
                       new DriverOperation(
                           DriverOperationType.Erase, EraseOperation));

                }

                // The BlankCheck mode reaches this EraseCheck step without any Erase being queued.
                if (bce == (int)JobBlankCheckErase.Erase ||
                    bce == (int)JobBlankCheckErase.BlankAndErase||
                    bce == (int)JobBlankCheckErase.BlankCheck)
                {
                    operationQueue.Enqueue(new DriverOperation(DriverOperationType.EraseCheck,
                                                               null,
                                                               enabledRegions));
                }


                // Region 0 gets its own Program + Verify (or Verify alone) pair before region 1,
                // so the Flash region is finished before the Secure Silicon Region. A null
                // enabledRegions skips both blocks, and a job matching neither case queues nothing
                // here.
                if(enabledRegions != null && enabledRegions.Contains(0))
                {
                    switch(job)
                    {
                        case(int) ProcessEnum.Program:
                            operationQueue.Enqueue(
                               new DriverOperation(DriverOperationType.Program, null,
                                                   new int[] {0}));
                            operationQueue.Enqueue(
                               new DriverOperation(DriverOperationType.Verify, null,
                                                   new int[] {0}));
                            break;
                        case(int) ProcessEnum.Verify:
                            operationQueue.Enqueue(
                               new DriverOperation(DriverOperationType.Verify, null,
                                                   new int[] {0}));
                            break;
                    }
                    
                }

                // Same pattern as region 0, for region 1 only. Keeping the two blocks separate
                // keeps each region's verify right after its own program.
                if (enabledRegions != null && enabledRegions.Contains(1))
                {
                    switch (job)
                    {
                        case (int)ProcessEnum.Program:
                            operationQueue.Enqueue(
                               new DriverOperation(DriverOperationType.Program, null,
                                                   new int[] { 1 }));
                            operationQueue.Enqueue(
                               new DriverOperation(DriverOperationType.Verify, null,
                                                   new int[] { 1 }));
                            break;
                        case (int)ProcessEnum.Verify:
                            operationQueue.Enqueue(
                               new DriverOperation(DriverOperationType.Verify, null,
                                                   new int[] { 1 }));
                            break;
                    }
                }


            }
            // Independent of the branch above. In ValidateOnly, JobOperation is None and the queue
            // is ID check, configuration register setup (index 8), then one status operation over
            // all enabled regions.
            if (type == ExecutionFlowType.ValidateOnly)
            {
                Parameters.JobOperation = JobOperation.None;
                operationQueue.Enqueue(
                                new DriverOperation(DriverOperationType.SingleOperation,
                                                    PreRegionOperations[0]));

                operationQueue.Enqueue(
                    new DriverOperation(DriverOperationType.SingleOperation, PreRegionOperations[8]));
                // A null list gives null > 0, which is false, so both a null and an empty
                // enabledRegions lead to the exception.
                if (enabledRegions?.Length > 0)
                {
                    operationQueue.Enqueue(
                                
                                new DriverOperation(
                                    DriverOperationType.SingleStatusOperation,
                                    null, enabledRegions));
                }
                else
                {
                    // Thrown rather than returning a partial queue, so a validate-only run with no
                    // regions fails during setup.
                    throw new ViperExceptions.ViperException(
                        ErrorCodes.DriverSetupValidationFailed,
                        "ConstructOperationQueue has been called without a region enabled.");
                }
            }

            // Runs for every flow type. Disabled post-region operations are skipped, except in
            // ValidateOnly, where all of them are queued regardless of Enabled.
            foreach (var operation in PostRegionOperations)
            {
                if (operation.Enabled || type == ExecutionFlowType.ValidateOnly)
                {
                    operationQueue.Enqueue(
                                    new DriverOperation(
                                        DriverOperationType.SingleOperation, operation));
                }
            }
            return operationQueue;
        }

        /// <summary>
        /// Returns true when any error was found, combining the result of ValidateOperations with
        /// the register checks here. It also copies the register values into Parameters even when
        /// errors are reported, and it depends on Init having created Parameters and its masks.
        /// </summary>
        public override bool Validate(ref Collection<DriverValidationError> errors)
        {
            // Verify register bits that are not used should be 0
            var hasError = ValidateOperations(ref errors,
                                              PreRegionOperations, PreRegionOperationsSet2,
                                              PostRegionOperations, PostRegionOperationsSet2);
            // OR-ing with the mask changes the mask only if the value has bits outside it. For
            // example, status 0x1C | 0x1C = 0x1C passes, while 0x20 | 0x1C = 0x3C fails.
            if ((StatusReg | Parameters.StatusRegisterMask)
                != Parameters.StatusRegisterMask)
            {
                errors.Add(
                    new DriverValidationError(
                        (int) ErrorCodes.ConfigOutOfBounds,
                        String.Format(
                            "Invalid value in Status Register - Value:0x{0:X2} - Usable bit Mask:0x{1:X2} ",
                            StatusReg,
                            Parameters.StatusRegisterMask)));
                hasError = true;
            }

            // CFR1 mask 0x74 allows bits 6, 5, 4 and 2. The Model81 default 0x40 passes, and a
            // value such as 0x01 fails.
            if ((NonVolatileConfReg1 | Parameters.ConfigurationRegisterMask1[0])
                != Parameters.ConfigurationRegisterMask1[0])
            {
                errors.Add(
                    new DriverValidationError(
                        (int)ErrorCodes.ConfigOutOfBounds,
                        String.Format(
                            "Invalid value in Non Volatile Configuration Register 1 - Value:0x{0:X2} - Usable bit Mask:0x{1:X2} ",
                            NonVolatileConfReg1,
                            Parameters.ConfigurationRegisterMask1[0])));
                hasError = true;
            }

            if ((NonVolatileConfReg2 | Parameters.ConfigurationRegisterMask2[0])
                != Parameters.ConfigurationRegisterMask2[0])
            {
                errors.Add(
                    new DriverValidationError(
                        (int)ErrorCodes.ConfigOutOfBounds,
                        String.Format(
                            "Invalid value in Non Volatile Configuration Register 2 - Value:0x{0:X2} - Usable bit Mask:0x{1:X2} ",
                            NonVolatileConfReg2,
                            Parameters.ConfigurationRegisterMask2[0])));
                hasError = true;
            }

            if ((NonVolatileConfReg3 | Parameters.ConfigurationRegisterMask3[0])
                != Parameters.ConfigurationRegisterMask3[0])
            {
                errors.Add(
                    new DriverValidationError(
                        (int)ErrorCodes.ConfigOutOfBounds,
                        String.Format(
                            "Invalid value in Non Volatile Configuration Register 3 - Value:0x{0:X2} - Usable bit Mask:0x{1:X2} ",
                            NonVolatileConfReg3,
                            Parameters.ConfigurationRegisterMask3[0])));
                hasError = true;
            }

            // The CFR4 mask is 0xFF, so this check cannot fail for any byte value; it is kept in
            // the same shape as the other registers.
            if ((NonVolatileConfReg4 | Parameters.ConfigurationRegisterMask4[0])
                != Parameters.ConfigurationRegisterMask4[0])
            {
                errors.Add(
                    new DriverValidationError(
                        (int)ErrorCodes.ConfigOutOfBounds,
                        String.Format(
                            "Invalid value in Non Volatile Configuration Register 4 - Value:0x{0:X2} - Usable bit Mask:0x{1:X2} ",
                            NonVolatileConfReg4,
                            Parameters.ConfigurationRegisterMask4[0])));
                hasError = true;
            }

            // CFR5 mask 0x43 allows bits 6, 1 and 0. This check does not require bit 6; the
            // separate test below does.
            if ((NonVolatileConfReg5 | Parameters.ConfigurationRegisterMask5[0])
                != Parameters.ConfigurationRegisterMask5[0])
            {
                errors.Add(
                    new DriverValidationError(
                        (int)ErrorCodes.ConfigOutOfBounds,
                        String.Format(
                            "Invalid value in Non Volatile Configuration Register 5 - Value:0x{0:X2} - Usable bit Mask:0x{1:X2} ",
                            NonVolatileConfReg5,
                            Parameters.ConfigurationRegisterMask5[0])));
                hasError = true;
            }

            // The low two bits equal to 10b means SDR/DDR = 1 (DDR) with OPI-IT = 0 (single SPI),
            // a combination the message rejects. 0x43 (both set) and 0x40 (neither set) pass this
            // test.
            if ((NonVolatileConfReg5 & 0x03) == 0x02)
            {
                errors.Add(
                    new DriverValidationError(
                        (int)ErrorCodes.ConfigOutOfBounds,
                        String.Format(
                            "Invalid value in Non Volatile Configuration Register 5 - Value:0x{0:X2} - OPI DDR can not be enabled on its own. ",
                            NonVolatileConfReg5)));
                hasError = true;
            }

            // Bit 6 is reserved and must stay 1, as in the default 0x40, so any value without it
            // fails. The mask check above allows bit 6 but does not require it, which is why this
            // separate test is needed.
            if ((NonVolatileConfReg5 & 0x40) != 0x40)
            {
                errors.Add(
                    new DriverValidationError(
                        (int)ErrorCodes.ConfigOutOfBounds,
                        String.Format(
                            "Invalid value in Non Volatile Configuration Register 5 - Value:0x{0:X2} - Reserved Bit 6 must be 1. ",
                            NonVolatileConfReg5)));
                hasError = true;
            }
            // Index 0 holds the status register and 1-5 hold CFR1-CFR5, the six-byte layout
            // allocated in Init.
            Parameters.NonVolatileConfRegister[0][0] = StatusReg;
            Parameters.NonVolatileConfRegister[0][1] = NonVolatileConfReg1;
            Parameters.NonVolatileConfRegister[0][2] = NonVolatileConfReg2;
            Parameters.NonVolatileConfRegister[0][3] = NonVolatileConfReg3;
            Parameters.NonVolatileConfRegister[0][4] = NonVolatileConfReg4;
            Parameters.NonVolatileConfRegister[0][5] = NonVolatileConfReg5;

            // Callers get true for failure and false for a clean configuration. The errors
            // collection carries one entry per failed check.
            return hasError;
        }
        #endregion IAlgorithm
    }
}
