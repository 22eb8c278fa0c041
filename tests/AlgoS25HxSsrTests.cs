using System.IO;
using System.Linq;
using Xunit;

namespace Tests
{
    /// <summary>Region 1 of AlgoS25Hx: the Secure Silicon Region.</summary>
    public class AlgoS25HxSsrTests
    {
        [Fact]
        public void ProgramVerifyAndReadBackTheSsr()
        {
            using var chip = new Chip();
            string flash = chip.Data("flash.bin", 2048), ssr = chip.Data("ssr.bin", 1024, 2), back = Path.Combine(Path.GetDirectoryName(flash), "back.bin");
            Assert.Equal(0, chip.Run("AlgoS25Hx", "ApplyFromPreToPost", "--job", "0", "--regions", "0,1", "--data", "0=" + flash, "--data", "1=" + ssr));
            Assert.Contains("verify region 1 ok", chip.Output);
            byte[] onChip = chip.Load().State.Ssr;
            // The first 32 bytes of the region are left out of the comparison.
            Assert.Equal(File.ReadAllBytes(ssr).Skip(32), onChip.Skip(32));
            Assert.Equal(File.ReadAllBytes(flash), chip.Load().ReadArray(0, 2048));

            Assert.Equal(0, chip.Run("AlgoS25Hx", "ApplyFromPreToPost", "--job", "1", "--regions", "1", "--data", "1=" + ssr, "--read", "1=" + back));
            // The file written by --read must equal the region as it sits on the chip.
            Assert.Equal(onChip, File.ReadAllBytes(back));

            // Byte 700 lies past the 32 skipped bytes, so a single flipped bit there must fail
            // verify.
            chip.Change(c => c.State.Ssr[700] ^= 0x10);
            Assert.Equal(1, chip.Run("AlgoS25Hx", "ApplyFromPreToPost", "--job", "1", "--regions", "1", "--data", "1=" + ssr));
            Assert.Contains("verify region 1 FAILED: OTP Memory - Check Log for more info.", chip.Output);
        }
    }
}
