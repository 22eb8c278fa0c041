/*
 * Reads the device's ASP register and nonvolatile configuration registers 1 and 3, then throws
 * when the protection bits already on the device conflict with the requested settings. The
 * expected ASP byte comes from GetUserAsp, built from the flags that
 * AlgoS28HxAdvancedSectorProtectionRegister.Validate writes into _parms.Ref. The checks run in a
 * fixed order: OTP reversibility, permanent mode, persistent mode, password mode, then the PPB
 * erase lock. The operation never writes to the device, and it returns normally only when none of
 * those checks fires.
 */
using AlgoApi;
using AlgoFoundation;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using System;
using System.Collections.ObjectModel;
using ViperExceptions;

namespace WellaVia.AlgoS28H
{
    [Serializable]
    public class AlgoS28HxCheckAdvancedSectorProtectionRegister : IRun, IOperation
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        IAlgoFpgaV04 _api;
        AlgoS28HAlgorithmSettings _parms;

        public bool Optional
        {
            get { return true; }
        }
        public bool Enabled { get; set; }

        public string Name
        {
            get { return "Check Advanced Sector Protection Register"; }
        }

        public bool ModifiesDevice
        {
            get { return false; }
        }

        public bool RunSerial
        {
            get { return false; }
        }

        public AlgoS28HxCheckAdvancedSectorProtectionRegister(IAlgoFpgaV04 api, AlgoS28HAlgorithmSettings parameter)
        {
            _api = api;
            _parms = parameter;

            // Enabled has no configuration attribute here, and the constructor turns it on.
            Enabled = true;
        }

