using Xunit;

namespace SyvoMex.Tests
{
    public class BuildTests
    {
        [Fact]
        public void SxModelNamesMatchTheirCodes()
        {
            Assert.Equal(ZenraRio.sxModels.H5 | ZenraRio.sxModels.ColourBit, ZenraRio.sxModels.H5C);
        }
    }
}
