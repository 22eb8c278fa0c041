/*
 * Sets a flash device's configuration registers from the algorithm parameters, or reads them back
 * into those parameters, depending on the job operation. For Program, Run writes nonvolatile
 * registers 1 to 5 and fixed volatile values. If register 5 enables octal mode, it returns the
 * device to SPI, then verifies every register and records the sector layout. Verify only checks
 * and records. None reads every register and copies the nonvolatile values into the shared
 * reference settings. IdentifySectorStructure reads those reference values, so it always runs
 * after they have been written or read.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using AlgoApi;
using AlgoFoundation;
using ViperExceptions;

namespace WellaVia.AlgoS28H
{
    /// <summary>
    /// One step of an algorithm run that reports itself as optional, device-modifying and not
    /// serial; Enabled starts true in the constructor.
    /// </summary>
    [Serializable] //Used in algo setup
    public class AlgoS28HxConfigurationRegisterSetup : IRun, IOperation
    {
        private IAlgoFpgaV04 _api;
        /// <summary>
        /// _algoS25HxData carries every register read and write, while _api is used only for raw
        /// FIFO commands and pin access on the octal-to-SPI path.
        /// </summary>
        private AlgoS25HxAlgorithmSettings _parameters;
        private AlgoS25HxData _algoS25HxData;
        /// <summary>
        /// Same object as _parameters.Ref, typed as AlgoS28Hx; register 5 is always read and
        /// written through this field, while registers 1 to 4 go through _parameters.Ref.
        /// </summary>
        private AlgoS28Hx _refAlgoS28Hx;
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        public bool Optional => true;

        public string Name => "Device Registers Setup";

        public bool ModifiesDevice => true;

        public bool RunSerial => false;

        public bool Enabled { get; set; }

        public AlgoS28HxConfigurationRegisterSetup(IAlgoFpgaV04 api, AlgoS25HxAlgorithmSettings parameters, AlgoS25HxData algoS25HxData)
        {
            _api = api;
            _parameters = parameters;
            _algoS25HxData = algoS25HxData;
            Enabled = true;
            // A null Ref and a Ref of another type both give null from 'as', so either one stops
            // construction here instead of failing later inside Run.
            _refAlgoS28Hx = _parameters.Ref as AlgoS28Hx;

            if (_refAlgoS28Hx is null)
            {
                throw new ViperException(ErrorCodes.OperationFailed, $"{nameof(AlgoS28HxConfigurationRegisterSetup)} - AlgoS28Hx reference is null.");
            }
        }

        //Run --- Derived from IRun Interface Class
        public void Run()
        {
            // Assigned separately by the Program and None paths before each use.
            byte nonvolConfigRegister1Check;

            switch (_parameters.JobOperation)
            {
                case JobOperation.Program:

                    // Read before any write so that the register 1 write further down can be
                    // skipped when the device already holds the target value.
                    nonvolConfigRegister1Check = _algoS25HxData.ReadAnyRegister4(RegisterAddress.Config1Nv, "Read - Nonvolatile Configuration Register 1:", false, 0);

                    //Configuration Register Map
                    _algoS25HxData.WriteAnyRegister4(RegisterAddress.Config4Nv, _parameters.Ref.NonVolatileConfReg4, "NonVolatile Config Register 4: ", true);
                    // The fixed volatile values written in Run (0xA8 here, 0x30, 0x88 and 0x40
                    // later) are the constants VerifyRegisters expects, so a change to one must be
                    // made in both places.
                    _algoS25HxData.WriteAnyRegister4(RegisterAddress.Config4V, 0xA8, "Volatile Config Register 4: ", true);

                    _algoS25HxData.WriteAnyRegister4(RegisterAddress.Config3Nv, _parameters.Ref.NonVolatileConfReg3, "NonVolatile Config Register 3: ", true);
                    _algoS25HxData.WriteAnyRegister4(RegisterAddress.Config3V, 0x30, "Volatile Config Register 3: ", true);

                    // The write is skipped when the current value equals the target. The written
                    // value has bit 4 cleared by 0xEF: a target of 0x56 goes out as 0x46, and
                    // VerifyRegisters expects the same masked value.
                    if (nonvolConfigRegister1Check != _parameters.Ref.NonVolatileConfReg1)
                    {
                        _algoS25HxData.WriteAnyRegister4(RegisterAddress.Config1Nv, (byte)(_parameters.Ref.NonVolatileConfReg1 & 0xEF), "NonVolatile Config Register 1: ", true);
                    }
                    
                    _algoS25HxData.WriteAnyRegister4(RegisterAddress.Config2Nv, _parameters.Ref.NonVolatileConfReg2, "NonVolatile Config Register 2: ", true);

                    // When bit 7 of register 2 is clear, 0xB7 puts the device back in 4-byte
                    // addressing, and volatile register 2 gets 0x88 below, so the device keeps
                    // the four address bytes that every command here sends.
                    if ((_parameters.Ref.NonVolatileConfReg2 & 0x80) == 0)                                                                                      // if 4-byte addressing is not set...
                    {
                        _algoS25HxData.Set4ByteAddressing(false);                                                                                               // ... reset 4ByteAddressing variable
                    }

                    _algoS25HxData.WriteAnyRegister4(RegisterAddress.Config2V, 0x88, "Volatile Config Register 2: ", true);

                    _algoS25HxData.WriteAnyRegister4(RegisterAddress.Config5Nv, _refAlgoS28Hx.NonVolatileConfReg5, "NonVolatile Config Register 5: ", false);

                    // When bit 0 of register 5 is set, InterfaceMode is Opi for the commands that
                    // follow and returns to Spi after the 100 ms wait. Bit 1 then picks the route:
                    // 0x03 takes the pin-driven DDR path, 0x01 the FIFO-based SDR path, and 0x00
                    // the else branch.
                    if ((_refAlgoS28Hx.NonVolatileConfReg5 & 0x1) == 0x1) // OCTAL Enabled
                    {
                        _parameters.InterfaceMode = S25XInterfaceMode.Opi;

                        if ((_refAlgoS28Hx.NonVolatileConfReg5 & 0x2) == 0x2) //DDR
                        {
                            Logger.Info("Progress: Octal DDR --> SPI");
                            ResetOpiDdrToSpi();
                        }
                        else
                        {
                            Logger.Info("Progress: Octal SDR --> SPI");
                            SQspiCommandParameters wreParameters = new SQspiCommandParameters("Write Enable", (byte)S25FlCommands.WREN, 8, 8, 8, 0, 0, 0);
                            byte[] wretxData = new byte[] { 0x06 };
                            _api.WriteCmdFifoData(wreParameters, 0x00000000, wretxData, false);

                            SQspiCommandParameters wrarParameters = new SQspiCommandParameters("Write Any Register", (byte)S25FlCommands.WRAR, 8, 8, 8, 0, 0, 0);
                            // The same six bytes that ResetOpiDdrToSpi places on the pin data bus
                            // one at a time.
                            byte[] wrartxData = new byte[] { 0x71, 0x00, 0x80, 0x00, 0x06, 0x40 };
                            _api.WriteCmdFifoData(wrarParameters, 0x00000000, wrartxData, false);
                        }

                        Thread.Sleep(100);
                        _parameters.InterfaceMode = S25XInterfaceMode.Spi;
                    }
                    else // OCTAL Not Enabled
                    {
                        _algoS25HxData.WriteAnyRegister4(RegisterAddress.Config5V, 0x40, "Volatile Config Register 5: ", true);
                    }

                    // A mismatch throws out of VerifyRegisters, so SectorSetup is set only after
                    // every register has been checked.
                    VerifyRegisters();
                    IdentifySectorStructure();

                    break;

                case JobOperation.Verify:
                    VerifyRegisters();
                    IdentifySectorStructure();
                    break;

                case JobOperation.None:

                    // An all-0xFF unique ID is taken as read protection: the step logs and leaves
                    // the switch without reading registers or setting SectorSetup.
                    if (_parameters.UniqueId.SequenceEqual<byte>(new byte[] { 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF }))
                    {
                        Logger.Info("Read Password Protection Mode is set. Registers protected from reading");
                        break;
                    }
                    nonvolConfigRegister1Check = _algoS25HxData.ReadAnyRegister4(RegisterAddress.Config1Nv, $"Dut{_parameters.DutId} Read - Nonvolatile Configuration Register 1:", true, 0);
                    byte nonvolConfigRegister2Check = _algoS25HxData.ReadAnyRegister4(RegisterAddress.Config2Nv, $"Dut{_parameters.DutId} Read - Nonvolatile Configuration Register 2:", true, 0);
                    byte nonvolConfigRegister3Check = _algoS25HxData.ReadAnyRegister4(RegisterAddress.Config3Nv, $"Dut{_parameters.DutId} Read - Nonvolatile Configuration Register 3:", true, 0);
                    byte nonvolConfigRegister4Check = _algoS25HxData.ReadAnyRegister4(RegisterAddress.Config4Nv, $"Dut{_parameters.DutId} Read - Nonvolatile Configuration Register 4:", true, 0);
                    byte nonvolConfigRegister5Check = _algoS25HxData.ReadAnyRegister4(RegisterAddress.Config5Nv, $"Dut{_parameters.DutId} Read - Nonvolatile Configuration Register 5:", true, 0);

                    _algoS25HxData.ReadAnyRegister4(RegisterAddress.Config1V, $"Dut{_parameters.DutId} Read - Volatile Configuration Register 1:", true, 0);
                    _algoS25HxData.ReadAnyRegister4(RegisterAddress.Config2V, $"Dut{_parameters.DutId} Read - Volatile Configuration Register 2:", true, 0);
                    _algoS25HxData.ReadAnyRegister4(RegisterAddress.Config3V, $"Dut{_parameters.DutId} Read - Volatile Configuration Register 3:", true, 0);
                    _algoS25HxData.ReadAnyRegister4(RegisterAddress.Config4V, $"Dut{_parameters.DutId} Read - Volatile Configuration Register 4:", true, 0);
                    _algoS25HxData.ReadAnyRegister4(RegisterAddress.Config5V, $"Dut{_parameters.DutId} Read - Volatile Configuration Register 5:", true, 0);

                    // Overwrites the shared reference settings with the device's values, so
                    // IdentifySectorStructure and anything else that reads Ref sees what the
                    // device holds.
                    _parameters.Ref.NonVolatileConfReg1 = nonvolConfigRegister1Check;
                    _parameters.Ref.NonVolatileConfReg2 = nonvolConfigRegister2Check;
                    _parameters.Ref.NonVolatileConfReg3 = nonvolConfigRegister3Check;
                    _parameters.Ref.NonVolatileConfReg4 = nonvolConfigRegister4Check;
                    _refAlgoS28Hx.NonVolatileConfReg5 = nonvolConfigRegister5Check;

                    IdentifySectorStructure();
                    break;
            }
        }

        //SetDataBus
        private void SetDataBus(byte data)
        {
            // Places one byte on pins EX9 to EX16, bit 0 on EX9 up to bit 7 on EX16; for example,
            // 0x71 drives EX9, EX13, EX14 and EX15 high and the rest low.
            _api.SetPin("EX9", ((data & 0x01) == 0x01));
            _api.SetPin("EX10", ((data & 0x02) == 0x02));
            _api.SetPin("EX11", ((data & 0x04) == 0x04));
            _api.SetPin("EX12", ((data & 0x08) == 0x08));
            _api.SetPin("EX13", ((data & 0x10) == 0x10));
            _api.SetPin("EX14", ((data & 0x20) == 0x20));
            _api.SetPin("EX15", ((data & 0x40) == 0x40));
            _api.SetPin("EX16", ((data & 0x80) == 0x80));
        }

        //ResetOpiDdrToSpi
        private void ResetOpiDdrToSpi()
        {
            // Sends write enable with no data bytes, then drives six bytes by pin with EX1 held
            // low. 0x71 sees a rising then a falling EX18 edge. Each later byte is set on the bus
            // before one EX18 edge, alternating rising and falling.
            SQspiCommandParameters wreParameters = new SQspiCommandParameters("WREN", (byte)S25FlCommands.WREN, 8, 8, 8, 0, 0, 0);
            byte[] wretxData = new byte[] { };
            _api.WriteCmdFifoData(wreParameters, 0x00000000, wretxData, false);
            _api.SetPin("EX18", false);
            _api.SetPin("EX1", false);
            SetDataBus(0x71);
            _api.SetPin("EX18", true);
            _api.SetPin("EX18", false);
            SetDataBus(0x00);
            _api.SetPin("EX18", true);
            SetDataBus(0x80);
            _api.SetPin("EX18", false);
            SetDataBus(0x00);
            _api.SetPin("EX18", true);
            SetDataBus(0x06);
            _api.SetPin("EX18", false);
            SetDataBus(0x40);
            _api.SetPin("EX18", true);
            _api.SetPin("EX1", true);
            // After EX1 returns high and a 100 ms wait, EX9, EX11 and EX12 are driven high and the
            // remaining bus pins are read.
            Thread.Sleep(100);
            _api.SetPin("EX9", true);
            _api.ReadPin("EX10");
            _api.SetPin("EX11", true);
            _api.SetPin("EX12", true);
            _api.ReadPin("EX13");
            _api.ReadPin("EX14");
            _api.ReadPin("EX15");
            _api.ReadPin("EX16");
        }

        //VerifyRegisters
        private void VerifyRegisters()
        {
            // Register 1 is expected with bit 4 cleared, matching the write in Run; nonvolatile
            // registers 2 to 5 are compared with the reference settings.
            VerifyConfigurationRegister(RegisterAddress.Config1Nv, (byte)(_parameters.Ref.NonVolatileConfReg1 & 0xEF), $"Dut{_parameters.DutId} - Nonvolatile Config Register 1:");
            VerifyConfigurationRegister(RegisterAddress.Config2Nv, _parameters.Ref.NonVolatileConfReg2, $"Dut{_parameters.DutId} - Nonvolatile Config Register 2:");
            VerifyConfigurationRegister(RegisterAddress.Config3Nv, _parameters.Ref.NonVolatileConfReg3, $"Dut{_parameters.DutId} - Nonvolatile Config Register 3:");
            VerifyConfigurationRegister(RegisterAddress.Config4Nv, _parameters.Ref.NonVolatileConfReg4, $"Dut{_parameters.DutId} - Nonvolatile Config Register 4:");
            VerifyConfigurationRegister(RegisterAddress.Config5Nv, _refAlgoS28Hx.NonVolatileConfReg5, $"Dut{_parameters.DutId} - Nonvolatile Config Register 5:");

            // Volatile register 1 is only read and logged; volatile registers 2 to 5 are compared
            // with the constants that Run writes.
            byte readVol1 = _algoS25HxData.ReadAnyRegister4(RegisterAddress.Config1V, $"Dut{_parameters.DutId} - Volatile Config Register 1:", false, 0);
            Logger.Info($"Volatile Config Register 1: {readVol1:X2}");
            VerifyConfigurationRegister(RegisterAddress.Config2V, 0x88, $"Dut{_parameters.DutId} - Volatile Config Register 2:");
            VerifyConfigurationRegister(RegisterAddress.Config3V, 0x30, $"Dut{_parameters.DutId} - Volatile Config Register 3:");
            VerifyConfigurationRegister(RegisterAddress.Config4V, 0xA8, $"Dut{_parameters.DutId} - Volatile Config Register 4:");
            VerifyConfigurationRegister(RegisterAddress.Config5V, 0x40, $"Dut{_parameters.DutId} - Volatile Config Register 5:");
        }

        //VerifyConfigurationRegister
        private void VerifyConfigurationRegister(uint address, byte configBytes, string info)
        {
            // Compares the readback under a per-register mask and throws FailedOutputVerification
            // on mismatch. Register 5 compares only bits 0 and 1 and masks the expected value too:
            // expected 0x43 becomes 0x03, and a readback of 0x41 masks to 0x01 and fails.
            byte readback = _algoS25HxData.ReadAnyRegister4(address, info, false, 0);
            int mask = 0xFF; // All Bytes Checked
            if ((address == RegisterAddress.Config5Nv) || (address == RegisterAddress.Config5V))
            {
                configBytes &= 0x03; // Bits 0 and 1 Checked Only
                mask = 0x03;
            }
            if (address == RegisterAddress.Config1Nv)
            {
                mask = 0xEF;
            }
            // Here and for Config4V the expected value is not masked, so it must itself have the
            // ignored bits clear; 0x30 and 0xA8 do.
            if (address == RegisterAddress.Config3V)
            {
                mask = 0xF0; // Bits 0 through 3 Not Checked
            }
            if (address == RegisterAddress.Config4V)
            {
                mask = 0xFB; // Bits 2 Not Checked
            }
            if (configBytes != (readback & mask))
                throw new ViperException(ErrorCodes.FailedOutputVerification, $"{info} - Expected:0x{configBytes:X2} - Actual:0x{readback:X2} ");

            // Runs only after the check has passed and changes only the logged value, setting bit
            // 6 for Config5Nv.
            if (address == RegisterAddress.Config5Nv)
                readback |= 0x40;

            Logger.Info($"{info} {readback:X2}");
        }

        //IdentifySectorStructure
        private void IdentifySectorStructure()
        {
            // Precedence: register 3 bit 3 first, then register 1 bit 6, then register 1 bit 2,
            // otherwise bottom hybrid. With register 3 at 0x00 and register 1 at 0x44, the result
            // is HybridConfiguration because bit 6 is tested before bit 2. Only SectorSetup[0] is
            // set.
            if ((_parameters.Ref.NonVolatileConfReg3 & 0x08) == 0x08)
            {
                _parameters.SectorSetup[0] = S25XSectorStructureType.UniForm256K;
            }
            else if ((_parameters.Ref.NonVolatileConfReg1 & 0x40) == 0x40)
            {
                _parameters.SectorSetup[0] = S25XSectorStructureType.HybridConfiguration;
            }
            else if ((_parameters.Ref.NonVolatileConfReg1 & 0x04) == 0x04)
            {
                _parameters.SectorSetup[0] = S25XSectorStructureType.TopHybridConfiguration;
            }
            else
            {
                _parameters.SectorSetup[0] = S25XSectorStructureType.BottomHybridConfiguration;
            }
            Logger.Info($"   DUT{_parameters.DutId} - Sector Setup detected: {_parameters.SectorSetup[0].ToString()} ");
        }

        /// <summary>
        /// Adds no errors and returns false.
        /// </summary>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

        /// <summary>
        /// GetData, PutData, Get and Put return null and do not read their arguments.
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
    }
}
