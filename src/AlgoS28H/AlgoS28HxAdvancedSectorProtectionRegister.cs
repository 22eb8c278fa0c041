/*
 * Works as a configurable operation whose six OTP selections feed two paths. Run turns them into a
 * register byte and acts on the device according to _parms.JobOperation. Validate checks the
 * combination and copies the selections into _parms.Ref. Those copies are what
 * AlgoS28HxCheckAdvancedSectorProtectionRegister rebuilds its expected byte from, so the two
 * classes agree on that byte only after Validate has run. Every device access reads or writes one
 * byte at the ASP register address, and a failed response becomes a ViperException.
 */
using AlgoApi;
using AlgoFoundation;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using ViperExceptions;

namespace WellaVia.AlgoS28H
{
    /// <summary>
    /// Operation that builds the ASP register byte from the six OTP selections, programs it in a
    /// Program job when the chip differs, and reads it back. Each selection clears one bit, so a
    /// set bit means the option is off.
    /// </summary>
    [Serializable]
    public class AlgoS28HxAdvancedSectorProtectionRegister : IRun, IOperation
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        /// <summary>
        /// _api carries every device read and write. _parms supplies the job operation for Run and
        /// the shared Ref block that Validate fills.
        /// </summary>
        IAlgoFpgaV04 _api;
        AlgoS28HAlgorithmSettings _parms;

        public bool Optional
        {
            get { return true; }
        }

        public string Name
        {
            get { return "Advanced Sector Protection"; }
        }

        public bool ModifiesDevice
        {
            get { return true; }
        }

        public bool RunSerial
        {
            get { return false; }
        }

        [Configurable(name: "Advanced Sector Protection - Enable",
             access: ConfigurationAccess.RegisterRun,
            description: "Enables the Advanced Sector Protection Register Operation")]
        public bool Enabled { get; set; }

        /// <summary>
        /// Each of the six selections below uses DependentConfigurable to quote the Enable
        /// setting's display name exactly, so that string and these references must stay identical.
        /// </summary>
        [Configurable(name: "Read Password Based Protection Selection - Enable (OTP)",
                      access: ConfigurationAccess.RegisterBank,
                      preferredUi: ConfigurationPresentation.Numeric | ConfigurationPresentation.TextLarge | ConfigurationPresentation.WantsNewLine,
                      description: "Protects Read/Program/Erase to Memory Array, ASP Register, PPB Bits, Status & Configuration Register, but Unprotected Read Sector based on TBPROT. If desired, Must be Programmed at the same time as Password Protection")]
        [DependentConfigurable("Advanced Sector Protection - Enable", Condition.Equals, true)]
        public bool RdpEnabled { get; set; }

        [Configurable(name: "Dynamic Protection for All Sectors at Power-Up Selection - Enable (OTP)",
            access: ConfigurationAccess.RegisterBank,
            preferredUi: ConfigurationPresentation.Numeric | ConfigurationPresentation.TextLarge | ConfigurationPresentation.WantsNewLine,
            description: "Locks DYB at Power-Up")]
        [DependentConfigurable("Advanced Sector Protection - Enable", Condition.Equals, true)]
        public bool DybEnabled { get; set; }

        [Configurable(name: "Permanent protection bits for All Sectors Programmability Selection - Enable (OTP)",
             access: ConfigurationAccess.RegisterBank, preferredUi: ConfigurationPresentation.Numeric | ConfigurationPresentation.TextLarge | ConfigurationPresentation.WantsNewLine,
              description: "Disables Erasing PPB Bits")]
        [DependentConfigurable("Advanced Sector Protection - Enable", Condition.Equals, true)]
        public bool PpbEnabled { get; set; }

        [Configurable(name: "Password Based Protection Selection - Enable (OTP)",
             access: ConfigurationAccess.RegisterBank, preferredUi: ConfigurationPresentation.Numeric | ConfigurationPresentation.TextLarge | ConfigurationPresentation.WantsNewLine,
              description: "Protects Program/Erase to Memory Array, ASP Register, PPB Bits")]
        [DependentConfigurable("Advanced Sector Protection - Enable", Condition.Equals, true)]
        public bool PwdEnabled { get; set; }

