using System;
using System.Collections.ObjectModel;
using System.Linq;

using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;

using ViperExceptions;

using AlgoApi;
using AlgoBase;
using AlgoFoundation;

namespace WellaVia
{
    /// <summary>
    /// Extern chip algorithm for S25H device id check operation
    /// </summary>
    [Serializable]
    public class AlgoS25HxIdCheck : IRun, IOperation
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        /// <summary>
        /// Both fields are dereferenced without a null check; the constructor must be given
        /// non-null objects.
        /// </summary>
        IAlgoApi _api;
        AlgoS25HxAlgorithmSettings _parms;
        AlgoS25HxData _algoS25HxData;

        /// <summary>
        /// Return True Indicates that the step should not be run in fast mode.
        /// </summary>
        public bool Optional
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Enabled
        /// </summary>
        public bool Enabled { get; set; }

        /// <summary>
        /// Display name of the algorithm.
        /// </summary>
        public string Name
        {
            get
            {
                return "Device Initialization, Read Device Configuration Information";
            }
        }

        public bool ModifiesDevice
        {
            get { return false; }
        }

        public bool RunSerial { get => false; }

        SQspiCommandParameters _readIdQuad = new SQspiCommandParameters("Read ID - Quad", 0x9F, 4, 4, 4, 4, 0, 0);
        SQspiCommandParameters _readUniqueIdQuad = new SQspiCommandParameters("Read ID - Quad", 0x4C, 4, 4, 4, 4, 0, 0);

        /// <summary>
        /// Class constructor
        /// </summary>
        public AlgoS25HxIdCheck(IAlgoApi api, AlgoS25HxAlgorithmSettings parameters, AlgoS25HxData algoS25HxData)
        {
            _api = api;
            _parms = parameters;
            _algoS25HxData = algoS25HxData;
            Enabled = true;
        }

        /// <summary>
        /// Identify the device, read its unique id and set up the configuration registers
        /// </summary>
        public void Run()
        {
            // Logs the clock in use before it is forced lower for configuration.
            Logger.Info(" *** Clock speed: {0} ", _api.ClockSpeed.ToString());

            // Do a reset CLKI to hardware state
            _api.ResetCommandInterface();

            // Every configuration register is written at this fixed clock; the user clock is
            // restored only at the end of Run.
            _api.ClockSpeed = ClockFrequency.Clock_16_9MHz; //Write all configs register at the same speed
            // Starts in SPI; IdentifyInterfaceMode switches to QPI if only the QPI ID read
            // matches.
            _parms.InterfaceMode = S25XInterfaceMode.Spi;

            // The ID length is always 6 here, however long ChipId is.
            IdentifyInterfaceMode(6);
            DoIdCheck(); // Do a Device/Vendor ID check and Read Status Register

            // Set 4 Byte Addressing Mode!
            _algoS25HxData.Set4ByteAddressing();

            // This might not be extremely beneficial
            ReadUniqueId();

            // Write Volatile Config Register 1
            _algoS25HxData.WriteAnyRegister4(RegisterAddress.Config1V, 0x02, "Volatile Config Register 1: ", false);

            // Write Volatile Config Register 2
            _algoS25HxData.WriteAnyRegister4(RegisterAddress.Config2V, 0x88, "Volatile Config Register 2: ", false);

            //Check output of Table 8.14 Configuration Register Factory Defaults compared to Initial Delivery State
            _parms.InterfaceMode = S25XInterfaceMode.Quad;

            // Read at Quad setting, which goes through the serial path of ReadAnyRegister4.
            // Results are only fetched, not checked.
            _algoS25HxData.ReadAnyRegister4(RegisterAddress.Status1Nv, "NonVolatile Status Register 1: ");
            _algoS25HxData.ReadAnyRegister4(RegisterAddress.Config1Nv, "NonVolatile Config Register 1: ");
            _algoS25HxData.ReadAnyRegister4(RegisterAddress.Config2Nv, "NonVolatile Config Register 2: ");
            _algoS25HxData.ReadAnyRegister4(RegisterAddress.Config3Nv, "NonVolatile Config Register 3: ");
            _algoS25HxData.ReadAnyRegister4(RegisterAddress.Config4Nv, "NonVolatile Config Register 4: ");

            // Reached only when no earlier step threw; on an exception the fixed clock is left in
            // place.
            _api.ClockSpeed = _parms.ClockSpeed;
        }

        private apiResponseDetails ReadDeviceId(uint idLength)
        {
            apiResponseDetails readIdResponseDetails;
            // handle case of device already in QPI mode

            if (_parms.InterfaceMode == S25XInterfaceMode.Qpi)
            {
                // A device already in QPI will not answer the serial 0x9F, so the quad form is
                // used.
                readIdResponseDetails = _api.ReadSpecialData(_readIdQuad, idLength, 4, 0);
            }
            else
            {
                readIdResponseDetails = _api.ReadSpecialData((byte)0x9F, idLength, 4, 0);
            }

            Logger.Info(_api.CreateStringFromBuffer("ID String: ", readIdResponseDetails.ResponseData));

            if (readIdResponseDetails.Status != spiApiResponseStatus.Success)
            {
                throw new ViperException(ErrorCodes.StateVerify, "Device ID Error !!! ");
            }

            // A short or long answer is rejected before any byte compare, so later indexing up to
            // idLength stays in range.
            if (readIdResponseDetails.ResponseData.Length != idLength)
            {
                throw new ViperException(ErrorCodes.StateVerify,
                    string.Format("Device ID Error - unexpected ID length from device - {0} !!! ", readIdResponseDetails.ResponseData.Length));
            }

            return readIdResponseDetails;
        }

