using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace Tests
{
    public class AlgoS25HdstnTests
    {
        /// <summary>
        /// Keeps the two words after a leading step number, so "3 run AlgoS25HxErase ok" gives "run
        /// AlgoS25HxErase". Lines that do not start with digits and a space are dropped.
        /// </summary>
        private static string[] Steps(string output) => Regex.Matches(output, @"^\d+ (\S+ \S+)", RegexOptions.Multiline).Select(m => m.Groups[1].Value).ToArray();

        [Fact]
        public void EraseJobSetsUpRegistersAndLeavesArrayBlank()
        {
            using var chip = new Chip();
            // Non-blank bytes are placed at 0x123456 before the job, so the final read shows the
            // erase cleared them.
            chip.Create("AlgoS25Hdstn", c => c.ProgramArray(0x123456, new byte[] { 0x00, 0x11 }));

            Assert.Equal(0, chip.Run("AlgoS25Hdstn", "Functional", "--job", "0", "--bce", "3", "--regions", "0"));

            string[] lanlevo = { "run SetSupplyNominal", "run AlgoS25HxPreRegisterSetupLanlevo" }, cycle = { "run PowerDownOperation", "run PowerUpOperation" };
            // After the erase there are three power cycles, each followed by nominal supply and
            // the register setup. The blank checks run at low supply, then at nominal, then at low
            // and at high.
            string[] expected = new[] { "run SetSupplyNominal", "run AlgoS25HxIdCheck", "run AlgoS25HxPreRegisterSetupLanlevo", "run AlgoS25HxErase" }
                .Concat(cycle).Concat(lanlevo).Concat(new[] { "run SetSupplyLow", "blank-check region" })
                .Concat(cycle).Concat(lanlevo).Concat(new[] { "blank-check region" })
                .Concat(cycle).Concat(lanlevo).Concat(new[] { "run SetSupplyLow", "blank-check region", "run SetSupplyHigh", "blank-check region" }).ToArray();
            // The whole sequence is compared, so any added, dropped or reordered step fails the
            // test.
            Assert.Equal(expected, Steps(chip.Output));
            var loaded = chip.Load();
            Assert.Equal(0x04, loaded.ReadReg(0x02));
            Assert.Equal(0xFE, loaded.ReadReg(0x50));
            Assert.Equal(new byte[] { 0xFF, 0xFF }, loaded.ReadArray(0x123456, 2));
        }

        [Fact]
        public void ProgramJobPassesAfterEraseJobAndFailsOnFreshChip()
        {
            using var chip = new Chip();
            // On a fresh chip, register setup reads 0x00 where 0x04 is expected. The erase job
            // below writes that value, which is why the program job passes afterwards.
            Assert.Equal(1, chip.Run("AlgoS25Hdstn", "Functional", "--job", "1", "--regions", "0"));
            Assert.Contains("run AlgoS25HxPreRegisterSetupLanlevo FAILED: Non Volatile Config Register 1:  - Expected:0x04 - Actual:0x00", chip.Output);

            Assert.Equal(0, chip.Run("AlgoS25Hdstn", "Functional", "--job", "0", "--bce", "1", "--regions", "0"));
            Assert.Equal(0, chip.Run("AlgoS25Hdstn", "Functional", "--job", "1", "--bce", "0", "--regions", "0"));
        }

        /// <summary>
        /// With bce 1 the erase runs and three blank checks follow. With bce 2 there is no erase
        /// and four blank checks run.
        /// </summary>
        [Theory]
        [InlineData("1", true, 3)]
        [InlineData("2", false, 4)]
        public void BceChoiceQueuesEraseOrBlankCheck(string bce, bool erase, int blankChecks)
        {
            using var chip = new Chip();
            Assert.Equal(0, chip.Run("AlgoS25Hdstn", "Functional", "--job", "0", "--bce", bce, "--regions", "0"));
            Assert.Equal(erase, chip.Output.Contains("run AlgoS25HxErase ok"));
            Assert.Equal(blankChecks, Steps(chip.Output).Count(s => s == "blank-check region"));
        }

        [Fact]
        public void BlankCheckFlowChecksTheListedRegions()
        {
            using var chip = new Chip();
            Assert.Equal(0, chip.Run("AlgoS25Hdstn", "BlankCheck", "--regions", "0"));
            Assert.Equal(new[] { "run AlgoS25HxIdCheck", "run AlgoS25HxPreRegisterSetupLanlevo", "blank-check region" }, Steps(chip.Output));

            // A single non-0xFF byte at 0x2000 fails the blank check, and the message reports that
            // exact address.
            chip.Change(c => c.ProgramArray(0x2000, new byte[] { 0x7F }));
            Assert.Equal(1, chip.Run("AlgoS25Hdstn", "BlankCheck", "--regions", "0"));
            Assert.Contains("blank-check region 0 FAILED: Flash: not blank at 0x00002000", chip.Output);

            // Without --regions, no queue is built and the run exits with 1.
            Assert.Equal(1, chip.Run("AlgoS25Hdstn", "BlankCheck"));
            Assert.Contains("ConstructOperationQueue has been called without a region enabled.", chip.Output);
        }

        [Fact]
        public void ValueOutsideMaskIsReported()
        {
            using var chip = new Chip();
            // 0x08 & 0x77 is 0x00, so the only bit set lies outside the usable mask.
            Assert.Equal(1, chip.Run("AlgoS25Hdstn", "Functional", "--job", "0", "--set", "NonVolatileConfReg1=0x08"));
            Assert.Contains("Invalid value in Non Volatile Configuration Register 1 - Value:0x08 - Usable bit Mask:0x77", chip.Output);
        }
    }
}
