/*
 * Sets status register 1 to 0x00 on program jobs and then checks it, and on verify jobs only
 * checks it; other job operations do nothing. Programming is refused while the settings are in an
 * OPI mode. The write goes to address 0. VerifyStatusRegister reads the register with its own read
 * command and compares it under StatusRegisterMask from the settings.
 */
using System;
using System.Collections.ObjectModel;
using AlgoApi;
using AlgoFoundation;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using DataIO.Viper.DriverInterface.Driver.Algo.Nvm.Interfaces;
using ViperExceptions;

namespace WellaVia.AlgoS28H;

/// <summary>
/// Writes 0 to status register 1 during program and checks the masked value on program and verify.
/// </summary>
[Serializable]
public class AlgoS28HxClearStatusRegister : IRun, IOperation
{
    protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
    private IAlgoFpgaV04 _api;
    private AlgoS28HAlgorithmSettings _parameters;
    /// <summary>
    /// Fixed at 0x00 by the constructor; it is both the byte written and the value expected after
    /// masking.
    /// </summary>
    private byte _statusRegisterValue;

    public bool Optional
    {
        get { return true; }
    }

    public string Name
    {
        get { return "Clear Status Register "; }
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

    public AlgoS28HxClearStatusRegister(IAlgoFpgaV04 api, AlgoS28HAlgorithmSettings parameters)
    {
        _api = api;
        _parameters = parameters;
        Enabled = true;
        _statusRegisterValue = 0x00;
    }

    public void Run()
    {
        if (_parameters.JobOperation == JobOperation.Program)
        {
            // OPI and OPI DDR modes stop programming, as in the auto-boot operation; InterfaceMode
            // is set to Spi in the settings before the exception is thrown.
            if ((_parameters.InterfaceMode == S25XInterfaceMode.Opi) ||
                (_parameters.InterfaceMode == S25XInterfaceMode.OpiDdr))
            {
                _parameters.InterfaceMode = S25XInterfaceMode.Spi;
                throw new ViperException(ErrorCodes.SpiMismatch, "OPI to SPI mode switch missing !!!");
            }

            SQspiCommandParameters cmdPrms = new SQspiCommandParameters("Write Register", 0x71, 1, 1, 0x1, 4, 0, 0, 5, 6,
                                                                        0xFE, 0x00, 0xFF);
            _api.WriteCmdFifoData(cmdPrms, 0x00000000, new byte[] { _statusRegisterValue }, true, true);

            VerifyStatusRegister(_statusRegisterValue);
        }
        else if (_parameters.JobOperation == JobOperation.Verify)
        {
            VerifyStatusRegister(_statusRegisterValue);
        }
    }

    private void VerifyStatusRegister(byte statusRegisterValue)
    {
        SQspiCommandParameters cmdPrms = new SQspiCommandParameters("Read Status Register", 0x05, 1, 0, 0x1, 0, 0, 0, 8);

        byte[] readData;
        if (_api.ReadDataFifo(cmdPrms, 0x00000000, 1, 1, out readData).Fail)
        {
            throw new ViperException(ErrorCodes.OtpProtectionBits, "Fail to Read Status Register");
        }

        // Bits outside StatusRegisterMask are ignored. With mask 0x1C, a read of 0x02 gives 0x02 &
        // 0x1C = 0x00 and passes, while a read of 0x04 fails. The exception shows the raw unmasked
        // byte.
        if (statusRegisterValue != (readData[0] & _parameters.StatusRegisterMask))
        {
            throw new ViperException(ErrorCodes.OtpProtectionBits, $"Status Register 1: - Expected:0x{statusRegisterValue:X2} - Actual:0x{readData[0]:X2} ");
        }

        // The logged value is the expected byte, not the byte read from the device.
        Logger.Info($"Dut{_parameters.DutId} - Status Register 1: {statusRegisterValue:X2}");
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
