using System.IO;
using System.Linq;
using Xunit;

namespace Tests
{
    public class AlgoS28HxTests
    {
        /// <summary>
        /// Each group of values is preceded by its "- Enable=true" setting.
        /// </summary>
        private static readonly string[] PostSteps =
        {
            "--set", "Endurance Flex Architecture Registers - Enable=true", "--set", "EnduranceFlexArchitectReg0Lower=0x02", "--set", "EnduranceFlexArchitectReg1Lower=0xF0",
            "--set", "StatusReg=0x04", "--set", "NonVolatileConfReg2=0x88", "--set", "NonVolatileConfReg4=0xA8",
            "--set", "PPB Access Register - Enable=true", "--set", "PpbRegion=3-5,9",
            "--set", "AutoBoot Register - Enable=true", "--set", "AutoBootRegister=0x12345600",
            "--set", "Password Register - Enable=true", "--set", "Password=0x11,0x22,0x33,0x44,0x55,0x66,0x77,0x88",
            "--set", "Advanced Sector Protection - Enable=true", "--set", "PerEnabled=true",
            "--set", "Secure Silicon Region Locking Bits - Enable=true", "--set", "RegionLockBits0X11=0xFE",
        };

        /// <summary>
        /// chip.Data is called again later with the same arguments to obtain the expected file
        /// contents.
        /// </summary>
        private static string[] Job(int job, Chip chip, params string[] more) =>
            new[] { "AlgoS28Hx", "PreOperationQueuePhase", "--job", job.ToString(), "--regions", "0,1", "--data", "0=" + chip.Data("flash.bin", 9000), "--data", "1=" + chip.Data("ssr.bin", 1024, 2) }
                .Concat(PostSteps).Concat(more).ToArray();

        [Fact]
        public void ProgramJobRunsEveryStepAndLeavesEachValueOnTheChip()
        {
            using var chip = new Chip();
            Assert.Equal(0, chip.Run(Job(0, chip, "--bce", "3")));

            string[] ran = { "AlgoS28HxIdCheck", "AlgoS28HxPasswordUnlock", "AlgoS28HxCheckOtpBits", "AlgoS25HxCheckRegionLockBitsSsr", "AlgoS28HxCheckAdvancedSectorProtectionRegister",
                "AlgoS28HxErasePpb", "AlgoS28HxCheckDybProtection", "AlgoS28HxClearStatusRegister", "AlgoS28HxConfigurationRegisterSetup", "AlgoS28HxClearAutoBoot", "AlgoS25HxErase",
                "AlgoS28HxEnduranceFlexArchitectureRegister", "AlgoS28HxStatusRegister", "AlgoS28HxConfigurationRegisterOtpBit", "AlgoS28HxPpbBits", "AlgoS28HxAutoBootRegister",
                "AlgoS28HxPasswordRegister", "AlgoS28HxAdvancedSectorProtectionRegister", "AlgoS25HxRegionLockBitsSsr" };
            Assert.All(ran, name => Assert.Contains($"run {name} ok", chip.Output));
            // With bce 3, regions 0 and 1 are blank-checked twice.
            Assert.Equal(2, chip.Output.Split('\n').Count(l => l.Contains("blank-check region 0,1 ok")));
            Assert.Contains("\"UniqueId\":{\"Data\":\"5A173C8102E4964D\"}", chip.Output);

            var loaded = chip.Load();
            Assert.Equal(File.ReadAllBytes(chip.Data("flash.bin", 9000)), loaded.ReadArray(0, 9000));
            // Comparison starts at byte 32 and takes 0x3E0 bytes. 32 + 0x3E0 = 0x400, which is the
            // rest of a 1024-byte region.
            Assert.Equal(File.ReadAllBytes(chip.Data("ssr.bin", 1024, 2)).Skip(32).Take(0x3E0), loaded.State.Ssr.Skip(32));
            Assert.Equal(new byte[] { 0x04, 0x40, 0x88, 0x00, 0xA8, 0x40 }, new uint[] { 0, 2, 3, 4, 5, 6 }.Select(loaded.ReadReg));
            Assert.Equal(new byte[] { 0x02, 0xF0, 0x07 }, new uint[] { 0x50, 0x52, 0x53 }.Select(loaded.ReadReg));
            // AutoBootRegister 0x12345600 is stored low byte first: 0x00, 0x56, 0x34, 0x12 at 0x42
            // to 0x45.
            Assert.Equal(new byte[] { 0x00, 0x56, 0x34, 0x12 }, new uint[] { 0x42, 0x43, 0x44, 0x45 }.Select(loaded.ReadReg));
            // The password bytes land at 0x20 to 0x27 in the order given.
            Assert.Equal(new byte[] { 0x11, 0x22, 0x33, 0x44, 0x55, 0x66, 0x77, 0x88 }, Enumerable.Range(0x20, 8).Select(a => loaded.ReadReg((uint)a)));
            Assert.Equal(0xFD, loaded.ReadReg(0x30));
            // PpbRegion "3-5,9" includes both ends of the range. Here index n appears as key n *
            // 0x1000 with value 0.
            Assert.Equal(new uint[] { 0x3000, 0x4000, 0x5000, 0x9000 }, loaded.State.Ppb.Where(p => p.Value == 0).Select(p => p.Key).OrderBy(a => a));
            // The setting named 0X11 lands on SSR byte 0x11.
            Assert.Equal(0xFE, loaded.State.Ssr[0x11]);
        }

