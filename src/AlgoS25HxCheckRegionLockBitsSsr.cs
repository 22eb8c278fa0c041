using AlgoApi;
using AlgoBase;
using AlgoFoundation;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using System;
using System.Collections.ObjectModel;
using ViperExceptions;

namespace WellaVia
{
    /// <summary>
    /// This algorithm reads and checks the region lock bits.
    /// </summary>
    [Serializable]
    public class AlgoS25HxCheckRegionLockBitsSsr : IRun, IOperation
    {
        /// <summary>
        /// Reads region lock bytes 0x10..0x13 and compares them with the configured values before
        /// programming.
        /// </summary>
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
        private IAlgoFpgaV04 _api;
        private AlgoS25HxAlgorithmSettings _parms;

        public bool Optional => true;
        public string Name => "Secure Silicon Region Locking Bits";
        public Boolean ModifiesDevice => true;
        public bool Enabled { get; set; }
        public bool RunSerial => false;
        public AlgoS25HxCheckRegionLockBitsSsr(IAlgoFpgaV04 api, AlgoS25HxAlgorithmSettings parameter)
        {
            _api = api;
            _parms = parameter;
            Enabled = true;
        }

        public void Run()
        {
            //Reading the LOCK bytes needs to be done last so that the device is not locked
            var command = new SQspiCommandParameters("Read Region Lock Bits", 0x4B, 1, 1, 1, 4, 0, 0x8);
            // Only bytes 0..3 of the returned array are used.
            spiApiResponse response = _api.ReadDataFifo(command, 16, 1, 4, out byte[] registerLockValueArray);

            if (response.Fail)
            {
                throw new ViperException(
                    ErrorCodes.TestExecutionError,
                    $"Fail to Read Region Lock Bits (0x10-0x13) - {response.ResponseString} - {response.ResponseValue}");
            }

            var regionLockBits0X10 = _parms.Ref.RegionLockBits0X10;
            var regionLockBits0X11 = _parms.Ref.RegionLockBits0X11;
            var regionLockBits0X12 = _parms.Ref.RegionLockBits0X12;
            var regionLockBits0X13 = _parms.Ref.RegionLockBits0X13;

            Logger.Info($"User Region Lock Bits (0x10-0x13): {regionLockBits0X10:X2} {regionLockBits0X11:X2} {regionLockBits0X12:X2} {regionLockBits0X13:X2}");
            Logger.Info($"Device Region Lock Bits (0x10-0x13): {registerLockValueArray[0]:X2} {registerLockValueArray[1]:X2} {registerLockValueArray[2]:X2} {registerLockValueArray[3]:X2}");

            // Every bit set in the expected byte must still be 1 on the device, since a cleared
            // bit cannot be set back. Example: expected 0xFF with device 0xFE throws.
            if ((regionLockBits0X10 & registerLockValueArray[0]) != regionLockBits0X10)
            {
                throw new ViperException(
                    ErrorCodes.ProgrammingError,
                    $"Unable to write already programmed OTP Bit to default. " +
                    $"Region Lock Bits 0x10 - Expected: {regionLockBits0X10:X2} - Actual: {registerLockValueArray[0]:X2}");
            }

            if ((regionLockBits0X11 & registerLockValueArray[1]) != regionLockBits0X11)
            {
                throw new ViperException(
                    ErrorCodes.ProgrammingError,
                    $"Unable to write already programmed OTP Bit to default. " +
                    $"Region Lock Bits 0x11 - Expected: {regionLockBits0X11:X2} - Actual: {registerLockValueArray[1]:X2}");
            }

            if ((regionLockBits0X12 & registerLockValueArray[2]) != regionLockBits0X12)
            {
                throw new ViperException(
                    ErrorCodes.ProgrammingError,
                    $"Unable to write already programmed OTP Bit to default. " +
                    $"Region Lock Bits 0x12 - Expected: {regionLockBits0X12:X2} - Actual: {registerLockValueArray[2]:X2}");
            }

            if ((regionLockBits0X13 & registerLockValueArray[3]) != regionLockBits0X13)
            {
                throw new ViperException(
                    ErrorCodes.ProgrammingError,
                    $"Unable to write already programmed OTP Bit to default. " +
                    $"Region Lock Bits 0x13 - Expected: {regionLockBits0X13:X2} - Actual: {registerLockValueArray[3]:X2}");
            }

            //We don't want to implicitly lock the device. If configuration write is blocked, exit
            if (((registerLockValueArray[0] & 0x01) == 0) &&
                !(registerLockValueArray[0] == regionLockBits0X10) |
                !(registerLockValueArray[1] == regionLockBits0X11) |
                !(registerLockValueArray[2] == regionLockBits0X12) |
                !(registerLockValueArray[3] == regionLockBits0X13))
            {
                throw new ViperException(
                    ErrorCodes.ProgrammingError,
                    $"Region 0 is Blocked from Programming. Region Lock Bits 0x10 Bit 0: {registerLockValueArray[0] & 0x01}");
            }
        }

        /// <summary>
        /// Validation is not supported by this algorithm.
        /// </summary>
        /// <param name="errors">List of validation errors.</param>
        /// <returns>Always false.</returns>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            return false;
        }

        /// <summary>
        /// Testing is not supported by this algorithm.
        /// </summary>
        /// <param name="errors">A list of error objects.</param>
        /// <returns>Always false.</returns>
        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

        /// <summary>
        /// An interface method.  Not used here.
        /// </summary>
        /// <param name="dat">A data buffer.</param>
        /// <returns>null.</returns>
        public byte[] GetData(byte[] dat)
        {
            return null; // not applicable
        }

        /// <summary>
        /// An interface method.  Not used here.
        /// </summary>
        /// <param name="dat">A data buffer.</param>
        /// <returns>null.</returns>
        public byte[] PutData(byte[] dat)
        {
            return null;// not applicable
        }

        /// <summary>
        /// An interface method.  Not used here.
        /// </summary>
        /// <param name="msg">A sting command.</param>
        /// <returns>null.</returns>
        public string Get(string msg)
        {
            return null;// not applicable
        }

        /// <summary>
        /// An interface method.  Not used here.
        /// </summary>
        /// <param name="cmd">A string command.</param>
        /// <returns>null.</returns>
        public string Put(string cmd)
        {
            return null;// not applicable
        }
    }
}
