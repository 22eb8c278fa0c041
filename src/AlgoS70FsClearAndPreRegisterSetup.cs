/*
 * Prepares the status and configuration registers of every die of a multi-die flash part, all
 * inside Run. Run logs each die's volatile registers. Only for a program job does it then drop to
 * the slow clock, read each die's non-volatile registers into
 * _parameters.DeviceNvConfRegisterValue, and throw when OTP-masked bits are not a subset of the
 * reference bits in _parameters.S70Ref. Next it writes the constructor's volatile values, derives
 * each die's sector layout from the customer configuration, writes only the non-volatile bytes
 * that differ, reads every register back and restores the configured clock. Run both reads and
 * updates the shared _parameters object.
 */
namespace WellaVia
{
    using System;
    using DataIO.Viper.DriverInterface.Driver;
    using DataIO.Logger;
    using AlgoApi;
    using WellaVia.AlgoS70FS01GS;
    using System.Collections.ObjectModel;

    /// <summary>
    /// Serializable operation step whose real work is all in Run; the validation, test and
    /// data-exchange members only return false or null.
    /// </summary>
    [Serializable]
    public class AlgoS70FsClearAndPreRegisterSetup : IRun, IOperation
    {
        #region protected fields
        /// <summary>
        /// A single static logger shared by every instance; all Info output from Run goes through
        /// it.
        /// </summary>
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
        #endregion

        #region private fields
        private IAlgoApi _api;
        /// <summary>
        /// Shared parameter object: Run reads die count, die offset, masks and reference values
        /// from it, and writes back DeviceNvConfRegisterValue, InterfaceMode and SectorSetup.
        /// </summary>
        private AlgoS70FsParameters _parameters;
        /// <summary>
        /// Performs every register read and write in Run, each addressed as die offset plus a
        /// RegisterAddress value.
        /// </summary>
        private AlgoS25HxData _algoS25HxData;
        private byte _statusRegisterValue;
        /// <summary>
        /// Volatile values written in Run by position: index 0 goes to CR1V, 1 to CR2V and 2 to
        /// CR3V, so the array needs at least three bytes.
        /// </summary>
        private byte[] _configurationRegisterValues;
        #endregion

        #region public properties

        /// <summary>
        /// This driver does not support serial
        /// </summary>
        public bool RunSerial { get { return false; } }

        /// <summary>
        /// Gets a value indicating whether this instance is optional.
        /// </summary>
        /// <value><c>true</c> if optional; otherwise, <c>false</c>.</value>
        public bool Optional { get { return true; } }

        /// <summary>
        /// Gets the name of the driver.
        /// </summary>
        /// <value>The name.</value>
        public string Name { get { return "S70FSx Device Pre Register Setup"; } }

        /// <summary>
        /// Does this driver modify the DUT configuration?
        /// </summary>
        /// <value><c>true</c> if [modifies device]; otherwise, <c>false</c>.</value>
        public bool ModifiesDevice { get { return true; } }

        /// <summary>
        /// Set to true by the constructor; Run does not consult it.
        /// </summary>
        public bool Enabled { get; set; }

        #endregion

        /// <summary>
        /// Initializes a new instance of the <see cref="AlgoS70FsClearAndPreRegisterSetup"/> class.
        /// </summary>
        /// <param name="api">The algo API.</param>
        /// <param name="parameters">Algo S70FS Parameters.</param>
        /// <param name="algoS25HxData"> Data class</param>
        /// <param name="statusRegisterValue">The status register value.</param>
        /// <param name="configurationRegisterValues">The volatile configuration register values.</param>
        public AlgoS70FsClearAndPreRegisterSetup(IAlgoApi api, AlgoS70FsParameters parameters, AlgoS25HxData algoS25HxData, byte statusRegisterValue, byte[] configurationRegisterValues)
        {
            // No argument is null-checked here, so a null api, parameters or data object only
            // fails once Run dereferences it.
            _api = api;
            _parameters = parameters;
            _algoS25HxData = algoS25HxData;
            Enabled = true;

            _statusRegisterValue = statusRegisterValue;
            // The array is kept by reference, so any change the caller makes to it before Run is
            // seen by Run.
            _configurationRegisterValues = configurationRegisterValues;
        }

