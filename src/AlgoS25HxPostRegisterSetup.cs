/*
 * Programs, verifies or reads back the device's nonvolatile status and configuration registers and
 * nine EnduraFlex selection registers, choosing the job from _parameters.JobOperation. Run lowers
 * the clock for the job and sets it back to _parameters.ClockSpeed at the end. Every register
 * access goes through _algoS25HxData's WriteAnyRegister4 and ReadAnyRegister4. Program writes the
 * EnduraFlex bytes, then the nonvolatile registers in a fixed order, changes the interface mode,
 * and ends in VerifyRegisters, which throws on the first readback that differs from the expected
 * value. PreRegOnly copies device values into _parameters.Ref and the EnduraFlex properties, so
 * they become the expected values for later checks, and Validate checks the reference values
 * against usable-bit masks.
 */
using AlgoApi;
using AlgoFoundation;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using System;
using System.Collections.ObjectModel;
using System.Threading;
using ViperExceptions;

namespace WellaVia
{
    /// <summary>
    /// Runs one job on the device's registers, chosen by JobOperation: Program writes, reads back
    /// and verifies; Verify only compares; PreRegOnly loads device values into the settings and
    /// properties.
    /// </summary>
    [Serializable()]
    public class AlgoS25HxPostRegisterSetup : IRun, IOperation
    {
        /// <summary>
        /// Used only to switch the clock speed at the start and end of Run.
        /// </summary>
        private IAlgoApi _api;
        /// <summary>
        /// Shared settings: supplies JobOperation, the reference register values in Ref, the
        /// usable-bit masks and the clock speed. Run also writes InterfaceMode here, and PreRegOnly
        /// writes device values back into Ref.
        /// </summary>
        private AlgoS25HxAlgorithmSettings _parameters;
        /// <summary>
        /// Register helper that carries every read and write this class makes to the device.
        /// </summary>
        private AlgoS25HxData _algoS25HxData;

        /// <summary>
        /// Each EnduraFlex property holds the byte for the register address in its name. The
        /// addresses run 0x50, then 0x52 to 0x59. Program writes the value, Verify compares against
        /// it, and PreRegOnly overwrites it with the device value.
        /// </summary>
        [Configurable("EnduraFlex Architecture Selection Register 0 [1-0]",
                      ConfigurationAccess.ReadOnly, "See Notes for more info... ",
                      ConfigurationPresentation.HexadecimalByte)]
        public byte EndureFlex0X50 { get; set; }

        [Configurable("EnduraFlex Architecture Selection Register 1 [7-0]",
                      ConfigurationAccess.ReadOnly, "See Notes for more info... ",
                      ConfigurationPresentation.HexadecimalByte)]
        public byte EndureFlex0X52 { get; set; }

        [Configurable("EnduraFlex Architecture Selection Register 1 [10-8]",
                      ConfigurationAccess.ReadOnly, "See Notes for more info... ",
                      ConfigurationPresentation.HexadecimalByte)]
        public byte EndureFlex0X53 { get; set; }

        [Configurable("EnduraFlex Architecture Selection Register 2 [7-0]",
                      ConfigurationAccess.ReadOnly, "See Notes for more info... ",
                      ConfigurationPresentation.HexadecimalByte)]
        public byte EndureFlex0X54 { get; set; }

        [Configurable("EnduraFlex Architecture Selection Register 2 [10-8]",
                      ConfigurationAccess.ReadOnly, "See Notes for more info... ",
                      ConfigurationPresentation.HexadecimalByte)]
        public byte EndureFlex0X55 { get; set; }

        [Configurable("EnduraFlex Architecture Selection Register 3 [7-0]",
                      ConfigurationAccess.ReadOnly, "See Notes for more info... ",
                      ConfigurationPresentation.HexadecimalByte)]
        public byte EndureFlex0X56 { get; set; }