        [Configurable(name: "Persistent Protection Selection - Enable (OTP)",
             access: ConfigurationAccess.RegisterBank, preferredUi: ConfigurationPresentation.Numeric | ConfigurationPresentation.TextLarge | ConfigurationPresentation.WantsNewLine,
              description: @"Protects ASP Register, PPB Bits, Password Register, Configuration Register 1, Configuration Register 3 (Bit 3)")]
        [DependentConfigurable("Advanced Sector Protection - Enable", Condition.Equals, true)]
        public bool PerEnabled { get; set; }

        [Configurable(name: "Permanent Protection Selection - Enable (OTP)",
             access: ConfigurationAccess.RegisterBank, preferredUi: ConfigurationPresentation.Numeric | ConfigurationPresentation.TextLarge | ConfigurationPresentation.WantsNewLine,
              description: "Protects ASP Register, PPB Bits")]
        [DependentConfigurable("Advanced Sector Protection - Enable", Condition.Equals, true)]
        public bool PrmEnabled { get; set; }

        /// <summary>
        /// Every selection starts off, so an unconfigured instance builds 0xFF, the byte with no
        /// option selected.
        /// </summary>
        public AlgoS28HxAdvancedSectorProtectionRegister(IAlgoFpgaV04 api, AlgoS28HAlgorithmSettings parameter)
        {
            _api = api;
            _parms = parameter;

            RdpEnabled = false;
            DybEnabled = false;
            PpbEnabled = false;
            PwdEnabled = false;
            PerEnabled = false;
            PrmEnabled = false;
        }

