using System;
using System.Collections.ObjectModel;
using AlgoApi;
using AlgoFoundation;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;
using WellaVia.AlgoS70FS01GS;

// ReSharper disable once CheckNamespace

namespace WellaVia.AlgoS70FS01GS
{
    /// <summary>
    /// Erases every die: first the hybrid small-sector region the die's SectorSetup asks for, then
    /// the whole die in 2 MB runs of 256 KB sectors.
    /// </summary>
    [Serializable]
    // ReSharper disable once InconsistentNaming
    public class AlgoS70FsErase : IRun, IOperation
    {
        /// <summary>
        /// The concrete AlgoFpgaApiv04 type is required here because EraseDevice and EndVerifyData
        /// are called on it.
        /// </summary>
        private AlgoFpgaApiv04 _api;
        private readonly AlgoS25HxAlgorithmSettings _parms;
        private bool _enabled = true;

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
            get { return "S25Hx-Erase"; }
        }

        public bool ModifiesDevice
        {
            get { return true; }
        }

        public bool RunSerial
        {
            get { return false; }
        }

        /// <summary>
        /// algoS25HxData is accepted but never stored.
        /// </summary>
        public AlgoS70FsErase(AlgoFpgaApiv04 api, AlgoS25HxAlgorithmSettings parms, AlgoS25HxData algoS25HxData)
        {
            _api = api;
            _parms = parms;
        }

