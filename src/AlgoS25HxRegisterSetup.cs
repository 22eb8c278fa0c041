/*
 * Prepares and then programs the non-volatile status register and four configuration registers of
 * each die in a multi-die flash device, reading them back for logging and comparison. The
 * pre-setup operation logs every die's registers. On a program job it then writes defaults given
 * at construction, merged with selected customer bits, records a sector layout per die in the
 * settings, and checks the result byte by byte. The post-setup operation runs at 8 MHz and,
 * depending on the job kind, either writes the customer's register bytes in a fixed order and
 * verifies them, verifies them only, or copies them into the settings' reference fields. Both
 * operations reach the device only through the shared data object and change the shared settings
 * object, so the interface mode and sector layout they set carry over to anything else using those
 * settings.
 */
using AlgoApi;
using AlgoFoundation;
using DataIO.Logger;
using DataIO.Viper.DriverBase;
using DataIO.Viper.DriverInterface.Driver;
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Threading;
using static AlgoBase.Attributes;

namespace WellaVia
{
    /// <summary>
    /// Operation that logs the five non-volatile registers of every die. On a program job only, it
    /// also replaces them with construction-time defaults while keeping a few customer bits, then
    /// reads them back and compares.
    /// </summary>
    [Serializable]
    public class AlgoS25HxMultiDieClearAndPreRegisterSetup : IRun, IOperation
    {
        private IAlgoApi _api;
        private AlgoS25HxAlgorithmSettings _parameters;
        /// <summary>
        /// Every register read and write in this class goes through this object, addressed as die
        /// offset plus register address.
        /// </summary>
        private AlgoS25HxData _algoS25HxData;
        /// <summary>
        /// Default for status register 1, used unchanged as byte 0 of the values written to each
        /// die.
        /// </summary>
        private byte _statusRegisterValue;
        /// <summary>
        /// Defaults for configuration registers 1 to 4. Run reads indexes 0 to 3, so fewer than
        /// four entries make the array build throw IndexOutOfRangeException.
        /// </summary>
        private byte[] _configurationRegisterValues;

        public bool Optional => true;
        public string Name => "S25Hx Device Pre Register Setup";
        public bool ModifiesDevice => true;
        public bool RunSerial => false;

        public bool Enabled { get; set; }

        /// <summary>
        /// Keeps references to all arguments; the byte array is not copied, so later changes to it
        /// by the caller reach Run. Enabled starts true.
        /// </summary>
        public AlgoS25HxMultiDieClearAndPreRegisterSetup(IAlgoApi api, AlgoS25HxAlgorithmSettings parameters,
                                                 AlgoS25HxData algoS25HxData, byte statusRegisterValue,
                                                 byte[] configurationRegisterValues)
        {
            _api = api;
            _parameters = parameters;
            _algoS25HxData = algoS25HxData;
            Enabled = true;
            _statusRegisterValue = statusRegisterValue;
            _configurationRegisterValues = configurationRegisterValues;
        }