        /// <summary>
        /// Program programs and then verifies, Verify only verifies against the configured byte,
        /// and None only reads and logs each bit. Any other job operation does nothing.
        /// </summary>
        public void Run()
        {
            // Bits 5 down to 0 are read password, DYB at power-up, PPB erase, password mode,
            // persistent mode and permanent mode, and bits 7 and 6 stay 1. Example: RdpEnabled and
            // PwdEnabled alone give 0xFF & ~0x20 = 0xDF, then 0xDF & ~0x04 = 0xDB.
            byte aspByte = 0xFF;  //sector protection

            if (RdpEnabled)
            {
                aspByte = (byte)(aspByte & ~(1 << 5));   //read password based protection
            }
            if (DybEnabled)
            {
                aspByte = (byte)(aspByte & ~(1 << 4));   //load dynamic protection bits
            }
            if (PpbEnabled)
            {
                aspByte = (byte)(aspByte & ~(1 << 3));   //PPB erase command
            }
            if (PwdEnabled)
            {
                aspByte = (byte)(aspByte & ~(1 << 2));   //password mode lock bit
            }
            if (PerEnabled)
            {
                aspByte = (byte)(aspByte & ~(1 << 1));   //Persistent mode lock bit
            }
            if (PrmEnabled)
            {
                aspByte = (byte)(aspByte & ~(1 << 0));   //Permanent lock bit
            }

            switch (_parms.JobOperation)
            {
                case JobOperation.Program:
                    //Write
                    SQspiCommandParameters cmd = new SQspiCommandParameters("Read Advanced Sector Protection Register",
                                                                        (byte)QspiCommand.Read.ReadRegisterS25SQspi,
                                                                        (byte)QspiCommand.NumberOfLunes.Zero,//dummy
                                                                        (byte)QspiCommand.TransmitMode.SingleSpi,
                                                                        (byte)QspiCommand.ReceiveMode.Disabled,  //8bit Opcode, Dummy Cycle, DATA STATE
                                                                        (byte)QspiCommand.ClockPolarity.NormalPolarity,
                                                                        (byte)QspiCommand.ClockMode.Mode0);

                    // The current device byte is read before any write. A failed read here raises
                    // RegisterFail, not the VerifyFail that VerifyAspRegister uses.
                    spiApiResponse response = _api.ReadDataFifo(cmd, (uint)QspiCommand.AdvancedSectorProtectionRegister.AdvancedSectorProtectionRegister, (uint)QspiCommand.NumberOfBytes.OneByte, (uint)QspiCommand.DummyCycles.Eight, out byte[] data);

                    if (response.Fail)
                    {
                        throw new ViperException(ErrorCodes.RegisterFail, $" Fail to Read Advanced Sector Protection Register - Status:0x{response.ResponseValue:X8} - {response.ResponseString}");
                    }
                    // The write is issued only when the device byte differs, so a device already
                    // holding aspByte goes straight to verification without being written again.
                    if (aspByte != data[0])
                    {
                        //Program Regsiter
                        SQspiCommandParameters cmdData = new SQspiCommandParameters("Write Register",
                                                                    (byte)QspiCommand.Write.WriteRegisterS25SQspi, //command
                                                                    (byte)QspiCommand.NumberOfLunes.One,   //lanes
                                                                    (byte)QspiCommand.TransmitMode.SingleSpi,  //transmit
                                                                    (byte)QspiCommand.ReceiveMode.Disabled, //receive
                                                                    (byte)QspiCommand.ClockPolarity.NormalPolarity,  //normal
                                                                    (byte)QspiCommand.ClockMode.Mode0,  //mode 0
                                                                    (byte)QspiCommand.SecurityProtectionMode.Legacy,
                                                                    (byte)QspiCommand.DataState.Zero,  //early
                                                                    (byte)QspiCommand.Poll.True,
                                                                    (byte)QspiCommand.Bit.Bit0Mask,
                                                                    (byte)QspiCommand.Polarity.Zero,
                                                                    0xFF);

                        // WriteCmdFifoData gets the ASP address and a one-byte array. Only its
                        // Fail flag is checked, so the status value and text are not carried into
                        // the exception.
                        if (_api.WriteCmdFifoData(cmdData, (uint)QspiCommand.AdvancedSectorProtectionRegister.AdvancedSectorProtectionRegister, new byte[] { aspByte }, true, true).Fail)
                        {
                            throw new ViperException(ErrorCodes.RegisterFail, "Fail to Write ASP Register");
                        }
                    }
                    // Runs whether or not the write happened, and re-reads the register so the
                    // Program path ends in AnalyzeFail if the device does not hold aspByte.
                    VerifyAspRegister(aspByte);
                    break;
                case JobOperation.Verify
                    : VerifyAspRegister(aspByte);
                    break;
                case JobOperation.None:

                    //Verify
                    SQspiCommandParameters cmdRead = new SQspiCommandParameters("Read Advanced Sector Protection Register",
                                                                        (byte)QspiCommand.Read.ReadRegisterS25SQspi,
                                                                        (byte)QspiCommand.NumberOfLunes.Zero,//dummy
                                                                        (byte)QspiCommand.TransmitMode.SingleSpi,
                                                                        (byte)QspiCommand.ReceiveMode.Disabled,  //8bit Opcode, Dummy Cycle, DATA STATE
                                                                        (byte)QspiCommand.ClockPolarity.NormalPolarity,
                                                                        (byte)QspiCommand.ClockMode.Mode0);

                    // This branch reads the register once and logs it without comparing to
                    // aspByte, so the six selections have no effect here.
                    spiApiResponse verify = _api.ReadDataFifo(cmdRead, (uint)QspiCommand.AdvancedSectorProtectionRegister.AdvancedSectorProtectionRegister, (uint)QspiCommand.NumberOfBytes.OneByte, (uint)QspiCommand.DummyCycles.Eight, out byte[] verifyRegister);

                    if (verify.Fail)
                    {
                        throw new ViperException(ErrorCodes.RegisterFail, $" Fail to Read Advanced Sector Protection Register - Status:0x{verify.ResponseValue:X8} - {verify.ResponseString}");
                    }

                    // A cleared bit means the option is on, matching how aspByte was built. Bit 3
                    // is worded the other way round in the log, so a clear bit reads as PPB erase
                    // disabled.
                    if ((verifyRegister[0] & (1 << 5)) == 0)
                    {
                        Logger.Info("Read Password Based Protection Mode is Enabled");
                    }
                    else
                    {
                        Logger.Info("Read Password Based Protection Mode is Disabled");
                    }
                    if ((verifyRegister[0] & (1 << 4)) == 0)
                    {
                        Logger.Info("Dynamic Protection Protection is Enabled");
                    }
                    else
                    {
                        Logger.Info("Dynamic Protection Protection is Disabled");
                    }
                    if ((verifyRegister[0] & (1 << 3)) == 0)
                    {
                        Logger.Info("PPB Bits Erase Disabled");
                    }
                    else
                    {
                        Logger.Info("PPB Bits Erase Enabled");
                    }
                    if ((verifyRegister[0] & (1 << 2)) == 0)
                    {
                        Logger.Info("Password Protection Mode is Enabled");
                    }
                    else
                    {
                        Logger.Info("Password Protection Mode is Disabled");
                    }
                    if ((verifyRegister[0] & (1 << 1)) == 0)
                    {
                        Logger.Info("Persistent Protection Mode is Enabled");
                    }
                    else
                    {
                        Logger.Info("Persistent Protection Mode is Disabled");
                    }
                    if ((verifyRegister[0] & (1 << 0)) == 0)
                    {
                        Logger.Info("Permanent Protection Mode is Enabled");
                    }
                    else
                    {
                        Logger.Info("Permanent Protection Mode is Disabled");
                    }
                    // The raw byte is logged last, as two hex digits, after the six per-bit lines.
                    Logger.Info($"Read - Advanced Protection Register: {verifyRegister[0]:X2}");
                    break;

            }
        }

