/*
 * Checks, without writing, that the device's OTP pages read back as all 0xFF. The constructor
 * fills one page-sized buffer with 0xFF, and that buffer is both the expected content and the
 * RepeatData this operation reports. All of the work happens in EndWrite. For each slice it builds
 * an address command, reads one page through ReadSpecialMemory, checks the status and length, and
 * then compares the page against the buffer. The range and begin callbacks do nothing.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using AlgoApi;
using ViperExceptions;
using DataIO.Viper.DriverInterface.Driver;
using DataIO.Logger;
using AlgoFoundation;


namespace WellaVia
{
    [Serializable]
    public class OtpBlankCheckOperation : IRepeatDataV3
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        AlgoS25HxAlgorithmSettings _parms;
        IAlgoApi _api;
        /// <summary>
        /// One page of 0xFF bytes, filled once in the constructor and never changed afterwards.
        /// </summary>
        byte[] buffer;

        public bool Optional
        {
            get
            {
                return true;
            }
        }
        public bool Enabled { get; set; }

        public string Name
        {
            get
            {
                return "BlankCheck SSR";
            }
        }

        public bool ModifiesDevice
        {
            get
            {
                return false;
            }
        }

        public long SliceSize
        {
            get
            {
                return _parms.OtpPageSize;
            }
        }

        /// <summary>
        /// Reports the repeat length as one OTP page, the same as SliceSize; values passed to the
        /// setter are not stored.
        /// </summary>
        public long RepeatLength
        {
            get
            {
                return _parms.OtpPageSize;
            }
            set
            {
            }
        }

        public byte[] RepeatData
        {
            get
            {
                return buffer;
            }
            set
            {
            }
        }

        public OtpBlankCheckOperation(IAlgoApi api, AlgoS25HxAlgorithmSettings parameters)
        {
            _parms = parameters;
            _api = api;
            Enabled = true;

            buffer = new byte[_parms.OtpPageSize];
            for (int i = 0; i < _parms.OtpPageSize; i++) buffer[i] = 0xFF;
        }

        public void BeginRange(IMemoryRegion region, long startSliceIndex)
        {
        }

        public void BeginWrite(IMultiSlice slice)
        {
        }

        /// <summary>
        /// Walks the slices by index i, reads the matching device page and throws on the first page
        /// that is not blank.
        /// </summary>
        public void EndWrite(IMultiSlice slice)
        {
            UInt32 i = 0;

            // When the slice starts at offset 0, index 0 is skipped, so the page at address 0 is
            // not read here and checking begins at the second page.
            if (slice.SliceOffset == 0)
                i++;

            while (i < slice.NumberOfSlices)
            {
                // Slice index plus SliceOffset, times the page size, gives the page's byte
                // address; for example, with a page size of 256, SliceOffset 2 and i 0, the
                // address is 512 (0x200), so hi is 0x02 and lo is 0x00.
                UInt32 page = (UInt32)((i + slice.SliceOffset) * _parms.OtpPageSize);
                // Only bits 8 to 15 and 0 to 7 of the address reach the command.
                byte hi = (byte)((page & 0xFF00) >> 8);
                byte lo = (byte)(page & 0xFF);

                //Now put resulting data into a cmd array
                //All buffers put hi byte first and then low byte
                //service io calls will be routed through the DLL structure
                byte[] otpCmd = new byte[] { 0x4b, 0x00, hi, lo, 0xFF };
                // With 4-byte addressing, one extra zero address byte goes before hi and lo, which
                // gives a six-byte command.
                if (_parms.Support4ByteAddressing) otpCmd = new byte[] { 0x4b, 0x00, 0x00, hi, lo, 0xFF };

                var responseData = _api.ReadSpecialMemory(otpCmd, (uint)_parms.OtpPageSize, 4, 8, 1);
                // The status is checked before the length, and the message reports both the slice
                // index and the byte address.
                if (responseData.Status != spiApiResponseStatus.apiResponseSuccess)
                    throw new ViperException(ErrorCodes.DUTcomError, $"Read OTP Error at page {i} (offset 0x{page:X8})");
                if (responseData.ResponseData.Length != _parms.OtpPageSize)
                    throw new ViperException(ErrorCodes.DUTcomError, $"Read OTP Error - unexpected data length from device - {responseData.ResponseData.Length} !!! ");

                // The bytes are compared one by one, so any byte other than 0xFF fails the check.
                if (!responseData.ResponseData.SequenceEqual(buffer))
                {
                    // Both pages are logged before the throw, because the exception text only
                    // points to the log.
                    Logger.Info(_api.CreateStringFromBuffer("Expected OTP data: ", buffer));
                    Logger.Info(_api.CreateStringFromBuffer("Actual   OTP data: ", responseData.ResponseData));
                    throw new ViperException(ErrorCodes.OtpNotBlank, "OTP Memory - Check Log for more info.");
                }
                i++;
            }
        }

        public void EndRange()
        {
        }

        public void EndRange(int[] rangeCrcs)
        {
        }

        public bool Validate(Collection<DriverValidationError> errors)
        {
            return false;
        }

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
    }


}