        /// <summary>
        /// A die's registers sit at die * DieOffset plus the register address, e.g. die 2 with
        /// DieOffset 0x100 reads status at 0x200 and config 1 at 0x200 + Config1Nv. With DieCount 0
        /// both loops do nothing.
        /// </summary>
        public void Run()
        {
            for (uint die = 0; die < _parameters.DieCount; ++die)
            {
                Logger.Info(" ***** Die #: {0} ******", die);
                uint dieAddressOffset = die * _parameters.DieOffset;
                _algoS25HxData.ReadAnyRegister4(dieAddressOffset, "NonVolatile Status Register 1: ");
                _algoS25HxData.ReadAnyRegister4(dieAddressOffset + RegisterAddress.Config1Nv, "NonVolatile Config Register 1: ");
                _algoS25HxData.ReadAnyRegister4(dieAddressOffset + RegisterAddress.Config2Nv, "NonVolatile Config Register 2: ");
                _algoS25HxData.ReadAnyRegister4(dieAddressOffset + RegisterAddress.Config3Nv, "NonVolatile Config Register 3: ");
                _algoS25HxData.ReadAnyRegister4(dieAddressOffset + RegisterAddress.Config4Nv, "NonVolatile Config Register 4: ");
            }

            // Only a program job writes defaults. Other jobs only log the registers.
            if (_parameters.JobOperation == JobOperation.Program)
            {
                Logger.Info(_api.CreateStringFromBuffer("Config - Default: ", _configurationRegisterValues));
                // In QPI mode the quad write sends 0x88 to Config2Nv with no die offset. The
                // settings then record Quad for this and any later operation sharing them.
                if (_parameters.InterfaceMode == S25XInterfaceMode.Qpi)
                {
                    _algoS25HxData.WriteAnyRegister4Quad(RegisterAddress.Config2Nv, 0x88, " Reset QFI mode to QUAD and 4Byte addressing", false);
                    _parameters.InterfaceMode = S25XInterfaceMode.Quad;
                }
                for (uint die = 0; die < _parameters.DieCount; ++die)
                {
                    Logger.Info(" ***** Die #: {0} ******", die);
                    // Customer bytes per die are ordered status, then config 1 to 4. Only bytes 1
                    // and 3 are read here, but the post-setup operation reads all five.
                    _algoS25HxData.WriteBufferToLogFile("Customer Config: ", _parameters.NonVolatileConfRegister[die]);
                    uint dieAddressOffset = die * _parameters.DieOffset;
                    _algoS25HxData.ReadAnyRegister4(dieAddressOffset, "NonVolatile Status Register 1: ");
                    _algoS25HxData.ReadAnyRegister4(dieAddressOffset + RegisterAddress.Config1Nv, "NonVolatile Config Register 1: ");
                    _algoS25HxData.ReadAnyRegister4(dieAddressOffset + RegisterAddress.Config2Nv, "NonVolatile Config Register 2: ");
                    _algoS25HxData.ReadAnyRegister4(dieAddressOffset + RegisterAddress.Config3Nv, "NonVolatile Config Register 3: ");
                    _algoS25HxData.ReadAnyRegister4(dieAddressOffset + RegisterAddress.Config4Nv, "NonVolatile Config Register 4: ");
                    // Same order as the customer array: status default first, then config 1 to 4
                    // defaults.
                    byte[] newConfigValues = new byte[5] { _statusRegisterValue, _configurationRegisterValues[0], _configurationRegisterValues[1], _configurationRegisterValues[2], _configurationRegisterValues[3] };

                    // Sector layout is chosen in priority order: bit 0x08 of config 3, then bit
                    // 0x40 of config 1, then bit 0x04 of config 1, else bottom hybrid. E.g. config
                    // 1 = 0x44 and config 3 = 0x00 gives HybridConfiguration, because 0x40 is
                    // tested before 0x04.
                    if ((_parameters.NonVolatileConfRegister[die][3] & 0x08) == 0x08)
                    {
                        _parameters.SectorSetup[die] = S25XSectorStructureType.UniForm256K;
                    }
                    else if ((_parameters.NonVolatileConfRegister[die][1] & 0x40)== 0x40)
                    {
                        _parameters.SectorSetup[die] = S25XSectorStructureType.HybridConfiguration;
                    }
                    else if ((_parameters.NonVolatileConfRegister[die][1] & 0x04) == 0x04)
                    {
                        _parameters.SectorSetup[die] = S25XSectorStructureType.TopHybridConfiguration;
                    }
                    else
                    {
                        _parameters.SectorSetup[die] = S25XSectorStructureType.BottomHybridConfiguration;
                    }
                    // Logged with the DUT id, not the die number; the die number comes from the
                    // header line logged above.
                    Logger.Info("   DUT{0} - Sector Setup detected: {1} ", _parameters.DutId, _parameters.SectorSetup[die].ToString());
                    Logger.Info(_api.CreateStringFromBuffer("Config - Updated: ", newConfigValues));
                    _algoS25HxData.ReadAnyRegister4(dieAddressOffset, "NonVolatile Status Register 1: ");
                    _algoS25HxData.ReadAnyRegister4(dieAddressOffset + RegisterAddress.Config1Nv, "NonVolatile Config Register 1: ");
                    _algoS25HxData.ReadAnyRegister4(dieAddressOffset + RegisterAddress.Config2Nv, "NonVolatile Config Register 2: ");
                    _algoS25HxData.ReadAnyRegister4(dieAddressOffset + RegisterAddress.Config3Nv, "NonVolatile Config Register 3: ");
                    _algoS25HxData.ReadAnyRegister4(dieAddressOffset + RegisterAddress.Config4Nv, "NonVolatile Config Register 4: ");

                    // Only customer bits 0x40 and 0x04 of config 1 and 0x08 of config 3 are OR'ed
                    // in, the same bits that chose the layout, so a customer bit that is set stays
                    // set after this write. E.g. default 0x02 with customer 0x47 gives 0x02 | 0x44
                    // = 0x46.
                    newConfigValues[1] |= (byte)(_parameters.NonVolatileConfRegister[die][1] & 0x44);
                    newConfigValues[3] |= (byte)(_parameters.NonVolatileConfRegister[die][3] & 0x008);


                    Logger.Info(_api.CreateStringFromBuffer("Config - Updated: ", newConfigValues));
                    // Write order is status, config 4, config 3, config 1, config 2. Only the
                    // status write leaves the final argument at its default.
                    _algoS25HxData.WriteAnyRegister_0x65(dieAddressOffset, newConfigValues[0], "NonVolatile Status Register 1: ");
                    _algoS25HxData.WriteAnyRegister_0x65(dieAddressOffset + RegisterAddress.Config4Nv, newConfigValues[4], "NonVolatile Config Register 4: ", false);
                    _algoS25HxData.WriteAnyRegister_0x65(dieAddressOffset + RegisterAddress.Config3Nv, newConfigValues[3], "NonVolatile Config Register 3: ", false);
                    _algoS25HxData.WriteAnyRegister_0x65(dieAddressOffset + RegisterAddress.Config1Nv, newConfigValues[1], "NonVolatile Config Register 1: ", false);
                    _algoS25HxData.WriteAnyRegister_0x65(dieAddressOffset + RegisterAddress.Config2Nv, newConfigValues[2], "NonVolatile Config Register 2: ", false);
                    // ResetWren comes once, after all five writes and before the read-back.
                    _algoS25HxData.ResetWren();
                    _algoS25HxData.ReadAnyRegister4(dieAddressOffset, "NonVolatile Status Register 1: ");
                    _algoS25HxData.ReadAnyRegister4(dieAddressOffset + RegisterAddress.Config1Nv, "NonVolatile Config Register 1: ");
                    _algoS25HxData.ReadAnyRegister4(dieAddressOffset + RegisterAddress.Config2Nv, "NonVolatile Config Register 2: ");
                    _algoS25HxData.ReadAnyRegister4(dieAddressOffset + RegisterAddress.Config3Nv, "NonVolatile Config Register 3: ");
                    _algoS25HxData.ReadAnyRegister4(dieAddressOffset + RegisterAddress.Config4Nv, "NonVolatile Config Register 4: ");
                    // Throws on the first mismatching register, so later dies are not written.
                    VerifyNonvolatileConfigurationRegister(newConfigValues, dieAddressOffset);
                }
            }
        }

