/*
 * Reads, programs and verifies the four region lock bytes at addresses 0x10 to 0x13 through FIFO
 * read and write commands on an IAlgoFpgaV04. Run first packs the four properties into
 * _regionBytes and then branches on JobOperation. Program reads the device bytes and writes only
 * if they differ, then verifies. Verify only compares, and None only logs what the device holds.
 * VerifyLockBits depends on Run having filled _regionBytes, and Validate copies the properties
 * into _parms.Ref without reporting errors.
 */
using AlgoApi;
using AlgoFoundation;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using ViperExceptions;

namespace WellaVia
{
    [System.Serializable()]
    public class AlgoS25HxRegionLockBitsSsr : IRun, IOperation
    {
        private IAlgoFpgaV04 _api;
        private AlgoS25HxAlgorithmSettings _parms;
        /// <summary>
        /// Public, and rebuilt from the four properties at the start of every Run. It holds the
        /// expected bytes for 0x10 to 0x13 in that order.
        /// </summary>
        public byte[] _regionBytes;
        public bool Optional
        {
            get { return true; }
        }

        public string Name
        {
            get { return "Secure Silicon Region Locking Bits"; }
        }


        public bool ModifiesDevice => true;

        public bool RunSerial
        {
            get { return false; }
        }

        /// <summary>
        /// The four lock-byte settings are shown only while this is true.
        /// </summary>
        [Configurable("Secure Silicon Region Locking Bits - Enable", ConfigurationAccess.ReadWrite, "Enables the Secure Silicon Region Locking Bits Operation")]
        public bool Enabled { get; set; }

        [Configurable("Region Lock Bits - Byte 0x10 (Region 7 - 0): ", ConfigurationAccess.ReadOnly, "Bit7 will lock Region 7, Bit6 - Region 6 ... Bit0 will lock Region 0",
            ConfigurationPresentation.HexadecimalByte)]
        [DependentConfigurable("Secure Silicon Region Locking Bits - Enable", Condition.ShowWhenConfigEquals, true)]
        public byte RegionLockBits0X10 { get; set; }

        [Configurable("Region Lock Bits - Byte 0x11 (Region 15 - 8): ", ConfigurationAccess.ReadOnly, "Bit7 will lock Region 15, Bit6 - Region 14 ... Bit0 will lock Region 8",
            ConfigurationPresentation.HexadecimalByte)]
        [DependentConfigurable("Secure Silicon Region Locking Bits - Enable", Condition.ShowWhenConfigEquals, true)]
        public byte RegionLockBits0X11 { get; set; }

        [Configurable("Region Lock Bits - Byte 0x12 (Region 23 - 16): ", ConfigurationAccess.ReadOnly, "Bit7 will lock Region 23, Bit6 - Region 22 ... Bit0 will lock Region 16",
            ConfigurationPresentation.HexadecimalByte)]
        [DependentConfigurable("Secure Silicon Region Locking Bits - Enable", Condition.ShowWhenConfigEquals, true)]
        public byte RegionLockBits0X12 { get; set; }

        [Configurable("Region Lock Bits - Byte 0x13 (Region 31 - 24): ", ConfigurationAccess.ReadOnly, "Bit7 will lock Region 31, Bit6 - Region 30 ... Bit0 will lock Region 24",
            ConfigurationPresentation.HexadecimalByte)]
        [DependentConfigurable("Secure Silicon Region Locking Bits - Enable", Condition.ShowWhenConfigEquals, true)]
        public byte RegionLockBits0X13 { get; set; }

        public AlgoS25HxRegionLockBitsSsr(IAlgoFpgaV04 api, AlgoS25HxAlgorithmSettings parameter)
        {
            // The API and settings objects are kept for every later Run and Validate.
            _api = api;
            _parms = parameter;

            // Default values, this operation will be displayed on the UI only when access through API/MISL
            // Hence to ensure that all bits regions are locked, default value = 0xFF
            RegionLockBits0X10 = 0xFF;
            RegionLockBits0X11 = 0xFF;
            RegionLockBits0X12 = 0xFF;
            RegionLockBits0X13 = 0xFF;
        }

