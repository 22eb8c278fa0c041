/*
 * Holds two operations built around bit 4 (0x10) of the register at address 2, which the messages
 * call nonvolatile configuration register 1. On program jobs, AlgoS28HxConfigurationRegisterOtpBit
 * writes the reference byte to that register only when the reference has bit 4 set. On program and
 * verify jobs it then demands an exact match with the reference, and on None jobs it only logs the
 * bit. AlgoS28HxCheckOtpBits never writes: it throws when the device's register 2, its register at
 * address 0 or nine further register bytes conflict with the reference values. Both read every
 * register with the READ_ANY_REGISTER4 command and report failures as ViperException.
 */
using System;
using System.Collections.ObjectModel;
using AlgoApi;
using AlgoBase;
using AlgoFoundation;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using DataIO.Viper.DriverInterface.Driver.Algo.Nvm.Interfaces;
using ViperExceptions;

namespace WellaVia.AlgoS28H;

/// <summary>
/// Programs bit 4 of nonvolatile configuration register 1 during program jobs, checks it on program
/// and verify, and only reports it on read-only (None) jobs.
/// </summary>
[Serializable]
public class AlgoS28HxConfigurationRegisterOtpBit : IRun, IOperation
{
    protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
    private IAlgoFpgaV04 _api;
    /// <summary>
    /// Only JobOperation and Ref.NonVolatileConfReg1 are read from these settings.
    /// </summary>
    private AlgoS25HxAlgorithmSettings _parameters;

    public bool Optional
    {
        get { return true; }
    }

    public bool Enabled { get; set; }

    public string Name
    {
        get { return "Configuration Register 1 OTP Bit"; }
    }

    public bool ModifiesDevice
    {
        get { return true; }
    }

    public bool RunSerial
    {
        get { return false; }
    }

    public AlgoS28HxConfigurationRegisterOtpBit(IAlgoFpgaV04 api,AlgoS25HxAlgorithmSettings parameters)
    {
        _api = api;
        _parameters = parameters;
        Enabled = true;
    }

    public void Run()
    {
        switch (_parameters.JobOperation)
        {
            case JobOperation.Program:
                // The write happens only when the reference sets bit 4. With a reference of 0x12,
                // the whole byte 0x12 is written to address 2. With 0x02 nothing is written, yet
                // the verify below still expects the device to read exactly 0x02.
                if (((_parameters.Ref.NonVolatileConfReg1 & 0x10) == 0x10))
                {
                    SQspiCommandParameters cmdPrms = new SQspiCommandParameters("Write Register", 0x71, 1, 1, 0x1, 4, 0, 0, 5, 6, 0xFE, 0, 0xFF);
                    var response = _api.WriteCmdFifoData(cmdPrms, 2, new byte[] { _parameters.Ref.NonVolatileConfReg1 }, true, true);
                    if (response.Fail)
                    {
                        throw new ViperException(ErrorCodes.OtpProtectionBits, $"Fail to Write Nonvolatile Configuration Register 1");
                    }
                }
                // Verification runs whether or not a write happened.
                VerifyRegister();
                break;
            case JobOperation.Verify:
                VerifyRegister();
                break;
            // On None jobs the register is only read and bit 4 reported; the byte is not compared
            // with the reference. Any other JobOperation value matches no case and does nothing.
            case JobOperation.None:
                SQspiCommandParameters cmdParms = new SQspiCommandParameters("Read Register", AlgoS28Hx.READ_ANY_REGISTER4, 1, 1, 0x1, 4, 0, 8);
                byte[] readData;
                if (_api.ReadDataFifo(cmdParms, 0x00000002, 1, 1, out readData).Fail)
                {
                    throw new ViperException(ErrorCodes.ReadError, $"Fail to Read Nonvolatile Configuration Register 1");
                }

                if ((readData[0] & 0x10) == 0x10)
                {
                    Logger.Info($"Read - Nonvolatile Configuration Register 1 - Bit 4 (OTP): Protection Enabled");
                }
                else
                {
                    Logger.Info($"Read - Nonvolatile Configuration Register 1 - Bit 4 (OTP): Protection Disabled");
                }
                break;
        }
    }