        /// <summary>
        /// Reads the five registers back and compares them with configBytes, which needs at least
        /// five entries. Counter 0 reads addressOffset + 0; counters 1 to 4 read addressOffset + 1
        /// + counter. E.g. offset 0x100 gives 0x100, 0x102, 0x103, 0x104, 0x105. These addresses
        /// come from this arithmetic, not from the RegisterAddress constants.
        /// </summary>
        private void VerifyNonvolatileConfigurationRegister(byte[] configBytes, uint addressOffset)
        {
            uint dummyOffset = 0;
            for (uint counter = 0; counter < 5; ++counter)
            {
                string info = "Non Volatile Status Register 1: ";
                if (counter > 0)
                {
                    info = $"Non Volatile Config Register {counter}: ";
                    // Once set, dummyOffset stays 1 for the remaining counters.
                    dummyOffset = 1;
                }
                uint dieAddressOffset = addressOffset + dummyOffset + counter;
                byte configValue = _algoS25HxData.ReadAnyRegister4(dieAddressOffset, info, false);

                if (configBytes[counter] != configValue)
                {
                    // E.g. "Non Volatile Config Register 3: - Address:0x00000104, Expected:0x08 -
                    // Actual:0x00".
                    throw new ViperExceptions.ViperException(ErrorCodes.VerifyFailed, String.Format("{0} - Address:0x{1:X8}, Expected:0x{2:X2} - Actual:0x{3:X2}  ", info, dieAddressOffset, configBytes[counter], configValue));
                }
            }
        }

