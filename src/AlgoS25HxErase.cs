/*
 * Erases a whole flash device through the tester API in a fixed order. Run first builds 4K and
 * 256K sector-erase command sets: their lane widths follow the settings' interface mode, and their
 * status value switches from 5 to 101 for multi-die parts. It then erases the 4K sectors of any
 * hybrid layout named by the first SectorSetup entry, and finally erases the main array in batches
 * of eight 256K sectors. Each EraseDevice call is followed by EndVerifyData with 20000. A failing
 * response is logged and raised as an exception, which stops the sequence. The remaining interface
 * members return fixed values.
 */
using System;
using System.Collections.ObjectModel;

using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;

using ViperExceptions;

using AlgoApi;
using AlgoFoundation;

namespace WellaVia
{
    /// <summary>
    /// Extern chip algorithm for S25H device Erase
    /// </summary>
    [Serializable]
    public class AlgoS25HxErase : IRun, IOperation
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        AlgoFpgaApiv04 _api;
        AlgoS25HxAlgorithmSettings _parms;

        /// <summary>
        /// Return True Indicates that the step should not be run in fast mode.
        /// </summary>
        public bool Optional { get => true; }

        /// <summary>
        /// Enabled
        /// </summary>
        public bool Enabled
        {
            get
            {
                return _enabled;
            }
            set
            {
                _enabled = value;
            }
        }
        /// <summary>
        /// Starts true, so a new instance is enabled until a caller clears it.
        /// </summary>
        private bool _enabled = true;

        /// <summary>
        /// Display name of the algorithm.
        /// </summary>
        public string Name
        {
            get
            {
                return "S25Hx-Erase";
            }
        }

        public bool ModifiesDevice
        {
            get { return true; }
        }

        public bool RunSerial { get => false; }

        public AlgoS25HxErase(AlgoFpgaApiv04 api, AlgoS25HxAlgorithmSettings parms, AlgoS25HxData algoS25HxData)
        {
            _api = api;
            _parms = parms;
        }

