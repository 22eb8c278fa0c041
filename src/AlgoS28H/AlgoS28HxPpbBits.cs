/*
 * Programs, verifies or reports the persistent protection bits of a flash part, one register per
 * sector, through SPI commands sent by the FPGA API. Validate turns the PpbRegion text of
 * comma-separated sector indexes and ranges into Regions, one byte per sector: 0x00 for listed
 * sectors and 0xFF for the rest. Run then chooses by job operation. Program sends a program
 * command for each 0x00 entry and then verifies. Verify reads every register back and compares it
 * with Regions. None reads all registers and logs runs of equal values. The register count is
 * first set from SectorCount and then replaced by Validate, and that count bounds both the index
 * checks and the read loop.
 */
using System;
using System.Collections.ObjectModel;
using System.Text.RegularExpressions;
using AlgoApi;
using ViperExceptions;
using DataIO.Logger;
using AlgoFoundation;
using DataIO.Viper.DriverInterface.Driver;

namespace WellaVia.AlgoS28H
{
    /// <summary>
    ///     Set Persistent Protection Bits
    /// </summary>
    [Serializable]
    public class AlgoS28HxPpbBits : IRun
    {
        /// <summary>
        /// a static reference to the logger facility
        /// </summary>
        protected static readonly DAIOLogger Logger = 
            DAIOLogManager.GetCurrentClassLogger();

        /// <summary>
        /// Channel for every command and register read this job issues; all failures it reports
        /// come back as spiApiResponse.Fail.
        /// </summary>
        private IAlgoFpgaV04 _api;
        /// <summary>
        /// Number of sectors, and so of PPB registers, on the part. It is the upper bound for user
        /// indexes in Validate and the loop count in ReadSectorProtection, and it is also passed to
        /// the sector address helper.
        /// </summary>
        private long _numberOfPpbRegisters = 0;
        private AlgoS28HAlgorithmSettings _parms;

        /// <summary>
        /// State that should preserved between tss files.
        /// </summary>
        public bool Optional
        {
            get { return (true); }
        }

        /// <summary>
        /// Description displayed in the UI
        /// </summary>
        public String Name
        {
            get { return ("Advanced Sector Protection"); }
        }

        /// <summary>
        /// Modifies the state of the flash device
        /// </summary>
        public bool ModifiesDevice
        {
            get { return (true); }
        }

        /// <summary>
        /// Force the job to run serially.
        /// </summary>
        public Boolean RunSerial
        {
            get { return (false); }
        }

        /// <summary>
        /// Enables/Disables the PPB algorithm.
        /// </summary>
        [Configurable("PPB Access Register - Enable",
            ConfigurationAccess.StandardReadWrite,
            "Enables the Persistent Protection Bit Register Operation\n " +
        "Disabling this operation can reduce overhead time if the operation is not needed.")]        
        public bool Enabled { get; set; }

        /// <summary>
        /// Region of flash that will be enabled for PPB protection.
        /// </summary>
        [Configurable("Sectors Based PPB Protection",
            ConfigurationAccess.StandardReadWrite,
            "Enter the indexes of sectors for PPB registers \nSee Notes for more info...",
            ConfigurationPresentation.RegularExpression)]
        [DependentConfigurable("PPB Access Register - Enable", 
            Condition.BooleanIsEqual, true)]
        public string PpbRegion { get; set; }

        /// <summary>
        /// Persistent Protection Bit Region array.
        /// 0x00 of non-protected.
        /// 0xFF or other byte for protected
        /// </summary>
        [Configurable("Persistent Protection Bit (PPB)", 
           ConfigurationAccess.StandardReadWrite,
            "Persistent Protection Bit Array", 
           ConfigurationPresentation.LengthBytesInsensitive)]
        public byte[] Regions { get; set; }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="api">SPI FPGA</param>
        /// <param name="parameter">reference to the device config parameters</param>
        public AlgoS28HxPpbBits(IAlgoFpgaV04 api, AlgoS28HAlgorithmSettings parameter)
        {
            _api = api;
            _parms = parameter;
            // number of ppb registers for the part being tested
            _numberOfPpbRegisters = SectorCount();

        }

