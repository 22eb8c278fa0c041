using System;
using System.Collections.ObjectModel;
using AlgoApi;
using AlgoFoundation;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;

namespace WellaVia;

/// <summary>
/// Clear old and setup new pre-operation setup registers value on the device.
/// </summary>
[Serializable]
public class AlgoS28HxClearAndPreRegisterSetup : IRun, IOperation
{
    private IAlgoApi _api;
    private AlgoS25HxAlgorithmSettings _parameters;
    private AlgoS25HxData _algoS25HxData;
    private AlgoS28Hx _refAlgoS28Hx;

    private byte _statusRegisterValue;
    /// <summary>
    /// Kept as the caller's array, not a copy, so the bits ORed in by Run are visible to the caller
    /// afterwards. Indices 0 to 4 are read, so it needs at least five bytes.
    /// </summary>
    private byte[] _configurationRegisterValues;

    /// <summary>
    /// S28 device pre-setup registers.
    /// </summary>
    /// <param name="api">Algo Api.</param>
    /// <param name="parameters">Algo parameters.</param>
    /// <param name="algoS25HxData">S25XData.</param>
    /// <param name="statusRegisterValue">Status Register.</param>
    /// <param name="configurationRegisterValues">Configuration Register Values.</param>
    /// <exception cref="ViperException">ErrorCodes.ParameterInvalid.</exception>
    public AlgoS28HxClearAndPreRegisterSetup(IAlgoApi api, AlgoS25HxAlgorithmSettings parameters,
        AlgoS25HxData algoS25HxData, byte statusRegisterValue, byte[] configurationRegisterValues)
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
        _statusRegisterValue = statusRegisterValue;
        _configurationRegisterValues = configurationRegisterValues;
    }

    protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

    /// <summary>
    /// Optional.
    /// </summary>
    public bool Optional => true;

    /// <summary>
    /// Name.
    /// </summary>
    public string Name => "Device Registers ";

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
        switch (_parameters.JobOperation)
        {
            case JobOperation.Program:
                // Programming runs at 50 MHz. The configured speed is put back only at the end of
                // this branch, so an exception on the way leaves the clock at 50 MHz.
                _api.ClockSpeed = ClockFrequency.C50MHz;


                if (_parameters.InterfaceMode is S25XInterfaceMode.Opi or S25XInterfaceMode.OpiDdr)
                {
                    _parameters.InterfaceMode = S25XInterfaceMode.Spi;
                    // OPI mode must be converted to SPI.
                    throw new ViperException(ErrorCodes.Shmoo, "OPI to SPI mode switch missing !!!");
                }

                // Bit 3 of CR3 takes precedence over the CR1 bits: when it is set, the CR1 hybrid
                // bits are not looked at.
                if ((_parameters.Ref.NonVolatileConfReg3 & 0x08) == 0x08)
                {
                    // user has selected uniform 256kb; set it up but don't verify.
                    _parameters.SectorSetup[0] = S25XSectorStructureType.UniForm256K;
                }
                else
                {
                    // Bit 6 is tested before bit 2, so a CR1 with both set (0x44) is taken as
                    // HybridConfiguration.
                    if ((_parameters.Ref.NonVolatileConfReg1 & 1 << 6) == 1 << 6)
                    {
                        _parameters.SectorSetup[0] = S25XSectorStructureType.HybridConfiguration;
                    }
                    else if ((_parameters.Ref.NonVolatileConfReg1 & 1 << 2) == 1 << 2)
                    {
                        _parameters.SectorSetup[0] = S25XSectorStructureType.TopHybridConfiguration;
                    }
                    else
                    {
                        // bottom hybrid, nothing to set.
                        _parameters.SectorSetup[0] = S25XSectorStructureType.BottomHybridConfiguration;
                    }
                }

                Logger.Info("   DUT{0} - Sector Setup detected: {1} ", _parameters.DutId,
                    _parameters.SectorSetup[0].ToString());

                // 0x44 keeps only bits 6 and 2, the sector bits tested above. Example: Ref CR1
                // 0x54 with byte 0 at 0x10 gives 0x10 | 0x44 = 0x54. Bits are only added here,
                // never cleared.
                _configurationRegisterValues[0] |= (byte)(_parameters.Ref.NonVolatileConfReg1 & 0x44);
                // we allow only hybrid/bottom needs to setup the hybrid bit properly.
                _configurationRegisterValues[2] |= (byte)(_parameters.Ref.NonVolatileConfReg3 & 0x08);

                // These writes use the bytes after the ORs above, so the ORs must stay before
                // them.
                _algoS25HxData.WriteAnyRegister4(RegisterAddress.Status1Nv, _statusRegisterValue, "NonVolatile Status Register 1: ");
                _algoS25HxData.WriteAnyRegister4(RegisterAddress.Config2Nv, _configurationRegisterValues[1],
                    "NonVolatile Config Register 2: ");
                // write the nonvolatile
                _algoS25HxData.WriteAnyRegister4(RegisterAddress.Config1Nv, _configurationRegisterValues[0],
                    "NonVolatile Config Register 1: ");
                _algoS25HxData.WriteAnyRegister4(RegisterAddress.Config4Nv, _configurationRegisterValues[3],
                    "NonVolatile Config Register 4: ");
                _algoS25HxData.WriteAnyRegister4(RegisterAddress.Config3Nv, _configurationRegisterValues[2],
                    "NonVolatile Config Register 3: ");
                _algoS25HxData.WriteAnyRegister4(RegisterAddress.Config5Nv, _configurationRegisterValues[4],
                    "NonVolatile Config Register 5: ");

                // send reset WREN
                byte command = 0x04;
                // A true return is taken as failure and stops before the stored copy and the
                // verification below.
                if (_api.SendCommand(out var response, command))
                    throw new ViperException(ErrorCodes.ParameterInvalid,
                        $" Failed to reset WREN: {response} ");

                // These copies feed PostRegisterSetup, which writes indices 1 to 3 into the
                // volatile CR2, CR3 and CR4.
                _parameters.NonVolatileConfRegister[0][0] = _configurationRegisterValues[0];
                _parameters.NonVolatileConfRegister[0][1] = _configurationRegisterValues[1];
                _parameters.NonVolatileConfRegister[0][2] = _configurationRegisterValues[2];
                _parameters.NonVolatileConfRegister[0][3] = _configurationRegisterValues[3];
                _parameters.NonVolatileConfRegister[0][4] = _configurationRegisterValues[4];
                // Read back right after writing; a mismatch throws DeviceComparison before the
                // clock is restored.
                VerifyStatusRegister(_statusRegisterValue);
                VerifyNonvolatileConfigurationRegister(_configurationRegisterValues);

                _api.ClockSpeed = _parameters.ClockSpeed;
                break;
            // Verify only compares the device against the given bytes; the sector bits ORed in by
            // the Program branch are not added here. Other job operations do nothing.
            case JobOperation.Verify:
                VerifyStatusRegister(_statusRegisterValue);
                VerifyNonvolatileConfigurationRegister(_configurationRegisterValues);

                break;
        }
    }

    /// <summary>
    /// Verify Status Register. 
    /// </summary>
    /// <param name="statusRegisterValue">Expected Status Register value.</param>
    /// <exception cref="ViperException">Verification Failed.</exception>
    private void VerifyStatusRegister(byte statusRegisterValue)
    {
        // Only the first response byte is compared, and all eight bits must match.
        apiResponseDetails readSpecialData = _api.ReadSpecialData(0x05, 1, 10);
        if (statusRegisterValue != readSpecialData.ResponseData[0])
        {
            throw new ViperException(ErrorCodes.DeviceComparison,
                $"Status Register - Bit:[7-0] - Expected:0x{statusRegisterValue:X} - Actual:0x{readSpecialData.ResponseData[0]:X} ");
        }
    }

    /// <summary>
    /// Verify the Nonvolatile Configuration Register.
    /// </summary>
    /// <param name="configBytes">Configuration Registers.</param>
    /// <exception cref="ViperException">Verification Failed</exception>
    private void VerifyNonvolatileConfigurationRegister(byte[] configBytes)
    {
        // Assumes CR1 to CR5 have consecutive addresses starting at Config1Nv, so configBytes[i]
        // is checked against register i + 1. The first mismatch throws, so later registers are not
        // read.
        for (uint address = 0; address < 5; address++)
        {
            var regName = $"Non Volatile Config Register {address + 1}: ";
            var actualValue =
                _algoS25HxData.ReadAnyRegister4(RegisterAddress.Config1Nv + address, regName, false);

            if (configBytes[address] != actualValue)
            {
                throw new ViperException(ErrorCodes.DeviceComparison,
                    $"{regName} - Expected:0x{configBytes[address]:X2} - Actual:0x{actualValue:X2} ");
            }
        }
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
        return false;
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
