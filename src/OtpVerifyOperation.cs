/*
 * Verifies the device's OTP pages against the data carried in each slice given to EndWrite. For
 * each page it builds an address command and reads one page through ReadSpecialMemory. After
 * checking the status and length, it copies the matching page-sized chunk of slice.Data into
 * ExpectedBuffer and compares it with the page read back. A mismatch logs both pages and throws
 * OTPVerifyCheckFail. The range and begin callbacks do nothing.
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
	public class OtpVerifyOperation : IConsumeDataV3
	{
		protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
				
		AlgoS25HxAlgorithmSettings _parms;
		IAlgoApi _api;
		/// <summary>
		/// Scratch page that is overwritten on every loop pass, so after EndWrite it holds only the
		/// last page compared.
		/// </summary>
		byte[] ExpectedBuffer;
		AlgoS25HxSsr _regionRef;

		public bool Optional
		{
			get
			{
				return true;
			}
		}
		public bool Enabled
		{
			get { return _enabled; }
			set { _enabled = value; }
		}

		public string Name
		{
			get
			{
				return "Verify SSR";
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



		bool _enabled = true;
		
		public OtpVerifyOperation(IAlgoApi api, AlgoS25HxAlgorithmSettings parameters, AlgoS25HxSsr regionRef)
		{
			_parms = parameters;
			_api = api;
			_enabled = true;
			ExpectedBuffer = new byte[_parms.OtpPageSize];
			_regionRef = regionRef;
		}

		public void BeginRange(IMemoryRegion region, long startSliceIndex)
		{
		}

		public void EndRange(int[] rangeCrcs)
		{
		}

		public void BeginWrite(IMultiSlice slice)
		{
		}

		public void EndWrite(IMultiSlice slice)
		{
			UInt32 i = 0;

			// When the slice starts at offset 0, slice 0 is not compared, so verification begins
			// with the page at one page size.
			if (slice.SliceOffset == 0)
                i++;

			while (i < slice.NumberOfSlices)
			{
				// The device address includes SliceOffset; for example, with a page size of 256,
				// SliceOffset 1 and i 0, it is 256 (0x100), so hi is 0x01 and lo is 0x00.
				UInt32 page = (UInt32)((i + slice.SliceOffset) * _parms.OtpPageSize);
				byte hi = (byte)((page & 0xFF00) >> 8);
				byte lo = (byte)(page & 0xFF);

				//Now put resulting data into a cmd array
				//All buffers put hi byte first and then low byte
				//service io calls will be routed through the DLL structure
				byte[] otpCmd = new byte[] { 0x4b, 0x00, hi, lo, 0xFF };
				// With 4-byte addressing, a leading zero address byte is added before hi and lo.
				if (_parms.Support4ByteAddressing) otpCmd = new byte[] { 0x4b, 0x00, 0x00, hi, lo, 0xFF };

				var responseData = _api.ReadSpecialMemory(otpCmd, (uint)_parms.OtpPageSize, 4, 8, 1);
				if (responseData.Status != spiApiResponseStatus.apiResponseSuccess)
					throw new ViperException(ErrorCodes.DUTcomError, "Read OTP Error !!! ");
				if (responseData.ResponseData.Length != _parms.OtpPageSize)
					throw new ViperException(ErrorCodes.DUTcomError, $"Read OTP Error - unexpected data length from device - {responseData.ResponseData.Length} !!! ");

				// The source index leaves out SliceOffset because slice.Data is indexed from the
				// start of this slice; for example, i 2 with a page size of 256 takes bytes 512 to
				// 767.
				UInt32 dataIndex = (UInt32)(i * _parms.OtpPageSize);

				Array.Copy(slice.Data, dataIndex, ExpectedBuffer, 0, _parms.OtpPageSize);

				// Both buffers are page-sized at this point, so the comparison is byte by byte
				// over one full page.
				if (!responseData.ResponseData.SequenceEqual(ExpectedBuffer))
				{
					Logger.Info(_api.CreateStringFromBuffer("Expected OTP data: ", ExpectedBuffer));
					Logger.Info(_api.CreateStringFromBuffer("Actual   OTP data: ", responseData.ResponseData));
					throw new ViperException(ErrorCodes.OTPVerifyCheckFail, "OTP Memory - Check Log for more info.");
				}

				i++;
			}
		}

		public void EndRange()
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