        /// <summary>
        /// Adds nothing to errors and returns false. The post-setup Validate returns true only when
        /// it adds errors, so false here reports nothing to flag.
        /// </summary>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

        /// <summary>
        /// GetData, PutData, Get and Put exchange no data in this operation and return null.
        /// </summary>
        public byte[] GetData(byte[] dat)
        {
            return null;
        }

        public byte[] PutData(byte[] dat)
        {
            return null;
        }

        public string Get(string msg)
        {
            return null;
        }

        public string Put(string cmd)
        {
            return null;
        }

        /// <summary>
        /// Static, so every instance of this class shares one logger; the post-setup class declares
        /// its own.
        /// </summary>
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
    }

    /// <summary>
    /// Operation that, per die, writes the customer's register bytes (Program), compares them with
    /// the device (Verify), or reads them into _parameters.Ref (ReadId). Any other job kind sends
    /// no register traffic.
    /// </summary>
    [Serializable]
    public class AlgoS25HxMultiDiePostRegisterSetup : IRun, IOperation
    {
        private IAlgoApi _api;
        private AlgoS25HxAlgorithmSettings _parameters;
        private AlgoS25HxData _algoS25HxData;
        /// <summary>
        /// Used only to bound the config 3 polling loop to about one second.
        /// </summary>
        private Stopwatch _timer;


        public bool Optional => true;
        public string Name => "Device Registers ";
        public bool ModifiesDevice => true;
        public bool RunSerial => false;

        public bool Enabled { get; set; }

        public AlgoS25HxMultiDiePostRegisterSetup(IAlgoApi api, AlgoS25HxAlgorithmSettings parameters,
                                                 AlgoS25HxData algoS25HxData)
        {
            _api = api;
            _parameters = parameters;
            _algoS25HxData = algoS25HxData;
            _timer = new Stopwatch();
            Enabled = true;
        }