        [Configurable("EnduraFlex Architecture Selection Register 3 [10-8]",
                      ConfigurationAccess.ReadOnly, "See Notes for more info... ",
                      ConfigurationPresentation.HexadecimalByte)]
        public byte EndureFlex0X57 { get; set; }

        [Configurable("EnduraFlex Architecture Selection Register 4 [7-0]",
                      ConfigurationAccess.ReadOnly, "See Notes for more info... ",
                      ConfigurationPresentation.HexadecimalByte)]
        public byte EndureFlex0X58 { get; set; }

        [Configurable("EnduraFlex Architecture Selection Register 4 [10-8]",
                      ConfigurationAccess.ReadOnly, "See Notes for more info... ",
                      ConfigurationPresentation.HexadecimalByte)]
        public byte EndureFlex0X59 { get; set; }

        /// <summary>
        /// The operation may be left out of a job.
        /// </summary>
        public bool Optional
        {
            get { return true; }
        }

        public string Name
        {
            get { return "Device Registers Setup"; }
        }


        /// <summary>
        /// Program writes nonvolatile registers, so the operation counts as changing the device.
        /// </summary>
        public bool ModifiesDevice => true;

        public bool RunSerial
        {
            get { return false; }
        }

        public bool Enabled { get; set; }

        /// <summary>
        /// Device registers setup operation constructor.
        /// </summary>
        public AlgoS25HxPostRegisterSetup(IAlgoApi api, 
             AlgoS25HxAlgorithmSettings parameters, AlgoS25HxData algoS25HxData)
        {
            _api = api;
            _parameters = parameters;
            _algoS25HxData = algoS25HxData;
            // Enabled by default. The host can switch it off through the setter.
            Enabled = true;

            // Every EnduraFlex value starts at 0xFF, so Program writes 0xFF and Verify expects
            // 0xFF until configuration or a PreRegOnly run changes it.
            EndureFlex0X50 = 0xFF;
            EndureFlex0X52 = 0xFF;
            EndureFlex0X53 = 0xFF;
            EndureFlex0X54 = 0xFF;
            EndureFlex0X55 = 0xFF;
            EndureFlex0X56 = 0xFF;
            EndureFlex0X57 = 0xFF;
            EndureFlex0X58 = 0xFF;
            EndureFlex0X59 = 0xFF;
        }

