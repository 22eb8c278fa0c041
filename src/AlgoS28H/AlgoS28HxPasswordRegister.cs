/*
 * Manages the device's 8-byte password register, stored at addresses 0x20 to 0x27. Validate checks
 * that the configured Password is 8 bytes and copies it into _parms.Ref.Password, where the unlock
 * steps read it. Run first reads ASP register 0x30 and does nothing but log when bit 2 is clear.
 * Otherwise, Program writes the password only if it is not the all-0xFF default and the device
 * still reads all 0xFF, and then verifies it. Verify only compares. None copies the device value
 * into Password.
 */
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;
using System;
using System.Collections.ObjectModel;
using ShippableInterface;
using AlgoFoundation;
using WellaVia.AlgoS28H;
using AlgoApi;
using System.Linq;


namespace WellaVia.AlgoS28H
{
    [Serializable]
    public class AlgoS28HxPasswordRegister : IRun, IOperation
    {
        /// <summary>
        /// Eight 0xFF bytes, used both as the initial Password and as the "not written" value read
        /// from the device.
        /// </summary>
        private static readonly byte[] _defaultPassword = new byte[]
            { 0xFF, 0xFF, 0xFF,0xFF, 0xFF, 0xFF, 0xFF, 0xFF };

        private IAlgoFpgaV04 _api;
        private AlgoS28HAlgorithmSettings _parms;

        public bool Optional => true;

        public string Name => "Advanced Sector Protection";

        public bool ModifiesDevice => true;

        public bool RunSerial => false;

        /// <summary>
        /// The constructor never sets Enabled, so it starts false until configured.
        /// </summary>
        [Configurable("Password Register - Enable", ConfigurationAccess.UserInterface, "Enables the Password Register Operation")]
        public bool Enabled { get; set; }

        /// <summary>
        /// Must be exactly 8 bytes: Validate rejects other lengths, and Run indexes Password[0] to
        /// Password[7].
        /// </summary>
        [Configurable("Password Register (Bit: 63-0)", ConfigurationAccess.ConfigurationFile, "Password for Unlock Device", ConfigurationPresentation.HexByteField1d)]
        [DependentConfigurable("Password Register - Enable", Condition.EqualTo, true)]
        public byte[] Password { get; set; }



        public AlgoS28HxPasswordRegister(IAlgoFpgaV04 api, AlgoS28HAlgorithmSettings parameter)
        {
            _api = api;
            _parms = parameter;
            Password = _defaultPassword;
        }


        public void Run()
        {
            switch (_parms.JobOperation)
            {
                case JobOperation.Program:
                    // Everything below runs only when ASP bit 2 is set, meaning
                    // PasswordProtectionModeEnabled returned false.
                    if (!PasswordProtectionModeEnabled())
                    {
                        // A write happens only when a non-default password is configured and the
                        // device still reads all 0xFF. For example, a configured 01 02 03 04 05 06
                        // 07 08 over an all-0xFF device is written. Over a device already holding
                        // another value, the else branch is taken and the verify below throws.
                        if (!Password.SequenceEqual(_defaultPassword) && ReadPasswordRegister().SequenceEqual(_defaultPassword))
                        {

                            SQspiCommandParameters writePasswordCommand = new SQspiCommandParameters(name: "Write Password Register",
                                commandCode: 0x71,
                                cycle: 1,
                                readPortWidth: 1,
                                writePortWidth: 1,
                                addressLength: 4,
                                numDummbyBytes: 0,
                                dataLength: 0,
                                instructionReg0ReadLatency: 0,
                                instructionReg0BurstLength: 5,
                                instructionReg0Mode: 6,
                                instructionReg0Mask: 0xFFFFFFFE,
                                instructionReg0Data: 0xFFFFFFFF);

                            // One single-byte write per address: i = 3 writes Password[3] to 0x23.
                            // A failure on any byte throws, leaving the later bytes unwritten.
                            for (uint i = 0; i < 8; ++i)
                            {
                                spiApiResponse wpwdApiResponse = _api.WriteCmdFifoData(writePasswordCommand,
                                0x00000020 + i,
                                new byte[] { Password[i] },
                                true,
                                false);
                            if (wpwdApiResponse.Fail)
                                    throw new ViperException(ErrorCodes.ApiException,
                                        $"Failed to Write Password Register :0x{wpwdApiResponse.ResponseValue:X8} - {wpwdApiResponse.ResponseString}");
                            }
                            Logger.Info("Password has been written");
                        }
                        else if (Password.SequenceEqual(_defaultPassword) && ReadPasswordRegister().SequenceEqual(_defaultPassword))
                        {
                            Logger.Info("Password has not been written");
                        }
                        else
                        {
                            Logger.Info("Password has already been written");
                        }
                        // Reached from all three Program branches, so any mismatch between the
                        // configured and device values fails the job.
                        VerifyPasswordRegister();
                    }
                    else
                    {
                        Logger.Info("Password is Protected");
                    }
                    break;

                case JobOperation.Verify:
                    if (!PasswordProtectionModeEnabled())
                    {
                        VerifyPasswordRegister();
                    }
                    else
                    {
                        Logger.Info("Password is Protected");
                    }
                    break;

                case JobOperation.None:
                    if (!PasswordProtectionModeEnabled())
                    {
                        byte[] passwordIR = ReadPasswordRegister();
                        // Replaces the configured Password with the device value, so a later
                        // VerifyPasswordRegister or Validate on this object uses what was read.
                        Password = passwordIR;
                        // Password was just read, so the first test checks for the all-0xFF
                        // default again, and the second test reads the register once more.
                        if (Password.SequenceEqual(_defaultPassword) && ReadPasswordRegister().SequenceEqual(_defaultPassword))
                        {
                            Logger.Info("Password has not been written");
                        }
                        else
                        {
                            Logger.Info("Password is written");
                        }
                    }
                    else
                    {
                        Logger.Info("Password protection mode is enabled");
                    }
                    break;
            }
        }