        [Fact]
        public void VerifyJobComparesEveryEnabledPostRegister()
        {
            using var chip = new Chip();
            Assert.Equal(0, chip.Run(Job(0, chip, "--bce", "1")));
            Assert.Equal(0, chip.Run(Job(1, chip)));
            string[] post = { "AlgoS28HxEnduranceFlexArchitectureRegister", "AlgoS28HxStatusRegister", "AlgoS28HxConfigurationRegisterOtpBit", "AlgoS28HxPpbBits",
                "AlgoS28HxAutoBootRegister", "AlgoS28HxPasswordRegister", "AlgoS28HxAdvancedSectorProtectionRegister", "AlgoS25HxRegionLockBitsSsr" };
            Assert.All(post, name => Assert.Contains($"run {name} ok", chip.Output));

            // 0x44 holds bits 23-16 of the auto boot value, which is 0x34 in 0x12345600.
            chip.Change(c => c.WriteReg(0x44, 0x35));
            Assert.Equal(1, chip.Run(Job(1, chip)));
            Assert.Contains("run AlgoS28HxAutoBootRegister FAILED: Auto Boot Register (23-16) - Expected:0x34 - Actual:0x35", chip.Output);

            // Region 1 is already programmed, so its blank check must fail.
            Assert.Equal(1, chip.Run("AlgoS28Hx", "PreOperationQueuePhase", "--job", "1", "--bce", "2", "--regions", "1"));
            Assert.Contains("blank-check region 1 FAILED: OTP Memory - Check Log for more info.", chip.Output);
        }

        [Fact]
        public void EraseChoiceErasesAProgrammedChipWithoutABlankCheckFirst()
        {
            using var chip = new Chip();
            string[] job = { "AlgoS28Hx", "PreOperationQueuePhase", "--job", "0", "--regions", "0", "--data", "0=" + chip.Data("flash.bin", 4096), "--bce", "1" };
            Assert.Equal(0, chip.Run(job));
            // Replaces the --bce value. The second run erases the already programmed chip at step
            // 11.
            job[^1] = "4";
            Assert.Equal(0, chip.Run(job));
            Assert.Contains("11 run AlgoS25HxErase ok", chip.Output);
        }

        [Fact]
        public void ValidateOnlyFlowReadsAndLogsTheChipsValues()
        {
            using var chip = new Chip();
            Assert.Equal(0, chip.Run(Job(0, chip, "--bce", "1")));
            Assert.Equal(0, chip.Run("AlgoS28Hx", "ValidateOnly", "--regions", "0"));
            Assert.Contains("Read - Nonvolatile Configuration Register 4: at address: 0x00000005 value 0xA8", chip.Output);
            Assert.Contains("Read - Endurance Flex Architecture Register 1 (7-0): F0", chip.Output);
            Assert.Contains("PPB Bits 3 - 5 == 00 - Protected", chip.Output);
            Assert.Contains("Read - Auto Boot Register (15-8): 56", chip.Output);
            Assert.Contains("Read - Advanced Protection Register: FD", chip.Output);
            Assert.Contains("Secure Silicon Region Locking Bits (0x10-0x13): FF FE FF FF", chip.Output);

            Assert.Equal(1, chip.Run("AlgoS28Hx", "ValidateOnly"));
            Assert.Contains("ConstructOperationQueue has been called without a region enabled.", chip.Output);
        }