        /// <summary>
        /// Run : write/verify/read Nonvolatile configuration registers
        /// </summary>
        public void Run()
        {
            // All register traffic below runs at the divided clock. The configured speed is
            // restored only when Run reaches its last line, so an exception thrown in between
            // skips that restore.
            _api.ClockSpeed = ClockFrequency.ClkSioDiv8;

            // Any JobOperation other than the three cases does nothing here except change and
            // restore the clock.
            switch (_parameters.JobOperation)
            {
                case JobOperation.Program: // write, verify and read configurations register
                    // Example: StatusReg 0x83 has bit 7 set, so 0x83 & 0x7F gives 0x03 for this
                    // first write. The unmasked value is written again after the volatile
                    // registers are set.
                    byte WriteStatusRegister1 = _parameters.Ref.StatusReg;
                    if ((_parameters.Ref.StatusReg & 0x80) == 0x80)
                    {
                        // warning SR 7s is read only
                        WriteStatusRegister1 = (byte)(WriteStatusRegister1 & 0x7F); // set to 0             
                    }

                    // Same masking as the status byte: 0x81 becomes 0x01 here. The full
                    // NonVolatileConfReg1 is written again later in this case.
                    byte WriteNVConfigRegister1 = _parameters.Ref.NonVolatileConfReg1;
                    if ((_parameters.Ref.NonVolatileConfReg1 & 0x80) == 0x80)
                    {
                        // warning IC bits is read only
                        WriteNVConfigRegister1 = (byte)(WriteNVConfigRegister1 & 0x7F);  // set to 0
                    }


                    // The EnduraFlex bytes go out before any status or configuration register,
                    // using the values currently held in the properties.
                    _algoS25HxData.WriteAnyRegister4(0x50, EndureFlex0X50, "EnduraFlex Register 0 [ 1:0]: ", true, false);
                    _algoS25HxData.WriteAnyRegister4(0x52, EndureFlex0X52, "EnduraFlex Register 1 [ 7:0]: ", true, false);
                    _algoS25HxData.WriteAnyRegister4(0x53, EndureFlex0X53, "EnduraFlex Register 1 [10:8]: ", true, false);
                    _algoS25HxData.WriteAnyRegister4(0x54, EndureFlex0X54, "EnduraFlex Register 2 [ 7:0]: ", true, false);
                    _algoS25HxData.WriteAnyRegister4(0x55, EndureFlex0X55, "EnduraFlex Register 2 [10:8]: ", true, false);
                    _algoS25HxData.WriteAnyRegister4(0x56, EndureFlex0X56, "EnduraFlex Register 3 [ 7:0]: ", true, false);
                    _algoS25HxData.WriteAnyRegister4(0x57, EndureFlex0X57, "EnduraFlex Register 3 [10:8]: ", true, false);
                    _algoS25HxData.WriteAnyRegister4(0x58, EndureFlex0X58, "EnduraFlex Register 4 [ 7:0]: ", true, false);
                    _algoS25HxData.WriteAnyRegister4(0x59, EndureFlex0X59, "EnduraFlex Register 4 [10:8]: ", true, false);


                    // For V04, program registers in the following order
                    // Note: DO NOT Write SR1 to Program Registers - WRR command (01h) would clear the 
                    // Erase Fail Flag (SR1[2]) and Program Fail Flag (SR1[3]) so a subsequent ERR_STAT 
                    // register reads cannot identify these conditions.
                    _algoS25HxData.WriteAnyRegister4(RegisterAddress.Config4Nv, _parameters.Ref.NonVolatileConfReg4, "NonVolatile Config Register 4: ", true, false);
                    _algoS25HxData.WriteAnyRegister4(RegisterAddress.Config3Nv, _parameters.Ref.NonVolatileConfReg3, "NonVolatile Config Register 3: ", true, false);
                    // Uses the copy with bit 7 cleared. The unmasked reference value follows after
                    // the volatile setup.
                    _algoS25HxData.WriteAnyRegister4(RegisterAddress.Config1Nv, WriteNVConfigRegister1, "NonVolatile Config Register 1: ", true, false);
                    _algoS25HxData.WriteAnyRegister4(RegisterAddress.Status1Nv, WriteStatusRegister1, "NonVolatile Status Register 1: ", true, false);


                    // Bit 6 of the reference Config2 value picks the branch. Example: 0x48 & 0x40
                    // = 0x40 takes this branch, while 0x08 takes the other. Here the last-but-one
                    // argument is false, and InterfaceMode switches to Qpi right after the write.
                    if ((_parameters.Ref.NonVolatileConfReg2 & 0x40) == 0x40)
                    {
                        // Set Quad right away to save a retest
                        _algoS25HxData.WriteAnyRegister4(RegisterAddress.Config2Nv, _parameters.Ref.NonVolatileConfReg2, "NonVolatile Config Register 2: ", false, false);
                        _parameters.InterfaceMode = S25XInterfaceMode.Qpi;
                    }
                    else if ((_parameters.Ref.NonVolatileConfReg2 & 0x40) == 0x00)
                    {
                        // Same register and value as the Qpi branch, but with the last-but-one
                        // argument true and no mode change.
                        _algoS25HxData.WriteAnyRegister4(RegisterAddress.Config2Nv, _parameters.Ref.NonVolatileConfReg2, "NonVolatile Config Register 2: ", true, false);
                    }

                    // ResetWren runs before the addressing choice and the volatile writes.
                    _algoS25HxData.ResetWren();
                    // Bit 7 of the reference Config2 value decides the addressing. Example: 0x40
                    // has bit 7 clear and selects 3-byte addressing, while 0xC0 leaves the
                    // addressing as it is.
                    if ((_parameters.Ref.NonVolatileConfReg2 & 0x80) == 0x00)
                    {
                        // Set to 3-byte addressing.
                        _algoS25HxData.Set4ByteAddressing(false);
                    }
                    // Volatile Config1 and Config2 get fixed values, both written with the
                    // last-but-one argument false, whatever the reference registers hold.
                    _algoS25HxData.WriteAnyRegister4(RegisterAddress.Config1V, 0x02, "Volatile Config Register 1: ", false, false);
                    _algoS25HxData.WriteAnyRegister4(RegisterAddress.Config2V, 0x88, "Volatile Config Register 2: ", false, false); // all Dummy cycles
                    // InterfaceMode ends up Quad even after the Qpi branch above. The 10 ms pause
                    // comes before the first readback of volatile Config2.
                    _parameters.InterfaceMode = S25XInterfaceMode.Quad;
                    Thread.Sleep(10);
                    _algoS25HxData.ReadAnyRegister4(RegisterAddress.Config2V, "Volatile Config Register 2: ", false);
                    // Volatile Config2 is read twice, with Quad set before each read. Neither
                    // returned value is kept.
                    _parameters.InterfaceMode = S25XInterfaceMode.Quad;
                    _algoS25HxData.ReadAnyRegister4(RegisterAddress.Config2V, "Volatile Config Register 2: ", false);

                    // The full reference values, bit 7 included, are now written to Config1 and
                    // Status1, after the masked writes made earlier in this case.
                    _algoS25HxData.WriteAnyRegister4(RegisterAddress.Config1Nv, _parameters.Ref.NonVolatileConfReg1, "NonVolatile Config Register 1: ", true, false);
                    _algoS25HxData.WriteAnyRegister4(RegisterAddress.Status1Nv, _parameters.Ref.StatusReg, "NonVolatile Status Register 1: ", true, false);
                    // Compares against the unmasked reference values, the same values just
                    // written.
                    VerifyRegisters();
                    break;

                case JobOperation.Verify: // Verify configurations register
                    // Reads and compares only. The EnduraFlex expected values are whatever the
                    // properties hold, 0xFF by default.
                    VerifyRegisters();
                    break;

                case JobOperation.PreRegOnly: // Read configurations register
                    // Each nonvolatile register is read with the last argument true and stored
                    // over the reference value in Ref. Later Verify runs and Validate checks then
                    // use these device values.
                    _parameters.Ref.StatusReg = _algoS25HxData.ReadAnyRegister4(RegisterAddress.Status1Nv, "NonVolatile Status Register 1: ", true);
                    _parameters.Ref.NonVolatileConfReg1 = _algoS25HxData.ReadAnyRegister4(RegisterAddress.Config1Nv, "NonVolatile Config Register 1: ", true);
                    _parameters.Ref.NonVolatileConfReg2 = _algoS25HxData.ReadAnyRegister4(RegisterAddress.Config2Nv, "NonVolatile Config Register 2: ", true);
                    _parameters.Ref.NonVolatileConfReg3 = _algoS25HxData.ReadAnyRegister4(RegisterAddress.Config3Nv, "NonVolatile Config Register 3: ", true);
                    _parameters.Ref.NonVolatileConfReg4 = _algoS25HxData.ReadAnyRegister4(RegisterAddress.Config4Nv, "NonVolatile Config Register 4: ", true);

                    // The EnduraFlex properties are overwritten with the device bytes, replacing
                    // the 0xFF defaults.
                    EndureFlex0X50 = _algoS25HxData.ReadAnyRegister4(0x50, "EnduraFlex Register 0 [ 1:0]: ", true);
                    EndureFlex0X52 = _algoS25HxData.ReadAnyRegister4(0x52, "EnduraFlex Register 1 [ 7:0]: ", true);
                    EndureFlex0X53 = _algoS25HxData.ReadAnyRegister4(0x53, "EnduraFlex Register 1 [10:8]: ", true);
                    EndureFlex0X54 = _algoS25HxData.ReadAnyRegister4(0x54, "EnduraFlex Register 2 [ 7:0]: ", true);
                    EndureFlex0X55 = _algoS25HxData.ReadAnyRegister4(0x55, "EnduraFlex Register 2 [10:8]: ", true);
                    EndureFlex0X56 = _algoS25HxData.ReadAnyRegister4(0x56, "EnduraFlex Register 3 [ 7:0]: ", true);
                    EndureFlex0X57 = _algoS25HxData.ReadAnyRegister4(0x57, "EnduraFlex Register 3 [10:8]: ", true);
                    EndureFlex0X58 = _algoS25HxData.ReadAnyRegister4(0x58, "EnduraFlex Register 4 [ 7:0]: ", true);
                    EndureFlex0X59 = _algoS25HxData.ReadAnyRegister4(0x59, "EnduraFlex Register 4 [10:8]: ", true);
                    break;
            }
            // Back to the configured clock on the normal path of every case.
            _api.ClockSpeed = _parameters.ClockSpeed;
        }