        /// <summary>
        /// Reads the ASP byte and requires all eight bits to match aspByte. A failed read raises
        /// VerifyFail, a mismatch raises AnalyzeFail with both values in hex, and only a match
        /// reaches the log line.
        /// </summary>
        void VerifyAspRegister(byte aspByte)
        {
            SQspiCommandParameters cmd = new SQspiCommandParameters("Read Advanced Sector Protection Register",
                                                                (byte)QspiCommand.Read.ReadRegisterS25SQspi,
                                                                (byte)QspiCommand.NumberOfLunes.Zero,//dummy
                                                                (byte)QspiCommand.TransmitMode.SingleSpi,
                                                                (byte)QspiCommand.ReceiveMode.Disabled,  //8bit Opcode, Dummy Cycle, DATA STATE
                                                                (byte)QspiCommand.ClockPolarity.NormalPolarity,
                                                                (byte)QspiCommand.ClockMode.Mode0);

            if (_api.ReadDataFifo(cmd, (uint)QspiCommand.AdvancedSectorProtectionRegister.AdvancedSectorProtectionRegister, (uint)QspiCommand.NumberOfBytes.OneByte, (uint)QspiCommand.DummyCycles.Eight, out byte[] data).Fail)
            {
                throw new ViperException(ErrorCodes.VerifyFail, "Fail to Read Advanced Sector Protection Register");
            }

            // Example: with aspByte 0xDB and a device byte of 0xFB, the password bit was not
            // cleared, and the message reads Expected:0xDB - Actual:0xFB.
            if (aspByte != data[0])
            {
                throw new ViperException(ErrorCodes.AnalyzeFail, $"Advanced Sector Protection Register - Expected:0x{aspByte:X2} - Actual:0x{data[0]:X2}");
            }

            Logger.Info($"Advanced Sector Protection Register: {data[0]:X2}");

        }

        /// <summary>
        /// Collects every rule failure into errors instead of stopping at the first one, and
        /// returns true when at least one was added.
        /// </summary>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            bool error = false;

            // The copies are made before any rule is checked, so _parms.Ref holds the current
            // selections even when validation reports errors.
            _parms.Ref.RdpEnabled = RdpEnabled;
            _parms.Ref.DybEnabled = DybEnabled;
            _parms.Ref.PpbEnabled = PpbEnabled;
            _parms.Ref.PwdEnabled = PwdEnabled;
            _parms.Ref.PerEnabled = PerEnabled;
            _parms.Ref.PrmEnabled = PrmEnabled;

            if (RdpEnabled && (!PwdEnabled))
            {
                // to set read password based protection Bit, Password Protection Mode Lock Bit must be programmed as well
                errors.Add(new DriverValidationError(200, "Unable to Enable 'Read Password Based Protection Selection' Bit Alone. Must Enable together with 'Password Based Protection Selection' Bit"));
                error = true;

            }
            // Either password option is rejected when the stored password equals eight 0xFF bytes.
            // SequenceEqual also compares length, so only an eight-byte all-0xFF password matches
            // here.
            if ((PwdEnabled) || (RdpEnabled))
            {
                byte[] password = { 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF };

                if (_parms.Ref.Password.SequenceEqual(password))
                {
                    errors.Add(new DriverValidationError(200, "'Read Password Based Protection' and/or 'Password Based Protection' is Enabled with a default Password. Write Password in Password Register"));
                    error = true;
                }
            }
            // Persistent (bit 1) and password (bit 2) selections are rejected together, as the
            // message states only one of them can be programmed.
            if (PerEnabled && PwdEnabled)
            {
                errors.Add(new DriverValidationError(200, "Persistent Protection (ASPPER) and Password Protection (ASPPWD) are Mutually Exclusive - Only 1 Option can be Programmed"));
                error = true;
            }
            return error;
        }

        /// <summary>
        /// Test returns false, and the four data-exchange members below return null without doing
        /// anything.
        /// </summary>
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
