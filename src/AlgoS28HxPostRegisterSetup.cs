using System;
using System.Collections.ObjectModel;
using AlgoApi;
using AlgoFoundation;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using
  ViperExceptions;

namespace WellaVia;

/// <summary>
/// Post-operation setup registers, Configures the device 
/// </summary>
[Serializable]
public class AlgoS28HxPostRegisterSetup : IRun, IOperation
{
    private AlgoFpgaApiv04 _api;
    private AlgoS25HxAlgorithmSettings _parameters;
    private AlgoS25HxData _algoS25HxData;
    private AlgoS28Hx _refAlgoS28Hx;

    /// <summary>
    /// Init.
    /// </summary>
    /// <param name="api">Algo Api.</param>
    /// <param name="parameters">Algo parameters.</param>
    /// <param name="algoS25HxData">S25XData.</param>
    /// <exception cref="ViperException">ErrorCodes.ParameterInvalid.</exception>
    public AlgoS28HxPostRegisterSetup(AlgoFpgaApiv04 api, AlgoS25HxAlgorithmSettings parameters,
        AlgoS25HxData algoS25HxData)
    {
        _api = api;
        _parameters = parameters;
        _algoS25HxData = algoS25HxData;
        Enabled = true;

        // Ref must be an AlgoS28Hx; any other type or null fails construction with
        // ParameterInvalid.
        _refAlgoS28Hx = _parameters.Ref as AlgoS28Hx;
        if (_refAlgoS28Hx == null)
            throw new ViperException(ErrorCodes.ParameterInvalid,
                "AlgoS28HxPostRegisterSetup - AlgoS28Hx reference is null.");
    }

    protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

    /// <summary>
    /// Optional.
    /// </summary>
    public bool Optional => true;

    /// <summary>
    /// Name.
    /// </summary>
    public string Name => "Device Registers Setup";

    /// <summary>
    /// Modifies Device ?
    /// </summary>
    public bool ModifiesDevice => true;

    /// <summary>
    /// Run Serial.
    /// </summary>
    public bool RunSerial => false;

    /// <summary>
    /// Enabled.
    /// </summary>
    public bool Enabled { get; set; }