        //Verify register value and programmed value.
        private void VerifyRegisters()
        {
            VerifyNonvolatileConfigurationRegister(RegisterAddress.Status1Nv, _parameters.Ref.StatusReg, "NonVolatile Status Register 1: ");
            VerifyNonvolatileConfigurationRegister(RegisterAddress.Config1Nv, _parameters.Ref.NonVolatileConfReg1, "NonVolatile Config Register 1: ");
            VerifyNonvolatileConfigurationRegister(RegisterAddress.Config2Nv, _parameters.Ref.NonVolatileConfReg2, "NonVolatile Config Register 2: ");
            VerifyNonvolatileConfigurationRegister(RegisterAddress.Config3Nv, _parameters.Ref.NonVolatileConfReg3, "NonVolatile Config Register 3: ");
            VerifyNonvolatileConfigurationRegister(RegisterAddress.Config4Nv, _parameters.Ref.NonVolatileConfReg4, "NonVolatile Config Register 4: ");

            VerifyNonvolatileConfigurationRegister(0x50, EndureFlex0X50, "EnduraFlex Register 0 [ 1:0]: ");
            VerifyNonvolatileConfigurationRegister(0x52, EndureFlex0X52, "EnduraFlex Register 1 [ 7:0]: ");
            VerifyNonvolatileConfigurationRegister(0x53, EndureFlex0X53, "EnduraFlex Register 1 [10:8]: ");
            VerifyNonvolatileConfigurationRegister(0x54, EndureFlex0X54, "EnduraFlex Register 2 [ 7:0]: ");
            VerifyNonvolatileConfigurationRegister(0x55, EndureFlex0X55, "EnduraFlex Register 2 [10:8]: ");
            VerifyNonvolatileConfigurationRegister(0x56, EndureFlex0X56, "EnduraFlex Register 3 [ 7:0]: ");
            VerifyNonvolatileConfigurationRegister(0x57, EndureFlex0X57, "EnduraFlex Register 3 [10:8]: ");
            VerifyNonvolatileConfigurationRegister(0x58, EndureFlex0X58, "EnduraFlex Register 4 [ 7:0]: ");
            VerifyNonvolatileConfigurationRegister(0x59, EndureFlex0X59, "EnduraFlex Register 4 [10:8]: ");
        }

