/*
 * Register-setup step run inside the operation queue and created with a flag of 0, 1 or 2. Run
 * branches on the shared settings' JobOperation. An erase job writes and verifies nonvolatile
 * registers at a lowered clock, a program job only verifies them against fixed expected bytes, and
 * no job just prepares the interface. Every path calls SetupInterface, which writes the volatile
 * configuration registers, switches the settings' interface mode to Qpi, reads those registers
 * back and clears write enable. Any readback mismatch throws DeviceFailedParameterVerification.
 */
using System;
using System.Collections.ObjectModel;
using DataIO.Logger;
using System.Threading;
using AlgoApi;
using AlgoFoundation;
using DataIO.Viper.DriverInterface.Driver;
using DataIO.Viper.DriverInterface.Utils;
using ViperExceptions;


namespace WellaVia.AlgoS25HDSTN
{
    [Serializable]
    public class AlgoS25HxPreRegisterSetupLanlevo : IRun
    {
        /// <summary>
        /// The logger is shared by all instances and is used to report the sector setup chosen in
        /// the erase path.
        /// </summary>
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
        private AlgoApi.IAlgoApi _api;
        private AlgoS25HxAlgorithmSettings _parameters;
        private AlgoS25HxData _algoS25HxData;

        // -------Valderia-Custom -Start 2023/10/05-------//
        private byte _enduraFlexFlag;
        // -------Valderia-Custom -End 2023/10/05---------//

        public bool Optional => true;

        public string Name => "Device Registers ";

        public bool ModifiesDevice => true;

        public bool RunSerial => false;

        public bool Enabled { get; set; }

        /// <summary>
        /// The flag picks which nonvolatile writes and checks the erase path performs. 0 writes
        /// register 1 only, 1 writes register 1 and register 80, and 2 writes nothing but checks
        /// register 80.
        /// </summary>
        public AlgoS25HxPreRegisterSetupLanlevo(AlgoApi.IAlgoApi api, AlgoS25HxAlgorithmSettings parameters, AlgoS25HxData algoS25HxData, byte enduraFlexFlag)
        {
            _api = api;
            _parameters = parameters;
            _algoS25HxData = algoS25HxData;
            Enabled = true;
            // -------Valderia-Custom -Start 2023/10/05-------//
            _enduraFlexFlag = enduraFlexFlag;
            // -------Valderia-Custom -End 2023/10/05---------//
        }

        /// <summary>
        /// These interface members do no work. The validation and test members always report no
        /// error, and the data members always return null.
        /// </summary>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            return false;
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

        /// <summary>
        /// Run must be called after JobOperation is set. A value other than Erase, Program or None
        /// leaves the device untouched.
        /// </summary>
        public void Run()
        {
            if (_parameters.JobOperation == JobOperation.Erase)
            {
                // The interface mode is forced back to Spi because the previous run's
                // SetupInterface leaves it at Qpi.
                if (_parameters.InterfaceMode == S25XInterfaceMode.Qpi)
                {
                    _parameters.InterfaceMode = S25XInterfaceMode.Spi; // Cypress S25HB must be in SPI mode for now
                }

                // -------Valderia-Custom -Start 2023/10/05 -------//
                _api.ClockSpeed = ClockFrequency.Freq20;

                // Four-byte addressing is set before any register access, since every write and
                // read below uses the four-byte form.
                _algoS25HxData.Set4ByteAddressing(true);

                // Writes into the shared SectorSetup array, replacing the bottom-hybrid value set
                // in Init for all later users of the settings.
                _parameters.SectorSetup[0] = S25XSectorStructureType.TopHybridConfiguration;
                Logger.Info("   DUT{0} - Sector Setup detected: {1} ",
                            _parameters.DutId,
                            _parameters.SectorSetup[0].ToString());

                // Flags 0 and 1 write nonvolatile register 1. Flag 2 skips the write but still
                // verifies the register.
                if (_enduraFlexFlag == 0 || _enduraFlexFlag == 1)
                {
                    _algoS25HxData.WriteAnyRegister4(RegisterAddress.Config1Nv, 4, "NonVolatile Config Register 1: ", true, true);
                }
                // Only flag 1 writes register 80, and flags 1 and 2 verify it below.
                if (_enduraFlexFlag == 1)
                {
                    _algoS25HxData.WriteAnyRegister4(80u, 0xFE, "EnduraFlex Register 0 [ 1:0]: ", true, true);
                }

                // Expects the value 4 just written. A mismatch throws before the clock is
                // restored, leaving the slow clock in place.
                VerifyNonvolatileConfigurationRegister(RegisterAddress.Config1Nv, 0b00000100, "Non Volatile Config Register 1");
                if (_enduraFlexFlag == 1 || _enduraFlexFlag == 2)
                {
                    VerifyNonvolatileConfigurationRegister(80, 0xFE, "EnduraFlex Register 0 [ 1:0]:");
                }

                // Runs while the clock is still at the slow setting.
                SetupInterface();

                // Restores the clock from the settings, which is 80 MHz with the constructor
                // defaults.
                _api.ClockSpeed = _parameters.ClockSpeed; // Set to real clock for erase and program                 
                // -------Valderia-Custom -End 2023/10/05---------//
            }
            else if (_parameters.JobOperation == JobOperation.Program)
            {
                // A program job only verifies the nonvolatile registers and writes none of them.
                if (_parameters.InterfaceMode == S25XInterfaceMode.Qpi)
                {
                    _parameters.InterfaceMode = S25XInterfaceMode.Spi; // Cypress S25HB must be in SPI mode for now
                }

                // -------Valderia-Custom -Start 2023/10/05 -------//
                _algoS25HxData.Set4ByteAddressing(true);

                // Runs before the checks, so the readbacks below use Qpi mode.
                SetupInterface();

                // Checking to ensure parameters were set properly

                // Status Register in non volatile mem   (1)
                VerifyNonvolatileConfigurationRegister(RegisterAddress.Status1Nv, 0, "NonVolatile Status Register 1");
                // Config Register 1 - 
                byte[] configBytes = new byte[4] {
                        0b00000100, // -------Valderia-Custom 2023/09/17 -------
                        0b00001000,
                        0b00000000,
                        0b00001000};
                // These expected bytes are fixed in code and also match the defaults the
                // constructor gives the configurable properties.
                VerifyNonvolatileConfigurationRegister(configBytes);
                // -------Valderia-Custom -End 2023/10/05---------//
            }
            else if (_parameters.JobOperation == JobOperation.None) //Valderia - Pass through, but we don't want to do anything
            {//Don't do anything with operation
                // The register setup used by the blank-check flow, where only the interface is
                // prepared.
                SetupInterface();
            }
        }