    /// <summary>
    /// Run execution.
    /// </summary>
    public void Run()
    {
        // The clock is set for every job operation and restored at the end of Run; an exception in
        // between leaves it at 50 MHz.
        _api.ClockSpeed = ClockFrequency.C50MHz;
        switch (_parameters.JobOperation)
        {
            case JobOperation.Program:
                // Only bit 4 is cleared for the first CR1 write; example 0x54 becomes 0x44. The
                // full value goes in at the end of this branch.
                var tempValue = _parameters.Ref.NonVolatileConfReg1;
                // if quad/octal is on and hyperflash is selected; turn off quad/octal so we can program device.
                // the SetMode function will take care of turning the bit back on.
                if ((tempValue & (1 << 4)) == 1 << 4)
                    tempValue &= 0xef;
                // write the nonvolatile
                _algoS25HxData.WriteAnyRegister4(RegisterAddress.Config4Nv,
                    _parameters.Ref.NonVolatileConfReg4, "NonVolatile Config Register 4: ");
                // Volatile values come from NonVolatileConfRegister[0], filled by the pre-setup
                // step, not from Ref.
                _algoS25HxData.WriteAnyRegister4(RegisterAddress.Config4V,
                    _parameters.NonVolatileConfRegister[0][3], "Volatile Config Register 4: ");
                _algoS25HxData.WriteAnyRegister4(RegisterAddress.Config3Nv, _parameters.Ref.NonVolatileConfReg3,
                    "NonVolatile Config Register 3: ", false);
                _algoS25HxData.WriteAnyRegister4(RegisterAddress.Config3V,
                    _parameters.NonVolatileConfRegister[0][2], "Volatile Config Register 3: ");

                // CR1 is first written without bit 4, then rewritten with the full Ref value after
                // the CR5 handling.
                _algoS25HxData.WriteAnyRegister4(RegisterAddress.Config1Nv, tempValue, "NonVolatile Config Register 1: ");
                _algoS25HxData.WriteAnyRegister4(RegisterAddress.Status1Nv,
                    _parameters.Ref.StatusReg, "NonVolatile Status Register 1: ");
                _algoS25HxData.WriteAnyRegister4(RegisterAddress.Config2Nv, _parameters.Ref.NonVolatileConfReg2,
                    "NonVolatile Config Register 2: ");

                // reset WREN for subsequent Write NV commands
                _algoS25HxData.ResetWren();

                // When bit 7 of CR2 is clear, the device is set back to 3-byte addressing after
                // the non-volatile writes and the WREN reset, and before the volatile CR2 write.
                if ((_parameters.Ref.NonVolatileConfReg2 & (1 << 7)) == 0)
                {
                    // Revert to 3 byte Address Mode
                    _algoS25HxData.Set4ByteAddressing(false);
                }

                _algoS25HxData.WriteAnyRegister4(RegisterAddress.Config2V,
                    _parameters.NonVolatileConfRegister[0][1],
                    "Volatile Config Register 2: ");

                // If we will use OPI mode, this is the last command we will run using SPI
                if ((_refAlgoS28Hx.NonVolatileConfReg5 & (1 << 0)) == 1 << 0)
                {
                    // write NV 5 first - THIS CAN NOT BE EXECUTED BY MSPI API
                    _algoS25HxData.WriteAnyRegister4(
                        RegisterAddress.Config5Nv, _refAlgoS28Hx.NonVolatileConfReg5,
                        "NonVolatile Config Register 5: ", false, true);
                    // InterfaceMode is Opi only while CR5 is handled and is set back to Spi
                    // afterwards, whichever path runs.
                    _parameters.InterfaceMode = S25XInterfaceMode.Opi;
                    // Bit 1, together with bit 0 as Validate requires, sends the CR5 change by
                    // driving pins; otherwise it goes through the command FIFO.
                    if ((_refAlgoS28Hx.NonVolatileConfReg5 & (1 << 1)) == 1 << 1)
                    {
                        ResetOpiDdrToSpi();
                    }
                    else
                    {
                        // Write enable goes out first so the WRAR below is accepted.
                        var opiCmd = new SQspiCommandParameters("WREN",
                            (uint)S25FlCommands.WREN, 8, 8, 8);

                        var pData = new byte[] { (byte)S25FlCommands.WREN };
                        _api.WriteCmdFifoData(opiCmd, 0, pData);

                        var configRegCommand = new SQspiCommandParameters("WRARG",
                            (uint)S25FlCommands.WRAR, 8,
                            8, 8);

                        // Send the new configuration to the CR5 register at address 0x00800006.
                        var configData = new byte[]
                        {
                            (byte)S25FlCommands.WRAR, 0x00, 0x80,
                            0x00,
                            0x06,
                            0x40
                        };
                        // Opcode, four address bytes, then one data byte. The data byte is the
                        // constant 0x40, not taken from the Ref CR5.
                        _api.WriteCmdFifoData(configRegCommand, 0, configData);

                    }

                    // Set back to SPI mode for further programming
                    _parameters.InterfaceMode = S25XInterfaceMode.Spi;
                }

                // Restores bit 4 cleared earlier; VerifyRegisters compares CR1 with this full
                // value.
                _algoS25HxData.WriteAnyRegister4(RegisterAddress.Config1Nv, _parameters.Ref.NonVolatileConfReg1,
                    "NonVolatile Config Register 1: ");

                // Compares all six non-volatile registers against Ref; the first mismatch throws
                // DeviceComparison.
                VerifyRegisters();

                // and we are good !  assume for now that bottom hybrid for non-autoboot is ok
                // the _parameters.SectorSetup[0]  is set above according to the reg1 setup - 
                // there should be nothing to set up for hybrid / top hybrid.
                break;
            case JobOperation.Verify:
                VerifyRegisters();
                break;

            // Read overwrites the Ref values with what the device holds and does not verify them.
            case JobOperation.Read:
                // status: registers read; can not verify Enhanced Voltage register.
                _parameters.Ref.StatusReg =
                    _algoS25HxData.ReadAnyRegister4(RegisterAddress.Status1Nv, "NonVolatile Status Register 1: ");
                _parameters.Ref.NonVolatileConfReg1 =
                    _algoS25HxData.ReadAnyRegister4(RegisterAddress.Config1Nv, "NonVolatile Config Register 1: ");
                _parameters.Ref.NonVolatileConfReg2 =
                    _algoS25HxData.ReadAnyRegister4(RegisterAddress.Config2Nv, "NonVolatile Config Register 2: ");
                _parameters.Ref.NonVolatileConfReg3 =
                    _algoS25HxData.ReadAnyRegister4(RegisterAddress.Config3Nv, "NonVolatile Config Register 3: ");
                _parameters.Ref.NonVolatileConfReg4 =
                    _algoS25HxData.ReadAnyRegister4(RegisterAddress.Config4Nv, "NonVolatile Config Register 4: ");
                _refAlgoS28Hx.NonVolatileConfReg5 =
                    _algoS25HxData.ReadAnyRegister4(RegisterAddress.Config5Nv, "NonVolatile Config Register 5: ");
                break;
        }

        _api.ClockSpeed = _parameters.ClockSpeed;
    }