        /// <summary>
        /// Runs this instance.
        /// </summary>
        public void Run()
        {
            // Reference register bytes per die: row 0 is the first die and row 1 the second, with
            // columns 0 to 4 holding status and CR1 to CR4; the checks below index rows by die
            // number.
            byte[][] wantedRegisterValues = new byte[][]
            {
                new byte[5],
                new byte[5]
            };

            // Staging buffer for the non-volatile bytes written per die, reused for every die;
            // indexes 2 and 4 are never assigned, so they stay zero.
            byte[] newRegisterValues = new byte[5];
            wantedRegisterValues[0][0] = _parameters.S70Ref.StatusReg;
            wantedRegisterValues[0][1] = _parameters.S70Ref.NonVolatileConfReg1;
            wantedRegisterValues[0][2] = _parameters.S70Ref.NonVolatileConfReg2;
            wantedRegisterValues[0][3] = _parameters.S70Ref.NonVolatileConfReg3;
            wantedRegisterValues[0][4] = _parameters.S70Ref.NonVolatileConfReg4;

            wantedRegisterValues[1][0] = _parameters.S70Ref.Die2StatusReg;
            wantedRegisterValues[1][1] = _parameters.S70Ref.Die2NonVolatileConfReg1;
            wantedRegisterValues[1][2] = _parameters.S70Ref.Die2NonVolatileConfReg2;
            wantedRegisterValues[1][3] = _parameters.S70Ref.Die2NonVolatileConfReg3;
            wantedRegisterValues[1][4] = _parameters.S70Ref.Die2NonVolatileConfReg4;

            /******************************************************************
             * Print Volatile for debug
             ******************************************************************/
            for (uint i = 0; i < _parameters.DieCount; i++)
            {
                Logger.Info(" ***** Die #: {0} ******", i);
                // Each die's registers sit DieOffset apart, so with a DieOffset of 0x04000000, die
                // 1's registers start at 0x04000000 and die 0's at 0.
                uint offset = i * _parameters.DieOffset;
                // Return values are discarded, so this loop changes no state and runs for every
                // job type, not only for programming.
                _algoS25HxData.ReadAnyRegister4(offset + RegisterAddress.Status1V, "Volatile Status Register 1: ", true, 0);
                _algoS25HxData.ReadAnyRegister4(offset + RegisterAddress.Config1V, "Volatile Config Register 1: ", true, 0);
                _algoS25HxData.ReadAnyRegister4(offset + RegisterAddress.Config2V, "Volatile Config Register 2: ", true, 0);
                _algoS25HxData.ReadAnyRegister4(offset + RegisterAddress.Config3V, "Volatile Config Register 3: ", true, 0);
                _algoS25HxData.ReadAnyRegister4(offset + RegisterAddress.Config4V, "Volatile Config Register 4: ", true, 0);
            }
            /******************************************************************
             * Clear the configuration registers if requested
             ******************************************************************/
            if (_parameters.JobOperation == JobOperation.JobProgram)
            {
                // All register traffic in this branch runs at the slow clock; the configured speed
                // is restored only after the last die, at the end of the branch.
                _api.ClockSpeed = ClockFrequency.DcSlow;
                for (uint i = 0; i < _parameters.DieCount; i++)
                {
                    uint offset = i * _parameters.DieOffset;

                    
                    // The non-volatile status register sits at the die offset itself, with no
                    // RegisterAddress term. The raw, unmasked byte is saved so that the write step
                    // further down can skip registers already holding their target value.
                    byte device_statusRegisterValue = _algoS25HxData.ReadAnyRegister4(offset, "NonVolatile Status Register 1: ", true, 0);
                    _parameters.DeviceNvConfRegisterValue[i][0] = device_statusRegisterValue;
                    
                    
                    byte device_configurationRegister1Value = _algoS25HxData.ReadAnyRegister4(offset + RegisterAddress.Config1Nv, "NonVolatile Config Register 1: ", true, 0);
                    _parameters.DeviceNvConfRegisterValue[i][1] = device_configurationRegister1Value;
                    // Masking keeps only the bits selected by ConfigOtpMasksBytes[1], and the
                    // check requires those device bits to be a subset of the reference bits.
                    // Example: a device value of 0x24 with a reference of 0x04 gives 0x04 & 0x24 =
                    // 0x04, which differs from 0x24, so it throws.
                    device_configurationRegister1Value &= _parameters.ConfigOtpMasksBytes[1];
                    if (device_configurationRegister1Value != (wantedRegisterValues[i][1] & device_configurationRegister1Value))
                        throw new ViperExceptions.ViperException(AlgoFoundation.ErrorCodes.PreRegisterConfig_FAIL, $"Unable to write new value to CR1NV - Value:0x{device_configurationRegister1Value:X2} - From Chip:0x{wantedRegisterValues[i][1]:X2} ");
                    //Means S70FS is used, thus OTP mask need to be relaxed for these bits
                    if ((device_configurationRegister1Value & (1 << 5)) == (1 << 5))
                    {
                        // The status byte gets the same subset check, but only when bit 5 (0x20)
                        // survives the CR1 mask; otherwise it is stored but not compared.
                        device_statusRegisterValue &= _parameters.ConfigOtpMasksBytes[0];
                        if (device_statusRegisterValue != (wantedRegisterValues[i][0] & device_statusRegisterValue))
                            throw new ViperExceptions.ViperException(AlgoFoundation.ErrorCodes.PreRegisterConfig_FAIL, $"Unable to write new value to Status Register - Value:0x{device_statusRegisterValue:X2} - From Chip:0x{wantedRegisterValues[i][0]:X2} ");
                    }


                    // CR2NV follows the same read, store, mask and subset check as CR1NV;
                    // ConfigOtpMasksBytes must therefore hold at least five entries.
                    byte device_configurationRegister2Value = _algoS25HxData.ReadAnyRegister4(offset + RegisterAddress.Config2Nv, "NonVolatile Config Register 2: ", true, 0);
                    _parameters.DeviceNvConfRegisterValue[i][2] = device_configurationRegister2Value;
                    device_configurationRegister2Value &= _parameters.ConfigOtpMasksBytes[2];
                    if (device_configurationRegister2Value != (wantedRegisterValues[i][2] & device_configurationRegister2Value))
                    {
                        if (device_configurationRegister2Value != (wantedRegisterValues[i][2] & device_configurationRegister2Value))
                            throw new ViperExceptions.ViperException(AlgoFoundation.ErrorCodes.PreRegisterConfig_FAIL, $"Unable to write new value to CR2NV - Value:0x{device_configurationRegister2Value:X2} - From Chip:0x{wantedRegisterValues[i][2]:X2} ");
                    }
                    
                    // CR3NV and CR4NV repeat the pattern, using masks 3 and 4.
                    byte device_configurationRegister3Value = _algoS25HxData.ReadAnyRegister4(offset + RegisterAddress.Config3Nv, "NonVolatile Config Register 3: ", true, 0);
                    _parameters.DeviceNvConfRegisterValue[i][3] = device_configurationRegister3Value;
                    device_configurationRegister3Value &= _parameters.ConfigOtpMasksBytes[3];
                    if (device_configurationRegister3Value != (wantedRegisterValues[i][3] & device_configurationRegister3Value))
                        throw new ViperExceptions.ViperException(AlgoFoundation.ErrorCodes.PreRegisterConfig_FAIL, $"Unable to write new value to CR3NV - Value:0x{device_configurationRegister3Value:X2} - From Chip:0x{wantedRegisterValues[i][3]:X2} ");
                    
                    byte device_configurationRegister4Value = _algoS25HxData.ReadAnyRegister4(offset + RegisterAddress.Config4Nv, "NonVolatile Config Register 4: ", true, 0);
                    _parameters.DeviceNvConfRegisterValue[i][4] = device_configurationRegister4Value;
                    device_configurationRegister4Value &= _parameters.ConfigOtpMasksBytes[4];
                    if (device_configurationRegister4Value != (wantedRegisterValues[i][4] & device_configurationRegister4Value))
                        throw new ViperExceptions.ViperException(AlgoFoundation.ErrorCodes.PreRegisterConfig_FAIL, $"Unable to write new value to CR4NV - Value:0x{device_configurationRegister4Value:X2} - From Chip:0x{wantedRegisterValues[i][4]:X2} ");
                }
                // Logged once for all dies, because every die receives the same
                // _configurationRegisterValues.
                Logger.Info(_api.CreateStringFromBuffer("Set Volatile to optimum Setting for programming: ", _configurationRegisterValues));

                for (uint i = 0; i < _parameters.DieCount; i++)
                {

                    uint offset = i * _parameters.DieOffset;
                    Logger.Info(" ***** Die #: {0} - Offset: 0x{1:X8} ******", i, offset);
                    // Volatile status is cleared to zero first, then CR3V, CR1V and CR2V are
                    // written in that order; CR4V is not written.
                    _algoS25HxData.WriteAnyRegister_0x65(offset + RegisterAddress.Status1V,                   0,                                          "Volatile Status Register: ",       false);
                    _algoS25HxData.WriteAnyRegister_0x65(offset + RegisterAddress.Config3V,           _configurationRegisterValues[2],            "Volatile Config Register 3: ",     false);
                    _algoS25HxData.WriteAnyRegister_0x65(offset + RegisterAddress.Config1V,           _configurationRegisterValues[0],            "Volatile Config Register 1: ",     false);
                    _algoS25HxData.WriteAnyRegister_0x65(offset + RegisterAddress.Config2V,           _configurationRegisterValues[1],            "Volatile Config Register 2: ",     false);

                    //Better for the non-volatile writes.
                    _parameters.InterfaceMode = S25XInterfaceMode.Quad;
                }
                // Quad mode is set on the shared parameters, so later steps see Quad rather than
                // the previous interface mode.
                _parameters.InterfaceMode = S25XInterfaceMode.Quad;

                // Status checking stays off across all the non-volatile writes and read-backs, and
                // is turned back on only after the last die.
                _algoS25HxData.SetStatusCheck(false);

                for (uint i = 0; i < _parameters.DieCount; i++)
                {
                    /******************************************************************
                     * Each uint8 conatins the value to be written to the device.  
                     * These values are based on very careful setup and internal 
                     * documentation.  they have bee tested and proven to work ok.
                     ******************************************************************/
                    Logger.Info(" ***** Die #: {0} ******", i);
                    // NonVolatileConfRegister[i] is this die's customer configuration; its bytes 1
                    // and 3 decide both the sector layout and the bits kept for writing.
                    _algoS25HxData.WriteBufferToLogFile("Customer Config: ", _parameters.NonVolatileConfRegister[i]);
                    uint offset = i * _parameters.DieOffset;

                    //UInt16 SectorSetup as received from cfg file.
                    if ((_parameters.NonVolatileConfRegister[i][3] & (1 << 3)) == (1 << 3))
                    {
                        // CR3 bit 3 wins over CR1: a byte 3 of 0x08 gives uniform 256K whatever
                        // byte 1 holds. Otherwise CR1 bit 2 (0x04) gives top hybrid, and with
                        // neither bit set the layout is bottom hybrid.
                        _parameters.SectorSetup[i] = S25XSectorStructureType.UniForm256K;
                    }
                    else if ((_parameters.NonVolatileConfRegister[i][1] & (1 << 2)) == (1 << 2))
                    {
                        _parameters.SectorSetup[i] = S25XSectorStructureType.TopHybridConfiguration;
                    }
                    else
                    {
                        _parameters.SectorSetup[i] = S25XSectorStructureType.BottomHybridConfiguration;
                    }
                    Logger.Info("   DUT{0} - Sector Setup detected: {1} ", _parameters.DutId, _parameters.SectorSetup[i].ToString());

                    // Logs this die's reference row from S70Ref, not the values actually written
                    // below.
                    Logger.Info(_api.CreateStringFromBuffer("Config - Updated: ", wantedRegisterValues[i]));

                    // Status is forced to 0, CR1 keeps only bits 2 and 6, and CR3 keeps only bit
                    // 3. Example: a customer CR1 of 0x66 becomes 0x44, and a CR3 of 0x0C becomes
                    // 0x08.
                    newRegisterValues[0] = 0;
                    newRegisterValues[1] = (byte)(_parameters.NonVolatileConfRegister[i][1] & (0b01000100)); /*Bit2+Bit6=64+4=0b01000100*/
                    newRegisterValues[3] = (byte)(_parameters.NonVolatileConfRegister[i][3] & (1 << 3));
                         
                    Logger.Info(_api.CreateStringFromBuffer("Config - Updated with new Sector Structure and already programmed OTP bits. 0, 1 & 3: ", newRegisterValues));

                    // Each write runs only when the raw byte read earlier differs from the new
                    // value, comparing unmasked bytes. The order is status, then CR3NV, then
                    // CR1NV; CR2NV and CR4NV are never written here.
                    if (_parameters.DeviceNvConfRegisterValue[i][0] != newRegisterValues[0])
                    {
                        _algoS25HxData.WriteAnyRegister_0x65(offset, newRegisterValues[0], "NonVolatile Status Register 1: ", true, 8);
                    }

                    if (_parameters.DeviceNvConfRegisterValue[i][3] != newRegisterValues[3])
                    {
                        _algoS25HxData.WriteAnyRegister_0x65(offset + RegisterAddress.Config3Nv, newRegisterValues[3], "NonVolatile Config Register 3: ", true, 8);
                    }

                    if (_parameters.DeviceNvConfRegisterValue[i][1] != newRegisterValues[1])
                    {
                        _algoS25HxData.WriteAnyRegister_0x65(offset + RegisterAddress.Config1Nv, newRegisterValues[1], "NonVolatile Config Register 1: ", true, 8);
                    }

                    // Status checking stays off for the read-back that follows.
                    _algoS25HxData.SetStatusCheck(false);
                    /******************************************************************
                     * Verify the configuration registers are where they should be
                     ******************************************************************/
                    _algoS25HxData.ReadAnyRegister4(offset + RegisterAddress.Status1V, "Volatile STATUS Register 1: ", true, 0);
                    _algoS25HxData.ReadAnyRegister4(offset + RegisterAddress.Config1V, "Volatile Config Register 1: ", true, 0);
                    _algoS25HxData.ReadAnyRegister4(offset + RegisterAddress.Config2V, "Volatile Config Register 2: ", true, 0);
                    _algoS25HxData.ReadAnyRegister4(offset + RegisterAddress.Config3V, "Volatile Config Register 3: ", true, 0);
                    _algoS25HxData.ReadAnyRegister4(offset + RegisterAddress.Config4V, "Volatile Config Register 4: ", true, 0);
                    _algoS25HxData.ReadAnyRegister4(offset,                                             "NonVolatile STATUS Register 1: ",  true, 0);
                    _algoS25HxData.ReadAnyRegister4(offset + RegisterAddress.Config1Nv,                                         "NonVolatile Config Register 1: ",  true, 0);
                    _algoS25HxData.ReadAnyRegister4(offset + RegisterAddress.Config2Nv,                                         "NonVolatile Config Register 2: ",  true, 0);
                    _algoS25HxData.ReadAnyRegister4(offset + RegisterAddress.Config3Nv,                                         "NonVolatile Config Register 3: ",  true, 0);
                    _algoS25HxData.ReadAnyRegister4(offset + RegisterAddress.Config4Nv,                                         "NonVolatile Config Register 4: ",  true, 0);
                }
                // Re-enables status checking and returns to the configured clock once every die is
                // done.
                _algoS25HxData.SetStatusCheck(true);
                _api.ClockSpeed = _parameters.ClockSpeed;
            }
        }

