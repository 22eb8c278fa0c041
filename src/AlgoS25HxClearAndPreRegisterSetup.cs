using AlgoApi;
using AlgoDioBase;
using AlgoFoundation;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using System;
using System.Collections.ObjectModel;
using ViperExceptions;

namespace WellaVia
{
    /// <summary>
    /// Writes, or only verifies, the nonvolatile status register and configuration registers 1..4.
    /// </summary>
    [Serializable]
    public class AlgoS25HxClearAndPreRegisterSetup : IRun, IOperation
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
        private IAlgoApi _api;
        private AlgoS25HxAlgorithmSettings _parameters;
        private AlgoS25HxData _algoS25HxData;
        private byte _statusRegisterValue;
        private byte[] _configurationRegisterValues;

        public bool Optional => true;
        public string Name => "Device Registers ";

        public bool ModifiesDevice => true;

        public bool RunSerial => false;
        public bool Enabled { get; set; }

        public AlgoS25HxClearAndPreRegisterSetup(IAlgoApi api, AlgoS25HxAlgorithmSettings parameters, AlgoS25HxData algoS25HxData, byte statusRegisterValue, byte[] configurationRegisterValues)
        {
            _api = api;
            _parameters = parameters;
            _algoS25HxData = algoS25HxData;
            Enabled = true;
            _statusRegisterValue = statusRegisterValue;
            _configurationRegisterValues = configurationRegisterValues;
        }

        public void Run()
        {
            // Only Program writes. Verify only reads back, and any other operation does nothing.
            if (_parameters.JobOperation == JobOperation.Program)
            {
                // The user's bits go into a copy, so the driver's default values stay as they are.
                byte[] configurationRegisterValues = (byte[])_configurationRegisterValues.Clone();
                _api.ClockSpeed = ClockFrequency.Clocks_25MHZ;
                Logger.Info(_api.CreateStringFromBuffer("Config - Default: ", configurationRegisterValues));
                //If device was in QPI mode - was executed before and IDCHECK failed to know the legitimacy of the part
                if (_parameters.InterfaceMode == S25XInterfaceMode.Qpi)
                {
                    // Leaves QPI by writing 0x88 to the register at 0x3 before any other write, so
                    // the later writes are issued in Quad.
                    _algoS25HxData.WriteAnyRegister4Quad(RegisterAddress.Config2Nv, 0x88, " Reset QFI mode to QUAD and 4Byte addressing", false);
                    _parameters.InterfaceMode = S25XInterfaceMode.Quad;
                }

                
                // Detect Sector Setup type before modifying
                // Config Register 1, Bit[2] = TBPROT = 0 (Default)
                // Order of 3 if-else statements are important to respect 
                // Priority documented in HS-T 111 S25FxxS Distribution Specification
                // 3. UNI <= hybrid size 4KB
                if ((_parameters.Ref.NonVolatileConfReg3 & 8) == 8)
                {
                    _parameters.SectorSetup[0] = S25XSectorStructureType.UniForm256K;
                }
                // 2. hybrid and HYBRID =1
                else if ((_parameters.Ref.NonVolatileConfReg1 & 0x40) == 0x40)
                {
                    _parameters.SectorSetup[0] = S25XSectorStructureType.HybridConfiguration;
                }
                // 1. hybrid and TBPARM =1
                else if ((_parameters.Ref.NonVolatileConfReg1 & 0x4) == 0x4)
                {
                    // Top hybrid
                    _parameters.SectorSetup[0] = S25XSectorStructureType.TopHybridConfiguration;
                }
                else
                {
                    // Bottom hybrid
                    _parameters.SectorSetup[0] = S25XSectorStructureType.BottomHybridConfiguration;

                }
                Logger.Info("   DUT{0} - Sector Setup detected: {1} ", _parameters.DutId, _parameters.SectorSetup[0].ToString());

                //Have to make sure all the variables are set - there is no validation code
                configurationRegisterValues[0] |= (byte)(_parameters.Ref.NonVolatileConfReg1 & 0x44);//The only two bytes that might be set in data base
                configurationRegisterValues[2] |= (byte)(_parameters.Ref.NonVolatileConfReg3 & 0x08);//The only two bytes that might be set in data base
                 
                Logger.Info(_api.CreateStringFromBuffer("Config - Updated: ", configurationRegisterValues));
                // The writes go out in this order: status, config 2, config 1, config 4, config 3.
                _algoS25HxData.WriteAnyRegister4(RegisterAddress.Status1Nv, _statusRegisterValue, "NonVolatile Status Register 1: ");
                _algoS25HxData.WriteAnyRegister4(RegisterAddress.Config2Nv, configurationRegisterValues[1], "NonVolatile Config Register 2: ");
                _algoS25HxData.WriteAnyRegister4(RegisterAddress.Config1Nv, configurationRegisterValues[0], "NonVolatile Config Register 1: ");
                _algoS25HxData.WriteAnyRegister4(RegisterAddress.Config4Nv, configurationRegisterValues[3], "NonVolatile Config Register 4: ");
                _algoS25HxData.WriteAnyRegister4(RegisterAddress.Config3Nv, configurationRegisterValues[2], "NonVolatile Config Register 3: ");

                // SendCommand returning true is treated as a failure and reported with the timeout
                // value.
                if (_api.SendCommand(out uint cmdTimeout, 0x4))
                    throw new ViperException(ErrorCodes.IdCheckError, $" Failed to reset WREN: {cmdTimeout} ");

                VerifyStatusRegister(_statusRegisterValue);
                VerifyNonvolatileConfigurationRegister(configurationRegisterValues);
                // The clock is restored only on the Program path, and only after both verifies
                // pass.
                _api.ClockSpeed = _parameters.ClockSpeed;
            }
            else if (_parameters.JobOperation == JobOperation.Verify)
            {
                // After a Program job the post step has left the user's values on the chip.
                VerifyStatusRegister(_parameters.Ref.StatusReg);
                VerifyNonvolatileConfigurationRegister(new[] { _parameters.Ref.NonVolatileConfReg1, _parameters.Ref.NonVolatileConfReg2, _parameters.Ref.NonVolatileConfReg3, _parameters.Ref.NonVolatileConfReg4 });
            }
        }

