/*
 * Reads the ASP register. When its DYB power-up bit (bit 4) is clear, writes 0xFF to the dynamic
 * protection bits of every sector, which the log reports as clearing DYB protection. SectorCount
 * derives how many sectors there are from _parms.NumUserPages and _parms.SectorSetup[0]. DybProg
 * recomputes that count for each sector and maps the index to an address through
 * AlgoS25HxAlgorithmSettings.GetSectorAddress.
 */
using AlgoApi;
using AlgoFoundation;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using System;
using System.Collections.ObjectModel;
using ViperExceptions;

namespace WellaVia.AlgoS28H
{
    [Serializable]
    public class AlgoS28HxCheckDybProtection : IRun, IOperation
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        IAlgoFpgaV04 _api;

        /// <summary>
        /// Holds the sector count from the latest Run, and is zero until Run is called.
        /// </summary>
        long _numberOfRegisters;

        AlgoS28HAlgorithmSettings _parms;

        public bool Optional
        {
            get { return true; }
        }
        public bool Enabled { get; set; }

        public string Name
        {
            get { return "Check DYB Protection"; }
        }

        public bool ModifiesDevice
        {
            get { return false; }
        }

        public bool RunSerial
        {
            get { return false; }
        }

        public AlgoS28HxCheckDybProtection(IAlgoFpgaV04 api, AlgoS28HAlgorithmSettings parameter)
        {
            _api = api;
            _parms = parameter;

            Enabled = true;
            _numberOfRegisters = 0;

        }

        public void Run()
        {
            // The count is taken before the ASP read, so it is set even when that read throws.
            _numberOfRegisters = SectorCount();

            // Read ASP Register
            SQspiCommandParameters cmdRead = new SQspiCommandParameters("readASP",
                                                                    (byte)QspiCommand.Read.ReadRegisterS25SQspi,
                                                                    (byte)QspiCommand.NumberOfLunes.Zero,//dummy
                                                                    (byte)QspiCommand.TransmitMode.SingleSpi,
                                                                    (byte)QspiCommand.ReceiveMode.Disabled,  //8bit Opcode, Dummy Cycle, DATA STATE
                                                                    (byte)QspiCommand.ClockPolarity.NormalPolarity,
                                                                    (byte)QspiCommand.ClockMode.Mode0);

            spiApiResponse response = _api.ReadDataFifo(cmdRead, (uint)QspiCommand.AdvancedSectorProtectionRegister.AdvancedSectorProtectionRegister, (uint)QspiCommand.NumberOfBytes.OneByte, (uint)QspiCommand.DummyCycles.Eight, out byte[] asp);

            if (response.Fail)
            {
                throw new ViperException(ErrorCodes.AnalyzeFail, $"Fail to Read Advanced Sector Protection Register - Expected:0x{response:X} - Actual:0x{asp[0]:X} ");
            }

            // To Clear DYB that was set under previous session, clear it if DYB is enabled
            if ((asp[0] & (1 << 4)) == 0)  //0 is enabled for Dyn Protection
            {
                // Sectors are written in index order starting at 0. The first failed write throws
                // and leaves later sectors unwritten.
                for (uint i = 0; i < _numberOfRegisters; i++)
                {
                    //Program DyB
                    DybProg(i);
                }
                Logger.Info($"Dynamic Protection is Enabled. Cleared DYB Protection");
            }
            else
            {
                Logger.Info($"Dynamic Protection is Disabled. No Clearing DYB Protection");
            }
        }
        /// <summary>
        /// The page threshold is 32 * 4125 = 132000. Above it the count is 512 or 544, otherwise
        /// 256 or 288, taking the larger value whenever SectorSetup[0] is non-zero. Example: 200000
        /// pages with SectorSetup[0] = 1 gives 544.
        /// </summary>
        uint SectorCount()
        {
            uint num;
            if (_parms.NumUserPages > (32 * 4125))
            {
                num = (uint)((_parms.SectorSetup[0] == 0) ? 512 : 544);
            }
            else
            {
                num = (uint)((_parms.SectorSetup[0] == 0) ? 256 : 288);
            }
            return num;
        }

        /// <summary>
        /// Writes the single byte 0xFF at the address of the given sector index. The count is
        /// recomputed on each call, so the mapping matches the count Run looped over as long as the
        /// settings do not change in between.
        /// </summary>
        void DybProg(uint sector)
        {
            uint numSectors = SectorCount();

            uint dybSectorAddress = AlgoS25HxAlgorithmSettings.GetSectorAddress(sector, _parms.SectorSetup[0], numSectors);

            SQspiCommandParameters cmd = new SQspiCommandParameters("Program DyB",
                                                                (byte)QspiCommand.Write.ProgramDyBits,
                                                                 (byte)QspiCommand.NumberOfLunes.One,
                                                                 (byte)QspiCommand.TransmitMode.SingleSpi,
                                                                 (byte)QspiCommand.ReceiveMode.Disabled,
                                                                 (byte)QspiCommand.ClockPolarity.NormalPolarity,
                                                                 (byte)QspiCommand.ClockMode.Mode0,
                                                                 (byte)QspiCommand.SecurityProtectionMode.Legacy,
                                                                 (byte)QspiCommand.DataState.Zero,
                                                                 (byte)QspiCommand.Poll.True,
                                                                  0xFFFFFFFE,
                                                                  0x0000,
                                                                  0xFFFFFFFF);

            spiApiResponse response = _api.WriteCmdFifoData(cmd, dybSectorAddress, new byte[] { 0xFF }, true, true);

            if (response.Fail)
            {
                throw new ViperException(ErrorCodes.RegisterFail, $" Failed to Unprotect DYB for {sector} Sector - Status:0x{response.ResponseValue:X8} - {response.ResponseString}");
            }
        }

        /// <summary>
        /// Maps the sector index to an address the same way as DybProg, reads one DYB byte there,
        /// and raises VerifyFail with the response text and value if the read fails.
        /// </summary>
        byte DybRead(uint sector)
        {
            uint numSectors = SectorCount();

            uint sectorAddress = AlgoS25HxAlgorithmSettings.GetSectorAddress(sector, _parms.SectorSetup[0], numSectors);

            SQspiCommandParameters cmd = new SQspiCommandParameters("Read DYB",
                                        (byte)QspiCommand.Read.ReadDyBits,
                                        (byte)QspiCommand.NumberOfLunes.Zero,
                                        (byte)QspiCommand.TransmitMode.SingleSpi,
                                        (byte)QspiCommand.ReceiveMode.Disabled,
                                        (byte)QspiCommand.ClockPolarity.NormalPolarity,
                                        (byte)QspiCommand.ClockMode.Mode0);

            spiApiResponse response = _api.ReadDataFifo(cmd, sectorAddress, (uint)QspiCommand.NumberOfBytes.OneByte, (uint)QspiCommand.DummyCycles.Eight, out byte[] dyb);

            if (response.Fail)
            {
                throw new ViperException(ErrorCodes.VerifyFail, $"Fail to Read DYB Bits - {response.ResponseString} - {response.ResponseValue:X}");
            }

            return dyb[0];
        }

        /// <summary>
        /// Validate and Test return false, and the data-exchange members return null.
        /// </summary>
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
