using System.IO;
using System.Linq;
using Xunit;

namespace Tests
{
    public class AlgoS70Fs01GsTests
    {
        /// <summary>
        /// Register values for both dies. Program and verify jobs both get them, so the verify job
        /// checks exactly what the program job wrote.
        /// </summary>
        private static readonly string[] Registers =
        {
            "--set", "NonVolatileConfReg2=0x08", "--set", "NonVolatileConfReg4=0x10",
            "--set", "Die2StatusReg=0x04", "--set", "Die2NonVolatileConfReg1=0x02", "--set", "Die2NonVolatileConfReg2=0x88", "--set", "Die2NonVolatileConfReg3=0x08", "--set", "Die2NonVolatileConfReg4=0x11",
        };

        /// <summary>
        /// Job 0 programs and job 1 verifies. Region 0 takes the data file, and extra arguments go
        /// after the register settings.
        /// </summary>
        private static string[] Job(int job, string data, params string[] more) =>
            new[] { "AlgoS70Fs01Gs", "ProgramVerify", "--job", job.ToString(), "--regions", "0", "--data", "0=" + data }.Concat(Registers).Concat(more).ToArray();

        /// <summary>
        /// Reads offsets 0, 2, 3, 4, 5 from a die's base, reloading the saved chip for each read.
        /// The second die's values show the order: status register, then configuration registers 1
        /// to 4.
        /// </summary>
        private static byte[] DieRegisters(Chip chip, uint offset) => new uint[] { 0, 2, 3, 4, 5 }.Select(a => chip.Load().ReadReg(offset + a)).ToArray();

        [Fact]
        public void ProgramJobSetsEachDiesRegistersAndVerifyJobChecksThem()
        {
            using var chip = new Chip();
            string data = chip.Data("flash.bin", 3000);
            Assert.Equal(0, chip.Run(Job(0, data, "--bce", "3")));
            Assert.Contains("2 run AlgoS70FsClearAndPreRegisterSetup ok", chip.Output);
            Assert.Equal(new byte[] { 0x00, 0x00, 0x08, 0x00, 0x10 }, DieRegisters(chip, 0));
            Assert.Equal(new byte[] { 0x04, 0x02, 0x88, 0x08, 0x11 }, DieRegisters(chip, 0x4000000));
            Assert.Equal(File.ReadAllBytes(data), chip.Load().ReadArray(0, 3000));

            Assert.Equal(0, chip.Run(Job(1, data)));
            // Offset 2 of the second die holds the 0x02 set for Die2NonVolatileConfReg1. Clearing
            // it makes verify fail on register 1.
            chip.Change(c => c.WriteReg(0x4000002, 0x00));
            Assert.Equal(1, chip.Run(Job(1, data)));
            Assert.Contains("run AlgoS70FsPostRegisterSetup FAILED: NonVolatile Config Register 1", chip.Output);
        }

        [Fact]
        public void TopHybridLayoutOnOneDieErasesItsSectorsAtTheTop()
        {
            using var chip = new Chip();
            Assert.Equal(0, chip.Run("AlgoS70Fs01Gs", "ProgramVerify", "--job", "0", "--bce", "1", "--set", "NonVolatileConfReg1=0x04"));
            // 8 x 0x1000 = 0x8000, so the sectors at 0x03FF8000 end at 0x04000000, where the
            // second die starts.
            Assert.Contains("8 x 4k Sectors at 0x03FF8000", chip.Output);
            Assert.Contains("8 x 4k Sectors at 0x04000000", chip.Output);
            Assert.DoesNotContain("8 x 4k Sectors at 0x07FF8000", chip.Output);
        }

        [Fact]
        public void CustomCommandFlowReadsRegistersAndNeedsARegion()
        {
            using var chip = new Chip();
            Assert.Equal(0, chip.Run("AlgoS70Fs01Gs", "CustomCommand", "--regions", "0"));
            // Only the steps ending in " ok" are compared.
            Assert.Equal(new[] { "1 run AlgoS70FsIdCheck ok", "3 run AlgoS70FsPostRegisterSetup ok" }, chip.Output.Split('\n').Select(l => l.Trim()).Where(l => l.EndsWith(" ok")));

            Assert.Equal(1, chip.Run("AlgoS70Fs01Gs", "CustomCommand"));
            Assert.Contains("ConstructOperationQueue has been called without a region enabled.", chip.Output);
        }

        [Fact]
        public void ValuesOutsideMasksAreReportedForBothDies()
        {
            using var chip = new Chip();
            Assert.Equal(1, chip.Run("AlgoS70Fs01Gs", "ProgramVerify", "--job", "0", "--set", "NonVolatileConfReg3=0x02", "--set", "Die2NonVolatileConfReg4=0x04"));
            // 0x02 & 0x39 = 0 and 0x04 & 0xF3 = 0, so neither set bit is usable. Errors in the
            // 100s name the first die and the 200s the second.
            Assert.Contains("VALIDATION ERROR 100: Invalid value in Non Volatile Configuration Register 3 - Value:0x02 - Usable bit Mask:0x39", chip.Output);
            Assert.Contains("VALIDATION ERROR 200: Invalid value in Non Volatile Configuration Register 4 - Value:0x04 - Usable bit Mask:0xF3", chip.Output);
        }
    }
}