        // Thies function has Valderia-custom settings 
        private void SetupInterface()
        {
            // Volatile Register - 1
            _algoS25HxData.WriteAnyRegister4(RegisterAddress.Config1V, 6, "Volatile Config Register 1: ", true, true);

            // Volatile Register - 2
            _algoS25HxData.WriteAnyRegister4(RegisterAddress.Config2V, 0xC8, "Volatile Config Register 2: ", false, true);

            // Need to switch to Qpi now
            _parameters.InterfaceMode = S25XInterfaceMode.Qpi;

            // These readbacks run with InterfaceMode already at Qpi.
            VerifyNonvolatileConfigurationRegister(RegisterAddress.Config1V, 6, "Volatile Config Register 1: ");
            VerifyNonvolatileConfigurationRegister(RegisterAddress.Config2V, 0xC8, "Volatile Config Register 2: ");


            // Optional HS 1.0 - table 8.181, Extended Read Parameters, Volatile Register
            _algoS25HxData.WriteAnyRegister4(RegisterAddress.Config3V, 0x10, "Volatile Config Register 3: ", true, true);
            // Register 3 is written and then read back on its own, after the checks of registers 1
            // and 2.
            VerifyNonvolatileConfigurationRegister(RegisterAddress.Config3V, 0x10, "Volatile Config Register 3: ");

            // Write Not Enable
            _algoS25HxData.ResetWren();
        }


        // This is the configuration setup for the flow - verifies these registers are good before proceeding with the algo flow
        private void VerifyNonvolatileConfigurationRegister(byte[] configBytes)
        {
            // Reads four consecutive addresses starting at Config1Nv, so configBytes must hold at
            // least four entries. Checking stops at the first mismatch.
            for (uint registerOffset = 0u; registerOffset < 4u; registerOffset++)
            {
                string info = $"Non Volatile Config Register {registerOffset + 1u}: ";
                byte configByte = _algoS25HxData.ReadAnyRegister4(RegisterAddress.Config1Nv + registerOffset, info);
                // For example, reading 0x00 from register 2 where 0x08 is expected throws with
                // "Expected:0x08 - Actual:0x00".
                if (configBytes[registerOffset] != configByte)
                {
                    throw new ViperException(ErrorCodes.DeviceFailedParameterVerification,
                        $"{info} - Expected:0x{configBytes[registerOffset]:X2} - Actual:0x{configByte:X2} ");
                }
            }
        }

        /// <summary>
        /// Unlike the array version, this read passes true as a third argument to ReadAnyRegister4.
        /// </summary>
        private void VerifyNonvolatileConfigurationRegister(uint address, byte configBytes, string info)
        {
            byte configByte = _algoS25HxData.ReadAnyRegister4(address, info, true);
            if (configBytes != configByte)
            {
                throw new ViperException(ErrorCodes.DeviceFailedParameterVerification,
                    $"{info} - Expected:0x{configBytes:X2} - Actual:0x{configByte:X2} ");
            }
        }
    }
}