        public void Run()
        {

            // Read Register
            SQspiCommandParameters cmd = new SQspiCommandParameters("Read Register",
                                                                        (byte)QspiCommand.Read.ReadRegisterS25SQspi,
                                                                        (byte)QspiCommand.NumberOfLunes.Zero,//dummy
                                                                        (byte)QspiCommand.TransmitMode.SingleSpi,
                                                                        (byte)QspiCommand.ReceiveMode.Disabled,  //8bit Opcode, Dummy Cycle, DATA STATE
                                                                        (byte)QspiCommand.ClockPolarity.NormalPolarity,
                                                                        (byte)QspiCommand.ClockMode.Mode0);

            // One read command object is reused for three single-byte reads, each at a different
            // register address.
            if (_api.ReadDataFifo(cmd, (uint)QspiCommand.AdvancedSectorProtectionRegister.AdvancedSectorProtectionRegister, (uint)QspiCommand.NumberOfBytes.OneByte, (uint)QspiCommand.DummyCycles.Eight, out byte[] asp).Fail)
            {
                throw new ViperException(ErrorCodes.VerifyFail, $"Fail to Read ASP Register");
            }

            if (_api.ReadDataFifo(cmd, (uint)QspiCommand.NonvolatileConfigurationRegister.NonvolatileCfg1, (uint)QspiCommand.NumberOfBytes.OneByte, (uint)QspiCommand.DummyCycles.Eight, out byte[] nvc_1).Fail)
            {
                throw new ViperException(ErrorCodes.VerifyFail, "Fail to Read Nonvolatile Configuration Register 1");
            }

            if (_api.ReadDataFifo(cmd, (uint)QspiCommand.NonvolatileConfigurationRegister.NonvolatileCfg3, (uint)QspiCommand.NumberOfBytes.OneByte, (uint)QspiCommand.DummyCycles.Eight, out byte[] nvc_3).Fail)
            {
                throw new ViperException(ErrorCodes.VerifyFail, "Fail to Read Nonvolatile Configuration Register 3");
            }

            byte userAsp = GetUserAsp();

            Logger.Info($"User ASP Value: {userAsp:X2}");
            Logger.Info($"Device ASP Value: {asp[0]:X2}");

            // Bits can only be cleared, never set back, so a 1 in userAsp where the device holds 0
            // makes the AND differ. Example: userAsp 0xFF with device 0xFB gives 0xFB and throws.
            // userAsp 0xFB with device 0xFF gives 0xFB and passes, since that bit can still be
            // cleared.
            if ((userAsp & asp[0]) != userAsp)
            {
                throw new ViperException(ErrorCodes.AnalyzeFail, $"Unable to write already programmed OTP Bit to default. Advanced Sector Protection Register - Expected: 0x{userAsp:X2} - Actual: 0x{asp[0]:X2}");
            }

            // With bit 0 clear, both branches throw. A mismatch reports the ASP register as
            // program protected, and an exact match still fails because PPB bits cannot be erased.
            if ((asp[0] & 0x01) == 0)
            {
                if (asp[0] != userAsp)
                {
                    throw new ViperException(ErrorCodes.AlgorithmRestricted, $"Advanced Sector Protection Register is in Permanent Protection Mode. ASP Register is Program Protected. Expected: {userAsp:X2} - Actual: {asp[0]:X2}");
                }
                throw new ViperException(ErrorCodes.AlgorithmRestricted, $"Advanced Sector Protection Register is in Permanent Protection Mode. Unable to Erase PPB Bits. ASP Register: {asp[0]:X2}");
            }
            // Persistent mode (bit 1 clear) requires an exact ASP match, register 1 equal to the
            // configured value, and matching bit 3 (0x08) of register 3. It also rejects a user
            // byte that selects password mode (bit 2 clear).
            if ((asp[0] & 0x02) == 0)
            {
                if (asp[0] != userAsp)
                {
                    throw new ViperException(ErrorCodes.AlgorithmRestricted, $"Advanced Sector Protection Register is in Persistent Protection Mode. ASP Register is Program Protected. Expected: {userAsp:X2} - Actual: {asp[0]:X2}");
                }
                if (nvc_1[0] != _parms.Ref.NonVolatileConfReg1)
                {
                    throw new ViperException(ErrorCodes.AlgorithmRestricted, $"Advanced Sector Protection Register is in Persistent Protection Mode. Configuration Register 1 is Program Protected. Expected: {_parms.Ref.NonVolatileConfReg1:X2} - Actual: {nvc_1[0]:X2}");
                }
                if ((nvc_3[0] & 0x08) != (_parms.Ref.NonVolatileConfReg3 & 0x08))
                {
                    throw new ViperException(ErrorCodes.AlgorithmRestricted, $"Advanced Sector Protection Register is in Persistent Protection Mode. Configuration Register 3 is Program Protected. Expected: {_parms.Ref.NonVolatileConfReg3:X2} - Actual: {nvc_3[0]:X2}");
                }
                if ((userAsp & 0x04) == 0)
                {
                    throw new ViperException(ErrorCodes.RegisterFail, $"Device is already in Persistent Protection Mode. Unable to be in Password Protection Mode");
                }
            }
            // Password mode (bit 2 clear) requires an exact ASP match and rejects a user byte that
            // selects persistent mode (bit 1 clear).
            if ((asp[0] & 0x04) == 0)
            {
                if (asp[0] != userAsp)
                {
                    throw new ViperException(ErrorCodes.AlgorithmRestricted, $"Advanced Sector Protection Register is in Password Protection Mode. ASP Register is Program Protected. Expected: {userAsp:X2} - Actual: {asp[0]:X2}");
                }
                if ((userAsp & 0x02) == 0)
                {
                    throw new ViperException(ErrorCodes.RegisterFail, $"Device is already in Password Protection Mode. Unable to be in Persistent Protection Mode");
                }
            }
            // This check runs last, so a device with bit 3 clear fails here even when every
            // earlier check passed.
            if ((asp[0] & 0x08) == 0)
            {
                throw new ViperException(ErrorCodes.AlgorithmRestricted, $"Advanced Sector Protection Register has 'PPB for all Sectors Programmability' Enabled. Unable to Erase PPB Bits. ASP Register: {asp[0]:X2}");
            }
        }

        /// <summary>
        /// Uses the same bit layout as AlgoS28HxAdvancedSectorProtectionRegister.Run but reads the
        /// flags from _parms.Ref. Both give the same byte only once that class's Validate has
        /// copied the current selections.
        /// </summary>
        byte GetUserAsp()
        {
            byte aspByte = 0xFF;  //sector protection

            if (_parms.Ref.RdpEnabled)
            {
                aspByte = (byte)(aspByte & ~(1 << 5));   //read password based protection
            }
            if (_parms.Ref.DybEnabled)
            {
                aspByte = (byte)(aspByte & ~(1 << 4));   //load dynamic protection bits
            }
            if (_parms.Ref.PpbEnabled)
            {
                aspByte = (byte)(aspByte & ~(1 << 3));   //PPB erase command
            }
            if (_parms.Ref.PwdEnabled)
            {
                aspByte = (byte)(aspByte & ~(1 << 2));   //password mode lock bit
            }
            if (_parms.Ref.PerEnabled)
            {
                aspByte = (byte)(aspByte & ~(1 << 1));   //Persistent mode lock bit
            }
            if (_parms.Ref.PrmEnabled)
            {
                aspByte = (byte)(aspByte & ~(1 << 0));   //Permanent lock bit
            }
            return aspByte;
        }

        /// <summary>
        /// Validate and Test return false, and the data-exchange members return null.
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
}