        [Theory]
        [InlineData("StatusReg=0x01", "Invalid value in Status Register - Value:0x01 - Usable bit Mask:0x1C")]
        [InlineData("NonVolatileConfReg5=0x42", "OPI DDR can not be enabled on its own.")]
        [InlineData("NonVolatileConfReg5=0x01", "Reserved Bit 6 must be 1.")]
        [InlineData("RdpEnabled=true", "Unable to Enable 'Read Password Based Protection Selection' Bit Alone.")]
        [InlineData("PpbRegion=5-3", "Lower PPB region index cannot be higher than upper PPB region index")]
        [InlineData("EnduranceFlexArchitectReg1Upper=0x08", "Error for Endurance Flex Architecture Register 1 (10-8)")]
        public void ValidationRejectsTheSettingAndNothingRuns(string setting, string message)
        {
            using var chip = new Chip();
            // PPB access is enabled for every case. Each bad setting must stop the run before the
            // ID check.
            Assert.Equal(1, chip.Run("AlgoS28Hx", "PreOperationQueuePhase", "--job", "0", "--set", "PPB Access Register - Enable=true", "--set", setting));
            Assert.Contains(message, chip.Output);
            Assert.DoesNotContain("AlgoS28HxIdCheck", chip.Output);
        }

        [Theory]
        [InlineData("0x41", "Octal SDR --> SPI")]
        [InlineData("0x43", "Octal DDR --> SPI")]
        public void OctalSettingIsLeftThroughTheDriversOwnSequence(string cfr5, string sequence)
        {
            using var chip = new Chip();
            Assert.Equal(0, chip.Run("AlgoS28Hx", "PreOperationQueuePhase", "--job", "0", "--set", "NonVolatileConfReg5=" + cfr5));
            Assert.Contains(sequence, chip.Output);
            // Register 0x06 keeps the octal value, while 0x800006 reads 0x40.
            Assert.Equal(System.Convert.ToByte(cfr5, 16), chip.Load().ReadReg(0x06));
            Assert.Equal(0x40, chip.Load().ReadReg(0x800006));

            // At the next power-up the chip starts in octal mode; the ID check brings it back.
            Assert.Equal(0, chip.Run("AlgoS28Hx", "PreOperationQueuePhase", "--job", "1", "--set", "NonVolatileConfReg5=" + cfr5));
            Assert.Contains(sequence, chip.Output);
        }

        [Theory]
        [InlineData("0x01,0x02,0x03,0x04,0x05,0x06,0x07,0x08", 0)]
        [InlineData("0x01,0x02,0x03,0x04,0x05,0x06,0x07,0x09", 1)]
        public void PasswordUnlockComparesWithThePasswordOnTheChip(string password, int exitCode)
        {
            using var chip = new Chip();
            chip.Create("AlgoS28Hx", c =>
            {
                // The chip starts with password bytes 1 to 8 at 0x20 to 0x27. The first case
                // matches them, and the second differs only in the last byte.
                c.WriteReg(0x30, 0xFB);
                for (uint i = 0; i < 8; i++) c.WriteReg(0x20 + i, (byte)(i + 1));
            });
            Assert.Equal(exitCode, chip.Run("AlgoS28Hx", "PreOperationQueuePhase", "--job", "0", "--set", "Password=" + password, "--set", "PwdEnabled=true"));
            Assert.Contains(exitCode == 0 ? "2 run AlgoS28HxPasswordUnlock ok" : "2 run AlgoS28HxPasswordUnlock FAILED: Unlock Password Fail", chip.Output);
        }

        [Fact]
        public void WrongChipFailsIdCheck()
        {
            using var chip = new Chip();
            // A chip ID other than the expected one fails at step 1.
            Assert.Equal(1, chip.Run("AlgoS28Hx", "PreOperationQueuePhase", "--job", "0", "--chip-id", "010203040506"));
            Assert.Contains("1 run AlgoS28HxIdCheck FAILED: Device ID Error", chip.Output);
        }
    }
}