        //##########################################################################################################################################
        /// <summary>
        /// Verifies the non-volatile status and configuration registers against the expected values.
        /// </summary>
        /// <param name="configBytes">The expected register values.</param>
        /// <param name="configMask">The masks of the bits to compare.</param>
        /// <param name="addressOffset">The die address offset.</param>
        private void VerifyNonvolatileConfigurationRegister(byte[] configBytes, byte[] configMask, uint addressOffset)
        {
            // registerOffset is 0 for the status register and 1 for every config register.
            // Addresses are therefore base+0 for status and base+2 to base+5 for CR1 to CR4, and
            // base+1 is skipped. configBytes and configMask each need five entries.
            uint registerOffset = 0;
            for (uint i = 0; i < 5; i++)
            {
                string InfoStr = "Non Volatile Status Register 1: ";
                if (i > 0)
                {
                    InfoStr = $"Non Volatile Config Register {i}: ";
                    registerOffset = 1;
                }

                uint registerAddress = addressOffset + registerOffset + i;
                byte registerValue = _algoS25HxData.ReadAnyRegister4(registerAddress, InfoStr, false, 0);
                // Only the masked bits are compared. Example: expected 0x08, mask 0x08 and a read
                // of 0x00 give 0x08 against 0x00, so it throws ConfigReadback_FAIL naming the
                // address.
                if ((configBytes[i] & configMask[i]) != (registerValue & configMask[i]))
                {
                    throw new ViperExceptions.ViperException(AlgoFoundation.ErrorCodes.ConfigReadback_FAIL, $"{InfoStr} - Address:0x{registerAddress:X8}, Expected:0x{configBytes[i]:X2} - Actual:0x{registerValue:X2}  ");
                }
            }
        }