        public void Run()
        {
            // Register traffic runs at 8 MHz. The configured ClockSpeed is set again after the
            // loop over all dies.
            _api.ClockSpeed = ClockFrequency.Freq_8_MHz;
            for (uint die = 0; die < _parameters.DieCount; ++die)
            {
                Logger.Info(" ***** Die #: {0} ******", die);
                uint dieAddressOffset = die * _parameters.DieOffset;
                switch (_parameters.JobOperation)
                {
                    case JobOperation.Program:
                        // Copy of the customer status byte with bit 7 cleared, e.g. 0xC2 becomes
                        // 0x42. Both branches below use it for their status write.
                        byte statusRegisterValue = _parameters.NonVolatileConfRegister[die][0];
                        // Reset Program Fail bit in the customer's Status Register
                        if ((_parameters.NonVolatileConfRegister[die][0] & 0x80) == 0x80)
                        {
                            statusRegisterValue &= 0x7F;
                        }

                        // Config 4 is written first for each die in a program job, before either
                        // branch.
                        _algoS25HxData.WriteAnyRegister_0x65(dieAddressOffset + RegisterAddress.Config4Nv, _parameters.NonVolatileConfRegister[die][4], "NonVolatile Config Register 4: ");
                        // Any bit in 0xC0 of config 3 selects the longer sequence: e.g. 0x48 takes
                        // it, 0x08 does not.
                        if ((_parameters.NonVolatileConfRegister[die][3] & 0xC0) != 0)
                        {
                            //Write the configuration 3 register with the bits necesary to activate the banks to perform bank size change
                            _algoS25HxData.WriteAnyRegister_0x65(dieAddressOffset + RegisterAddress.Config3Nv, _parameters.NonVolatileConfRegister[die][3], "NonVolatile Config Register 3: ", false);
                            _timer.Restart();
                            // Starting at 0xFF forces at least one read, unless the customer's
                            // config 3 is itself 0xFF, in which case the loop body never runs.
                            byte testConfiguration3 = 0xFF;
                            while (testConfiguration3 != _parameters.NonVolatileConfRegister[die][3])
                            {
                                testConfiguration3 = _algoS25HxData.ReadAnyRegister4(dieAddressOffset + RegisterAddress.Config3Nv, "Non-Volatile Config Register 3: ", false);
                                Thread.Sleep(10);
                                // The timeout test follows the read and the 10 ms sleep in the
                                // same pass. A pass whose read matches still throws if more than
                                // 1000 ms have passed, and the loop makes roughly 100 reads before
                                // that.
                                if (_timer.Elapsed.TotalMilliseconds > 1000)
                                {
                                    throw new ViperExceptions.ViperException(ErrorCodes.VerifyFailed, String.Format("Failed to program Non-Volatile Config Register 3 - Time Out - 1000ms"));
                                }
                            }

                            _timer.Stop();
                            // Writes config 3 with the top two bits cleared (e.g. 0xC8 becomes
                            // 0x08) at die offset + 8 MiB + 4, labelled volatile config 3. The
                            // same write is repeated after config 1 and status, each time followed
                            // by a 10 ms pause.
                            _algoS25HxData.WriteAnyRegister_0x65(dieAddressOffset + (8 * 1024 * 1024) + 4, (byte)(_parameters.NonVolatileConfRegister[die][3] & 0x3F), "Volatile Config Register 3: ", false);
                            Thread.Sleep(10);
                            _algoS25HxData.WriteAnyRegister_0x65(dieAddressOffset + RegisterAddress.Config1Nv, _parameters.NonVolatileConfRegister[die][1], "NonVolatile Config Register 1: ", false);
                            _algoS25HxData.WriteAnyRegister_0x65(dieAddressOffset, statusRegisterValue, "NonVolatile Status Register 1: ", false);
                            _algoS25HxData.WriteAnyRegister_0x65(dieAddressOffset + (8 * 1024 * 1024) + 4, (byte)(_parameters.NonVolatileConfRegister[die][3] & 0x3F), "Volatile Config Register 3: ", false);
                            Thread.Sleep(10);
                        }
                        else
                        {
                            // Short path: config 3, config 1 and status are written with the
                            // default final argument and no polling.
                            _algoS25HxData.WriteAnyRegister_0x65(dieAddressOffset + RegisterAddress.Config3Nv, _parameters.NonVolatileConfRegister[die][3], "NonVolatile Config Register 3: ");
                            _algoS25HxData.WriteAnyRegister_0x65(dieAddressOffset + RegisterAddress.Config1Nv, _parameters.NonVolatileConfRegister[die][1], "NonVolatile Config Register 1: ");
                            _algoS25HxData.WriteAnyRegister_0x65(dieAddressOffset, statusRegisterValue, "NonVolatile Status Register 1: ");
                        }

                        // Bit 0x40 of config 2 switches the settings to Qpi after the write. When
                        // the bit is clear, the write uses the default final argument instead of
                        // false.
                        if ((_parameters.NonVolatileConfRegister[die][2] & 0x40) == 0x40)
                        {
                            _algoS25HxData.WriteAnyRegister_0x65(dieAddressOffset + RegisterAddress.Config2Nv, _parameters.NonVolatileConfRegister[die][2], "NonVolatile Config Register 2: ", false);
                            _parameters.InterfaceMode = S25XInterfaceMode.Qpi;
                        }
                        else
                        {
                            _algoS25HxData.WriteAnyRegister_0x65(dieAddressOffset + RegisterAddress.Config2Nv, _parameters.NonVolatileConfRegister[die][2], "NonVolatile Config Register 2: ");
                        }

                        // ResetWren follows the config 2 write on both paths.
                        _algoS25HxData.ResetWren();

                        // Set4ByteAddressing(false) is called only when bit 0x80 of config 2 is
                        // clear. When it is set, the addressing mode is left as it was.
                        if ((_parameters.NonVolatileConfRegister[die][2] & 0x80) == 0)
                        {
                            _algoS25HxData.Set4ByteAddressing(false);
                        }
                        // Fixed bytes 0x02 and 0x88 go to die offset + 8 MiB + 2 and + 3, labelled
                        // volatile config 1 and 2. The settings are then forced to Quad,
                        // overriding any Qpi set just above.
                        _algoS25HxData.WriteAnyRegister_0x65(dieAddressOffset + (8 * 1024 * 1024) + 2, 0x02, "Volatile Config Register 1: ", false);
                        _algoS25HxData.WriteAnyRegister_0x65(dieAddressOffset + (8 * 1024 * 1024) + 3, 0x88, "Volatile Config Register 2: ", false);
                        _parameters.InterfaceMode = S25XInterfaceMode.Quad;
                        Thread.Sleep(10);
                        _algoS25HxData.ReadAnyRegister4(dieAddressOffset + (8 * 1024 * 1024) + 3, "Volatile Config Register 2: ");
                        _parameters.InterfaceMode = S25XInterfaceMode.Quad;
                        _algoS25HxData.ReadAnyRegister4(dieAddressOffset + (8 * 1024 * 1024) + 3, "Volatile Config Register 2: "); //need two reads in quad mode
                        // Config 1 and status are written again, now with true as the final
                        // argument. Status gets the customer byte as given, without the bit 7
                        // clearing applied above.
                        _algoS25HxData.WriteAnyRegister_0x65(dieAddressOffset + RegisterAddress.Config1Nv, _parameters.NonVolatileConfRegister[die][1], "NonVolatile Config Register 1: ", true);
                        _algoS25HxData.WriteAnyRegister_0x65(dieAddressOffset, _parameters.NonVolatileConfRegister[die][0], "NonVolatile Status Register 1: ", true);
                        // Compares all five registers with the customer bytes and throws on the
                        // first mismatch, which stops the loop over the remaining dies.
                        VerifyRegisters(die, dieAddressOffset);
                        break;
                    case JobOperation.Verify:
                        VerifyRegisters(die, dieAddressOffset);
                        break;
                    case JobOperation.ReadId:
                        // Ref holds one set of values, so with several dies each die overwrites
                        // the previous one and Ref ends with the last die's registers.
                        _parameters.Ref.StatusReg = _algoS25HxData.ReadAnyRegister4(dieAddressOffset, "NonVolatile Status Register 1: ");
                        _parameters.Ref.NonVolatileConfReg1 = _algoS25HxData.ReadAnyRegister4(dieAddressOffset + RegisterAddress.Config1Nv, "NonVolatile Config Register 1: ");
                        _parameters.Ref.NonVolatileConfReg2 = _algoS25HxData.ReadAnyRegister4(dieAddressOffset + RegisterAddress.Config2Nv, "NonVolatile Config Register 2: ");
                        _parameters.Ref.NonVolatileConfReg3 = _algoS25HxData.ReadAnyRegister4(dieAddressOffset + RegisterAddress.Config3Nv, "NonVolatile Config Register 3: ");
                        _parameters.Ref.NonVolatileConfReg4 = _algoS25HxData.ReadAnyRegister4(dieAddressOffset + RegisterAddress.Config4Nv, "NonVolatile Config Register 4: ");
                        break;
                    // Other job kinds skip the die, but the clock is still lowered and then
                    // restored.
                    default:
                        break;
                }
            }
            _api.ClockSpeed = _parameters.ClockSpeed;

        }