        /// <summary>
        /// Throws with the Erasing code when the configured Password differs from the eight bytes
        /// read from the device.
        /// </summary>
        private void VerifyPasswordRegister()
        {
            byte[] passwordIR = ReadPasswordRegister();
            if (!Password.SequenceEqual(passwordIR))
            {
                throw new ViperException(ErrorCodes.Erasing, "Verify Password Register - Bit:[64-0]");
            }
        }

        /// <summary>
        /// Reads eight single bytes from 0x20 to 0x27, so index i holds address 0x20 + i, the same
        /// layout the Program write uses.
        /// </summary>
        private byte[] ReadPasswordRegister()
        {
            SQspiCommandParameters rdpwdCmd = new SQspiCommandParameters(name: "Read ASP Password Register",
               commandCode: AlgoS28Hx.READ_ANY_REGISTER4,
               cycle: 1,
               readPortWidth: 1,
               writePortWidth: 1,
               addressLength: 4,
               numDummbyBytes: 0,
               dataLength: 8);
            byte[] readValue = new byte[8];
            for (uint i = 0; i < 8; i++)
            {
                // Each read takes a single byte into slot i; a failed read stops the step.
                if (_api.ReadDataFifo(rdpwdCmd,
                    0x00000020 + i,
                    1,
                    1,
                    out byte[] _readValue).Fail)
                    throw new ViperException(ErrorCodes.ApiException, "Failed to Read Password Register");
                readValue[i] = _readValue[0];
            }
            return readValue;
        }

        /// <summary>
        /// Reads ASP register 0x30 and returns true when bit 2 is clear: 0x00 gives true, 0x04
        /// gives false. A failed read throws instead of returning.
        /// </summary>
        private bool PasswordProtectionModeEnabled()
        {
            SQspiCommandParameters ReadASPRegCmdParam = new SQspiCommandParameters(name: "Read ASP",
                     commandCode: AlgoS28Hx.READ_ANY_REGISTER4,
                     cycle: 1,
                     readPortWidth: 1,
                     writePortWidth: 1,
                     addressLength: 4,
                     numDummbyBytes: 0,
                     dataLength: 8);
            if (_api.ReadDataFifo(
                ReadASPRegCmdParam,
                0x00000030,
                1,
                1,
                out byte[] ReadValue).Fail)
                throw new ViperException(ErrorCodes.ApiException, "Failed to Read ASP Register");
            return (ReadValue[0] & (1 << 2)) == (0 << 2);
        }

        /// <summary>
        /// Returns true after adding an error when the length is not 8, and then leaves
        /// _parms.Ref.Password unchanged. Otherwise it publishes Password for
        /// AlgoS28HxPasswordUnlock and AlgoS28HxIdCheck.UnlockDevice. It does not look at Enabled.
        /// </summary>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            if (this.Password.Length != _defaultPassword.Length)
            {
                errors.Add(new DriverValidationError(200,
                    $"Invalid Password Register definition length, Password Register definition must be 8 bytes in length. " +
                    $"Current Password register definition length: {this.Password.Length}"));
                return true;
            }
            _parms.Ref.Password = this.Password;
            return false;
        }

        public virtual bool Test(Collection<DriverValidationError> errors) => false;

        public byte[] GetData(byte[] dat) => null;
        public byte[] PutData(byte[] dat) => null;
        public string Get(string msg) => null;
        public string Put(string cmd) => null;

        protected static readonly DataIO.Logger.DAIOLogger Logger = DataIO.Logger.DAIOLogManager.GetCurrentClassLogger();

    }
}
