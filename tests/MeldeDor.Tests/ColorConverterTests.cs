using MeldeDor.Models;
using Xunit;

namespace MeldeDor.Tests
{
    public class ColorConverterTests
    {
        [Theory]
        [InlineData(0f, 255, 0, 0)]
        [InlineData(120f, 0, 255, 0)]
        [InlineData(240f, 0, 0, 255)]
        public void pureHuesGiveTheirColourAndBack(float hue, byte red, byte green, byte blue)
        {
            var rgb = new RGB();
            ColorConverter.HSL2RGB(new HSL(hue, 1f, 0.5f), rgb);
            Assert.Equal(new RGB(red, green, blue), rgb);

            ColorConverter.RGB2HSL(red, green, blue, out float h, out float s, out float l);
            Assert.Equal(hue, h, 3);
        }

        [Fact]
        public void noSaturationGivesGreyFromTheLuminance()
        {
            var rgb = new RGB();
            ColorConverter.HSL2RGB(new HSL(200f, 0f, 0.5f), rgb);
            Assert.Equal(new RGB(128, 128, 128), rgb);
        }
    }
}