        /// <summary>
        /// Validates the specified errors.
        /// </summary>
        /// <param name="errors">The errors.</param>
        /// <returns>System.Boolean.</returns>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            // Always reports false and adds nothing to errors.
            return false;
        }

        /// <summary>
        /// A version of Run() that designed to NOT log anything unless something goes wrong!  This allows support for other (quieter) test modules.
        /// </summary>
        /// <param name="errors"> The driver valildation errors being used already.</param>
        /// <returns>true if the test passed, flase otherwise.</returns>
        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            //Nothing to do here.  Returns false by default
            return false;
        }

        /// <summary>
        /// Gets the data.
        /// </summary>
        /// <param name="dat">The dat.</param>
        /// <returns>System.Byte[].</returns>
        public byte[] GetData(byte[] dat)
        {
            // Returns null for any input; this step exchanges no data through GetData, PutData,
            // Get or Put.
            return null;
        }

        /// <summary>
        /// Puts the data.
        /// </summary>
        /// <param name="dat">The dat.</param>
        /// <returns>System.Byte[].</returns>
        public byte[] PutData(byte[] dat)
        {
            return null;
        }

        /// <summary>
        /// Get the data.
        /// </summary>
        /// <param name="msg">The msg.</param>
        /// <returns>System.String.</returns>
        public string Get(string msg)
        {
            return null;
        }

        /// <summary>
        /// Puts the specified CMD.
        /// </summary>
        /// <param name="cmd">The CMD.</param>
        /// <returns>System.String.</returns>
        public string Put(string cmd)
        {
            return null;
        }
    }
}