        /// <summary>
        /// Checks status and config 1 to 4 at the RegisterAddress offsets against customer bytes 0
        /// to 4. The first mismatch throws, so later registers of that die are not read.
        /// </summary>
        private void VerifyRegisters(uint die, uint dieAddressOffset)
        {
            VerifyNonvolatileConfigurationRegister(dieAddressOffset, _parameters.NonVolatileConfRegister[die][0], "NonVolatile Status Register 1: ");
            VerifyNonvolatileConfigurationRegister(dieAddressOffset + RegisterAddress.Config1Nv, _parameters.NonVolatileConfRegister[die][1], "NonVolatile Config Register 1: ");
            VerifyNonvolatileConfigurationRegister(dieAddressOffset + RegisterAddress.Config2Nv, _parameters.NonVolatileConfRegister[die][2], "NonVolatile Config Register 2: ");
            VerifyNonvolatileConfigurationRegister(dieAddressOffset + RegisterAddress.Config3Nv, _parameters.NonVolatileConfRegister[die][3], "NonVolatile Config Register 3: ");
            VerifyNonvolatileConfigurationRegister(dieAddressOffset + RegisterAddress.Config4Nv, _parameters.NonVolatileConfRegister[die][4], "NonVolatile Config Register 4: ");
        }

        /// <summary>
        /// Unlike the pre-setup check, this reads with the default final argument and reports no
        /// address. E.g. "NonVolatile Config Register 1: - Expected:0x02 - Actual:0x00".
        /// </summary>
        private void VerifyNonvolatileConfigurationRegister(uint address, byte configBytes, String info)
        {
            byte configValue = _algoS25HxData.ReadAnyRegister4(address, info);

            if (configBytes != configValue)
            {
                throw new ViperExceptions.ViperException(ErrorCodes.VerifyFailed, String.Format("{0} - Expected:0x{1:X2} - Actual:0x{2:X2} ", info, configBytes, configValue));
            }
        }

