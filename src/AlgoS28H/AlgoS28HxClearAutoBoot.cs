/*
 * Clears four consecutive register bytes at addresses 0x42 through 0x45 on program jobs and reads
 * them back, and on verify jobs only reads them back; other job operations do nothing. Run refuses
 * to program while the settings are in an OPI mode. It then writes _clearValue to each address,
 * issues one follow-up command and calls VerifyAutoBoot, which compares each byte under the
 * per-byte mask from the settings. Every failure is raised as a ViperException, so no later byte
 * is touched once an earlier one fails.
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
/// Clears the four auto-boot register bytes at addresses 0x42–0x45 during program and checks them
/// on program and verify.
/// </summary>
[Serializable]
public class AlgoS28HxClearAutoBoot : IRun, IOperation
{
    protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
    private IAlgoFpgaV04 _api;
    private AlgoS28HAlgorithmSettings _parameters;
    /// <summary>
    /// Set to 0x00 in the constructor; it is both the byte written and the value expected back
    /// after masking.
    /// </summary>
    private byte _clearValue;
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


    public AlgoS28HxClearAutoBoot(IAlgoFpgaV04 api, AlgoS28HAlgorithmSettings parameters)
    {
        _api = api;
        _parameters = parameters;
        Enabled = true;
        _clearValue = 0x00;

    }

    public void Run()
    {
        if (_parameters.JobOperation == JobOperation.Program)
        {
            // Programming is refused in OPI and OPI DDR modes. InterfaceMode is switched to Spi in
            // the settings before the exception is thrown, so the changed mode remains after Run
            // fails.
            if ((_parameters.InterfaceMode == S25XInterfaceMode.Opi) ||
                (_parameters.InterfaceMode == S25XInterfaceMode.OpiDdr))
            {
                _parameters.InterfaceMode = S25XInterfaceMode.Spi;
                throw new ViperException(ErrorCodes.SpiMismatch, "OPI to SPI mode switch missing !!!");
            }

            // Bit-range labels indexed by the same i as the address offset and used only in
            // messages: offset 0 at 0x42 is (7-0), and offset 3 at 0x45 is (31-24).
            string[] name = { "(7-0)", "(15-8)", "(23-16)", "(31-24)" };

            SQspiCommandParameters cmdPrms = new SQspiCommandParameters("Write Auto Boot Register", 0x71, 1, 1, 0x1, 4, 0, 0, 5,
                                                                        6, 0xFFFFFFFE, 0x00, 0xFFFFFF9F);

            for (uint i = 0; i < 4; i++)
            {
                var response = _api.WriteCmdFifoData(cmdPrms, 0x42 + i, new byte[] { _clearValue }, true, true);
                if (response.Fail)
                {
                    throw new ViperException(ErrorCodes.OtpProtectionBits,
                        $"Failed to write Auto Boot Register {name[i]} - Status:0x{response.ResponseValue:X8} - {response.ResponseString}");
                }
            }
            uint sr1;
            // Runs once, after all four writes succeed; a true return from SendCommand is treated
            // as failure, and the returned value is shown in hex.
            if (_api.SendCommand(out sr1, 0x04, 0, 0, 0))
            {
                throw new ViperException(ErrorCodes.HardError, $" Failed to reset WREN: {sr1:X} ");
            }

            VerifyAutoBoot();
        }
        else if (_parameters.JobOperation == JobOperation.Verify)
        {
            VerifyAutoBoot();
        }
    }

    private void VerifyAutoBoot()
    {
        string[] name = { "(7-0)", "(15-8)", "(23-16)", "(31-24)" };

        SQspiCommandParameters cmdPrms = new SQspiCommandParameters("Read Auto Boot Register", AlgoS28Hx.READ_ANY_REGISTER4, 1, 1, 0x1, 4, 0, 8);

        for (uint i = 0; i < 4; i++)
        {
            byte[] readData1;

            if (_api.ReadDataFifo(cmdPrms, 0x42 + i, 1, 1, out readData1).Fail)
            {
                throw new ViperException(ErrorCodes.ReadError, $"Fail to Read AutoBoot Register - Address: {0x42 + i:X}");
            }
            // Only bits set in AutoBootMask[i] are compared, so bits outside the mask may hold
            // anything. With mask 0x0F and a read of 0x30, 0x30 & 0x0F is 0x00 and the check
            // passes. The log line below shows the unmasked byte.
            if (_clearValue != (readData1[0] & _parameters.AutoBootMask[i]))
            {
                throw new ViperException(ErrorCodes.OtpFailedToClear, $"Auto Boot Register {name[i]}  - Expected:0x{_clearValue:X2} - Actual:0x{readData1[0]:X2} ");
            }

            Logger.Info($"Auto Boot Register {name[i]}: {readData1[0]:X2}");
        }

    }

    /// <summary>
    /// Validate, Test and the data exchange members below do no work; they return false or null.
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
