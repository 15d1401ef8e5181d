/*
 * Runs the same Google geocode and Bing route once under the invariant culture and once under
 * nl-BE, whose decimal separator is a comma. It requires identical codes, coordinates, time and
 * distance, with both calls succeeding. The culture is restored in finally because it is set on
 * the running thread.
 */
namespace NorleTia.Tests
{
    using System.Globalization;
    using System.Threading;
    using Xunit;

    [Collection("Maps")]
    public class CultureTests
    {
        [Fact]
        public void CommaCultureGivesTheInvariantResults()
        {
            CultureInfo before = Thread.CurrentThread.CurrentCulture;
            try
            {
                Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
                var invariant = this.GeocodeOnGoogleAndRouteOnBing();
                Thread.CurrentThread.CurrentCulture = new CultureInfo("nl-BE");
                var comma = this.GeocodeOnGoogleAndRouteOnBing();
                Assert.Equal(invariant, comma);
                Assert.Equal(0, invariant.Item1);
                Assert.Equal(0, invariant.Item4);
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = before;
            }
        }

        private (int, double, double, int, int, double) GeocodeOnGoogleAndRouteOnBing()
        {
            NorleTiaInterface locator = new NorleTia();
            double lat = 0.0;
            double lng = 0.0;
            string errorMsg = null;
            int geoCode = locator.AddressToGeoPosition("", "", "9000", "Ghent", "Belgium", ref lat, ref lng, false, ref errorMsg, 1, "");
            int time = 0;
            double distance = 0.0;
            // Engine 0 is given a key, since the stub refuses Bing requests without one.
            int routeCode = locator.FindDistanceAndTimeFromGeoPos(50.8466, 4.3528, 51.0543, 3.7174, 0, 0, ref time, ref distance, false, ref errorMsg, 0, "key");
            return (geoCode, lat, lng, routeCode, time, distance);
        }
    }
}