        /// <summary> Function to execute the data algo operation. </summary>
        public void Run()
        {
            //Must set all the erase command details, PageSize, Erase size, maximum erase time for the chip
          
            Console.WriteLine(" *** Device Erase Operation() ");
            Console.WriteLine(" *** Clock speed: {0} ", _api.ClockSpeed.ToString());
            // Reads SectorSetup[0] and SectorSetup[1], so SectorSetup must hold at least two
            // entries even on a single-die part.
            Logger.Info(" Die 0: {0} - Die 1: {1}", _parms.SectorSetup[0], _parms.SectorSetup[1]);

            // Opcode 0x21 erases 4 KB sectors, and 0xDC below erases 256 KB sectors. The other
            // arguments are passed unchanged to SQspiCommandParameters and are the same for both
            // commands.
            SQspiCommandParameters zero = new SQspiCommandParameters(
                "Erase Command - 4K", 0x21, 1, 1,
                1, 4, 0, 8, 0x65,
                6, 0xFFFFFFFC, 0,
                0xFFFFFFDF);
            SQspiCommandParameters one = new SQspiCommandParameters(
                "Erase Command - 256K", 0xDC, 1, 1,
                1, 4, 0, 8, 0x65,
                6, 0xFFFFFFFC, 0,
                0xFFFFFFDF);

            for (uint die = 0; die < _parms.DieCount; die++)
            {
                Logger.Info($" ***** Die #: {die} ******");
                uint dieAddressOffset = die * _parms.DieOffset;

                // Bottom hybrid means the 4 KB sectors sit at the start of the die: 8 x 4 KB
                // covers 0x0000-0x7FFF, then a single erase from 0x8000.
                if (_parms.SectorSetup[(int) die] == S25XSectorStructureType.BottomHybridConfiguration) 
                {
                    Console.WriteLine(" *** Device Erase Operation() - 8 x 4k Sectors at 0x{0:X8}", dieAddressOffset);
                    _api.EraseDevice(zero, 8, 4096, dieAddressOffset, 4096);
                    // EndVerifyData waits up to the given timeout for the queued erases; any
                    // failure is reported as an erase timeout.
                    spiApiResponse result = _api.EndVerifyData(20000);
                    if (result.Fail) {
                        Logger.Info($" Erase: Info from API: {result.ResponseString}");

                        throw new ViperException(ErrorCodes.DeviceEraseTimeOutError,
                            String.Format($" Device Erase TimeOut ERROR at address 0x{dieAddressOffset:X8} "));
                    }

                    Console.WriteLine(" *** Device Erase Operation() - 1 x 224k Sectors at 0x{0:X8}", 0x8000 + dieAddressOffset);
                    _api.EraseDevice(one, 1, 0x8000, 0x8000 + dieAddressOffset, 0x8000);
                    result = _api.EndVerifyData(10000);
                    if (result.Fail) {
                        Logger.Info($" Erase: Info from API: {result.ResponseString}");

                        throw new ViperException(ErrorCodes.DeviceEraseTimeOutError,
                            String.Format($" Device Erase TimeOut ERROR at address 0x{dieAddressOffset:X8} "));
                    }
                }
                else if (_parms.SectorSetup[(int) die] == S25XSectorStructureType.TopHybridConfiguration) {
                    // Top hybrid puts the 4 KB sectors in the last 32 KB of the die: with
                    // DieOffset 0x4000000 that starts at 0x3FF8000.
                    uint addr = (_parms.DieOffset - 0x8000);
                    Console.WriteLine(" *** Device Erase Operation() - 8 x 4k Sectors at 0x{0:X8}", addr + dieAddressOffset);
                    _api.EraseDevice(zero, 8, 4096, addr + dieAddressOffset, 4096);
                    spiApiResponse result = _api.EndVerifyData(40000);
                    if (result.Fail) {
                        Logger.Info($" Erase: Info from API: {result.ResponseString}");

                        throw new ViperException(ErrorCodes.DeviceEraseTimeOutError,
                            String.Format($" Device Erase TimeOut ERROR at address 0 "));
                    }

                    // The 256 KB sector that holds the 4 KB area starts 0x40000 below the die end,
                    // at 0x3FC0000 for the same size.
                    addr =  (_parms.DieOffset - 0x40000);
                    Console.WriteLine(" *** Device Erase Operation() - 1 x 224k Sectors at 0x{0:X8} ", (addr + dieAddressOffset));
                    _api.EraseDevice(one, 1, 0x40000, 0x000000 + addr + dieAddressOffset, 0x40000);
                    result = _api.EndVerifyData(10000);
                    if (result.Fail) {
                        Logger.Info($" Erase: Info from API: {result.ResponseString}");

                        throw new ViperException(ErrorCodes.DeviceEraseTimeOutError,
                            String.Format($" Device Erase TimeOut ERROR at address 0x8000 "));
                    }
                }
                 
                
                // Every pass erases 8 x 256 KB = 0x200000 bytes, so DieOffset must be a multiple
                // of 0x200000 or the last pass runs into the next die.
                for (uint block = 0; block < _parms.DieOffset; block += 0x200000) // walk across entire Die
                {
                    Console.WriteLine(" *** Device Erase Operation() - Address: 0x{0:X8} - 8 x 256kByte", block + dieAddressOffset);
                    _api.EraseDevice(one, 8, 0x040000, block + dieAddressOffset, 0x40000);
                    spiApiResponse result = _api.EndVerifyData(30000);
                    if (result.Fail)
                    {
                        Logger.Info($" Erase: Info from API: {result.ResponseString}");

                        throw new ViperException(ErrorCodes.DeviceEraseTimeOutError,
                            String.Format($" Device Erase TimeOut ERROR at address 0x{block + dieAddressOffset:X} "));
                    }
                }
            }

            return;
        }

        #region Implementation of IOperation

        /// <summary> Fucntion to validate the Operation. </summary>
        /// <param name="errors"> Collections of errors </param>
        /// <returns> The <see cref="bool"/> is error occured relating to Settings or not. </returns>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            return false;
        }

        /// <summary> Fucntion to test the Operation. </summary>
        /// <param name="errors"> Collections of errors </param>
        /// <returns> The <see cref="bool"/>. </returns>
        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

        /// <summary> Fucntion to get PIPE data. </summary>
        /// <param name="dat"> string client want to get </param>
        public byte[] GetData(byte[] dat)
        {
            return null;
        }

        /// <summary> Fucntion to submit byte Data. </summary>
        /// <param name="dat"> PIPE Data client want to sent </param>
        public byte[] PutData(byte[] dat)
        {
            return null;
        }

        /// <summary> Fucntion to get string data. </summary>
        /// <param name="msg"> Command type for getting some data. </param>
        public string Get(string msg)
        {
            return null;
        }

        /// <summary> Fucntion to submit data. </summary>
        /// <param name="cmd"> Command client want to enforce. </param>
        public string Put(string cmd)
        {
            return null;
        }

        #endregion

        /// <summary>
        /// To Get the current class <see cref="Logger"/> Entity
        /// </summary>
        // ReSharper disable once InconsistentNaming
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
    }
}
