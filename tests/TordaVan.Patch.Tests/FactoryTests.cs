/*
 * Pins the text Factory.FormatSize produces: units step by 1024, there are at most two decimals,
 * and TB is the largest unit.
 */
using TordaVan.Patch.IO;

namespace TordaVan.Patch.Tests
{
    public class FactoryTests
    {
        /// <summary>
        /// 1234567 / 1048576 ≈ 1.177 rounds to 1.18 MB; 1024 bytes is 8192 bits, so 8 Kb/s; 1L
        /// &lt;&lt; 50 stays at 1024 TB.
        /// </summary>
        [Theory]
        [InlineData(0L, false, false, "0 B")]
        [InlineData(1023L, false, false, "1023 B")]
        [InlineData(1536L, false, false, "1.5 KB")]
        [InlineData(1234567L, false, false, "1.18 MB")]
        [InlineData(1024L, true, true, "8 Kb/s")]
        [InlineData(1L << 50, false, false, "1024 TB")]
        public void FormatSizeStepsThroughTheUnits(long size, bool bits, bool rate, string expected)
        {
            Assert.Equal(expected, Factory.FormatSize(size, bits, rate));
        }
    }
}
