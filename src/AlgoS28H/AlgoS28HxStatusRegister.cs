using System;
using System.Collections.ObjectModel;
using AlgoApi;
using DataIO.Logger;
using AlgoFoundation;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;
using System.Linq;

namespace WellaVia.AlgoS28H
{
    /// <summary>
    ///     Algorithm for writing and verifying the Status Register.
    /// </summary>
    [Serializable]
    public class AlgoS28HxStatusRegister : IRun
    {
        /// <summary>
        /// a static reference to the logger facility
        /// </summary>
        protected static readonly DAIOLogger Logger =
            DAIOLogManager.GetCurrentClassLogger();
        private IAlgoFpgaV04 _api;
        private AlgoS25HxAlgorithmSettings _parameters;

        /// <summary>
        /// State that should preserved between tss files.
        /// </summary>
        public bool Optional
        {
            get { return (true); }
        }

        /// <summary>
        /// Description displayed in the UI
        /// </summary>
        public String Name
        {
            get { return ("Status Register"); }
        }

        /// <summary>
        /// Modifies the state of the flash device
        /// </summary>
        public bool ModifiesDevice
        {
            get { return (true); }
        }

        /// <summary>
        /// Force the job to run serially.
        /// </summary>
        public Boolean RunSerial
        {
            get { return (false); }
        }

        /// <summary>
        /// Property that indicates whether or not to run this job as part
        /// of the sector protect unlock flow.
        /// </summary>
        public Boolean Enabled { get; set; }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="api">Flash type and Configuration Register API.</param>
        /// <param name="parameters">Algorithm parameters</param>
        public AlgoS28HxStatusRegister(IAlgoFpgaV04 api, AlgoS25HxAlgorithmSettings parameters)
        {
            _api = api;
            _parameters = parameters;
            // Enabled by default, so this job runs unless the setting is turned off.
            Enabled = true;
        }

        /// <summary>
        /// Entry point for algorithm
        /// </summary>
        public void Run()
        {
            // Any job operation other than these three does nothing.
            switch (this._parameters.JobOperation)
            {
                case JobOperation.Program:
                    // Writes the configured StatusReg byte at address 0, then reads it back to
                    // confirm it took.
                    SQspiCommandParameters cmdParam = new SQspiCommandParameters("Write Register", 0x71, 1, 1, 1, 4, 0,
                        0, 5, 6, 0xFE, 0, 0xFF);

                    spiApiResponse res =
                        _api.WriteCmdFifoData(cmdParam, 0x00, new byte[] { _parameters.Ref.StatusReg }, true, true);
                    if (res.Fail)
                    {
                        throw new ViperException(ErrorCodes.FATAL_FLASH_PROG_ERROR,
                            "Fail to Write Status Register");
                    }
                    // Verification runs only after a successful write; a failed write throws
                    // first.
                    VerifyRegister();
                    break;

                case JobOperation.Verify:
                    VerifyRegister();
                    break;

                case JobOperation.None:
                    // A UniqueId of eight 0xFF bytes is taken to mean read password protection is
                    // on, so the read is skipped and only a message is logged.
                    if (_parameters.UniqueId.SequenceEqual(new byte[]{0xFF,0xFF,0xFF,0xFF,0xFF,0xFF,0xFF,0xFF}))
                    {
                        Logger.Info("Read password protection mode is set. Registers protected from reading");
                        break;
                    }
                    cmdParam = new SQspiCommandParameters("Read Status Register", 0x05, 1, 0, 1, 0, 0,
                        0, 8);
                    // One byte is read from address 0 and logged as two hex digits.
                    res = _api.ReadDataFifo(cmdParam, 0x00, 1, 1, out byte[] data);
                    if (res.Fail)
                    {
                        throw new ViperException(ErrorCodes.FLASH_READ_VERIFY,
                            "Fail to Read Status Register");
                    }
                    Logger.Info($"Read - Status Register: 0x{data[0]:X2}");
                    break;
            }
        }

        /// <summary>
        /// Operation to read and verify the status register.<br/>
        /// Triggered in program and verify operations.
        /// </summary>
        private void VerifyRegister()
        {
            //Read Status Register
            SQspiCommandParameters cmdParam = new SQspiCommandParameters("Read Status Register", 0x05, 1, 0, 1, 0, 0,
                0, 8);
            // The read byte is masked before comparison, so bits outside StatusRegisterMask are
            // ignored.
            if (_api.ReadDataFifo(cmdParam, 0x00, 1, 1, out byte[] data).Fail)
            {
                throw new ViperException(ErrorCodes.FLASH_READ_VERIFY,
                    "Fail to Read Status Register");
            }

            //Verify the status register bits and mask bits
            if (_parameters.Ref.StatusReg != (data[0] & _parameters.StatusRegisterMask))
            {
                throw new ViperException(ErrorCodes.FATAL_FLASH_PROG_ERROR,
                    $"Status Register 1: - Expected:0x{_parameters.Ref.StatusReg:X2} - Actual:0x{data[0]:X2} ");
            }
            Logger.Info($"Read - Status Register: 0x{data[0]:X2}");

        }

        /// <summary>
        /// Required by IOperation interface.
        /// </summary>
        /// <param name="errors">List of errors to be used by the TSS driver</param>
        /// <returns>True if error found; false otherwise.</returns>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            // This job has no user settings to check, so validation always passes.
            return (false);
        }

        /// <summary>
        /// Target Engine Exerciser test for check of the the algorithm validation method.
        /// </summary>
        /// <param name="errors">List of errors generated by execution of the algorithm.</param>
        /// <returns>True if errors were found; false otherwise.</returns>
        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return (false);
        }

        /// <summary>
        /// Required by IOperation interface.
        /// </summary>
        /// <param name="dat">byte[] dat.</param>
        /// <returns>byte[] not used.</returns>
        public byte[] GetData(byte[] dat)
        {
            return (null);
        }

        /// <summary>
        /// Required by IOperation interface.
        /// </summary>
        /// <param name="dat">byte[] dat.</param>
        /// <returns>byte[] not used.</returns>
        public byte[] PutData(byte[] dat)
        {
            return (null);
        }

        /// <summary>
        /// Required by IOperation interface.
        /// </summary>
        /// <param name="msg">string msg.</param>
        /// <returns>string not used.</returns>
        public string Get(string msg)
        {
            return (null);
        }

        /// <summary>
        /// Required by IOperation interface.
        /// </summary>
        /// <param name="cmd">string cmd.</param>
        /// <returns>string not used.</returns>
        public string Put(string cmd)
        {
            return (null);
        }

    }
}