        /// <summary>
        /// Verify value of a register.
        /// </summary>
        /// <param name="address">Address.</param>
        private void VerifyNonvolatileConfigurationRegister(uint address, byte configBytes, string info)
        {
            // Read back Configuration Registers.
            byte RegisterReadback = _algoS25HxData.ReadAnyRegister4(address, info, false);
            // Example: an expected 0x02 read back as 0x00 throws with "Expected:0x02 -
            // Actual:0x00". The error code is ProgramFailure even when the job is Verify.
            if (configBytes != RegisterReadback)
            {
                throw new ViperException(ErrorCodes.ProgramFailure, string.Format("{0} - Expected:0x{1:X2} - Actual:0x{2:X2} ", info, configBytes, RegisterReadback));
            }
        }

        /// <summary>
        /// This function validates this operation
        /// </summary>
        /// <param name="errors"></param>
        /// <returns></returns>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            // Each check ORs the value with its mask, and any bit set outside the mask changes the
            // result. Example: mask 0x7C with value 0x83 gives 0xFF, which differs from 0x7C, so
            // error 200 is added. All five checks run, so several errors can collect, and the
            // return value is true when at least one was added. Only element 0 of each
            // configuration mask array is used. The EnduraFlex values are not checked.
            bool invalid = false;

            /* Check unsupported register bits */
            if ((_parameters.Ref.StatusReg | _parameters.StatusRegisterMask) != _parameters.StatusRegisterMask)
            {
                errors.Add(new DriverValidationError(200, string.Format("Invalid value in Status Register - Value:0x{0:X2} - Usable bit Mask:0x{1:X2} ", _parameters.Ref.StatusReg, _parameters.StatusRegisterMask)));
                invalid = true;
            }

