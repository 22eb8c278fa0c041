/*
 * Unlocks the device with the stored password when ASP register 0x30 has bit 2 clear, and only
 * logs when the bit is set. It uses the same bit test as PasswordProtectionModeEnabled in
 * AlgoS28HxPasswordRegister. The password bytes come from _parms.Ref.Password, which
 * AlgoS28HxPasswordRegister.Validate fills in, so that validation has to have run first for a
 * configured password to be sent.
 */
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;
using System;
using System.Collections.ObjectModel;
using ShippableInterface;
using AlgoFoundation;
using WellaVia.AlgoS28H;
using AlgoApi;


namespace WellaVia.AlgoS28H
{
    [Serializable]
    public class AlgoS28HxPasswordUnlock : IRun, IOperation
    {
        private IAlgoFpgaV04 _api;
        private AlgoS28HAlgorithmSettings _parms;
      
        public bool Optional => true;
        public bool Enabled { get; set; }
        public string Name => "Unlock Device with Password";
        public bool ModifiesDevice => true;
        public bool RunSerial => false;

        public AlgoS28HxPasswordUnlock(IAlgoFpgaV04 api, AlgoS28HAlgorithmSettings parameter)
        {
            _api = api;
            _parms = parameter;
            Enabled = true;
        }

        public void Run()
        {
            // Taken from the shared settings when Run starts, not from anything held by this
            // class.
            byte[] unlockPassword = _parms.Ref.Password;
            SQspiCommandParameters readTestCmd
                = new SQspiCommandParameters(
                         name: "Read Register",
                commandCode: AlgoS28Hx.READ_ANY_REGISTER4,
                cycle: 1,
                readPortWidth: 1,
                writePortWidth: 1,
                addressLength: 4,
                numDummbyBytes: 0,
                dataLength: 8);
            spiApiResponse response;
            // A failed ASP read throws with EraseVerify, so no unlock is attempted.
            response = _api.ReadDataFifo(readTestCmd, 0x00000030, 1, 1, out byte[] readValue);
            if (response.Fail)
                throw new ViperException(ErrorCodes.EraseVerify, "Fail to Read ASP Register");

            // Bit 2 clear selects the unlock; for example, an ASP byte of 0x00 unlocks, while 0x04
            // only logs.
            if ((readValue[0] & (1 << 2)) == (0 << 2))
            {
                // Code 233 is decimal for 0xE9, the same unlock command that
                // AlgoS28HxIdCheck.UnlockDevice sends.
                SQspiCommandParameters unlockCommand
                        = new SQspiCommandParameters(name: "Password Unlock",
                        commandCode: 233,
                        cycle: 1,
                        readPortWidth: 0,
                        writePortWidth: 1,
                        addressLength: 0,
                        numDummbyBytes: 0,
                        dataLength: 0,
                        instructionReg0ReadLatency: 0,
                        instructionReg0BurstLength: 5,
                        instructionReg0Mode: 6,
                        instructionReg0Mask: 0xFE,
                        instructionReg0Data: 0xFF
                        );

                // Sent with address 0 and the same flag values as AlgoS28HxIdCheck.UnlockDevice; a
                // failure throws with the Erasing code.
                spiApiResponse execResponse = _api.WriteCmdFifoData(
                        unlockCommand,
                        0,
                        unlockPassword,
                        false,
                        true);
                if (execResponse.Fail)
                    throw new ViperException(AlgoFoundation.ErrorCodes.Erasing,
                        "Unlock Password Fail");

                Logger.Info("Unlock with Password Success");
            }
            else
            {
                Logger.Info("Password is not needed to Unlock Device with current ASP settings");
            }
        }

        /// <summary>
        /// Returns false without adding errors; the password length is checked in
        /// AlgoS28HxPasswordRegister.Validate instead.
        /// </summary>
        public bool Validate(Collection<DriverValidationError> errors) => false;
        public virtual bool Test(Collection<DriverValidationError> errors) => false;

        public byte[] GetData(byte[] dat) => null;
        public byte[] PutData(byte[] dat) => null;
        public string Get(string msg) => null;
        public string Put(string cmd) => null;

        protected static readonly DataIO.Logger.DAIOLogger Logger = DataIO.Logger.DAIOLogManager.GetCurrentClassLogger();

    }
}
