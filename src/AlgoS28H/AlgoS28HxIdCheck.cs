/*
 * Gets the device into SPI mode, checks its ID against the configured ChipId, and reads its 8-byte
 * unique ID. For program and verify jobs it also unlocks read password protection. Initialize
 * resets the command interface and forces InterfaceMode to Spi. IdentifyInterfaceMode then tries
 * the octal SDR and octal DDR exit sequences if the 6-byte ID does not match. After that, the
 * volatile config registers 2 and 3 are written, the full ID is checked, and the unique ID is
 * stored in _parms.UniqueId. UnlockReadPasswordProtection depends on that stored value, so it must
 * run after Initialize. When the unique ID reads as all 0xFF, it sends the password from
 * _parms.Ref.Password and repeats the unique ID read and the register writes.
 */
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;
using System;
using System.Collections.ObjectModel;
using ShippableInterface;
using AlgoFoundation;
using WellaVia.AlgoS28H;
using AlgoApi;
using System.Linq;


namespace WellaVia.AlgoS28H
{
    [Serializable]
    public class AlgoS28HxIdCheck : IRun, IOperation
    {
        private IAlgoFpgaV04 _api;
        private AlgoS28HAlgorithmSettings _parms;
        /// <summary>
        /// Performs the 4-byte addressing switch and the ReadAnyRegister4 and WriteAnyRegister4
        /// register accesses used by this step.
        /// </summary>
        private AlgoS25HxData _algoS25HxData;

        public bool Optional => false;
        public bool Enabled { get; set; }
        public string Name => "Device Initialization, Read Device Configuration Information";
        public bool ModifiesDevice => false;
        public bool RunSerial => false;

        /// <summary>
        /// Takes the concrete AlgoFpgaApiv04 type but stores it as IAlgoFpgaV04, like the other
        /// steps do.
        /// </summary>
        public AlgoS28HxIdCheck(AlgoFpgaApiv04 api,
            AlgoS28HAlgorithmSettings parameters,
            AlgoS25HxData algoS25HxData)
        {
            _api = api;
            _parms = parameters;
            _algoS25HxData = algoS25HxData;
            Enabled = true;
        }

        public void Run()
        {

            // Only the program and verify jobs unlock read password protection. Any job not listed
            // here does nothing at all.
            switch (_parms.JobOperation)
            {
                // Program and Verify run the same three calls.
                case JobOperation.Program:
                    Initialize();
                    UnlockReadPasswordProtection();
                    printVolatileConfig();
                    break;

                case JobOperation.Verify:
                    Initialize();
                    UnlockReadPasswordProtection();
                    printVolatileConfig();
                    break;

                // None initializes and prints the registers, but never attempts a password unlock.
                case JobOperation.None:
                    Initialize();
                    printVolatileConfig();
                    break;
            }
        }

        private void Initialize()
        {
            // Puts the command interface in a known state before any device command is sent.
            _api.ResetCommandInterface();

            byte[] buff = Array.Empty<byte>();
            _api.ReadSpecialMemory(buff, 4, 10, 8, 1);
            // Set to Spi before identification; IdentifyInterfaceMode tries to bring the device
            // back to SPI rather than adapting to another mode.
            _parms.InterfaceMode = S25XInterfaceMode.Spi;

            // Identify the device interface mode - allows for initializing unsupported modes out to run in SPI mode
            IdentifyInterfaceMode();
            _algoS25HxData.Set4ByteAddressing(false);
            // The volatile configuration registers 2 and 3 are written once 0xB7 has put the
            // device in 4-byte addressing. The same writes are repeated after a password unlock.
            _algoS25HxData.WriteAnyRegister4(RegisterAddress.Config2V, 0x88, "Volatile Config Register 2: ", false, false);
            _algoS25HxData.WriteAnyRegister4(RegisterAddress.Config3V, 0x30, "Volatile Config Register 3: ", false, false);
            // Runs after the register writes and compares the whole ChipId, which can differ in
            // length from the 6 bytes used by IdentifyInterfaceMode.
            DoIdCheck();

            //Getting UID
            ReadUniqueId();
        }