    /// <summary>
    /// Drive the data bits onto pins EX9 (bit 0) to EX16 (bit 7).
    /// </summary>
    private void SetDataBus(byte data)
    {
        // Bit n drives pin EX(9 + n); example 0x41 sets EX9 and EX15 high and the rest low.
        _api.SetPin("EX9", (data & (1 << 0)) == 0x01);
        _api.SetPin("EX10", (data & (1 << 1)) == 0x02);
        _api.SetPin("EX11", (data & (1 << 2)) == 0x04);
        _api.SetPin("EX12", (data & (1 << 3)) == 0x08);
        _api.SetPin("EX13", (data & (1 << 4)) == 0x10);
        _api.SetPin("EX14", (data & (1 << 5)) == 0x20);
        _api.SetPin("EX15", (data & (1 << 6)) == 0x40);
        _api.SetPin("EX16", (data & (1 << 7)) == 0x80);
    }

    /// <summary>
    /// Fast Reset OPI DDR to SPI mode.
    /// </summary>
    private void ResetOpiDdrToSpi()
    {
        // send WREN
        var spiCmd = new SQspiCommandParameters("WREN",
            (uint)S25FlCommands.WREN, 8, 8, 8);

        var pData = new byte[] { };
        _api.WriteCmdFifoData(spiCmd, 0, pData);
        // chip select into fast write mode
        _api.SetPin("EX18", false);
        // EX1 is held low for the whole sequence and released only after the last byte.
        _api.SetPin("EX1", false);

        // command
        SetDataBus((byte)S25FlCommands.WRAR);
        // The bytes driven here match configData in Run: WRAR, address 0x00, 0x80, 0x00, 0x06,
        // then data 0x40. Each byte is on the bus before the EX18 edge that follows it.
        _api.SetPin("EX18", true);
        _api.SetPin("EX18", false);
        SetDataBus(0);
        _api.SetPin("EX18", true);

        // address 
        SetDataBus(0x80);
        _api.SetPin("EX18", false);
        SetDataBus(0);
        _api.SetPin("EX18", true);

        // data
        SetDataBus(0x06);
        _api.SetPin("EX18", false);
        SetDataBus(0x40);
        _api.SetPin("EX18", true);

        // chip select - release
        _api.SetPin("EX1", true);
    }

    /// <summary>
    /// Verify Registers.
    /// </summary>
    /// <exception cref="ViperException">ErrorCodes.DeviceComparison.</exception>
    private void VerifyRegisters()
    {
        VerifyNonvolatileConfigurationRegister(RegisterAddress.Status1Nv, _parameters.Ref.StatusReg,
            "NonVolatile Status Register 1: ");
        VerifyNonvolatileConfigurationRegister(RegisterAddress.Config1Nv, _parameters.Ref.NonVolatileConfReg1,
            "NonVolatile Config Register 1: ");
        VerifyNonvolatileConfigurationRegister(RegisterAddress.Config2Nv, _parameters.Ref.NonVolatileConfReg2,
            "NonVolatile Config Register 2: ");
        VerifyNonvolatileConfigurationRegister(RegisterAddress.Config3Nv, _parameters.Ref.NonVolatileConfReg3,
            "NonVolatile Config Register 3: ");
        VerifyNonvolatileConfigurationRegister(RegisterAddress.Config4Nv, _parameters.Ref.NonVolatileConfReg4,
            "NonVolatile Config Register 4: ");
        VerifyNonvolatileConfigurationRegister(RegisterAddress.Config5Nv, _refAlgoS28Hx.NonVolatileConfReg5,
            "NonVolatile Config Register 5: ");
    }

    /// <summary>
    /// Verify Nonvolatile Configuration Register.
    /// </summary>
    /// <param name="address">Register Address.</param>
    /// <param name="configBytes">Register Value.</param>
    /// <param name="info">Register Name.</param>
    /// <exception cref="ViperException">Verification Failed</exception>
    private void VerifyNonvolatileConfigurationRegister(uint address, byte configBytes, string info)
    {
        var actualValue = _algoS25HxData.ReadAnyRegister4(address, info, false);

        if (configBytes != actualValue)
        {
            throw new ViperException(ErrorCodes.DeviceComparison,
                $"{info} - Expected:0x{configBytes:X2} - Actual:0x{actualValue:X2} ");
        }
    }

    #region Utilities

