/*
 * Clears the persistent protection bits of every sector and then checks that each one reads back
 * as nonzero. Run first reads the ASP register at 0x30 and stops if bit 0 or bit 3 is clear. It
 * then writes 0x01 to address 0x0080009B and reads it back, stopping if the value is still zero.
 * Next it sends the erase command and reads the PPB of each sector through PpbRead. The number of
 * sectors is worked out once in the constructor from the algorithm settings, so those settings
 * must be filled in before this object is built.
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
    public class AlgoS28HxErasePpb : IRun, IOperation
    {

        /// <summary>
        /// Carries every command and read that this step issues.
        /// </summary>
        private IAlgoFpgaV04 _api;
        private AlgoS28HAlgorithmSettings _parms;
        /// <summary>
        /// Sector count fixed at construction; changing NumUserPages or SectorSetup afterwards does
        /// not affect the verify loop in Run.
        /// </summary>
        private uint _numberOfRegisters;

        public bool Optional => true;

        public string Name => "Clear Persistent Protection Bits";

        public bool ModifiesDevice => true;

        public bool Enabled { get; set; }

        public bool RunSerial => false;

        public AlgoS28HxErasePpb(IAlgoFpgaV04 api, AlgoS28HAlgorithmSettings parameter)
        {
            _api = api;
            _parms = parameter;
            Enabled = true;
            // Must come after _parms is assigned, because SectorCount reads _parms.NumUserPages
            // and _parms.SectorSetup[0].
            _numberOfRegisters = SectorCount();
        }

        /// <summary>
        /// The order matters: check ASP mode, unlock the PPB lock, confirm the unlock, erase, and
        /// verify. A throw at any step stops every later step, so nothing is erased while the lock
        /// still reads zero.
        /// </summary>
        public void Run()
        {
            SQspiCommandParameters ReadASPRegCmdParam = new SQspiCommandParameters(name: "Read Register",
                commandCode: AlgoS28Hx.READ_ANY_REGISTER4,
                cycle: 1,
                readPortWidth: 1,
                writePortWidth: 1,
                addressLength: 4,
                numDummbyBytes: 0,
                dataLength: 8);



            // Register 0x30 is the one whose low bits are tested below.
            if (_api.ReadDataFifo(ReadASPRegCmdParam, 0x0030, 1, 1, out byte[] ASPbyte).Fail)
                throw new ViperException(ErrorCodes.ApiException, "Failed to Read ASP Register");

            // Bit 0 is tested first. With an ASP byte of 0x00, only this message is reported; with
            // 0x09, both bit 0 and bit 3 are set and the checks pass.
            if ((ASPbyte[0] & 0x01) == 0)
                throw new ViperException(ErrorCodes.Programming, "Currently in Permanent Protection Selection Mode. PPBs are protected from Erasing");
            // With an ASP byte of 0x01, bit 0 passes but bit 3 (0x08) is clear, so this throws.
            if ((ASPbyte[0] & 0x08) == 0)
                throw new ViperException(ErrorCodes.Programming, "Currently in PPB for all Sectors Programmability Selection. PPBs are protected from Erasing");



            // The write uses a 4-byte address and passes the instruction register fields exactly
            // as written; the single data byte is supplied with the WriteCmdFifoData call below.
            SQspiCommandParameters unlockPpbLockCommand = new SQspiCommandParameters(name: "Unlock PPB Lock",
                commandCode: (uint)S25FlCommands.WRAR,
                cycle: 1,
                readPortWidth: 1,
                writePortWidth: 1,
                addressLength: 4,
                numDummbyBytes: 0,
                dataLength: 0,
                instructionReg0ReadLatency: 0,
                instructionReg0BurstLength: 5,
                instructionReg0Mode: 6,
                instructionReg0Mask: 0xFE,
                instructionReg0Data: 0xFF);

            // Writes the one byte 0x01 to 0x0080009B; the same address is read back right after
            // this.
            spiApiResponse response = _api.WriteCmdFifoData(
                unlockPpbLockCommand,
                0x0080009B,
                new byte[1] { 0x01 },
                true,
                true);
            if (response.Fail)
                throw new ViperException(ErrorCodes.ApiException, "Fail to Unlock PPB Lock");

            //check PPB lock register
            SQspiCommandParameters ReadPPBLockRegCmdParam = new SQspiCommandParameters(name: "Read PPB Lock",
                    commandCode: AlgoS28Hx.READ_ANY_REGISTER4,
                    cycle: 1,
                    readPortWidth: 1,
                    writePortWidth: 1,
                    addressLength: 4,
                    numDummbyBytes: 0,
                    dataLength: 8);
            // Reads one byte from the same address that was just written, to confirm the write
            // took effect.
            response = _api.ReadDataFifo(ReadPPBLockRegCmdParam, 0x0080009B, 1, 1, out byte[] respBuff);
            if (response.Fail)
                throw new ViperException(ErrorCodes.ApiException, $"Failed to Read PPB Lock - Status:0x{response.ResponseValue:X8} - {response.ResponseString}");

            // A zero here means the lock did not change. The step throws before the erase, so the
            // PPBs stay as they were.
            if (respBuff[0] == 0x0)
                throw new ViperException(ErrorCodes.ApiException, "Fail to Unlock PPB Lock Register - Unable to Erase or Program PPB Bits");



            //Erase the PPB Bits
            SQspiCommandParameters eraseCommand = new SQspiCommandParameters(name: "Erase Persistent Protection Bits",
                 commandCode: AlgoS28Hx.ERASE_PPB,
                 cycle: 1 | (0 << 4),
                 readPortWidth: 0,
                 writePortWidth: 0,
                 addressLength: 0,
                 numDummbyBytes: 0,
                 dataLength: 0,
                 instructionReg0ReadLatency: 0,
                 instructionReg0BurstLength: 5,
                 instructionReg0Mode: 6,
                 instructionReg0Mask: 0xfc,
                 instructionReg0Data: 0xff);

            // The erase sends no data and passes 0 as the address; the command is built with
            // addressLength 0.
            spiApiResponse execResponse = _api.WriteCmdFifoData(eraseCommand,
                0,
                Array.Empty<byte>(),
                true,
                true);
            // A failed transfer is reported with the Erasing error code, unlike the ApiException
            // used for the register accesses above.
            if (execResponse.Fail)
                throw new ViperException(AlgoFoundation.ErrorCodes.Erasing, "Fail to Clear Persistent Protection Bits");

            //read PPB of each sector, error if still zero
            for (uint sector = 0; sector < _numberOfRegisters; sector++)
            {
                // A sector whose PPB still reads 0 fails the step. The value shown in the message
                // comes from a second PpbRead of the same sector.
                if (PpbRead(sector) == 0)
                {
                    throw new ViperException(AlgoFoundation.ErrorCodes.ApiException, $" Failed to Erase PPB Sector Protection {sector} - Value: {PpbRead(sector):X2}");
                }
            }

            Logger.Info("Erase PPB Protection");

        }

        /// <summary>
        /// Sector count comes from two settings. NumUserPages above 132000 selects the Ext pair,
        /// otherwise the Hilo pair, and SectorSetup[0] equal to 0x00 picks the first of that pair.
        /// For example, 140000 pages with setup 0x00 gives Ext512_SectorCount, while exactly 132000
        /// pages with setup 0x01 gives Hilo288_SectorCount.
        /// </summary>
        uint SectorCount()
        {
            uint numberOfAdd;

            if (_parms.NumUserPages > 132000)
            {
                numberOfAdd = _parms.SectorSetup[0] == 0x00 ? AlgoS28Hx.Ext512_SectorCount : AlgoS28Hx.Ext544_SectorCount;
            }
            else
            {
                numberOfAdd = _parms.SectorSetup[0] == 0x00 ? AlgoS28Hx.Hilo256_SectorCount : AlgoS28Hx.Hilo288_SectorCount;
            }
            return numberOfAdd;
        }

        /// <summary>
        /// Turns a sector index into an address using the shared GetSectorAddress helper, with the
        /// sector setup byte and the total count, then reads one PPB byte at that address.
        /// </summary>
        private byte PpbRead(uint sector)
        {

            uint PPBAddress = AlgoS25HxAlgorithmSettings.GetSectorAddress(sector, _parms.SectorSetup[0], _numberOfRegisters);
            SQspiCommandParameters ReadCommand = new SQspiCommandParameters(
               name: "Read PPB",
                commandCode: AlgoS28Hx.READ_PPB_BITS,
                cycle: 1,
                readPortWidth: 1,
                writePortWidth: 1,
                addressLength: 4,
                numDummbyBytes: 0,
                dataLength: 8

                );
            spiApiResponse execResponse = _api.ReadDataFifo(ReadCommand,
                 PPBAddress,
                 1,
                 1,
                 out byte[] readValue);

            // A failed read throws with EraseVerify, so one unreadable sector ends the verify loop
            // in Run.
            if (execResponse.Fail)
                throw new ViperException(ErrorCodes.EraseVerify,
                    $"Fail to Read PPB Bits - {execResponse.ResponseString} - {execResponse.ResponseValue:X}");

            // Only the first byte of the read buffer is returned.
            return readValue[0];
        }

        /// <summary>
        /// Returns false without adding errors; in AlgoS28HxPasswordRegister.Validate, a true
        /// result goes with an added error.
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
