/*
 * Reads, programs or checks each die's non-volatile status and configuration registers.
 * AlgoS70FsParameters links the settings to the owning AlgoS70Fs01Gs through S70Ref, where the
 * values read back are stored. AlgoS70FsPostRegisterSetup works die by die at 6 MHz and picks its
 * path from JobOperation. It takes the wanted values from NonVolatileConfRegister[die]: index 0 is
 * status register 1, and indexes 1 to 4 are config registers 1 to 4. On the way it changes shared
 * state: InterfaceMode, status checking and 4-byte addressing. Validate checks the same values
 * against usable-bit masks, and any register that reads back differently ends the run with a
 * ViperException.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using AlgoApi;
using AlgoFoundation;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;
using Thread = System.Threading.Thread;
using ThreadState = System.Threading.ThreadState;

// ReSharper disable once CheckNamespace

namespace WellaVia.AlgoS70FS01GS
{
    #region Generic Algo member functions

    /// <summary>
    /// The S70 flash device manufacturing algorithm parameters.
    /// </summary>
    public class AlgoS70FsParameters : AlgoS25HxAlgorithmSettings
    {
        /// <summary>
        /// Only the S70 steps use this type: it holds S70Ref, the typed back-reference where
        /// register values read by InitOperationOff are stored.
        /// </summary>
        public byte[][] DeviceNvConfRegisterValue { get; set; }

        public byte[] ConfigOtpMasksBytes;

        /// <summary>
        /// Destination for the registers read in InitOperationOff: die 0 values go to the StatusReg
        /// and NonVolatileConfReg fields, and every other die's values go to the Die2 fields.
        /// </summary>
        public AlgoS70Fs01Gs S70Ref;

        /// <summary>
        /// Ref and S70Ref are both set to the same object; the base settings are built with their
        /// parameterless constructor.
        /// </summary>
        public AlgoS70FsParameters(AlgoS70Fs01Gs classRef)
        {
            Ref = classRef;
            S70Ref = classRef;
        }
    }

    /// <summary>
    /// Per die, InitOperationOff reads the non-volatile registers into S70Ref; JobProgram programs
    /// them in a fixed order and then verifies; JobBce only compares them.
    /// </summary>
    [Serializable]
    public class AlgoS70FsPostRegisterSetup : IRun, IOperation
    {
        private readonly IAlgoApi _api;
        private readonly AlgoS70FsParameters _parameters;
        private readonly AlgoS25HxData _algoS25HxData;

        private readonly Stopwatch _timer;

        // ReSharper disable once InconsistentNaming
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        public bool Optional
        {
            get { return true; }
        }

        public string Name
        {
            get { return "Device Registers "; }
        }

        public bool ModifiesDevice
        {
            get { return true; }
        }

        public bool RunSerial
        {
            get { return false; }
        }

        public bool Enabled { get; set; }

        public AlgoS70FsPostRegisterSetup(IAlgoApi api, AlgoS70FsParameters parameters, AlgoS25HxData algoS25HxData)
        {
            _api = api;
            _parameters = parameters;
            _algoS25HxData = algoS25HxData;

            _timer = new Stopwatch();
            Enabled = true;
        }

        public void Run()
        {
            // Register traffic runs at 6 MHz; the configured ClockSpeed is restored after the die
            // loop.
            _api.ClockSpeed = ClockFrequency.ClockMhz_6;
            for (uint die = 0; die < _parameters.DieCount; die++)
            {
                Logger.Info($" ***** Die #: {die} ******");
                // Each die's registers are addressed at the same offsets shifted by die *
                // DieOffset, so die 0 uses the plain register addresses.
                uint dieAddressOffset = die * _parameters.DieOffset;

                switch (_parameters.JobOperation) {
                case JobOperation.InitOperationOff:
				{
					// Die 0 fills the first set of fields; every other die fills the Die2 set.
					if (die == 0)
					{
						_parameters.S70Ref.StatusReg = _algoS25HxData.ReadAnyRegister4(dieAddressOffset + RegisterAddress.Status1Nv, "NonVolatile Status Register 1: ");
						_parameters.S70Ref.NonVolatileConfReg1 = _algoS25HxData.ReadAnyRegister4(dieAddressOffset + RegisterAddress.Config1Nv, "NonVolatile Config Register 1: ");
						_parameters.S70Ref.NonVolatileConfReg2 = _algoS25HxData.ReadAnyRegister4(dieAddressOffset + RegisterAddress.Config2Nv, "NonVolatile Config Register 2: ");
						_parameters.S70Ref.NonVolatileConfReg3 = _algoS25HxData.ReadAnyRegister4(dieAddressOffset + RegisterAddress.Config3Nv, "NonVolatile Config Register 3: ");
						_parameters.S70Ref.NonVolatileConfReg4 = _algoS25HxData.ReadAnyRegister4(dieAddressOffset + RegisterAddress.Config4Nv, "NonVolatile Config Register 4: ");
					}
					else
					{
						_parameters.S70Ref.Die2StatusReg = _algoS25HxData.ReadAnyRegister4(dieAddressOffset + RegisterAddress.Status1Nv, "NonVolatile Status Register 1: ");
						_parameters.S70Ref.Die2NonVolatileConfReg1 = _algoS25HxData.ReadAnyRegister4(dieAddressOffset + RegisterAddress.Config1Nv, "NonVolatile Config Register 1: ");
						_parameters.S70Ref.Die2NonVolatileConfReg2 = _algoS25HxData.ReadAnyRegister4(dieAddressOffset + RegisterAddress.Config2Nv, "NonVolatile Config Register 2: ");
						_parameters.S70Ref.Die2NonVolatileConfReg3 = _algoS25HxData.ReadAnyRegister4(dieAddressOffset + RegisterAddress.Config3Nv, "NonVolatile Config Register 3: ");
						_parameters.S70Ref.Die2NonVolatileConfReg4 = _algoS25HxData.ReadAnyRegister4(dieAddressOffset + RegisterAddress.Config4Nv, "NonVolatile Config Register 4: ");
					}
				}
					break;
				case JobOperation.JobProgram:
					// Bit 7 of status register 1 is cleared for the first write so the other
					// non-volatile registers can still be written; the full value goes in only with
					// the last write of status register 1.
					byte statusRegisterConf = _parameters.NonVolatileConfRegister[die][0];
                    // Example: a requested 0x9C has bit 7 set, so 0x1C goes out at the first
                    // status write and 0x9C only at the write after the QSPI check; a requested
                    // 0x1C is written unchanged both times.
                    if ( (_parameters.NonVolatileConfRegister[die][0] & 0x80) == 0x80 ) {
                        statusRegisterConf &= 0x7f;
                    }

                    // CheckVolatileRegister logs the die's volatile registers and also turns
                    // status checking off, so the writes that follow run unchecked until
                    // SetStatusCheck(true) further down. Non-volatile config 4, 3 and 1 are
                    // written first, then the masked status register, then config 2.
                    CheckVolatileRegister(dieAddressOffset);
                    _algoS25HxData.WriteAnyRegister_0x65(dieAddressOffset + RegisterAddress.Config4Nv,_parameters.NonVolatileConfRegister[die][4], "NonVolatile Config Register 4: ", true, 8);
                    _algoS25HxData.WriteAnyRegister_0x65(dieAddressOffset + RegisterAddress.Config3Nv,_parameters.NonVolatileConfRegister[die][3], "NonVolatile Config Register 3: ", true, 8);
                    _algoS25HxData.WriteAnyRegister_0x65(dieAddressOffset + RegisterAddress.Config1Nv,_parameters.NonVolatileConfRegister[die][1], "NonVolatile Config Register 1: ", true, 8);
                    // When bit 1 (0x02) is clear in the requested config 1 value, volatile config
                    // 1 is written with 0x02 at once; it gets the same value again after config 2
                    // is written.
                    if( (_parameters.NonVolatileConfRegister[die][1] & 2) == 0) {
                        _algoS25HxData.WriteAnyRegister_0x65(dieAddressOffset + RegisterAddress.Config1V, 0x02,    "Volatile Config Register 1: ", true, 8);
                    }

                    CheckVolatileRegister(dieAddressOffset);
                    _algoS25HxData.WriteAnyRegister_0x65(dieAddressOffset + RegisterAddress.Status1Nv, statusRegisterConf, "NonVolatile Status Register 1: ", true, 8);

                    CheckVolatileRegister(dieAddressOffset);
                    // Both branches write the same byte; bit 6 (0x40) only decides whether
                    // InterfaceMode switches to Qpi for the accesses that follow. For example,
                    // 0x48 switches to Qpi and 0x08 leaves the mode as it was.
                    if( (_parameters.NonVolatileConfRegister[die][2] & 0x40) == 0x40 ) {
                        _algoS25HxData.WriteAnyRegister_0x65(dieAddressOffset + RegisterAddress.Config2Nv,_parameters.NonVolatileConfRegister[die][2], "NonVolatile Config Register 2: ", false, 0);
                        _parameters.InterfaceMode = S25XInterfaceMode.Qpi;
                    } else { 
                        _algoS25HxData.WriteAnyRegister_0x65(dieAddressOffset + RegisterAddress.Config2Nv,_parameters.NonVolatileConfRegister[die][2], "NonVolatile Config Register 2: ", false, 0);
                    }

                    // A fixed 300 ms pause follows the config 2 write before the device is
                    // accessed again.
                    Thread.Sleep(300);
                
                    _algoS25HxData.SetStatusCheck(false);
                    // 4-byte addressing is turned off only when bit 7 of the requested config 2
                    // value is clear, for example 0x08; with 0x88 the addressing setting is left
                    // as it was.
                    if( (_parameters.NonVolatileConfRegister[die][2] & 0x80) == 0 ) { 
                        _algoS25HxData.Set4ByteAddressing(false);
                    }

                    CheckVolatileRegister(dieAddressOffset);
                    
                    // Volatile config 1 and 2 get 0x02 and 0x88 here, the same values the ID check
                    // step writes to them.
                    _algoS25HxData.WriteAnyRegister_0x65(dieAddressOffset + RegisterAddress.Config1V, 0x2,   "Volatile Config Register 1: ", true, 8);
                    _algoS25HxData.WriteAnyRegister_0x65(dieAddressOffset + RegisterAddress.Config2V, 0x88,  "Volatile Config Register 2: ", true, 8);
                
                    _parameters.InterfaceMode = S25XInterfaceMode.Quad;
                    Thread.Sleep(10);               // !!!! To prevent stalling when the device is left in QPI mode.
                    _algoS25HxData.SetStatusCheck(false);
                    _algoS25HxData.ReadAnyRegister4(dieAddressOffset + RegisterAddress.Config2V, "Volatile Config Register 2: ", true, 8); // read trigger
                    _parameters.InterfaceMode = S25XInterfaceMode.Quad;
                    _algoS25HxData.ReadAnyRegister4(dieAddressOffset + RegisterAddress.Config2V, "Volatile Config Register 2: ", true, 8); // QSPI check
                    // Status checking is on only for the two final writes: config 1 again, and the
                    // status register with its full value, bit 7 included.
                    _algoS25HxData.SetStatusCheck(true);

                    _algoS25HxData.WriteAnyRegister_0x65(dieAddressOffset + RegisterAddress.Config1Nv,_parameters.NonVolatileConfRegister[die][1], "NonVolatile Config Register 1: ", true, 8);
                    _algoS25HxData.WriteAnyRegister_0x65(dieAddressOffset + RegisterAddress.Status1Nv,_parameters.NonVolatileConfRegister[die][0], "NonVolatile Status Register 1: ", true, 8);

                    _algoS25HxData.ResetWren();                                                                             // just in case
				    _algoS25HxData.SetStatusCheck(false);
                
					// Verify runs with status checking off, since SetStatusCheck(false) above turns it off.
					VerifyRegisters(die, dieAddressOffset);
					break;
				case JobOperation.JobBce:
					// JobBce writes nothing and runs the same comparison as the end of JobProgram.
					VerifyRegisters(die, dieAddressOffset);
					break;
                }
            }
            _api.ClockSpeed = _parameters.ClockSpeed;

        }

        /// <summary>
        /// Reads the five volatile registers of one die for the log and does not keep the values.
        /// It leaves status checking off, which applies to every write made after each call in
        /// JobProgram.
        /// </summary>
        private void CheckVolatileRegister(uint dieAddressOffset)
        {
            _algoS25HxData.SetStatusCheck(false);
            _algoS25HxData.ReadAnyRegister4(dieAddressOffset + RegisterAddress.Status1V, "Volatile STATUS Register 1: ");                // volatile read
            _algoS25HxData.ReadAnyRegister4(dieAddressOffset + RegisterAddress.Config1V, "Volatile Config Register 1: ");                // volatile read
            _algoS25HxData.ReadAnyRegister4(dieAddressOffset + RegisterAddress.Config2V, "Volatile Config Register 2: ");                // volatile read
            _algoS25HxData.ReadAnyRegister4(dieAddressOffset + RegisterAddress.Config3V, "Volatile Config Register 3: ");                // volatile read
            _algoS25HxData.ReadAnyRegister4(dieAddressOffset + RegisterAddress.Config4V, "Volatile Config Register 4: ");                // volatile read
        }

        /// <summary>
        /// Compares status register 1 and then config registers 1 to 4 with
        /// NonVolatileConfRegister[die]. The first mismatch throws, so later registers are not
        /// checked.
        /// </summary>
        private void VerifyRegisters(uint die, uint dieAddressOffset)
        {
            VerifyNonvolatileConfigurationRegister(dieAddressOffset + RegisterAddress.Status1Nv, _parameters.NonVolatileConfRegister[die][0], "NonVolatile Status Register 1: ");              // verify status register value
            VerifyNonvolatileConfigurationRegister(dieAddressOffset + RegisterAddress.Config1Nv, _parameters.NonVolatileConfRegister[die][1], "NonVolatile Config Register 1: ");
            VerifyNonvolatileConfigurationRegister(dieAddressOffset + RegisterAddress.Config2Nv, _parameters.NonVolatileConfRegister[die][2], "NonVolatile Config Register 2: ");
            VerifyNonvolatileConfigurationRegister(dieAddressOffset + RegisterAddress.Config3Nv, _parameters.NonVolatileConfRegister[die][3], "NonVolatile Config Register 3: ");
            VerifyNonvolatileConfigurationRegister(dieAddressOffset + RegisterAddress.Config4Nv, _parameters.NonVolatileConfRegister[die][4], "NonVolatile Config Register 4: ");
        }

         private void VerifyNonvolatileConfigurationRegister(uint address, byte configBytes,string info)
            {
                // Example: an expected 0x1C that reads back as 0x9C throws RegistersCheckFailed
                // with the text ending "Expected:0x1C - Actual:0x9C".
                byte returnedRegisterValue = _algoS25HxData.ReadAnyRegister4(address, info);

                if (configBytes != returnedRegisterValue)
                {
                    throw new ViperException(ErrorCodes.RegistersCheckFailed,
                            String.Format($"{info} - Expected:0x{configBytes:X2} - Actual:0x{returnedRegisterValue:X2} "));
                }
            }     

        #region Implementation of IOperation

        /// <summary>
        /// Validates the algo operation parameters.
        /// </summary>
        /// <param name="errors"> collection of errors </param>
        /// <returns>"true" if errors exist.</returns>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            // A value passes only if it has no bits outside its mask, which is exactly when value
            // | mask equals mask. With mask 0x3C, 0x14 passes (0x14 | 0x3C = 0x3C) and 0x44 fails
            // (0x7C).
            bool rv = false;

            // The loop runs up to DieCount, so NonVolatileConfRegister and each per-die mask array
            // need at least DieCount entries.
            for (int die = 0; die < _parameters.DieCount; die++)
            {
                // The status mask is one value shared by all dies, while the config masks are per
                // die. Every failing register of every die is added before returning, and the
                // result is true if any was added.
                if ((_parameters.NonVolatileConfRegister[die][0] | _parameters.StatusRegisterMask) !=
                    _parameters.StatusRegisterMask)
                {
                    errors.Add(new DriverValidationError(0xC8,
                        String.Format(
                            $"Invalid value in Status Register - Value:0x{_parameters.NonVolatileConfRegister[die][0]:X2} - Usable bit Mask:0x{_parameters.StatusRegisterMask:X2} ")));
                    rv = true;
                }
                
                if ((_parameters.NonVolatileConfRegister[die][1] | _parameters.ConfigurationRegisterMask1[die]) !=
                    _parameters.ConfigurationRegisterMask1[die])
                {
                    errors.Add(new DriverValidationError(0xC8, String.Format(
                        $"Invalid value in Configuration Register 1 - Value:0x{_parameters.NonVolatileConfRegister[die][1]:X2} - Usable bit Mask:0x{_parameters.ConfigurationRegisterMask1[die]:X2} ")));
                    rv = true;
                }

                if ((_parameters.NonVolatileConfRegister[die][2] | _parameters.ConfigurationRegisterMask2[die]) !=
                    _parameters.ConfigurationRegisterMask2[die])
                {
                    errors.Add(new DriverValidationError(0xC8, String.Format(
                        $"Invalid value in Configuration Register 2 - Value:0x{_parameters.NonVolatileConfRegister[die][2]:X2} - Usable bit Mask:0x{_parameters.ConfigurationRegisterMask2[die]:X2} ")));
                    rv = true;
                }

                if ((_parameters.NonVolatileConfRegister[die][3] | _parameters.ConfigurationRegisterMask3[die]) !=
                    _parameters.ConfigurationRegisterMask3[die])
                {
                    errors.Add(new DriverValidationError(0xC8, String.Format(
                        $"Invalid value in Configuration Register 3 - Value:0x{_parameters.NonVolatileConfRegister[die][3]:X2} - Usable bit Mask:0x{_parameters.ConfigurationRegisterMask3[die]:X2} ")));
                    rv = true;
                }

                if ((_parameters.NonVolatileConfRegister[die][4] | _parameters.ConfigurationRegisterMask4[die]) !=
                    _parameters.ConfigurationRegisterMask4[die])
                {
                    errors.Add(new DriverValidationError(0xC8, String.Format(
                        $"Invalid value in Configuration Register 4 - Value:0x{_parameters.NonVolatileConfRegister[die][4]:X2} - Usable bit Mask:0x{_parameters.ConfigurationRegisterMask4[die]:X2} ")));
                    rv = true;
                }
            }

            return rv;
        }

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

        #endregion
    }

    #endregion
}