        // called for 6 byte device id, means we have a device that supports
        // QPI interface mode. This command could be pressed in to service for 3
        // byte device ids but it would be uneeded since we could not enable QPI
        void IdentifyInterfaceMode(uint idLength)
        {
            apiResponseDetails readIdResponseDetails = ReadDeviceId(idLength);

            byte[] maskedId = new byte[idLength];

            // apply the mask that was read from the ini file or at least the
            // initial mask value which is why this will work for 3 btye ids
            for (int x = 0; x < idLength; ++x)
            {
                // ChipIdMask and ChipId must each hold at least idLength bytes, or this loop and
                // the compare fail.
                maskedId[x] = readIdResponseDetails.ResponseData[x];
                maskedId[x] &= _parms.ChipIdMask[x];
            }

            if (!maskedId.SequenceEqual(_parms.ChipId))
            {
                // reissue using read id QPI command, not using mask
                apiResponseDetails qpiIdResponseDetails = _api.ReadSpecialData(_readIdQuad, idLength, 4, 0);

                Logger.Info(_api.CreateStringFromBuffer("ID String QPI: ", qpiIdResponseDetails.ResponseData));

                if (qpiIdResponseDetails.Status != spiApiResponseStatus.Success)
                {
                    throw new ViperException(ErrorCodes.StateVerify, "Device ID Error !!! ");
                }

                if (qpiIdResponseDetails.ResponseData.Length != idLength)
                {
                    throw new ViperException(ErrorCodes.StateVerify,
                        string.Format("Device ID Error - unexpected ID length from device - {0} !!! ", qpiIdResponseDetails.ResponseData.Length));
                }

                // The QPI retry copies bytes without the mask, so here the raw ID must equal
                // ChipId.
                for (int x = 0; x < idLength; ++x)
                {
                    maskedId[x] = qpiIdResponseDetails.ResponseData[x];
                }

                if (maskedId.SequenceEqual(_parms.ChipId))
                {
                    _parms.InterfaceMode = S25XInterfaceMode.Qpi;
                }
                else
                {
                    throw new ViperException(
                        ErrorCodes.StateVerify,
                        string.Format("Device ID Error - unable to extract ID !!! "));
                }
            }
        }

        void DoIdCheck()
        {
            // DoIdCheck uses the real ChipId length, unlike the fixed 6 in IdentifyInterfaceMode.
            uint idLen = (uint)_parms.ChipId.Length;

            if (idLen == 0)
            {
                throw new ViperException(ErrorCodes.StateVerify, "Device ID Error -  ChipId buffer is empty ");
            }

            // at entry, we know are already in QPI mode or not and that the mask
            // appropriately applied in method, identify interface mode

            apiResponseDetails readIdResponseDetails = ReadDeviceId(idLen);

            // unqiue id does not apply since it is specific to a device
            if (!readIdResponseDetails.ResponseData.SequenceEqual(_parms.ChipId))
            {
                throw new ViperException(ErrorCodes.StateVerify,
                    string.Format("Device ID Error -  {0} -  {1} !!! ", _api.CreateStringFromBuffer("Expected: ", _parms.ChipId), _api.CreateStringFromBuffer("From Chip: ", readIdResponseDetails.ResponseData)));
            }

            // Doesn't matter if device is in Qpi mode or not this disables the mode, and does a reset
            _api.ResetCommandInterface();
        }

        private void ReadUniqueId()
        {
            // 40 bytes are read, but only 8 are kept as the unique ID.
            uint idLength = 40;
            apiResponseDetails readIdResponseDetails;

            if (_parms.InterfaceMode == S25XInterfaceMode.Qpi)
            {
                readIdResponseDetails = _api.ReadSpecialData(_readUniqueIdQuad, idLength, 10, 0);
            }
            else
            {
                readIdResponseDetails = _api.ReadSpecialData((byte)0x4C, idLength, 10, 0);
            }

            if (readIdResponseDetails.Status != spiApiResponseStatus.Success)
            {
                throw new ViperException(ErrorCodes.StateVerify, "Unique ID Error !!! ");
            }

            if (readIdResponseDetails.ResponseData.Length != idLength)
            {
                throw new ViperException(ErrorCodes.StateVerify,
                    string.Format("Unique ID Error - unexpected ID length from device - {0} !!! ", readIdResponseDetails.ResponseData.Length));
            }

            _parms.UniqueId = new byte[8];
            // The ID starts at byte 16 in QPI and byte 4 in serial mode.
            Array.Copy(readIdResponseDetails.ResponseData, _parms.InterfaceMode == S25XInterfaceMode.Qpi ? 16 : 4, _parms.UniqueId, 0, 8);

            Logger.Info(_api.CreateStringFromBuffer("Unique ID String: ", _parms.UniqueId));
        }

        public bool Validate(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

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