    /// <summary>
    /// Validate test parameters.
    /// </summary>
    /// <param name="errors">Collection of errors.</param>
    /// <returns>True when operation is invalid; false otherwise.</returns>
    public bool Validate(Collection<DriverValidationError> errors)
    {
        // Every check runs, so all bad registers are reported together; true means at least one
        // error.
        var errorFound = false;

        // A value may use only bits set in the mask, so value | mask must equal mask. Example:
        // mask 0x7C with value 0x44 passes, while 0x84 gives 0xFC and fails.
        if ((_parameters.Ref.StatusReg | _parameters.StatusRegisterMask) !=
            _parameters.StatusRegisterMask)
        {
            errors.Add(new DriverValidationError(200,
                $"Invalid value in Status Register - Value:0x{_parameters.Ref.StatusReg:X2} - Usable bit Mask:0x{_parameters.StatusRegisterMask:X2} "));
            errorFound = true;
        }

        // Only element [0] of each mask array is used.
        if ((_parameters.Ref.NonVolatileConfReg1 | _parameters.ConfigurationRegisterMask1[0]) !=
            _parameters.ConfigurationRegisterMask1[0])
        {
            errors.Add(new DriverValidationError(200,
                $"Invalid value in Configuration Register 1 - Value:0x{_parameters.Ref.NonVolatileConfReg1:X2} - Usable bit Mask:0x{_parameters.ConfigurationRegisterMask1[0]:X2} "));
            errorFound = true;
        }

        if ((_parameters.Ref.NonVolatileConfReg2 | _parameters.ConfigurationRegisterMask2[0]) !=
            _parameters.ConfigurationRegisterMask2[0])
        {
            errors.Add(new DriverValidationError(200,
                $"Invalid value in Configuration Register 2 - Value:0x{_parameters.Ref.NonVolatileConfReg2:X2} - Usable bit Mask:0x{_parameters.ConfigurationRegisterMask2[0]:X2} "));
            errorFound = true;
        }

        if ((_parameters.Ref.NonVolatileConfReg3 | _parameters.ConfigurationRegisterMask3[0]) !=
            _parameters.ConfigurationRegisterMask3[0])
        {
            errors.Add(new DriverValidationError(200,
                $"Invalid value in Configuration Register 3 - Value:0x{_parameters.Ref.NonVolatileConfReg3:X2} - Usable bit Mask:0x{_parameters.ConfigurationRegisterMask3[0]:X2} "));
            errorFound = true;
        }

        if ((_parameters.Ref.NonVolatileConfReg4 | _parameters.ConfigurationRegisterMask4[0]) !=
            _parameters.ConfigurationRegisterMask4[0])
        {
            errors.Add(new DriverValidationError(200,
                $"Invalid value in Configuration Register 4 - Value:0x{_parameters.Ref.NonVolatileConfReg4:X2} - Usable bit Mask:0x{_parameters.ConfigurationRegisterMask4[0]:X2} "));
            errorFound = true;
        }

        if ((_refAlgoS28Hx.NonVolatileConfReg5 | _parameters.ConfigurationRegisterMask5[0]) !=
            _parameters.ConfigurationRegisterMask5[0])
        {
            errors.Add(new DriverValidationError(200,
                $"Invalid value in Configuration Register 5 - Value:0x{_refAlgoS28Hx.NonVolatileConfReg5:X2} - Usable bit Mask:0x{_parameters.ConfigurationRegisterMask5[0]:X2} "));
            errorFound = true;
        }

        // sanity check for der mode
        if ((_refAlgoS28Hx.NonVolatileConfReg5 & 0x03) == 0x02)
        {
            // Low bits 0b10 mean CR5 bit 1 without bit 0. Run looks at bit 1 only after bit 0 is
            // set, so that combination is rejected here.
            errors.Add(new DriverValidationError(200,
                $"Invalid value in Configuration Register 5 - Value:0x{_refAlgoS28Hx.NonVolatileConfReg5:X2} - OPI DDR can not be enabled on its own. "));
            errorFound = true;
        }

        return errorFound;
    }

    /// <summary>
    /// Test operation.
    /// </summary>
    /// <param name="errors">Collection of errors.</param>
    /// <returns>True if operation has errors; false otherwise.</returns>
    public virtual bool Test(Collection<DriverValidationError> errors)
    {
        return false;
    }

    /// <summary>
    /// Get data.
    /// </summary>
    /// <param name="dat">Input data.</param>
    /// <returns>Requested data.</returns>
    public byte[] GetData(byte[] dat)
    {
        return null;
    }

    /// <summary>
    /// Set data.
    /// </summary>
    /// <param name="dat">Data.</param>
    /// <returns>Data.</returns>
    public byte[] PutData(byte[] dat)
    {
        return null;
    }

    /// <summary>
    /// Get.
    /// </summary>
    /// <param name="msg">Message.</param>
    /// <returns>Always null.</returns>
    public string Get(string msg)
    {
        return null;
    }

    /// <summary>
    /// Put message.
    /// </summary>
    /// <param name="cmd">Data.</param>
    /// <returns>Data.</returns>
    public string Put(string cmd)
    {
        return null;
    }

    #endregion
}