        /// <summary>
        /// Entry point into the algorithm.
        /// </summary>
        public void Run()
        {
            // Job operations not listed here fall through and leave the device untouched.
            switch (_parms.JobOperation)
            {

                case JobOperation.Program:
                    // Dont currently test erase and reset operation.
                    ProgramLockBits();
                    // After programming, every entry is read back, including the 0xFF ones that
                    // were not programmed, so stale protection on other sectors also fails the
                    // job.
                    VerifyPpb();
                    break;
                case JobOperation.Verify:
                    VerifyPpb();
                    break;
                case JobOperation.None:
                    ReadSectorProtection();
                    break;
            }
        }

        private void ProgramLockBits()
        {

            // Iterates Regions rather than the register count. Only entries equal to 0x00 are
            // programmed; any other value leaves that register as the device already has it.
            for (uint index = 0; index < Regions.Length; index++)
            {
                if (Regions[index] == 0x00)
                {
                    // The sector index becomes the address of that sector's register through the
                    // shared settings helper, using the first sector-setup value and the register
                    // count.
                    uint lockBitAddress = AlgoS25HxAlgorithmSettings.GetSectorAddress(index, _parms.SectorSetup[0],
                        (uint)_numberOfPpbRegisters);
                    // The command carries an empty data array, so the address alone selects which
                    // register opcode 0xE3 acts on.
                    SQspiCommandParameters cmdParam = new SQspiCommandParameters("Program PPB", 0xE3, 1, 1, 1, 4, 0, 0, 5, 6, 0xFFFFFFFE, 0, 0xFFFFFFFF);
                    // The first failed sector throws a fatal program error and stops the loop;
                    // registers of earlier sectors stay programmed.
                    spiApiResponse res = _api.WriteCmdFifoData(cmdParam, lockBitAddress, new byte[] { }, true, true);
                    // Error checking
                    if (res.Fail)
                    {
                        throw new ViperException(ErrorCodes.FATAL_FLASH_PROG_ERROR,
                            $" Failed to Program PPB At Address {lockBitAddress:X2} - Status:0x{res.ResponseValue:X8} - {res.ResponseString}");
                    }
                }
            }
        }



        private void VerifyPpb()
        {
            // Logs the register count in use, which helps match the expected length of Regions
            // against the part.
            Logger.Info($"PPB Registers: {_numberOfPpbRegisters}");
            for (uint index = 0; index < Regions.Length; index++)
            {
                uint sectorAddress = AlgoS25HxAlgorithmSettings.GetSectorAddress(index, _parms.SectorSetup[0],
                    (uint)_numberOfPpbRegisters);
                // read the ppb register
                SQspiCommandParameters cmdParam = new SQspiCommandParameters("Read PPB", AlgoS28Hx.READ_PPB_BITS, 1, 1, 1, 4, 0, 8);
                // Reads one byte from the register of each sector in Regions order.
                spiApiResponse res = _api.ReadDataFifo(cmdParam, sectorAddress, 1, 1, out byte[] data);
                // A zero byte is logged as protected whether or not it was expected.
                if (data[0] == 0)
                {
                    Logger.Info($"PPB Index: {index} - {data[0]:X2} Protected");
                }
                // error checking
                if (res.Fail)
                {
                    throw new ViperException(ErrorCodes.FLASH_READ_VERIFY, "Failed to Read Lock Bits - " +
                                                                           res.ResponseString);
                }
                // verify the live ppb register against the stored values.
                if (data[0] != Regions[index])
                {
                    throw new ViperException(ErrorCodes.FLASH_VERIFY_ERROR,
                        $"Verify Lock Bits Error: Lock Bits Index {index} - Address 0x{sectorAddress:X4} - Expected:0x{Regions[index]:X2} - Actual:0x{data[0]:X2} ");
                }

            }


        }

