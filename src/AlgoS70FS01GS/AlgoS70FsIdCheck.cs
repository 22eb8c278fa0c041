/*
 * Checks the flash's identity and sets up its interface. Run resets the command interface, drops
 * the clock to 6 MHz, forces Quad mode and turns status checking and 4-byte addressing off. It
 * then logs each die's volatile registers, writes three of them and logs them again. After the
 * loop it probes whether the device answers in QPI, compares the read ID with ChipId, and copies
 * eight bytes of the unique ID into _parms.UniqueId. _parms.InterfaceMode is the shared state:
 * IdentifyInterfaceMode sets it, and ReadDeviceId and ReadUniqueId read it to pick their command
 * path, so the probe must come first. A bad status, length or ID throws a ViperException; on
 * success the configured clock and status checking are restored.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using AlgoApi;
using AlgoFoundation;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;
using WellaVia.AlgoS70FS01GS;

// ReSharper disable once CheckNamespace

namespace WellaVia.AlgoS70FS01GS
{
    [Serializable]
    // ReSharper disable once InconsistentNaming
    public class AlgoS70FsIdCheck : IRun, IOperation
    {
        private readonly IAlgoApi _api;
        private readonly AlgoS25HxAlgorithmSettings _parms;
        private readonly AlgoS25HxData _algoS25HxData;
        
        public bool Optional
        {
            get { return false; }
        }

        public bool Enabled { get; set; }

        public string Name
        {
            get { return "Device Initialization, Read Device Configuration Information"; }
        }

        public bool ModifiesDevice
        {
            get { return false; }
        }

        public bool RunSerial
        {
            get { return false; }
        }

        /// <summary>
        /// Read ID command 0x9F with the command, address and data phases all on four lines and a
        /// 4-byte address. ReadDeviceId uses it only in Qpi mode, while IdentifyInterfaceMode
        /// always sends it as the QPI probe.
        /// </summary>
        private readonly SQspiCommandParameters _readIdQuad = new SQspiCommandParameters(
                "Read ID - Quad",                 0x9F,
                clockModeCommand:            4,
                clockModeAddress:            4,
                clockModeData:               4,
                addressLength:               4);

        /// <summary>
        /// Same four-line framing for command 0x4C. ReadUniqueId uses it in Qpi mode and otherwise
        /// sends 0x4C through the plain ReadSpecialData overload.
        /// </summary>
        private readonly SQspiCommandParameters _readUniqueIdQuad = new SQspiCommandParameters(
                "Read ID - Quad",                 0x4C,
                clockModeCommand:            4,
                clockModeAddress:            4,
                clockModeData:               4,
                addressLength:               4);

        /// <summary>
        /// The settings and data helper are shared objects: Run changes _parms.InterfaceMode and
        /// _parms.UniqueId on them, so whatever holds the same settings sees the results.
        /// </summary>
        public AlgoS70FsIdCheck(IAlgoApi api, AlgoS25HxAlgorithmSettings parameters, AlgoS25HxData algoS25HxData)
        {
            _api = api;
            _parms = parameters;
            _algoS25HxData = algoS25HxData;
            Enabled = true;
        }

        /// <summary> Fucntion to excute the data algo operation. </summary>
        public void Run()
        {
            // The reset and the 6 MHz clock come before any register access; the clock chosen in
            // _parms.ClockSpeed is put back only at the end of Run.
            _api.ResetCommandInterface();
            _api.ClockSpeed = ClockFrequency.ClockMhz_6;
            _parms.InterfaceMode = S25XInterfaceMode.Quad;
            // Status checking stays off for the whole sequence and is turned back on as the last
            // step of Run.
            _algoS25HxData.SetStatusCheck(false);

            // prevInterfaceMode always holds Quad here, because the mode has just been set to Quad,
            // so the restore in the loop also selects Quad.
            S25XInterfaceMode prevInterfaceMode = _parms.InterfaceMode;
            _algoS25HxData.Set4ByteAddressing(false);
            for (uint die = 0; die < _parms.DieCount; die++)
            {
                // Each die's registers sit at the same addresses shifted by die * DieOffset; with
                // a DieOffset of 0x4000000, die 1 reads Status1V + 0x4000000.
                uint dieAddressOffset = die * _parms.DieOffset;

                Logger.Info($" ***** Die #: {die} - Offset: 0x{dieAddressOffset:X8} ******");

                // The five volatile registers are dumped before the writes and dumped again after
                // them, so the log shows both states for each die.
                _algoS25HxData.ReadAnyRegister4(RegisterAddress.Status1V + dieAddressOffset, "Volatile Status Register 1: ", true);
                _algoS25HxData.ReadAnyRegister4(RegisterAddress.Config1V + dieAddressOffset, "Volatile Config Register 1: ", true);
                _algoS25HxData.ReadAnyRegister4(RegisterAddress.Config2V + dieAddressOffset, "Volatile Config Register 2: ", true);
                _algoS25HxData.ReadAnyRegister4(RegisterAddress.Config3V + dieAddressOffset, "Volatile Config Register 3: ", true);
                _algoS25HxData.ReadAnyRegister4(RegisterAddress.Config4V + dieAddressOffset, "Volatile Config Register 4: ", true);

                // The first two writes are issued with the mode saved before the loop; the third
                // always uses Quad.
                _parms.InterfaceMode = prevInterfaceMode;
                _algoS25HxData.WriteAnyRegister_0x65(RegisterAddress.Config1V + dieAddressOffset, 0x02, "Volatile Config Register 1: ",
                    false, 0);
                _algoS25HxData.WriteAnyRegister_0x65(RegisterAddress.Config2V + dieAddressOffset, 0x88, "Volatile Config Register 2: ",
                    false, 0);
                _parms.InterfaceMode = S25XInterfaceMode.Quad;
                _algoS25HxData.WriteAnyRegister_0x65(RegisterAddress.Config3V + dieAddressOffset, 0x30, "Volatile Config Register 3: ",
                    false, 0);

                _algoS25HxData.SetStatusCheck(false);

                _algoS25HxData.ReadAnyRegister4(RegisterAddress.Status1V + dieAddressOffset, "Volatile Status Register 1: ", true);
                _algoS25HxData.ReadAnyRegister4(RegisterAddress.Config1V + dieAddressOffset, "Volatile Config Register 1: ", true);
                _algoS25HxData.ReadAnyRegister4(RegisterAddress.Config2V + dieAddressOffset, "Volatile Config Register 2: ", true);
                _algoS25HxData.ReadAnyRegister4(RegisterAddress.Config3V + dieAddressOffset, "Volatile Config Register 3: ", true);
                _algoS25HxData.ReadAnyRegister4(RegisterAddress.Config4V + dieAddressOffset, "Volatile Config Register 4: ", true);
            }

            // The mode is reset to Quad after the loop so the QPI probe that follows starts from a
            // known mode.
            _parms.InterfaceMode = S25XInterfaceMode.Quad;

            // Order matters: IdentifyInterfaceMode decides between Quad and Qpi, and DoIdCheck and
            // ReadUniqueId both branch on that result. The 6 is the number of ID bytes the probe
            // reads.
            IdentifyInterfaceMode(6);
            DoIdCheck();
            ReadUniqueId();

            // These non-volatile reads carry no die offset, so they address die 0 only.
            _algoS25HxData.ReadAnyRegister4(RegisterAddress.Status1Nv, "NonVolatile Status Register 1: ", true);
            _algoS25HxData.ReadAnyRegister4(RegisterAddress.Config1Nv, "NonVolatile Config Register 1: ", true);
            _algoS25HxData.ReadAnyRegister4(RegisterAddress.Config2Nv, "NonVolatile Config Register 2: ", true);
            _algoS25HxData.ReadAnyRegister4(RegisterAddress.Config3Nv, "NonVolatile Config Register 3: ", true);
            _algoS25HxData.ReadAnyRegister4(RegisterAddress.Config4Nv, "NonVolatile Config Register 4: ", true);


            // The configured clock replaces the 6 MHz setup clock, and status checking is
            // re-enabled for the accesses that follow.
            _api.ClockSpeed = _parms.ClockSpeed;
            _algoS25HxData.SetStatusCheck(true);
        }

        private apiResponseDetails ReadDeviceId(uint idLength)
        {
            Logger.Info($"ReadDeviceId - length: {idLength} ");
            apiResponseDetails rv;

            if (_parms.InterfaceMode == S25XInterfaceMode.Qpi)
            {
                rv = _api.ReadSpecialData(_readIdQuad, idLength);
            }
            else
            {
                byte[] buffer = {0x9f};
                rv = _api.ReadSpecialMemory(buffer, idLength, commandModeCollection: 0);
            }

            Logger.Info(_api.CreateStringFromBuffer("ID String: ", rv.ResponseData));

            if (rv.Status != spiApiResponseStatus.ApiOk)
            {
                throw new ViperException(ErrorCodes.DeviceIdError, "Device ID Error !!! ");
            }

            if (rv.ResponseData.Length != idLength)
            {
                throw new ViperException(ErrorCodes.DeviceIdError,
                    String.Format("Device ID Error - unexpected ID length from device - {0} !!! ",
                        rv.ResponseData.Length));
            }

            return rv;
        }

        /// <summary>Special case- some times qspi, and sometimes qpi</summary>
        /// <param name="idLength"></param>
        private void IdentifyInterfaceMode(uint idLength)
        {
            // ff is an all-0xFF pattern of the same length, used to recognise a reply in which
            // every byte reads 0xFF.
            var id = new byte[idLength];
            var ff = new byte[idLength];

            Logger.Info("lets try QPI mode first ");
            // The probe always sends the four-line frame, whatever mode is currently set.
            apiResponseDetails rv = _api.ReadSpecialData(_readIdQuad, idLength);
            Logger.Info(_api.CreateStringFromBuffer("ID String QPI: ", rv.ResponseData));
            if (rv.Status != spiApiResponseStatus.ApiOk)
            {
                throw new ViperException(ErrorCodes.DeviceIdError, "Device ID Error !!! ");
            }

            if (rv.ResponseData.Length != idLength)
            {
                throw new ViperException(ErrorCodes.DeviceIdError,
                    String.Format("Device ID Error - unexpected ID length from device - {0} !!! ",
                        rv.ResponseData.Length));
            }

            for (int i = 0; i < idLength; i++)
            {
                id[i] = rv.ResponseData[i];
                ff[i] = 0xff;
            }


            // Quad is the default. It changes to Qpi only when the probe returned something other
            // than all 0xFF and the first ChipId byte appears at index 0 or 1. For example, with
            // ChipId[0] = 0xAB, a reply of 00 AB ... selects Qpi, while FF FF FF FF FF FF keeps
            // Quad. The call from Run passes 6, so index 1 exists.
            _parms.InterfaceMode = S25XInterfaceMode.Quad;

            if (!id.SequenceEqual(ff))
            {
                if (id[0] == _parms.ChipId[0] || id[1] == _parms.ChipId[0])
                {
                    Logger.Info(" QPI Mode - detected ");
                    _parms.InterfaceMode = S25XInterfaceMode.Qpi;
                }
            }
        }

        private void DoIdCheck()
        {
            // The expected length comes from ChipId, so a 3-byte ChipId makes the compared read 3
            // bytes long; an empty ChipId is refused before any read.
            uint idLength = (uint) _parms.ChipId.Length;

            if (idLength == 0)
            {
                throw new ViperException(ErrorCodes.DeviceIdError, "Device ID Error -  ChipId buffer is empty ");
            }

            ReadDeviceId(16); // to get rid of extra 0's at beginning returned with the ID 
            apiResponseDetails detail = ReadDeviceId(idLength);

            // The comparison is byte for byte, and both the expected and the read bytes go into
            // the exception text.
            if (!detail.ResponseData.SequenceEqual(_parms.ChipId))
            {
                string expected = _api.CreateStringFromBuffer("Expected: ", _parms.ChipId);
                string actual = _api.CreateStringFromBuffer("From Chip: ", detail.ResponseData);

                throw new ViperException(ErrorCodes.DeviceIdError,
                    String.Format("Device ID Error -  {0} -  {1} !!! ", expected, actual));
            }

            // The reset runs only when the ID matched, because a mismatch has already thrown.
            _api.ResetCommandInterface();
        }

        private void ReadUniqueId()
        {
            uint idLength = 0x28;
            // 0x28 (40) bytes are read in either mode; the Qpi path uses the four-line frame and
            // the other path sends the raw 0x4C.
            apiResponseDetails rv = _parms.InterfaceMode == S25XInterfaceMode.Qpi
                ? _api.ReadSpecialData(_readUniqueIdQuad, idLength, 10)
                : _api.ReadSpecialData(0x4C, idLength, 10);

            if (rv.Status != spiApiResponseStatus.ApiOk)
            {
                throw new ViperException(ErrorCodes.DeviceIdError, "Unique ID Error !!! ");
            }

            if (rv.ResponseData.Length != idLength)
            {
                throw new ViperException(ErrorCodes.DeviceIdError,
                    String.Format("Unique ID Error - unexpected ID length from device - {0} !!! ",
                        rv.ResponseData.Length));
            }

            // A fresh 8-byte array replaces any earlier UniqueId. The eight bytes start at offset
            // 16 (0x10) in Qpi and at offset 4 otherwise, so in Qpi mode response bytes 16 to 23
            // become the unique ID. Both ranges fit inside the 40-byte response, whose length was
            // checked above.
            _parms.UniqueId = new byte[0x8];
            Array.Copy(rv.ResponseData, (_parms.InterfaceMode == S25XInterfaceMode.Qpi) ? 0x10 : 0x4, _parms.UniqueId, 0,
                8);
            Logger.Info(_api.CreateStringFromBuffer("Unique ID String: ", _parms.UniqueId));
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
