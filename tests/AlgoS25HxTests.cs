using System.IO;
using System.Linq;
using Xunit;

namespace Tests
{
    public class AlgoS25HxTests
    {
        private static readonly string[] Registers = { "--set", "StatusReg=0x04", "--set", "NonVolatileConfReg1=0x02", "--set", "NonVolatileConfReg2=0x88", "--set", "NonVolatileConfReg3=0x08", "--set", "NonVolatileConfReg4=0x09" };

        private static string[] Job(int job, string data, params string[] more) =>
            new[] { "AlgoS25Hx", "ApplyFromPreToPost", "--job", job.ToString(), "--regions", "0", "--data", "0=" + data }.Concat(Registers).Concat(more).ToArray();

        [Fact]
        public void ProgramJobWritesDataAndRegisters()
        {
            using var chip = new Chip();
            string data = chip.Data("flash.bin", 70000);

            Assert.Equal(0, chip.Run(Job(0, data, "--bce", "3")));

            var loaded = chip.Load();
            Assert.Equal(File.ReadAllBytes(data), loaded.ReadArray(0, 70000));
            // Addresses 0, 2, 3, 4 and 5 hold, in order, the values given in Registers.
            Assert.Equal(new byte[] { 0x04, 0x02, 0x88, 0x08, 0x09 }, new uint[] { 0, 2, 3, 4, 5 }.Select(loaded.ReadReg).ToArray());
            Assert.Contains("run AlgoS25HxErase ok", chip.Output);
            Assert.Contains("\"UniqueId\":\"5A173C8102E4964D\"", chip.Output);
        }

        [Fact]
        public void VerifyJobPassesOnProgrammedChipAndFailsAfterChange()
        {
            using var chip = new Chip();
            string data = chip.Data("flash.bin", 4096);
            Assert.Equal(0, chip.Run(Job(0, data, "--bce", "1")));
            Assert.Equal(0, chip.Run(Job(1, data)));

            // Address 0x05 holds register 4. Verify expects the 0x09 from Registers.
            chip.Change(c => c.WriteReg(0x05, 0x08));
            Assert.Equal(1, chip.Run(Job(1, data)));
            Assert.Contains("Non Volatile Config Register 4:  - Expected:0x09 - Actual:0x08", chip.Output);

            // The register is restored first, so only the changed array byte can make verify fail.
            chip.Change(c => { c.WriteReg(0x05, 0x09); c.ProgramArray(100, new byte[] { 0 }); });
            Assert.Equal(1, chip.Run(Job(1, data)));
            Assert.Contains("verify region 0 FAILED: Flash: CRC32 mismatch", chip.Output);
        }

        /// <summary>
        /// With bce 1 the erase runs without a blank check. With bce 2 the blank check runs without
        /// an erase. With bce 4 the region step is skipped.
        /// </summary>
        [Theory]
        [InlineData("1", "run AlgoS25HxErase", "blank-check")]
        [InlineData("2", "blank-check region 0", "run AlgoS25HxErase")]
        [InlineData("4", "region-step region 0 skipped", null)]
        public void BceChoiceQueuesItsSteps(string bce, string present, string absent)
        {
            using var chip = new Chip();
            Assert.Equal(0, chip.Run(Job(0, chip.Data("flash.bin", 512), "--bce", bce)));
            Assert.Contains(present, chip.Output);
            if (absent != null) Assert.DoesNotContain(absent, chip.Output);
        }

        [Fact]
        public void SpecialFlowReadsRegistersBackAndNeedsARegion()
        {
            using var chip = new Chip();
            Assert.Equal(0, chip.Run("AlgoS25Hx", "ApplyFromPreThroughSpecific", "--regions", "0"));
            chip.Change(c => c.WriteReg(0x02, 0x06));
            Assert.Equal(0, chip.Run("AlgoS25Hx", "ApplyFromPreThroughSpecific", "--regions", "0"));
            // The logged value 0x06 comes from the chip rather than from the settings, so the flow
            // reads the registers back.
            Assert.Contains("NonVolatile Config Register 1:  at address: 0x00000002 value 0x06", chip.Output);
            Assert.Contains("\"UniqueId\":\"5A173C8102E4964D\"", chip.Output);

            Assert.Equal(1, chip.Run("AlgoS25Hx", "ApplyFromPreThroughSpecific"));
            Assert.Contains("ConstructOperationQueue has been called without a region enabled.", chip.Output);
        }

        [Fact]
        public void ValueOutsideMaskIsReportedAndNothingRuns()
        {
            using var chip = new Chip();
            Assert.Equal(1, chip.Run("AlgoS25Hx", "ApplyFromPreToPost", "--job", "0", "--set", "StatusReg=0x01"));
            // 0x01 & 0x9C is 0x00. Validation stops the run before the ID check.
            Assert.Contains("Invalid value in Status Register - Value:0x01 - Usable bit Mask:0x9C", chip.Output);
            Assert.DoesNotContain("AlgoS25HxIdCheck", chip.Output);
        }

        [Fact]
        public void WrongChipFailsIdCheck()
        {
            using var chip = new Chip();
            // Any chip ID other than the expected one fails at step 1.
            Assert.Equal(1, chip.Run("AlgoS25Hx", "ApplyFromPreToPost", "--job", "0", "--chip-id", "342B1B0F0390"));
            Assert.Contains("1 run AlgoS25HxIdCheck FAILED: Device ID Error", chip.Output);
        }
    }
}
