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
	class OtpReadOperation : IProduceData
	{
		protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

		IAlgoApi _api;
		AlgoS25HxAlgorithmSettings _parms;

		//Saves the starting region for thread saftey
		IMemoryRegion _currentRegion;
		UInt32 _startOffset;
		bool _enabled = true;

		public OtpReadOperation(IAlgoApi api, AlgoS25HxAlgorithmSettings parameters)
		{
			_api = api;
			_parms = parameters;
		}

		public void Read(IMultiSlice dataSlice)
		{
            // _startOffset comes from BeginRange, so BeginRange must run before Read, or reading
            // starts at offset zero.
            Logger.Info("   DUT{0}  ****   OtpReadOperation **** - Read @ 0x{1:X} - Page Size: 0x{2:X} ", _parms.DutId, _startOffset, _parms.OtpPageSize);
            Logger.Info("   DUT{0}  ****   OtpReadOperation **** - Length:0x{1:X}, NumOfSlice:0x{2:X}, SliceOffset:{3:X} ", _parms.DutId,
                        dataSlice.Length, dataSlice.NumberOfSlices, dataSlice.SliceOffset);
            for (UInt32 i = 0; i < dataSlice.NumberOfSlices; i++)
            {
				UInt32 index = ((UInt32)(i * _parms.OtpPageSize));
				// Absolute byte address of slice i. For example, a start of 0x100 with slice 1 at
				// a 256-byte page gives 0x200.
				UInt32 page = _startOffset + index;
				byte lo = (byte)(page & 0xFF);
				byte hi = (byte)((page & 0xFF00) >> 8);

				//Now put resulting data into a cmd array
				//All buffers put hi byte first and then low byte
				//service io calls will be routed through the DLL structure
				byte[] otpCmd = new byte[] { 0x4b, 0x00, hi, lo, 0xFF };
				if (_parms.Support4ByteAddressing) otpCmd = new byte[] { 0x4b, 0x00, 0x00, hi, lo, 0xFF };

				// The response is expected to hold exactly one page.
				var responseData = _api.ReadSpecialMemory(otpCmd, (uint)_parms.OtpPageSize, 4, 8, 1);

				// Check for data length other than 0x100 (256) or 0 due to pipe issue. 
				if (responseData.ResponseData.Length != _parms.OtpPageSize)  
					throw new ViperException(ErrorCodes.DUTcomError, $"Read OTP Error - unexpected data length from device - {responseData.ResponseData.Length} !!! ");

                // The length is tested before the status, so a failed call that returns no data is
                // reported as a length error.
                if (responseData.Status != spiApiResponseStatus.apiResponseSuccess)
					throw new ViperException(ErrorCodes.DUTcomError, "Read OTP Error !!! ");

				// Each page lands at i * page size in the slice buffer, so the slice buffer must
				// hold NumberOfSlices pages.
				Array.Copy(responseData.ResponseData, 0, dataSlice.Data, index, _parms.OtpPageSize);

                // Some kind of a workaround due to driver open() issue when multiple OtpReadOperation s are called.
                // Reset Command status - To clear the IDLE status from CCI
                _api.ResetCommandInterface(); 
            }
        }

		public void BeginRange(IMemoryRegion region, long startSliceIndex)
		{
		    //Set up local variables - thread safe because this instance of the operator is specific 
		    // to the thread

			_currentRegion = region;

            //should have been adjusted already 
            _startOffset = (UInt32)(startSliceIndex * _parms.OtpPageSize);
		}

		public void EndRange()
		{
		}

		public long SliceSize
		{
            get
            {
                return _parms.OtpPageSize;
            }
            set
            {
				// The setter writes into the shared settings object, which changes the page size
				// for every operation that holds the same settings.
				_parms.OtpPageSize = value; 
			}
		}

		public bool Validate(Collection<DriverValidationError> errors)
		{
			return false;
		}

		public bool Optional
		{
			get { return true; }
		}

		public bool Enabled
		{
			get { return _enabled; }
			set { _enabled = value; }
		}

		public string Name
		{
			get { return "Read SSR"; }
		}

   		public bool ModifiesDevice
		{
			get { return false; }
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