        /// <summary>
        /// Reports protection as runs of sectors sharing one register value, rather than one line
        /// per sector.
        /// </summary>
        private void ReadSectorProtection()
        {
            // Reading sector 0 first seeds status, so the loop's own read of index 0 matches and
            // opens the first run at sector 0.
            SQspiCommandParameters cmdParam = new SQspiCommandParameters("Read PPB", AlgoS28Hx.READ_PPB_BITS, 1, 1, 1, 4, 0, 8);
            spiApiResponse res = _api.ReadDataFifo(cmdParam,
                AlgoS25HxAlgorithmSettings.GetSectorAddress(0, _parms.SectorSetup[0],
                (uint)_numberOfPpbRegisters), 1, 1, out byte[] data);
            if (res.Fail)
            {
                throw new ViperException(ErrorCodes.FLASH_READ_VERIFY, "Failed to Read PPB Bits - " + res.ResponseString);
            }
            byte status = data[0];
            uint startSector = 0;

            // Trace with 5 registers holding FF FF 00 00 FF: index 2 differs, which logs "0 - 1 ==
            // FF" and opens a run at 2. Index 4 is last and differs, which logs "2 - 3 == 00 -
            // Protected" and then "4 - 4 == FF".
            for (uint index = 0; index < _numberOfPpbRegisters; index++)
            {
                res = _api.ReadDataFifo(cmdParam,
                    AlgoS25HxAlgorithmSettings.GetSectorAddress(index, _parms.SectorSetup[0],
                        (uint)_numberOfPpbRegisters), 1, 1, out byte[] sectorData);
                if (res.Fail)
                {
                    throw new ViperException(ErrorCodes.FLASH_READ_VERIFY, "Failed to Read PPB Bits - " + res.ResponseString);
                }
                // The last index always flushes the open run. If the value changed on that last
                // sector, it closes the old run at index - 1 and logs the last sector as a run of
                // its own.
                if (index == (_numberOfPpbRegisters - 1))
                {
                    if (sectorData[0] == status)
                        Logger.Info(string.Format("PPB Bits {0} - {1} == {2}", startSector, index, FormatValue(status)));
                    else
                    {
                        Logger.Info(string.Format("PPB Bits {0} - {1} == {2}", startSector, index - 1,
                            FormatValue(status)));
                        Logger.Info(string.Format("PPB Bits {0} - {1} == {2}", index, index, FormatValue(sectorData[0])));
                    }
                        
                } else if(sectorData[0] != status)
                {
                    Logger.Info(string.Format("PPB Bits {0} - {1} == {2}", startSector, index - 1,
                        FormatValue(status)));
                    status = sectorData[0];
                    startSector = index;
                }
            }
        }

        /// <summary>
        /// Picks the register count from the user page count: 262144 pages gives 512 or 544, and
        /// 131072 gives 256 or 288. Any other count gives 128 or 160. A first sector-setup value of
        /// 0 takes the smaller number. Example: 131072 pages with setup 1 gives 288.
        /// </summary>
        private uint SectorCount()
        {
            uint numberOfSectors;
            if (_parms.NumUserPages == 262144)
            {
                // 4MB
                numberOfSectors = (uint)(_parms.SectorSetup[0] == 0 ? 512 : 544);
            }
            else if (_parms.NumUserPages == 131072)
            {
                // 2MB
                numberOfSectors = (uint)(_parms.SectorSetup[0] == 0 ? 256 : 288);
            } else
            {
                // 1 MB
                numberOfSectors = (uint)(_parms.SectorSetup[0] == 0 ? 128 : 160);
            }
            return numberOfSectors;
        }

        /// <summary>
        /// Turns a register byte into log text: 0 becomes "00 - Protected", and any other byte is
        /// two hex digits, for example 0xFF becomes "FF".
        /// </summary>
        private string FormatValue(byte value)
        {
            if (value == 0)
            {
                return "00 - Protected";
            }
            return $"{value:X2}";
        }


        /// <summary>
        /// Fills the Regions array with values based on the PpbRegion string
        /// </summary>
        /// <param name="errors"></param>
        /// <returns></returns>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            // calculate highest number of sectors
            if (_parms.NumUserPages == 262144)
            {
                // 4 MB
                _numberOfPpbRegisters = (_parms.Ref.NonVolatileConfReg3 & 0x08) == 8 ? 512 : 544;
            }
            else if (_parms.NumUserPages == 131072)
            {
                // 2MB
                _numberOfPpbRegisters = (_parms.Ref.NonVolatileConfReg3 & 0x08) == 8 ? 256 : 288;
            }
            else
            {
                // 1 MB
                _numberOfPpbRegisters = (_parms.Ref.NonVolatileConfReg3 & 0x08) == 8 ? 128 : 160;
            }

