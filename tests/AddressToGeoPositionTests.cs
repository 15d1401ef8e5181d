/*
 * Checks AddressToGeoPosition for both engines through the proxy that the shared Maps fixture
 * sets; engine 1 is the one that reports Google's query limit. It covers a found address, an
 * unknown one, an exhausted Google quota and an engine number outside 0 and 1, checking the return
 * code, the coordinates and the message.
 */
namespace NorleTia.Tests
{
    using System.Net;
    using Stubs;
    using Xunit;

    [Collection("Maps")]
    public class AddressToGeoPositionTests
    {
        private readonly MapsServerFixture maps;
        private readonly NorleTiaInterface locator = new NorleTia();

        public AddressToGeoPositionTests(MapsServerFixture _maps)
        {
            this.maps = _maps;
        }

        /// <summary>
        /// The addresses with '#' and '&amp;' pass only if the client escapes them. Unescaped,
        /// those characters would cut the URL short or split a query parameter, and the stub would
        /// then find no place or answer 400.
        /// </summary>
        [Theory]
        [InlineData(0, "Rue de la Loi 16")]
        [InlineData(1, "Rue de la Loi 16")]
        [InlineData(0, "Rue de la Loi 16 #3")]
        [InlineData(1, "Rue Haute 1 & 3")]
        public void FindsAGazetteerAddress(int _engine, string _address1)
        {
            // The coordinates are seeded non-zero and the message null, so the asserts show that
            // the call writes all three.
            double lat = 1.0;
            double lng = 2.0;
            string errorMsg = null;
            int code = this.locator.AddressToGeoPosition(_address1, "", "1000", "Brussels", "Belgium", ref lat, ref lng, false, ref errorMsg, _engine, "key");
            Assert.Equal(0, code);
            Assert.Equal(50.8466, lat);
            Assert.Equal(4.3528, lng);
            Assert.Equal("", errorMsg);
        }

        [Theory]
        [InlineData(0)]
        [InlineData(1)]
        public void UnknownAddressReturns2AndZeroes(int _engine)
        {
            double lat = 1.0;
            double lng = 2.0;
            string errorMsg = null;
            int code = this.locator.AddressToGeoPosition("Nowhere 1", "", "99999", "Nowhere", "Belgium", ref lat, ref lng, false, ref errorMsg, _engine, "key");
            Assert.Equal(2, code);
            Assert.Equal(0.0, lat);
            Assert.Equal(0.0, lng);
            Assert.Equal("Incorrect connection to Geo Locator or incorrect address", errorMsg);
        }

        [Fact]
        public void GoogleOverQueryLimitReturns3()
        {
            // Port 0 takes a free port, and a quota of 0 puts the first Google request over the
            // limit. The proxy is process-wide, so finally points it back at the fixture's server
            // for the rest of the collection.
            MapsServer spent = new MapsServer(0, 0);
            spent.Start();
            try
            {
                WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + spent.Port);
                double lat = 0.0;
                double lng = 0.0;
                string errorMsg = null;
                int code = this.locator.AddressToGeoPosition("", "", "1000", "Brussels", "Belgium", ref lat, ref lng, false, ref errorMsg, 1, "");
                Assert.Equal(3, code);
                Assert.Equal("Google Maps: Over Query Limit", errorMsg);
            }
            finally
            {
                spent.Stop();
                this.maps.UseProxy();
            }
        }

        [Fact]
        public void UnknownEngineReturns4()
        {
            double lat = 1.0;
            double lng = 2.0;
            string errorMsg = null;
            int code = this.locator.AddressToGeoPosition("Rue de la Loi 16", "", "1000", "Brussels", "Belgium", ref lat, ref lng, false, ref errorMsg, 7, "");
            Assert.Equal(4, code);
            Assert.Equal("Incorrect maps engine", errorMsg);
        }
    }
}