        /// <summary>
        /// Depends on _parms.UniqueId having been filled in by ReadUniqueId during Initialize.
        /// </summary>
        private void UnlockReadPasswordProtection()
        {
            // Eight 0xFF bytes, the unique ID value that is taken to mean the device is in read
            // password mode.
            byte[] AllFFBuff = { 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF };


            /*
             *  While the device is in Read Password Mode. The UID cannot be read
             *  Therefore, if the UID persistent value is 0xFF hex in 64 bits then it is assumed that the device is
             *  in Read Password Mode and the device will be unlocked with the configured password.
             */

            if (_parms.UniqueId.SequenceEqual(AllFFBuff))
            {
                // Sends _parms.Ref.Password and throws if the transfer fails, so the log and the
                // re-read below happen only after a successful unlock.
                UnlockDevice();

                Logger.Info("Unlock Device in Read Password Protection Mode");
                // Replaces the all-0xFF unique ID stored earlier with the value read after the
                // unlock.
                ReadUniqueId();
                // Repeats the addressing and register writes from Initialize, as described at the
                // first copy.
                _algoS25HxData.Set4ByteAddressing(false);
                _algoS25HxData.WriteAnyRegister4(RegisterAddress.Config2V, 0x88, "Volatile Config Register 2: ", false, false);
                _algoS25HxData.WriteAnyRegister4(RegisterAddress.Config3V, 0x30, "Volatile Config Register 3: ", false, false);
            }
        }

        /// <summary>
        /// Reads volatile config registers 1 to 5 through _algoS25HxData, each with a label;
        /// nothing is returned to the caller.
        /// </summary>
        private void printVolatileConfig()
        {
            _algoS25HxData.ReadAnyRegister4(RegisterAddress.Config1V, "Volatile Config Register 1: ");
            _algoS25HxData.ReadAnyRegister4(RegisterAddress.Config2V, "Volatile Config Register 2: ");
            _algoS25HxData.ReadAnyRegister4(RegisterAddress.Config3V, "Volatile Config Register 3: ");
            _algoS25HxData.ReadAnyRegister4(RegisterAddress.Config4V, "Volatile Config Register 4: ");
            _algoS25HxData.ReadAnyRegister4(RegisterAddress.Config5V, "Volatile Config Register 5: ");
        }



        /// <summary>
        /// Reads exactly 6 ID bytes with command 0x9F. The bytes are logged before the failure
        /// check, and the method throws on a failed transfer or on any other length.
        /// </summary>
        private void ReadDeviceId(out byte[] idBufBytes)
        {
            SQspiCommandParameters MultiIoReadIdParameters = new SQspiCommandParameters(name: "Read Device ID",
                commandCode: 0x9F,
                cycle: 1,
                readPortWidth: 0,
                writePortWidth: 1,
                addressLength: 0,
                numDummbyBytes: 0,
                dataLength: 0);
            spiApiResponse readDataFifoResponse = _api.ReadDataFifo(
                MultiIoReadIdParameters,
                0,
                1,
                6,
                out byte[] readValue);
            Logger.Info($"ID String: {string.Join(" ", readValue.Select(b => $"{b:X2}"))}");
            if (readDataFifoResponse.Fail)
            {
                throw new ViperException(ErrorCodes.DeviceIDMismatch, "Device ID Error !!! ");
            }
            if (readValue.Length != 6)
            {
                throw new ViperException(ErrorCodes.DeviceIDMismatch, $"Device ID Error - unexpected ID length from device - {readValue.Length} !!! ");
            }
            else
            {
                idBufBytes = readValue;
            }
        }

        /* 
         * Returns from 8-8-8 DDR interface mode to 1-1-1 SPI mode
         */
        private void ResetOpiDdrToSpi()
        {
            Logger.Info("Octal DDR --> SPI");
            // WREN is sent with all three width arguments set to 8, the same as in OctalSDRtoSPI.
            SQspiCommandParameters instructionWREN = new SQspiCommandParameters("WREN",
                0x06, 8, 8, 8, 0, 0, 0);
            byte[] noData = new byte[] { };
            _api.WriteCmdFifoData(instructionWREN, 0, noData, false, false);
            // From here the bytes 0x71, 0x00, 0x80, 0x00, 0x06 and 0x40 (the same six as in
            // OctalSDRtoSPI) are driven on EX9 to EX16 by hand. 0x71 gets a full EX18 high-to-low
            // pulse; after that, each byte is set before a single EX18 change, so the following
            // bytes sit on alternating edges.
            _api.SetPin("EX18", false);
            _api.SetPin("EX1", false);

            SetDataBus(0x71);
            _api.SetPin("EX18", true);
            _api.SetPin("EX18", false);

            SetDataBus(0x0);
            _api.SetPin("EX18", true);
            SetDataBus(0x80);
            _api.SetPin("EX18", false);

            SetDataBus(0x0);
            _api.SetPin("EX18", true);
            SetDataBus(0x06);
            _api.SetPin("EX18", false);

            SetDataBus(0x40);
            _api.SetPin("EX18", true);

            // EX1 goes high after the last byte, and the 100 ms sleep follows before the closing
            // pin operations.
            _api.SetPin("EX1", true);

            System.Threading.Thread.Sleep(100);

            _api.SetPin("EX9", true);
            _api.ReadPin("EX10");
            _api.SetPin("EX11", true);
            _api.SetPin("EX12", true);
            _api.ReadPin("EX13");
            _api.ReadPin("EX14");
            _api.ReadPin("EX15");
            _api.ReadPin("EX16");
        }