            // The register count set above comes from bit 0x08 of non-volatile configuration
            // register 3 and replaces the constructor's value. When the bit is set, the smaller
            // count is used, for example 256 rather than 288 for 131072 pages. Whitespace is then
            // stripped, so "1 - 3, 7" parses as "1-3,7".
            try
            {
                PpbRegion = Regex.Replace(PpbRegion, @"\s+", "");
            }
            catch (ArgumentNullException)
            {
                // Regex.Replace throws ArgumentNullException on a null input, so a missing region
                // string is treated as empty.
                PpbRegion = "";
            }

            // default all sectors to protected  
            Regions = new byte[_numberOfPpbRegisters];
            // Every sector defaults to 0xFF. With an empty region string nothing is marked 0x00,
            // and Program then sends no commands but still verifies.
            for (int index = 0; index < Regions.Length; index++)
            {
                Regions[index] = 0xff;
            }



            // Returns true on the first problem after adding one error, and Regions may then be
            // left partly marked.
            if (!PpbRegion.Equals(String.Empty))
            {
                Regex replaceInvalidCharacters = new Regex(@"[^0-9,-]");
                // Any character other than a digit, a comma or a hyphen is rejected, and the first
                // one found is named in the error.
                if (replaceInvalidCharacters.IsMatch(PpbRegion))
                {
                    errors.Add(new DriverValidationError((int)ErrorCodes.SETUP_BAD_VALUE, $" Invalid Character \"{replaceInvalidCharacters.Match(PpbRegion)}\" " +
                                                                                          $"in PPB enabled Regions Definition: {PpbRegion} "));
                    return true;
                }
                Regex checkForRange = new Regex(@"^[0-9]+-[0-9]+$");
                Regex checkForIndex = new Regex(@"^[0-9]+$");

                // Empty pieces, as in "1,,2" or a trailing comma, match neither pattern and end in
                // the invalid definition error.
                String[] ppbRegionRanges = PpbRegion.Split(',');
                // Holds the highest index of the previous item so that items must rise strictly.
                // The i != 0 test lets the first item start at 0. For example, "0-3,5,9-12"
                // passes, but "0-3,3" fails because 3 <= 3.
                int lastIndex = 0;
                for (int i = 0; i < ppbRegionRanges.Length; i++)
                {
                    String ppbRegionRange = ppbRegionRanges[i];
                    // range
                    if (checkForRange.IsMatch(ppbRegionRange))
                    {
                        String[] ppbRegionBounds = ppbRegionRange.Split('-');
                        // The pattern guarantees digits only, so TryParse fails only when the
                        // number is too large for an int.
                        if (!int.TryParse(ppbRegionBounds[0], out int ppbRegionLowerBound))
                        {
                            errors.Add(new DriverValidationError((int)ErrorCodes.SETUP_BAD_VALUE,
                                "Error parsing lower PPB region range index. " +
                                "PPB range: " + ppbRegionRange));
                            return true;
                        }
                        if (!int.TryParse(ppbRegionBounds[1], out int ppbRegionUpperBound))
                        {
                            errors.Add(new DriverValidationError((int)ErrorCodes.SETUP_BAD_VALUE,
                                "Error parsing lower PPB region range index. " +
                                "PPB range: " + ppbRegionRange));
                            return true;
                        }
                        // The pattern allows no minus sign, so only the top end needs checking.
                        // With 256 registers, "250-256" is rejected and 255 is reported as the
                        // highest index.
                        if (ppbRegionUpperBound >= _numberOfPpbRegisters)
                        {
                            errors.Add(new DriverValidationError((int)ErrorCodes.SETUP_BAD_VALUE,
                                $"PPB region index cannot be higher than highest PPB region index. " +
                                $"PPB range: {ppbRegionRange} " +
                                $"highest PPB region index {_numberOfPpbRegisters - 1}"));
                            return true;
                        }
                        // A reversed range such as "5-2" is rejected rather than swapped.
                        if (ppbRegionLowerBound > ppbRegionUpperBound)
                        {
                            errors.Add(new DriverValidationError((int)ErrorCodes.SETUP_BAD_VALUE,
                                " Lower PPB region index cannot be higher than upper PPB region index when defining a PPB region range. " +
                                "PPB region range: " + ppbRegionRange));
                            return true;
                        }
                        // The lower bound must be above the previous item's top, so touching
                        // ranges such as "0-3,3-5" are refused as overlapping.
                        if (ppbRegionLowerBound <= lastIndex && i != 0)
                        {
                            errors.Add(new DriverValidationError((int)ErrorCodes.SETUP_BAD_VALUE,
                                "PPB region ranges must be defined in ascending order and " +
                                "contain no duplicate or overlapping PPB region ranges. " +
                                "PPB range: " + ppbRegionRange));
                            return true;
                        }

                        lastIndex = ppbRegionUpperBound;
                        // Both bounds are inclusive, so "2-4" marks sectors 2, 3 and 4 as 0x00.
                        for (int ii = ppbRegionLowerBound; ii <= ppbRegionUpperBound; ii++)
                        {
                            Regions[ii] = 0x00;
                        }
                    }
                    // index
                    else if (checkForIndex.IsMatch(ppbRegionRange))
                    {
                        // As with ranges, a digit-only index fails to parse only on int overflow.
                        if (!int.TryParse(ppbRegionRange, out int ppbRegionIndex))
                        {
                            errors.Add(new DriverValidationError((int)ErrorCodes.SETUP_BAD_VALUE,
                                " Error parsing PPB region index. " +
                                "PPB region index: " + ppbRegionRange));
                            return true;
                        }
                        // A single index must be below the register count. For example, 288 is
                        // refused when there are 288 registers, because the highest index is 287.
                        if (ppbRegionIndex >= _numberOfPpbRegisters)
                        {
                            errors.Add(new DriverValidationError((int)ErrorCodes.SETUP_BAD_VALUE,
                                $"PPB region index cannot be higher than highest PPB region index. " +
                                $"PPB region index: {ppbRegionRange} " +
                                $"highest PPB region index {_numberOfPpbRegisters - 1}"));
                            return true;
                        }
                        // The same ascending rule applies to single indexes. For example, "4,2"
                        // fails at 2.
                        if (ppbRegionIndex <= lastIndex && i != 0)
                        {
                            errors.Add(new DriverValidationError((int)ErrorCodes.SETUP_BAD_VALUE,
                                " PPB region indexes must be defined in ascending order and " +
                                "contain no duplicate or overlapping PPB region ranges. " +
                                "PPB range: " + ppbRegionRange));
                            return true;
                        }

                        lastIndex = ppbRegionIndex;
                        // Marks just this one sector for protection programming.
                        Regions[ppbRegionIndex] = 0x00;
                    }
                    // neither index or range
                    else
                    {
                        // Reached by pieces such as "1-2-3", "-4" or an empty piece, which only
                        // contain allowed characters.
                        errors.Add(new DriverValidationError((int)ErrorCodes.SETUP_BAD_VALUE,
                            $"Invalid PPB region range definition \"{ppbRegionRange}\" " +
                            $"in PPB region range Definition: {PpbRegion} "));
                        return true;
                    }


                }
            }

