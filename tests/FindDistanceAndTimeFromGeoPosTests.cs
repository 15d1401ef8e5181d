/*
 * Checks FindDistanceAndTimeFromGeoPos between the same two points on both engines. It also checks
 * that a failed request still yields the straight-line distance from CalculateDistance.
 */
namespace NorleTia.Tests
{
    using Xunit;

    [Collection("Maps")]
    public class FindDistanceAndTimeFromGeoPosTests
    {
        private readonly NorleTiaInterface locator = new NorleTia();

        [Theory]
        [InlineData(0)]
        [InlineData(1)]
        public void RouteInMetresAndSeconds(int _engine)
        {
            double straight = this.locator.CalculateDistance(50.8466, 4.3528, 51.2194, 4.4025);
            int drivingTime = 0;
            double drivingDistance = 0.0;
            int walkingTime = 0;
            double walkingDistance = 0.0;
            string errorMsg = null;
            // On success errorMsg must come back as an empty string, not left null.
            Assert.Equal(0, this.locator.FindDistanceAndTimeFromGeoPos(50.8466, 4.3528, 51.2194, 4.4025, 0, 0, ref drivingTime, ref drivingDistance, false, ref errorMsg, _engine, "key"));
            Assert.Equal("", errorMsg);
            Assert.Equal(0, this.locator.FindDistanceAndTimeFromGeoPos(50.8466, 4.3528, 51.2194, 4.4025, 1, 0, ref walkingTime, ref walkingDistance, false, ref errorMsg, _engine, "key"));
            Assert.True(drivingTime > 0);
            // Mode 1 must take longer than mode 0 over the same two points.
            Assert.True(walkingTime > drivingTime);
            // The stand-in's road is 1.2 times the great circle.
            Assert.InRange(drivingDistance, 1.19 * straight, 1.21 * straight);
        }

        [Fact]
        public void FailureGivesTheStraightLineDistance()
        {
            int time = 5;
            double distance = 0.0;
            string errorMsg = null;
            // An empty key on engine 0 makes the stub answer 401. The call then returns 2, clears
            // the seeded time of 5 and falls back to the great-circle distance.
            int code = this.locator.FindDistanceAndTimeFromGeoPos(50.8466, 4.3528, 51.2194, 4.4025, 0, 0, ref time, ref distance, false, ref errorMsg, 0, "");
            Assert.Equal(2, code);
            Assert.Equal(0, time);
            Assert.Equal(this.locator.CalculateDistance(50.8466, 4.3528, 51.2194, 4.4025), distance);
            Assert.Equal("Incorrect connection to Geo Locator", errorMsg);
        }
    }
}
