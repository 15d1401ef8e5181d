namespace NorleTia.Tests
{
    using Xunit;

    public class CalculateDistanceTests
    {
        [Fact]
        public void HaversineInMetres()
        {
            NorleTiaInterface locator = new NorleTia();
            Assert.Equal(111125.11, locator.CalculateDistance(50.0, 4.0, 51.0, 4.0));
            Assert.Equal(0.0, locator.CalculateDistance(50.85, 4.35, 50.85, 4.35));
            // A degree of longitude shrinks with the cosine of the latitude: at 60 degrees it is
            // about half a degree along a meridian.
            Assert.Equal(55562.03, locator.CalculateDistance(60.0, 4.0, 60.0, 5.0));
        }
    }
}