        private void VerifyStatusRegister(byte statusRegisterValue)
        {
            // Reads a single byte with opcode 0x5 and compares it with the expected status value.
            var readStatusRegisters = _api.ReadSpecialData(0x5, 1, 10);//verify status register - ADDR 5 - Only for NVSR1

            if (statusRegisterValue != readStatusRegisters.ResponseData[0])
            {
                throw new ViperException(
                     ErrorCodes.VerificationError,
                     $"Status Register - Bit:[7-0] - Expected:0x{statusRegisterValue:X} - Actual:0x{readStatusRegisters.ResponseData[0]:X} ");
            }
        }

        private void VerifyNonvolatileConfigurationRegister(byte[] configBytes)
        {
            // Checks addresses 0x2..0x5 against configBytes[0..3], so the array needs at least
            // four entries.
            for (uint i = 0; i < 4; i++)
            {
                string info = $"Non Volatile Config Register {i + 1}: ";

                byte readData = _algoS25HxData.ReadAnyRegister4(RegisterAddress.Config1Nv + i, info);

                if (configBytes[i] != readData)
                {
                    throw new ViperException(
                        ErrorCodes.VerificationError,
                        $"{info} - Expected:0x{configBytes[i]:X2} - Actual:0x{readData:X2} ");
                }
            }
        }


        /// <summary>
        /// Single-register variant that compares one address with one expected byte.
        /// </summary>
        private void VerifyNonvolatileConfigurationRegister(uint address, byte configBytes, string info)
        {
            byte readData = _algoS25HxData.ReadAnyRegister4(address, info);

            if (configBytes != readData)
            {
                throw new ViperException(
                        ErrorCodes.VerificationError,
                        $"{info} - Expected:0x{configBytes:X2} - Actual:0x{readData:X2} ");
            }
        }

        #region conformance-methods

        /// <summary>
        /// Validation is not supported by this algorithm.
        /// </summary>
        /// <param name="errors">List of validation errors.</param>
        /// <returns>Always false.</returns>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            return false;
        }

        /// <summary>
        /// Testing is not supported by this algorithm.
        /// </summary>
        /// <param name="errors">A list of error objects.</param>
        /// <returns>Always false.</returns>
        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

        /// <summary>
        /// An interface method.  Not used here.
        /// </summary>
        /// <param name="dat">A data buffer.</param>
        /// <returns>null.</returns>
        public byte[] GetData(byte[] dat)
        {
            return null; // not applicable
        }

        /// <summary>
        /// An interface method.  Not used here.
        /// </summary>
        /// <param name="dat">A data buffer.</param>
        /// <returns>null.</returns>
        public byte[] PutData(byte[] dat)
        {
            return null;// not applicable
        }

        /// <summary>
        /// An interface method.  Not used here.
        /// </summary>
        /// <param name="msg">A sting command.</param>
        /// <returns>null.</returns>
        public string Get(string msg)
        {
            return null;// not applicable
        }

        /// <summary>
        /// An interface method.  Not used here.
        /// </summary>
        /// <param name="cmd">A string command.</param>
        /// <returns>null.</returns>
        public string Put(string cmd)
        {
            return null;// not applicable
        }
        #endregion
    }
}
