using AlgoApi;
using AlgoBase;
using AlgoDioBase;
using AlgoFoundation;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using ViperExceptions;

namespace WellaVia
{
    /// <summary>
    /// Runs at 25 MHz and picks QPI or Quad from the ID probe. It writes three volatile config
    /// registers on every die, checks the chip ID and stores the 8-byte unique ID. The configured
    /// clock is restored only if every step succeeds.
    /// </summary>
    [Serializable]
    public class AlgoS25HxIdCheckMultiDie : IRun, IOperation
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
        private IAlgoApi _api;
        private AlgoS25HxAlgorithmSettings _parms;
        private AlgoS25HxData _algoS25HxData;

        public bool Optional => false;
        public bool Enabled { get; set; }
        public string Name => "Device Initialization, Read Device Configuration Information";
        public Boolean ModifiesDevice => false;
        public bool RunSerial => false;
 
        private SQspiCommandParameters _readIdQuad = new SQspiCommandParameters("Read ID - Quad", 0x9F, 4, 4, 4, 4, 0, 0); //READ ID CQPI - Quad   
        private SQspiCommandParameters _readUniqueIdQuad = new SQspiCommandParameters("Read ID - Quad", 0x4C, 4, 4, 4, 4, 0, 0); //Unique ID CQPI - Quad

        /// <summary>
        /// Gets an instance of an Id check driver.
        /// </summary>
        /// <param name="api">Id Check FPGA Api reference.</param>
        /// <param name="parameters">Id Check FPGA algorithm parameters reference.</param>
        public AlgoS25HxIdCheckMultiDie(IAlgoApi api, AlgoS25HxAlgorithmSettings parameters, AlgoS25HxData algoS25HxData)
        {
            _api = api;
            _parms = parameters;
            _algoS25HxData = algoS25HxData;
            Enabled = true;

        }

        public void Run()
        {
            // The interface is reset and the clock forced to 25 MHz before any probe, so detection
            // does not depend on the job clock.
            _api.ResetCommandInterface();
            _api.ClockSpeed = ClockFrequency.Clocks_25MHZ;
            _parms.InterfaceMode = S25XInterfaceMode.Quad;
            // On return InterfaceMode is either Quad or Qpi.
            IdentifyInterfaceMode(4);
            // Kept so the first two writes on each die go out in the detected mode, even though
            // the third write switches to Quad.
            var prevInterfaceMode = _parms.InterfaceMode;


            //Breaking IdCheck operation into two steps by 
            //1. Collect Quad or SPI Mode config bytes for all die
            // (flow explained below after first for loop)
            //2. Do Idcheck and get Unique Id 
            _algoS25HxData.Set4ByteAddressing(false);

            for (uint die = 0; die < _parms.DieCount; die++)
            {
                Logger.Info(" ***** Die #: {0} ******", die);
                // Each die has its own 0x8000000-byte window. For die 1 the Volatile Config
                // Register 1 address is 0x8000000 + 0x800002 = 0x8800002.
                uint dieOffset = die * 0x8000000;

                _parms.InterfaceMode = prevInterfaceMode;
                _algoS25HxData.WriteAnyRegister_0x65(dieOffset + RegisterAddress.Config1V, 0x2, "Volatile Config Register 1: ", false);
                _algoS25HxData.WriteAnyRegister_0x65(dieOffset + RegisterAddress.Config2V, 0x88, "Volatile Config Register 2: ", false);

                /// The code snippet read (might be SPI or QUAD) then write DS and LCR with 0x65, and finally the QPI mode is executed as following.
                _parms.InterfaceMode = S25XInterfaceMode.Quad;
                // From this write onward the command is issued in Quad, whatever mode was
                // detected.
                _algoS25HxData.WriteAnyRegister_0x65(dieOffset + RegisterAddress.Config3V, 0x08, "Volatile Config Register 3: ", false);
            }

            // The ID and unique ID reads always run in Quad, so ReadDeviceId takes the plain
            // opcode path here.
            _parms.InterfaceMode = S25XInterfaceMode.Quad;
            DoIdCheck();
            ReadUniqueId();

            //Display all Nonvolatile registers
            _algoS25HxData.ReadAnyRegister4(RegisterAddress.Status1Nv, "NonVolatile Status Register 1: ", true);
            _algoS25HxData.ReadAnyRegister4(RegisterAddress.Config1Nv, "NonVolatile Config Register 1: ", true);
            _algoS25HxData.ReadAnyRegister4(RegisterAddress.Config2Nv, "NonVolatile Config Register 2: ", true);
            _algoS25HxData.ReadAnyRegister4(RegisterAddress.Config3Nv, "NonVolatile Config Register 3: ", true);
            _algoS25HxData.ReadAnyRegister4(RegisterAddress.Config4Nv, "NonVolatile Config Register 4: ", true);

            // Skipped if any earlier step throws, so the device stays at 25 MHz.
            _api.ClockSpeed = _parms.ClockSpeed;
        }