            // False means the region definition was accepted and Regions is complete.
            return false;
        }


        /// <summary>
        /// Target Engine Exerciser test for check of the the algorithm validation method.
        /// </summary>
        /// <param name="errors">List of errors generated by execution of the algorithm.</param>
        /// <returns>True if errors were found; false otherwise.</returns>
        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            // Always reports no errors and has no effect on the job.
            return false;
        }

        /// <summary>
        /// Required by IOperation interface.
        /// </summary>
        /// <param name="dat">byte[] dat.</param>
        /// <returns>byte[] not used.</returns>
        public byte[] GetData(byte[] dat)
        {
            // Data exchange members return null; this job takes no data and gives none through
            // them.
            return (null);
        }

        /// <summary>
        /// Required by IOperation interface.
        /// </summary>
        /// <param name="dat">byte[] dat.</param>
        /// <returns>byte[] not used.</returns>
        public byte[] PutData(byte[] dat)
        {
            return (null);
        }

        /// <summary>
        /// Required by IOperation interface.
        /// </summary>
        /// <param name="msg">string msg.</param>
        /// <returns>string not used.</returns>
        public string Get(string msg)
        {
            return (null);
        }

        /// <summary>
        /// Required by IOperation interface.
        /// </summary>
        /// <param name="cmd">string cmd.</param>
        /// <returns>string not used.</returns>
        public string Put(string cmd)
        {
            return (null);
        }
    }
}