            /* Check unsupported register bits */
            if ((_parameters.Ref.NonVolatileConfReg1 | _parameters.ConfigurationRegisterMask1[0]) != _parameters.ConfigurationRegisterMask1[0])
            {
                errors.Add(new DriverValidationError(200, string.Format("Invalid value in Configuration Register 1 - Value:0x{0:X2} - Usable bit Mask:0x{1:X2} ", _parameters.Ref.NonVolatileConfReg1, _parameters.ConfigurationRegisterMask1[0])));
                invalid = true;
            }

            /* Check unsupported register bits */
            if ((_parameters.Ref.NonVolatileConfReg2 | _parameters.ConfigurationRegisterMask2[0]) != _parameters.ConfigurationRegisterMask2[0])
            {
                errors.Add(new DriverValidationError(200, string.Format("Invalid value in Configuration Register 2 - Value:0x{0:X2} - Usable bit Mask:0x{1:X2} ", _parameters.Ref.NonVolatileConfReg2, _parameters.ConfigurationRegisterMask2[0])));
                invalid = true;
            }

            /* Check unsupported register bits */
            if ((_parameters.Ref.NonVolatileConfReg3 | _parameters.ConfigurationRegisterMask3[0]) != _parameters.ConfigurationRegisterMask3[0])
            {
                errors.Add(new DriverValidationError(200, string.Format("Invalid value in Configuration Register 3 - Value:0x{0:X2} - Usable bit Mask:0x{1:X2} ", _parameters.Ref.NonVolatileConfReg3, _parameters.ConfigurationRegisterMask3[0])));
                invalid = true;
            }

            /* Check unsupported register bits */
            if ((_parameters.Ref.NonVolatileConfReg4 | _parameters.ConfigurationRegisterMask4[0]) != _parameters.ConfigurationRegisterMask4[0])
            {
                errors.Add(new DriverValidationError(200, string.Format("Invalid value in Configuration Register 4 - Value:0x{0:X2} - Usable bit Mask:0x{1:X2} ", _parameters.Ref.NonVolatileConfReg4, _parameters.ConfigurationRegisterMask4[0])));
                invalid = true;
            }

            return invalid;
        }

        /// <summary>
        /// This function tests this operation
        /// </summary>
        /// <param name="errors"></param>
        /// <returns></returns>
        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            // Adds no errors and always reports false.
            return false;
        }

        /// <summary>
        /// GetData, PutData, Get and Put all return null, and none of them read or change state.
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

        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
    }
}
