namespace NorleTia.Tests
{
    using Xunit;

    public class AddressToGeoPositionTests
    {
        [Fact]
        public void UnknownEngineReturns4()
        {
            NorleTiaInterface locator = new NorleTia();
            double lat = 1.0;
            double lng = 2.0;
            string errorMsg = null;
            int code = locator.AddressToGeoPosition("Rue de la Loi 16", "", "1000", "Brussels", "Belgium", ref lat, ref lng, false, ref errorMsg, 7, "");
            Assert.Equal(4, code);
            Assert.Equal("Incorrect maps engine", errorMsg);
        }
    }
}