        /// <summary>
        /// Send a "read id" command with the appropriate settings for the id check
        /// algorithm config. Build a message string depending on whether the number of ID
        /// values returned from the device match the length in the algo config.
        /// </summary>
        /// <param name="idLength">
        /// From the standard in the AlgoFoundation say that the ID check should return from 1 - 7 bytes.
        /// </param>
        /// <returns>API read response.</returns>
        private apiResponseDetails ReadDeviceId(uint idLength)
        {
            // Throws on a failed status or when the byte count differs from idLength. A successful
            // return always holds exactly idLength bytes.
            apiResponseDetails apiResponse;
            if (_parms.InterfaceMode == S25XInterfaceMode.Qpi)
                apiResponse = _api.ReadSpecialData(_readIdQuad, idLength, 4);//Used to determine Die Density in QUAD or QPI (with DDR support)
            else
            {
                byte[] opcode = { 0x9F }; //Read ID Command
                apiResponse = _api.ReadSpecialMemory(opcode, idLength);
            }

            Logger.Info(_api.CreateStringFromBuffer("ID String: ", apiResponse.ResponseData));
            if (apiResponse.Status != spiApiResponseStatus.Success)
                throw new ViperException(ErrorCodes.IdCheckError, "Device ID Error !!! ");

            if (apiResponse.ResponseData.Length != idLength)
                throw new ViperException(ErrorCodes.IdCheckError, $"Device ID Error - unexpected ID length from device - {apiResponse.ResponseData.Length} !!! ");

            return apiResponse;
        }


        private void IdentifyInterfaceMode(uint idLength)
        {
            // Needs idLength >= 2 and a non-empty ChipId, because bytes 0 and 1 are indexed below.
            byte[] firstBytesFromQpiMode = new byte[idLength];
            byte[] allByteFFInQpiMode = new byte[idLength];

            //Executing read id in first mode might put flash in undetermined state
            //Read id in QPI always work - if already in QPI we have Dummy in first bytes - then return id
            //if we are in SPI or QUAD mode - first bytes will be FF,FF,FF or FF,FF,FF in... ... will stuck flash in QPI
            Logger.Info("lets try QPI mode first ");
            var resp = _api.ReadSpecialData(_readIdQuad, idLength, 4);//Used to determine Die Density in QUAD or QPI (with DDR support)
            Logger.Info(_api.CreateStringFromBuffer("ID String QPI: ", resp.ResponseData));
            if (resp.Status != spiApiResponseStatus.Success)
                throw new ViperException(ErrorCodes.IdCheckError, "Device ID Error !!! ");

            if (resp.ResponseData.Length != idLength)
                throw new ViperException(ErrorCodes.IdCheckError, $"Device ID Error - unexpected ID length from device - {resp.ResponseData.Length} !!! ");

            for (int i = 0; i < idLength; i++)
            {
                firstBytesFromQpiMode[i] = resp.ResponseData[i];
                allByteFFInQpiMode[i] = 0xFF;
            }

            // Quad is the default: all-0xFF bytes or no ChipId match leaves the mode as Quad.
            _parms.InterfaceMode = S25XInterfaceMode.Quad;
            if (!firstBytesFromQpiMode.SequenceEqual(allByteFFInQpiMode))
            {
                // A match at byte 1 is accepted too, which allows one leading dummy byte before
                // the ID.
                if (firstBytesFromQpiMode[0] == _parms.ChipId[0] || firstBytesFromQpiMode[1] == _parms.ChipId[0])
                {
                    Logger.Info(" QPI Mode - detected ");
                    _parms.InterfaceMode = S25XInterfaceMode.Qpi;
                }
            }
        }