    private void VerifyRegister()
    {
        SQspiCommandParameters cmdPrms = new SQspiCommandParameters("Read Register", AlgoS28Hx.READ_ANY_REGISTER4, 1, 1, 0x1, 4, 0, 8);
        byte[] readData;
        if (_api.ReadDataFifo(cmdPrms, 0x00000002, 1, 1, out readData).Fail)
        {
            throw new ViperException(ErrorCodes.ReadError, $"Fail to Read Nonvolatile Configuration Register 1");
        }

        // All eight bits must match the reference exactly, unlike the masked checks in the other
        // register operations.
        if (_parameters.Ref.NonVolatileConfReg1 != readData[0])
        {
            throw new ViperException(ErrorCodes.OtpProtectionBits,
                $"Nonvolatile Config Register 1 - Expected:0x{_parameters.Ref.NonVolatileConfReg1:X2} - Actual:0x{readData[0]:X2} ");
        }

        // The state logged comes from the reference byte, which the check above has just shown
        // equals the device byte.
        if ((_parameters.Ref.NonVolatileConfReg1 & 0x10) == 0x10)
        {
            Logger.Info($"Nonvolatile Configuration Register 1 - Bit 4 (OTP): Protection Enabled");
            Logger.Info($"Updated Nonvolatile Configuration Register 1: {readData[0]:X2}");
        }
        else
        {
            Logger.Info($"Nonvolatile Configuration Register 1 - Bit 4 (OTP): Protection Disabled");
        }
    }

    /// <summary>
    /// Validate, Test and the data exchange members below return false or null without doing any
    /// work.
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
}

/// <summary>
/// Checks, without writing, that the device's register 2, its register 0 and nine register bytes
/// from address 0x50 up do not conflict with the reference values in the settings. Run behaves the
/// same for every JobOperation.
/// </summary>
[Serializable]
public class AlgoS28HxCheckOtpBits : IRun, IOperation
{
    protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
    private IAlgoFpgaV04 _api;
    private AlgoS28HAlgorithmSettings _parms;
    public bool Optional { get { return true; } }
    public bool Enabled { get; set; }
    public string Name { get { return "Check Otp Bits in Configuration Register 1 (Bit 4) and Endurance Flex Architecture Register"; } }
    public bool ModifiesDevice { get { return false; } }
    public bool RunSerial { get { return false; } }

    public AlgoS28HxCheckOtpBits(IAlgoFpgaV04 api, AlgoS28HAlgorithmSettings parameter)
    {
        _api = api;
        _parms = parameter;
        Enabled = true;
    }
    public void Run()
    {
        //Check OTP bit in configuration register 1
        SQspiCommandParameters cmdPrms = new SQspiCommandParameters("Read Register", AlgoS28Hx.READ_ANY_REGISTER4, 1, 1, 0x1, 4, 0, 8);
        byte[] readData;
        if (_api.ReadDataFifo(cmdPrms, 0x00000002, 1, 1, out readData).Fail)
        {
            throw new ViperException(ErrorCodes.ReadError, $"Fail to Read Nonvolatile Configuration Register 1");
        }
        //Check OTP bit in configuration status register
        byte[] statusData;
        // The same read command is reused with address 0. The result is the status byte that is
        // tested against 0x1C and compared with Ref.StatusReg below.
        if (_api.ReadDataFifo(cmdPrms, 0x00000000, 1, 1, out statusData).Fail)
        {
            throw new ViperException(ErrorCodes.ReadError, $"Fail to Read Status Register");
        }
        Logger.Info($"User Nonvolatile Configuration Register 1: {_parms.Ref.NonVolatileConfReg1:X2}");
        Logger.Info($"Device Nonvolatile Configuration Register 1: {readData[0]:X2}");
        // Once bit 4 is set on the device, a reference with bit 4 clear is rejected; for example,
        // reference 0x02 against device 0x12 throws OtpFailedToClear.
        if (((_parms.Ref.NonVolatileConfReg1 & 0x10) == 0) && ((readData[0] & 0x10) == 0x10))
        {
            throw new ViperException(ErrorCodes.OtpFailedToClear, $"Unable to write already programmed OTP Bit to default. Configuration Register 1 (Bit 4) - Expected: {_parms.Ref.NonVolatileConfReg1:X2} - Actual: {readData[0]:X2}");
        }
        // When device bit 4 is set, three checks follow in order, each one throwing. The whole
        // register byte must equal the reference, status bits 2 to 4 (mask 0x1C) must all be
        // clear, and the whole status byte must equal Ref.StatusReg. Because the 0x1C test comes
        // first, a status of 0x04 throws OtpBitsAlreadySet even when Ref.StatusReg is also 0x04.
        // When device bit 4 is clear, the status byte is read but never checked.
        if ((readData[0] & 0x10) == 0x10)
        {
            if (readData[0] != _parms.Ref.NonVolatileConfReg1)
            {
                throw new ViperException(ErrorCodes.OtpProtectionBits, $"Nonvolatile Config Register 1 Bit 4 (OTP) is Enabled. Unable to Program Configuration Register 1 - Expected: {_parms.Ref.NonVolatileConfReg1:X2} - Actual: {readData[0]:X2}");
            }
            if ((statusData[0] & 0x1C) != 0)
            {
                throw new ViperException(ErrorCodes.OtpBitsAlreadySet, $"Nonvolatile Config Register 1 Bit 4 (OTP) is Enabled. Unable to Erase Flash. Status Register is already Locked to Protect Memory Region(s) of Flash. Configuration Register 1: {readData[0]:X2}");
            }
            if (statusData[0] != _parms.Ref.StatusReg)
            {
                throw new ViperException(ErrorCodes.OtpProtectionBits, $"Nonvolatile Config Register 1 Bit 4 (OTP) is Enabled. Unable to Program Status Register - Expected: {_parms.Ref.StatusReg:X2} - Actual: {statusData[0]:X2}");
            }
        }
        //Check OTP bit in endurance flex architecture register
        Logger.Info($"User Endurance Flex Architecture Register Values: {_parms.Ref.EnduranceFlexArchitectReg0Lower:X2} {_parms.Ref.EnduranceFlexArchitectReg1Lower:X2} {_parms.Ref.EnduranceFlexArchitectReg1Upper:X2} {_parms.Ref.EnduranceFlexArchitectReg2Lower:X2} {_parms.Ref.EnduranceFlexArchitectReg2Upper:X2} {_parms.Ref.EnduranceFlexArchitectReg3Lower:X2} {_parms.Ref.EnduranceFlexArchitectReg3Upper:X2} {_parms.Ref.EnduranceFlexArchitectReg4Lower:X2} {_parms.Ref.EnduranceFlexArchitectReg4Upper:X2}");
        // Ordered so that index i lines up with AddrList[i] in OtpCheckEndurance: register 0 lower
        // first, then lower and upper for each of registers 1 to 4.
        byte[] value = new byte[]
        {
            _parms.Ref.EnduranceFlexArchitectReg0Lower, _parms.Ref.EnduranceFlexArchitectReg1Lower, _parms.Ref.EnduranceFlexArchitectReg1Upper, _parms.Ref.EnduranceFlexArchitectReg2Lower, _parms.Ref.EnduranceFlexArchitectReg2Upper, _parms.Ref.EnduranceFlexArchitectReg3Lower, _parms.Ref.EnduranceFlexArchitectReg3Upper, _parms.Ref.EnduranceFlexArchitectReg4Lower, _parms.Ref.EnduranceFlexArchitectReg4Upper
        };
        OtpCheckEndurance(value);
    }