        /// <summary>
        /// Maps bit 0 to EX9 up to bit 7 to EX16. For example, 0x71 sets EX9, EX13, EX14 and EX15
        /// high and the other four low.
        /// </summary>
        private void SetDataBus(byte data)
        {

            _api.SetPin("EX9", (data & 0x01) == 0x01);
            _api.SetPin("EX10", (data & 0x02) == 0x02);
            _api.SetPin("EX11", (data & 0x04) == 0x04);
            _api.SetPin("EX12", (data & 0x08) == 0x08);
            _api.SetPin("EX13", (data & 0x10) == 0x10);
            _api.SetPin("EX14", (data & 0x20) == 0x20);
            _api.SetPin("EX15", (data & 0x40) == 0x40);
            _api.SetPin("EX16", (data & 0x80) == 0x80);
        }

        /// <summary>
        /// Tries up to three states. If the 6-byte ID matches ChipId, nothing is sent; if not, the
        /// octal SDR exit is tried and the ID read again; if it still differs, the DDR pin sequence
        /// runs. Nothing here checks the result after the DDR sequence, so the later DoIdCheck is
        /// what fails on a mismatch. A ChipId whose length is not 6 never matches here, so both
        /// fallbacks run.
        /// </summary>
        private void IdentifyInterfaceMode()
        {
            ReadDeviceId(out byte[] id);
            // ReadDeviceId throws unless it got exactly 6 bytes, so indexes 0 to 5 are present.
            byte[] idCheck = new byte[6];
            for (int i = 0; i < 6; i++)
            {
                idCheck[i] = id[i];
            }
            if (!idCheck.SequenceEqual(_parms.ChipId))
            {
                OctalSDRtoSPI();
                ReadDeviceId(out byte[] sdrId);
                idCheck = new byte[6];
                for (int i = 0; i < 6; i++)
                {
                    idCheck[i] = sdrId[i];
                }
                if (!idCheck.SequenceEqual(_parms.ChipId))
                {
                    ResetOpiDdrToSpi();
                }
            }
        }

        /* From 8-8-8 SDR protocol */
        private void OctalSDRtoSPI()
        {
            Logger.Info("Octal SDR --> SPI");
            // WREN is sent with its own code, 0x06, as the single data byte.
            SQspiCommandParameters instructionWREN = new SQspiCommandParameters("WREN",
                0x06, 8, 8, 8, 0, 0, 0);
            byte[] wrenData = new byte[] { 0x06 };
            _api.WriteCmdFifoData(instructionWREN, 0, wrenData, false, false);

            // The six-byte payload begins with 0x71, the same value as the command code.
            SQspiCommandParameters writeAnyRegister = new SQspiCommandParameters("WRARG",
                0x71, 8, 8, 8, 0, 0, 0);
            byte[] writeAnyRegisterData = new byte[]
                {
                        0x71,
                        0x00,
                        0x80,
                        0x00,
                        0x06,
                        0x40
                };
            _api.WriteCmdFifoData(writeAnyRegister, 0, writeAnyRegisterData, false, false);
        }

