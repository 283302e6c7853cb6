using Xunit;

namespace JalmeVan.Tests
{
    [Collection("Nvdb")]
    public class ReadTests
    {
        [Fact]
        public void GetVersjon_gives_the_catalogue_version()
        {
            Assert.Equal("2.41", NVDB_Integration.GetVersjon());
        }
    }
}