        /// <summary>
        /// Get the expected ID length from the algo configuration.
        /// Confirm that this length was returned from the device read.
        /// Compare the actual device values with the expected values from the algo configuration.
        /// </summary>
        private void DoIdCheck()
        {
            // An empty ChipId is rejected before any read, so the compare below never runs against
            // zero bytes.
            uint idLength = (uint)_parms.ChipId.Length;//Get the length from ChipId and not 14 (for future where die density will be recognized from "READ ID - Quad" command
            if (idLength == 0)
                throw new ViperException(ErrorCodes.IdCheckError, "Device ID Error -  ChipId buffer is empty ");

            // This 16-byte read is only logged; its data is discarded and only the next read is
            // compared.
            ReadDeviceId(16);//Used to determine Die Density in QUAD or QPI (with DDR support)
            apiResponseDetails readIdResponseDetails = ReadDeviceId(idLength);
            if (!readIdResponseDetails.ResponseData.SequenceEqual(_parms.ChipId))
            {
                throw new ViperException(ErrorCodes.IdCheckError,
                string.Format("Device ID Error -  {0} -  {1} !!! ",
                _api.CreateStringFromBuffer("Expected: ", _parms.ChipId),
                _api.CreateStringFromBuffer("From Chip: ", readIdResponseDetails.ResponseData)));
            }

            // Reached only when the ID matched.
            _api.ResetCommandInterface();
        }

        /// <summary>
        /// Use the READ UNIQUE ID command to test the unique ID of
        /// the S25FL device.
        /// </summary>
        void ReadUniqueId()
        {
            // Forty bytes are requested. The 8-byte unique ID starts at offset 16 in QPI mode and
            // at offset 4 otherwise.
            uint idLength = 40;
            //Getting UniqueID in QUAD or QPI mode
            //Lets check UniqueID
            //Fist record in DataCapture will have "FF" and then eight bytes with Unique ID
            //Will miss bytes in QPI for whatever reason but who cares
            var resp = (_parms.InterfaceMode == S25XInterfaceMode.Qpi) ?
                        _api.ReadSpecialData(_readUniqueIdQuad, idLength, 10) : _api.ReadSpecialData(0x4C, idLength, 10);

            if (resp.Status != spiApiResponseStatus.Success)
                throw new ViperException(ErrorCodes.IdCheckError, "Unique ID Error !!! ");

            if (resp.ResponseData.Length != idLength)
                throw new ViperException(ErrorCodes.IdCheckError, $"Unique ID Error - unexpected ID length from device - {resp.ResponseData.Length} !!! ");



            _parms.UniqueId = new byte[8];
            // Example: a Quad response holds the ID in bytes 4..11 and a QPI response in bytes
            // 16..23. The length check above ensures both ranges fit.
            Array.Copy(resp.ResponseData, (_parms.InterfaceMode == S25XInterfaceMode.Qpi) ? 16 : 4, _parms.UniqueId, 0, 8);
            Logger.Info(_api.CreateStringFromBuffer("Unique ID String: ", _parms.UniqueId));
        }


        #region conformance-methods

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
        #endregion
    }

    /// <summary>
    /// Nonvolatile registers sit at 0x0..0x6. The volatile copies sit at 0x800000 plus the same
    /// index, except 0x800001, which has no nonvolatile entry here.
    /// </summary>
    internal class RegisterAddress
    {
        public const uint Status1Nv = 0X0;

        public const uint Config1Nv = 0X2;

        public const uint Config2Nv = 0X3;

        public const uint Config3Nv = 0X4;

        public const uint Config4Nv = 0X5;

        public const uint Config5Nv = 0X6;

        public const uint Status1V = 0X800000;

        public const uint Status2V = 0X800001;

        public const uint Config1V = 0X800002;

        public const uint Config2V = 0X800003;

        public const uint Config3V = 0X800004;

        public const uint Config4V = 0X800005;

        public const uint Config5V = 0X800006;
    }
}