        /// <summary>
        /// A byte is valid when it sets no bit outside its mask, i.e. (value | mask) == mask. E.g.
        /// mask 0x3C and value 0x44 give 0x7C != 0x3C, so error 200 is added. Every failing
        /// register of every die is reported, and the method returns true if at least one error was
        /// added.
        /// </summary>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            bool retVal = false;

            for (int die = 0; die < _parameters.DieCount; ++die)
            {
                // The status mask is one value for all dies, while the four config masks are
                // indexed per die.
                if ((_parameters.NonVolatileConfRegister[die][0] | _parameters.StatusRegisterMask) != _parameters.StatusRegisterMask)
                {
                    errors.Add(new DriverValidationError(200, String.Format("Invalid value in Status Register - Value:0x{0:X2} - Usable bit Mask:0x{1:X2} ", _parameters.NonVolatileConfRegister[die][0], _parameters.StatusRegisterMask)));
                    retVal = true;
                }

                if ((_parameters.NonVolatileConfRegister[die][1] | _parameters.ConfigurationRegisterMask1[die]) != _parameters.ConfigurationRegisterMask1[die])
                {
                    errors.Add(new DriverValidationError(200, String.Format("Invalid value in Configuration Register 1 - Value:0x{0:X2} - Usable bit Mask:0x{1:X2} ", _parameters.NonVolatileConfRegister[die][1], _parameters.ConfigurationRegisterMask1[die])));
                    retVal = true;
                }

                if ((_parameters.NonVolatileConfRegister[die][2] | _parameters.ConfigurationRegisterMask2[die]) != _parameters.ConfigurationRegisterMask2[die])
                {
                    errors.Add(new DriverValidationError(200, String.Format("Invalid value in Configuration Register 2 - Value:0x{0:X2} - Usable bit Mask:0x{1:X2} ", _parameters.NonVolatileConfRegister[die][2], _parameters.ConfigurationRegisterMask2[die])));
                    retVal = true;
                }

                if ((_parameters.NonVolatileConfRegister[die][3] | _parameters.ConfigurationRegisterMask3[die]) != _parameters.ConfigurationRegisterMask3[die])
                {
                    errors.Add(new DriverValidationError(200, String.Format("Invalid value in Configuration Register 3 - Value:0x{0:X2} - Usable bit Mask:0x{1:X2} ", _parameters.NonVolatileConfRegister[die][3], _parameters.ConfigurationRegisterMask3[die])));
                    retVal = true;
                }

                if ((_parameters.NonVolatileConfRegister[die][4] | _parameters.ConfigurationRegisterMask4[die]) != _parameters.ConfigurationRegisterMask4[die])
                {
                    errors.Add(new DriverValidationError(200, String.Format("Invalid value in Configuration Register 4 - Value:0x{0:X2} - Usable bit Mask:0x{1:X2} ", _parameters.NonVolatileConfRegister[die][4], _parameters.ConfigurationRegisterMask4[die])));
                    retVal = true;
                }

            }
            return retVal;
        }

        /// <summary>
        /// Test, GetData, PutData, Get and Put do no work here and return false or null.
        /// </summary>
        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public byte[] GetData(byte[] dat)
        {
            return null;
        }

        public byte[] PutData(byte[] dat)
        {
            return null;
        }

        public string Get(string msg)
        {
            return null;
        }

        public string Put(string cmd)
        {
            return null;
        }

        /// <summary>
        /// Static logger shared by all instances of this class, separate from the pre-setup class's
        /// logger.
        /// </summary>
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

    }

}
