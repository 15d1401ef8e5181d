namespace NorleTia.Tests
{
    using System;
    using System.Net;
    using Stubs;
    using Xunit;

    /// <summary>
    /// Starts the map services stand-in on a free loopback port and points the library's HTTP
    /// proxy at it, for every test of the "Maps" collection.
    /// </summary>
    public class MapsServerFixture : IDisposable
    {
        private readonly MapsServer server;

        public MapsServerFixture()
        {
            this.server = new MapsServer(0, int.MaxValue);
            this.server.Start();
            this.UseProxy();
        }

        public void UseProxy()
        {
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + this.server.Port);
        }

        public void Dispose()
        {
            this.server.Stop();
        }
    }

    [CollectionDefinition("Maps")]
    public class MapsCollection : ICollectionFixture<MapsServerFixture>
    {
    }
}