    private void OtpCheckEndurance(byte[] value)
    {
        // Address for each index of value. 0x51 is absent, so register 0 has a single byte at
        // 0x50, and registers 1 to 4 take consecutive lower/upper pairs from 0x52 to 0x59.
        uint[] AddrList = new uint[] { 0x50, 0x52, 0x53, 0x54, 0x55, 0x56, 0x57, 0x58, 0x59 };

        SQspiCommandParameters cmdPrms = new SQspiCommandParameters("Read Endurance Flex Architecture Register", AlgoS28Hx.READ_ANY_REGISTER4, 1, 1, 0x1, 4, 0, 8);
        // Register number used only in log and exception text. The chain below makes it equal to
        // (i + 1) / 2 in integer division for every i from 0 to 8; for example, i = 3 and i = 4
        // both give 2.
        uint sector = 0;

        for (uint i = 0; i < 9; i++)
        {
            if (i == 0)
            {
                sector = 0;
            }
            else if (i == 1)
            {
                sector = 1;
            }
            else if (i == 2)
            {
                sector = 1;
            }
            else if (i == 3)
            {
                sector = 2;
            }
            else if (i == 4)
            {
                sector = 2;
            }
            else if (i == 5)
            {
                sector = 3;
            }
            else if (i == 6)
            {
                sector = 3;
            }
            else if (i == 7)
            {
                sector = 4;
            }
            else if (i == 8)
            {
                sector = 4;
            }
            string registerHalf;

            // The label comes from the parity of the index; register 0 has only a lower byte. It is
            // used only in log and exception text.
            if (i % 2 == 0 && i != 0)
            {
                registerHalf = "Upper";
            }
            else
            {
                registerHalf = "Lower";
            }
            byte[] readData;

            if (_api.ReadDataFifo(cmdPrms, AddrList[i], 1, 1, out readData).Fail)
            {
                throw new ViperException(ErrorCodes.OtpProtectionBits, $" Failed to read Endurance Flex Architecture Register");
            }
            Logger.Info($"Device Endurance Flex Architecture Register {registerHalf} {sector} Value: {readData[0]:X2}");
            // Every bit set in the reference byte must also be set on the device; bits set only on
            // the device are allowed. With reference 0xF0 and device 0xB0, 0xF0 & 0xB0 is 0xB0,
            // not 0xF0, because bit 6 is missing, so the check throws. Reference 0x30 against
            // device 0xB0 passes.
            if ((value[i] & readData[0]) != value[i])
            {
                throw new ViperException(ErrorCodes.OtpFailedToClear, $"Unable to write already programmed OTP Bit to default. Endurance Flex Architecture Register {registerHalf} {sector} - Expected: 0x{value[i]:X2} - Actual: 0x{readData[0]:X2}");
            }
        }
    }

    /// <summary>
    /// Validate, Test and the data exchange members below return false or null without doing any
    /// work.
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
}
