/*
 * Programs OTP data one page at a time. Only EndWrite does work: for each page of the multi-slice
 * it builds a command starting with 0x42 and a two-byte page address, with an extra zero byte when
 * Support4ByteAddressing is set. It copies that page of slice data into _writeBuffer and sends a
 * single-byte command followed by the page write through WriteSpecialMemory. BeginRange,
 * BeginWrite and EndRange do nothing.
 */
using System;
using System.Collections.ObjectModel;
using DataIO.LumenX.Utilities;
using DataIO.Viper.DriverInterface.Driver;
using AlgoApi;
using AlgoFoundation;
using DataIO.Logger;

namespace WellaVia
{
    [Serializable()]
    public class OtpWriteOperation : IConsumeData, ISliceOperation, IOperation
    {
        private AlgoS25HxAlgorithmSettings _parms;
        private IAlgoApi _api;
        /// <summary>
        /// Allocated once at the OtpPageSize from construction and reused for every page written.
        /// </summary>
        private byte[] _writeBuffer;
        private AlgoS25HxSsr _regionRef;
        private bool enabled = true;
        public string Name
        {
            get { return "Program SSR"; }
        }

        public bool Optional
        {
            get { return true; }
        }

        public bool Enabled
        {
            get
            {
                return enabled;
            }
            set
            {
                enabled = value;
            }
        }

        public bool ModifiesDevice => true;

        /// <summary>
        /// Defines the slice size for the slice operations of this class.
        /// </summary>
        public long SliceSize
        {
            get
            {
                return (_parms.OtpPageSize);
            }
        }

        public OtpWriteOperation(IAlgoApi api, AlgoS25HxAlgorithmSettings parameters, AlgoS25HxSsr regionRef)
        {
            _parms = parameters;
            _api = api;
            enabled = true;
            _writeBuffer = new byte[_parms.OtpPageSize];
            _regionRef = regionRef;
        }

        public void BeginRange(IMemoryRegion region, long startSliceIndex)
        {
        }

        /// <summary>
        /// Begin a new write.
        /// </summary>
        public void BeginWrite(IMultiSlice slice)
        {
        }

        /// <summary>
        /// Write a slice to nvm.
        /// </summary>
        /// <param name="slice"></param>
        public void EndWrite(IMultiSlice slice)
        {
            // When the slices start at offset 0, the index starts at 1, so page 0 is never written
            // here.
            uint sliceIndex = 0;
            if (slice.SliceOffset == 0)
                sliceIndex++;

            while (sliceIndex < slice.NumberOfSlices)
            {
                // Example: with OtpPageSize 32, SliceOffset 2 and sliceIndex 1, the address is 3 *
                // 32 = 96 = 0x60, giving MSB 0x00 and LSB 0x60. Only the low 16 bits go into the
                // command.
                uint address = (uint)((sliceIndex + slice.SliceOffset) * _parms.OtpPageSize);
                byte addrLSB = (byte)(address & 0x000000FF);
                byte addrMSB = (byte)((address & 0x0000FF00) >> 8);

                byte[] cmdByteArray = { 0x42, 0x00,
                                        addrMSB, addrLSB,};

                //4-byte addressing
                if (_parms.Support4ByteAddressing)
                {
                    // With 4-byte addressing, a zero byte is added before the same two address
                    // bytes.
                    cmdByteArray = new byte[] { 0x42, 0x00, 0x00,
                                        addrMSB, addrLSB};
                }

                // The data offset counts from the start of the slice data, without SliceOffset. In
                // the example above it is 1 * 32 = 32.
                uint dataIndex = (uint)(sliceIndex * _parms.OtpPageSize);
                Array.Copy(slice.Data, dataIndex, _writeBuffer, 0, _parms.OtpPageSize);

                // Each page write is preceded by this single-byte command with no data. Both calls
                // pass the same trailing arguments.
                _api.WriteSpecialMemory(new byte[] { 0x06 },               //write enable command / command.
                                                          null, 0xA, 5);
                _api.WriteSpecialMemory(cmdByteArray, _writeBuffer, 0xA, 5);

                sliceIndex++;
            }
        }

        /// <summary>
        /// End the current range.
        /// </summary>
        public void EndRange()
        {
        }

        /// <summary>
        /// Check to see if parameters are valid
        /// </summary>
        /// <param name="errors"></param>
        /// <returns></returns>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            // Adds no errors and always reports false.
            return false;
        }

        /// <summary>
        /// Check to see if parameter are valid
        /// </summary>
        /// <param name="errors"></param>
        /// <returns></returns>
        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public string Get(string msg)
        {
            return null;
        }

        public string Put(string cmd)
        {
            return null;
        }

        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
    }
}