        /// <summary>
        /// Run the region locking bit operations - Read/Write/Verify.
        /// </summary>
        public void Run()
        {
            // Index 0 to 3 maps to byte 0x10 to 0x13, the same order in which the readback is
            // compared.
            _regionBytes = new byte[4] { this.RegionLockBits0X10, this.RegionLockBits0X11,
                                          this.RegionLockBits0X12, this.RegionLockBits0X13 };

            switch (_parms.JobOperation)
            {
                case JobOperation.Program:
                    // Read command for the lock bytes. The last argument is the dummy setting, as
                    // marked.
                    SQspiCommandParameters commandParametersReg = new SQspiCommandParameters("Read Region Lock Bits",
                      0x4B, 1, 1, 1,
                      4, 0,
                      8);           //dummy

                    byte[] readBackRegionBytes;
                    // Reads starting at 0x10 into readBackRegionBytes, and only the first four
                    // bytes are used.
                    spiApiResponse regionResponse = _api.ReadDataFifo(commandParametersReg, 0x10, 1, 4, out readBackRegionBytes);

                    // A failed read stops the job with ReadFailure, reporting the response string
                    // and value.
                    if (regionResponse.Fail)
                    {
                        throw new ViperException(ErrorCodes.ReadFailure, $"Fail to Read Region Lock Bits (0x10-0x13) - {regionResponse.ResponseString} - {regionResponse.ResponseValue}");
                    }

                    byte[] readBackResult = new byte[] { readBackRegionBytes[0], readBackRegionBytes[1],
                            readBackRegionBytes[2], readBackRegionBytes[3] };

                    // The write is skipped when the device already matches. Example: requested FF
                    // FF FF FF and read FF FF FF FF leads straight to verification.
                    if (!_regionBytes.SequenceEqual(readBackResult))
                    {
                        SQspiCommandParameters commandParametersWrite = new SQspiCommandParameters("Write Region Lock Bits",
                                                                  0x42,                   // command.
                                         1, 1, 1,                // mode
                                         4, 0,
                                         0,
                                         5, 6, // dummy cycles.
                                         0xFE,                            // data
                                         0,      // dataOffset
                                         0xFF);                            // data-mask

                        // All four bytes are written in one command starting at 0x10.
                        spiApiResponse response = _api.WriteCmdFifoData(commandParametersWrite, 0x10, _regionBytes, true, true);

                        // A failed write stops the job with ProgramFailure, before any
                        // verification.
                        if (response.Fail)
                        {
                            throw new ViperException(ErrorCodes.ProgramFailure, $"Fail to Write Region Lock Bits (0x10-0x13) - {response.ResponseString} - {response.ResponseValue}");
                        }
                    }
                    //Verify data
                    VerifyLockBits();
                    break;
                case JobOperation.Verify:
                    // Compares only, so nothing is written in this case.
                    VerifyLockBits();
                    break;
                // With no job operation, the device bytes are read and logged without comparing
                // them to _regionBytes.
                case JobOperation.None:
                    SQspiCommandParameters commandParametersReadLockBits = new SQspiCommandParameters("Read Region Lock Bits", 0x4B, 1, 1, 1,
                    4, 0, 8);
                    byte[] readLockBitsBackRegionBytes;
                    spiApiResponse readLockBitsRegionResponse = _api.ReadDataFifo(commandParametersReadLockBits, 0x10, 1, 4, out readLockBitsBackRegionBytes);

                    if (readLockBitsRegionResponse.Fail)
                    {
                        throw new ViperException(ErrorCodes.ReadFailure, $"Fail to Read Region Lock Bits (0x10-0x13) - {readLockBitsRegionResponse.ResponseString} - {readLockBitsRegionResponse.ResponseValue}");
                    }

                    // Each byte is logged as two hex digits, for example "FF 0F 00 00".
                    Logger.Info($"Secure Silicon Region Locking Bits (0x10-0x13): {readLockBitsBackRegionBytes[0]:X2} {readLockBitsBackRegionBytes[1]:X2} {readLockBitsBackRegionBytes[2]:X2} {readLockBitsBackRegionBytes[3]:X2}");

                    break;
            }
        }

        private void VerifyLockBits()
        {
            // Issues the same read command as Program, so the comparison uses a fresh readback
            // taken after any write.
            SQspiCommandParameters commandParams = new SQspiCommandParameters("Read Region Lock Bits",
                                        0x4b, 1, 1, 1,
                                        4, 0,
                                        8);     //dummy

            byte[] readBackRegionBytes;
            spiApiResponse regionResponse = _api.ReadDataFifo(commandParams, 0x10, 1, 4, out readBackRegionBytes);

            if (regionResponse.Fail)
            {
                throw new ViperException(ErrorCodes.ReadFailure, $"Fail to Read Region Lock Bits (0x10-0x13) - {regionResponse.ResponseString} - {regionResponse.ResponseValue}");
            }

            var readBackResult = new byte[] { readBackRegionBytes[0], readBackRegionBytes[1],
                readBackRegionBytes[2], readBackRegionBytes[3] };

            // Mismatch throws ReadVerifyFailure. BitConverter.ToString formats the bytes with
            // hyphens, for example "FF-FF-00-00".
            if (!_regionBytes.SequenceEqual(readBackResult))
            {
                throw new ViperException(ErrorCodes.ReadVerifyFailure, $"Fail to Verify Region Lock Bits (0x10-0x13) - Expected: {BitConverter.ToString(this._regionBytes)} - Actual: {BitConverter.ToString(readBackResult)}");
            }
            // Reached only on a match, so the expected bytes logged here equal the device bytes.
            Logger.Info($"Secure Silicon Region Locking Bits (0x10-0x13): {BitConverter.ToString(_regionBytes)}");
        }

        /// <summary>
        /// This function validates this operation
        /// </summary>
        /// <param name="errors"></param>
        /// <returns></returns>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            // To read back from part need to save the record
            _parms.Ref.RegionLockBits0X10 = this.RegionLockBits0X10;
            _parms.Ref.RegionLockBits0X11 = this.RegionLockBits0X11;
            _parms.Ref.RegionLockBits0X12 = this.RegionLockBits0X12;
            _parms.Ref.RegionLockBits0X13 = this.RegionLockBits0X13;

            // Always returns false and adds no errors. Copying the four properties into _parms.Ref
            // is its only effect.
            return false;
        }

        /// <summary>
        /// This function tests this operation
        /// </summary>
        /// <param name="errors"></param>
        /// <returns></returns>
        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            // Adds no errors and always reports false.
            return false;
        }

        /// <summary>
        /// GetData, PutData, Get and Put all return null without touching state.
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
        /// <summary>
        /// Used by the None case and by VerifyLockBits to log the lock bytes.
        /// </summary>
        protected static readonly DataIO.Logger.DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
    }
}
