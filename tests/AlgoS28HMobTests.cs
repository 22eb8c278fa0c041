using System.IO;
using System.Linq;
using Xunit;

namespace Tests
{
    public class AlgoS28HMobTests
    {
        private static string[] Job(int job, string data, params string[] more) =>
            new[] { "AlgoS28HMob", "Algo", "--job", job.ToString(), "--regions", "0", "--data", "0=" + data }.Concat(more).ToArray();

        [Fact]
        public void ProgramJobWritesDataAndRegistersAndVerifyJobChecksTheData()
        {
            using var chip = new Chip();
            string data = chip.Data("flash.bin", 6000);
            Assert.Equal(0, chip.Run(Job(0, data, "--bce", "3", "--set", "StatusReg=0x08", "--set", "NonVolatileConfReg1=0x04", "--set", "NonVolatileConfReg4=0xA0")));
            // Only lines ending in " ok" are kept. They must appear in this order with these step
            // numbers.
            Assert.Equal(new[] { "1 run AlgoS28HxIdCheck ok", "2 run AlgoS28HxClearStatusRegister ok", "3 run AlgoS28HxConfigurationRegisterSetup ok", "4 run AlgoS25HxErase ok",
                "5 blank-check region 0 ok", "6 program region 0 ok", "7 verify region 0 ok" }, chip.Output.Split('\n').Select(l => l.Trim()).Where(l => l.EndsWith(" ok")));
            Assert.Contains("{\"Device_Info\":{\"Unique_ID\":\"5A173C8102E4964D\"},\"Security_Register\":{}}", chip.Output);
            var loaded = chip.Load();
            Assert.Equal(File.ReadAllBytes(data), loaded.ReadArray(0, 6000));
            // 0x40 at address 6 is not set by this job. A fresh chip reads the same value there in
            // the ExternalApi test below.
            Assert.Equal(new byte[] { 0x04, 0x08, 0x00, 0xA0, 0x40 }, new uint[] { 2, 3, 4, 5, 6 }.Select(loaded.ReadReg));

            Assert.Equal(0, chip.Run(Job(1, data)));
            // 5999 is the last of the 6000 data bytes, so verify covers the full length.
            chip.Change(c => c.ProgramArray(5999, new byte[] { 0x00 }));
            Assert.Equal(1, chip.Run(Job(1, data)));
            Assert.Contains("verify region 0 FAILED: Flash: CRC32 mismatch", chip.Output);
        }

        [Theory]
        [InlineData("4", "region-step region 0 skipped", null)]
        [InlineData("1", "run AlgoS25HxErase ok", "blank-check")]
        [InlineData("2", "blank-check region 0 ok", "AlgoS25HxErase")]
        public void BceChoiceQueuesItsSteps(string bce, string present, string absent)
        {
            using var chip = new Chip();
            Assert.Equal(0, chip.Run(Job(0, chip.Data("flash.bin", 512), "--bce", bce)));
            Assert.Contains(present, chip.Output);
            if (absent != null) Assert.DoesNotContain(absent, chip.Output);
        }

        [Fact]
        public void ExternalApiFlowReadsTheConfigurationAndNeedsARegion()
        {
            using var chip = new Chip();
            Assert.Equal(0, chip.Run("AlgoS28HMob", "ExternalApi", "--regions", "0"));
            Assert.Contains("Read - Nonvolatile Configuration Register 5: at address: 0x00000006 value 0x40", chip.Output);
            // In this flow the region step is skipped at step 3.
            Assert.Contains("3 region-step region 0 skipped (needs the host)", chip.Output);

            Assert.Equal(1, chip.Run("AlgoS28HMob", "ExternalApi"));
            Assert.Contains("ConstructOperationQueue has been called without a region enabled.", chip.Output);
        }

        [Fact]
        public void ValidationReportsMaskAndOctalRules()
        {
            using var chip = new Chip();
            Assert.Equal(1, chip.Run("AlgoS28HMob", "Algo", "--job", "0", "--set", "NonVolatileConfReg3=0x01", "--set", "NonVolatileConfReg5=0x42"));
            Assert.Contains("VALIDATION ERROR 200: Invalid value in Non Volatile Configuration Register 3 - Value:0x01", chip.Output);
            // A mask error and the OPI DDR rule are both reported in the same run.
            Assert.Contains("VALIDATION ERROR 200: Invalid value in Non Volatile Configuration Register 5 - Value:0x42 - OPI DDR can not be enabled on its own.", chip.Output);
        }
    }
}