        /// <summary>
        /// Reads ChipId.Length bytes with command 0x9F. It throws when ChipId is empty, when the
        /// transfer fails, when the length differs, or when any byte differs; the expected and
        /// actual bytes both go into the message.
        /// </summary>
        private void DoIdCheck()
        {
            // The number of ID bytes read comes from ChipId's length.
            uint idLen = (uint)_parms.ChipId.Length;
            if (idLen == 0)
            {
                throw new ViperException(ErrorCodes.DeviceIDMismatch, $"Device ID Error -  ChipId buffer is empty ");
            }
            SQspiCommandParameters readDeviceId = new SQspiCommandParameters(
                name: "Read Device ID",
                commandCode: 0x9F,
                cycle: 1,
                readPortWidth: 0,
                writePortWidth: 1,
                addressLength: 0,
                numDummbyBytes: 0,
                dataLength: 0
                );
            spiApiResponse execResponse = _api.ReadDataFifo(
                readDeviceId,
                0,
                1,
                idLen,
                out byte[] readValue);
            // The read bytes are logged before the failure check, as in ReadDeviceId.
            Logger.Info($"ID String: {string.Join(" ", readValue.Select(b => $"{b:X2}"))}");
            if (execResponse.Fail)
            {
                throw new ViperException(ErrorCodes.DeviceIDMismatch, "Device ID Error !!! ");
            }

            if (readValue.Length != idLen)
            {
                throw new ViperException(ErrorCodes.DeviceIDMismatch, $"Device ID Error - unexpected ID length from device - {readValue.Length} !!! ");
            }

            if (!readValue.SequenceEqual(_parms.ChipId))
            {
                throw new ViperException(ErrorCodes.DeviceIDMismatch,
                    $"Device ID Error -  {_api.CreateStringFromBuffer("Expected: ", _parms.ChipId)} -  {_api.CreateStringFromBuffer("From Chip: ", readValue)} !!! ");
            }
            // Reached only when the ID matches, so the interface is reset on success only.
            _api.ResetCommandInterface();
        }

        /// <summary>
        /// Reads 8 bytes with command 0x4C and throws on failure or on any other length. On success
        /// it replaces _parms.UniqueId with a fresh 8-byte copy, which UnlockReadPasswordProtection
        /// then compares.
        /// </summary>
        private void ReadUniqueId()
        {
            SQspiCommandParameters readUniqueID = new SQspiCommandParameters(
                name: "Read Unique ID",
                commandCode: 0x4C,
                cycle: 1,
                readPortWidth: 0,
                writePortWidth: 1,
                addressLength: 0,
                numDummbyBytes: 0,
                dataLength: 32
                );
            spiApiResponse execResponse = _api.ReadDataFifo(
                readUniqueID,
                0,
                1,
                8,
                out byte[] readValue);
            if (execResponse.Fail)
            {
                throw new ViperException(ErrorCodes.DeviceIDMismatch, "Unique ID Error !!! ");
            }
            if (readValue.Length != 8)
            {
                throw new ViperException(ErrorCodes.DeviceIDMismatch, $"Unique ID Error - unexpected ID length from device - {readValue.Length} !!! ");
            }
            this._parms.UniqueId = new byte[8];
            Array.Copy(readValue, 0, this._parms.UniqueId, 0, 8);
            Logger.Info($"{this._api.CreateStringFromBuffer("Unique ID String: ", this._parms.UniqueId)}");
        }

        /// <summary>
        /// Sends command 0xE9 with _parms.Ref.Password as the data and throws with the Erasing code
        /// on failure. In the shown code, Ref.Password is set by
        /// AlgoS28HxPasswordRegister.Validate.
        /// </summary>
        private void UnlockDevice()
        {
            SQspiCommandParameters unlockCommand = new SQspiCommandParameters(name: "Password Unlock",
                commandCode: 0xE9,
                cycle: 1,
                readPortWidth: 0,
                writePortWidth: 1,
                addressLength: 0,
                numDummbyBytes: 0,
                dataLength: 0,
                instructionReg0ReadLatency: 0,
                instructionReg0BurstLength: 5,
                instructionReg0Mode: 6,
                instructionReg0Mask: 0xFE,
                instructionReg0Data: 0xFF);
            spiApiResponse execResponse = _api.WriteCmdFifoData(unlockCommand,
                0,
                _parms.Ref.Password,
                false,
                true);
            if (execResponse.Fail)
                throw new ViperException(AlgoFoundation.ErrorCodes.Erasing,
                    "Unlock Password Fail for Read Password Protection Mode");
        }

        /// <summary>
        /// Returns false without adding errors, so this step reports nothing at validation.
        /// </summary>
        public bool Validate(Collection<DriverValidationError> errors) => false;
        public virtual bool Test(Collection<DriverValidationError> errors) => false;

        public byte[] GetData(byte[] dat) => null;
        public byte[] PutData(byte[] dat) => null;
        public string Get(string msg) => null;
        public string Put(string cmd) => null;

        protected static readonly DataIO.Logger.DAIOLogger Logger = DataIO.Logger.DAIOLogManager.GetCurrentClassLogger();
    }
}