        /// <summary>
        /// Erase Flash Memory Sequence
        /// </summary>
        public void Run()
        {
            // Single-lane defaults. The QPI and multi-die branches below overwrite them; the
            // multi-die branch runs last, so for multi-die QPI devices it wins while keeping 4
            // lanes.
            SQspiCommandParameters _sectorEraseParameters4k = new SQspiCommandParameters("Erase Command - 4K", 0x21, 1, 1, 1, 4, 0, 0, 5, 6, 0xFFFFFFFC, 0u, 0xFFFFFFDFu);
            SQspiCommandParameters _sectorEraseParameters = new SQspiCommandParameters("Erase Command - 256K", 0xDC, 1, 1, 1, 4, 0, 0, 5, 6, 0xFFFFFFFC, 0u, 0xFFFFFFDFu);
            if (_parms.InterfaceMode == S25XInterfaceMode.Qpi)
            {
                _sectorEraseParameters4k = new SQspiCommandParameters("Erase Command - 4K", 0x21, 4, 4, 4, 4, 0, 0, 5, 6, 0xFFFFFFFC, 0u, 0xFFFFFFDFu);
                _sectorEraseParameters = new SQspiCommandParameters("Erase Command - 256K", 0xDC, 4, 4, 4, 4, 0, 0, 5, 6, 0xFFFFFFFC, 0u, 0xFFFFFFDFu);
            }

            // A multi-die device polls its status with 101 in place of 5, on the widths of the
            // interface mode.
            if (_parms.DieCount > 1)
            {
                // For example, in QPI mode width is 4, giving the same lanes as the QPI set but
                // with 101 in place of 5.
                uint width = _parms.InterfaceMode == S25XInterfaceMode.Qpi ? 4u : 1u;
                _sectorEraseParameters4k = new SQspiCommandParameters("Erase Command - 4K", 0x21, width, width, width, 4, 0, 0, 101, 6, 0xFFFFFFFC, 0u, 0xFFFFFFDFu);
                _sectorEraseParameters = new SQspiCommandParameters("Erase Command - 256K", 0xDC, width, width, width, 4, 0, 0, 101, 6, 0xFFFFFFFC, 0u, 0xFFFFFFDFu);
            }

            // Only the first SectorSetup entry is consulted. A value matching none of the three
            // hybrid types skips straight to the main-array loop.
            if (_parms.SectorSetup[0] == S25XSectorStructureType.BottomHybridConfiguration)
            {
                Logger.Info(" *** Device Erase Operation() - 32 x 4k Sectors at bottom ");

                //// erase at page 0, 32 sectors, 4k each
                _api.EraseDevice(_sectorEraseParameters4k, 32, 0x1000, 0x0, 0x1000);
                // A failed response here throws AlgorithmStateNotReady, so Run ends before the
                // main array is erased.
                spiApiResponse response = _api.EndVerifyData(20000);
                if (response.Fail == true)
                {
                    Logger.Info(" Erase: Info from API: {0}", response.ResponseString);
                    throw new ViperException(ErrorCodes.AlgorithmStateNotReady, string.Format(" Device Erase TimeOut ERROR at address 0 "));
                }
            }
            else if (_parms.SectorSetup[0] == S25XSectorStructureType.TopHybridConfiguration)
            {
                Logger.Info(" *** Device Erase Operation() - 32 x 4k Sectors at top ");

                //// erase at last page, 32 sectors, 4k each
                uint addressStartLastFourSectors = (uint)((_parms.NumUserPages / 512) * 0x40000 - ((8 * 0x1000) * 4));

                // NumUserPages / 512 is used as the count of 0x40000-byte sectors, with integer
                // division. The start is that size minus 0x20000, the span of the 32 4K sectors.
                // For example, with 512 sectors: 0x8000000 - 0x20000 = 0x7FE0000.
                _api.EraseDevice(_sectorEraseParameters4k, 32, 0x1000, addressStartLastFourSectors, 0x1000);
                spiApiResponse response = _api.EndVerifyData(20000);
                if (response.Fail == true)
                {
                    Logger.Info(" Erase: Info from API: {0}", response.ResponseString);
                    throw new ViperException(ErrorCodes.AlgorithmStateNotReady, string.Format(" Device Erase TimeOut ERROR at address 0 "));
                }
            }
            else if (_parms.SectorSetup[0] == S25XSectorStructureType.HybridConfiguration)
            {
                Logger.Info(" *** Device Erase Operation() - 16 x 4k Sectors at bottom ");

                //// erase at page 0, 16 sectors, 4k each
                _api.EraseDevice(_sectorEraseParameters4k, 16, 0x1000, 0x0, 0x1000);
                // The same response variable is reused for the top-region check below.
                spiApiResponse response = _api.EndVerifyData(20000);
                if (response.Fail == true)
                {
                    Logger.Info(" Erase: Info from API: {0}", response.ResponseString);
                    throw new ViperException(ErrorCodes.AlgorithmStateNotReady, string.Format(" Device Erase TimeOut ERROR at address 0 "));
                }

                Logger.Info(" *** Device Erase Operation() - 16 x 4k Sectors at top ");

                //// erase at last page, 16 sectors, 4k each
                uint addressStartLastSector = (uint)((_parms.NumUserPages / 512) * 0x40000 - ((8 * 0x1000) * 2));

                // Here the start is the array size minus 0x10000, the span of 16 4K sectors. For
                // example, with 512 sectors it is 0x7FF0000.
                _api.EraseDevice(_sectorEraseParameters4k, 16, 0x1000, addressStartLastSector, 0x1000);
                response = _api.EndVerifyData(20000);
                if (response.Fail == true)
                {
                    Logger.Info(" Erase: Info from API: {0}", response.ResponseString);
                    throw new ViperException(ErrorCodes.AlgorithmStateNotReady, string.Format(" Device Erase TimeOut ERROR at address 0 "));
                }
            }

            //If thisis an uniform256 device or if thisi sa hybrid device erase, we still need to erase the entire 
            //physical memory. final check becomes part of the erase task

            Logger.Info(" *** Device Erase Operation() - Main Array ");

            //// erase Main Array
            //8 (256k) sectors per erase command
            //8 sectors of 256k = 8 * 256k = 2MBytes
            for (uint addressIter = 0; addressIter < _parms.NumUserPages / 512; addressIter += 8)
            {
                // addressIter counts 256K sectors in steps of eight; for example, addressIter 8
                // gives 0x200000. With 512 sectors the loop issues 64 commands, from 0x0 to
                // 0x7E00000. This loop also covers the hybrid regions erased above.
                uint address = (addressIter * 0x40000);

                //// erase 8 sectors, 256k each
                _api.EraseDevice(_sectorEraseParameters, 8, (0x40000), address, 0x40000);
                spiApiResponse response = _api.EndVerifyData(20000);
                if (response.Fail == true)
                {
                    Logger.Info(" Erase: Info from API: {0}", response.ResponseString);
                    // Unlike the hybrid branches, this message reports the start address of the
                    // failing batch.
                    throw new ViperException(ErrorCodes.AlgorithmStateNotReady, string.Format(" Device Erase TimeOut ERROR at address 0x{0:X} ", address));
                }
            }
        }

        /// <summary>
        /// Validate the driver configuration information.
        /// </summary>
        /// <param name="errors">Collection of errors</param>
        /// <returns>False</returns>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            // Returns false without adding anything to errors.
            return false;
        }

        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

        /// <summary>
        /// These four members return null and never touch the device.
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
    }
}
