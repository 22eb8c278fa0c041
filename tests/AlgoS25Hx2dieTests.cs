using System.IO;
using System.Linq;
using Xunit;

namespace Tests
{
    public class AlgoS25Hx2dieTests
    {
        /// <summary>
        /// Die 1 and die 2 registers are set separately. Every job below passes all of them.
        /// </summary>
        private static readonly string[] Registers =
        {
            "--set", "NonVolatileConfReg1=0x02", "--set", "NonVolatileConfReg2=0x88", "--set", "NonVolatileConfReg3=0x08", "--set", "NonVolatileConfReg4=0x08",
            "--set", "Die2StatusReg=0x04", "--set", "Die2NonVolatileConfReg1=0x04", "--set", "Die2NonVolatileConfReg2=0x88", "--set", "Die2NonVolatileConfReg3=0x00", "--set", "Die2NonVolatileConfReg4=0x09",
        };

        private static string[] Job(int job, string data, params string[] more) =>
            new[] { "AlgoS25Hx2die", "Predefined", "--job", job.ToString(), "--regions", "0", "--data", "0=" + data }.Concat(Registers).Concat(more).ToArray();

        /// <summary>
        /// Reads the registers at offsets 0, 2, 3, 4 and 5 from a die's base address. Die 2 starts
        /// at 0x8000000 here.
        /// </summary>
        private static byte[] DieRegisters(Chip chip, uint offset) => new uint[] { 0, 2, 3, 4, 5 }.Select(a => chip.Load().ReadReg(offset + a)).ToArray();

        [Fact]
        public void ProgramJobSetsEachDiesRegistersAndVerifyJobChecksThem()
        {
            using var chip = new Chip();
            string data = chip.Data("flash.bin", 5000);
            Assert.Equal(0, chip.Run(Job(0, data, "--bce", "3")));
            Assert.Contains("run AlgoS25HxMultiDieClearAndPreRegisterSetup ok", chip.Output);
            Assert.Contains("{\"Otp\":{\"UniqueId\":\"5A173C8102E4964D\"},\"Sfdp\":{}}", chip.Output);
            // No status register value is set for die 1, so offset 0 reads 0x00.
            Assert.Equal(new byte[] { 0x00, 0x02, 0x88, 0x08, 0x08 }, DieRegisters(chip, 0));
            Assert.Equal(new byte[] { 0x04, 0x04, 0x88, 0x00, 0x09 }, DieRegisters(chip, 0x8000000));
            Assert.Equal(File.ReadAllBytes(data), chip.Load().ReadArray(0, 5000));

            Assert.Equal(0, chip.Run(Job(1, data)));
            // 0x8000005 is die 2's register 4. Verify expects 0x09 from Die2NonVolatileConfReg4.
            chip.Change(c => c.WriteReg(0x8000005, 0x08));
            Assert.Equal(1, chip.Run(Job(1, data)));
            Assert.Contains("run AlgoS25HxMultiDiePostRegisterSetup FAILED: NonVolatile Config Register 4:  - Expected:0x09 - Actual:0x08", chip.Output);
        }

        [Fact]
        public void SingleFlowReadsBackWithoutWritingAndNeedsARegion()
        {
            using var chip = new Chip();
            Assert.Equal(0, chip.Run(new[] { "AlgoS25Hx2die", "Single", "--regions", "0" }.Concat(Registers).ToArray()));
            Assert.Contains("1 run AlgoS25HxIdCheckMultiDie ok", chip.Output);
            Assert.Contains("3 run AlgoS25HxMultiDiePostRegisterSetup ok", chip.Output);
            // These values differ from the die 2 settings, which shows the Single flow left the
            // registers unwritten.
            Assert.Equal(new byte[] { 0x00, 0x00, 0x08, 0x00, 0x08 }, DieRegisters(chip, 0x8000000));

            Assert.Equal(1, chip.Run("AlgoS25Hx2die", "Single"));
            Assert.Contains("ConstructOperationQueue has been called without a region enabled.", chip.Output);
        }

        [Fact]
        public void ValuesOutsideMasksAreReportedForBothDies()
        {
            using var chip = new Chip();
            Assert.Equal(1, chip.Run("AlgoS25Hx2die", "Predefined", "--job", "0", "--set", "NonVolatileConfReg1=0x80", "--set", "Die2NonVolatileConfReg3=0x02"));
            // Die 1 errors are reported with code 100 and die 2 errors with code 200. Both are
            // collected in one run.
            Assert.Contains("VALIDATION ERROR 100: Invalid value in Non Volatile Configuration Register 1 - Value:0x80 - Usable bit Mask:0x77", chip.Output);
            Assert.Contains("VALIDATION ERROR 200: Invalid value in Non Volatile Configuration Register 3 - Value:0x02 - Usable bit Mask:0xFD", chip.Output);
        }
    }
}
