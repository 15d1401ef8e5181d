// Stand-in for the Google Maps and Bing Maps web services that NorleTia calls. It answers
// proxied HTTP requests on 127.0.0.1 only: geocodes from gazetteer.txt beside it, and routes of
// 1.2 times the great-circle distance at a fixed speed per mode. It is no map service.
namespace Stubs
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using System.Text;
    using System.Threading;

    public class MapsServer
    {
        private const string BingNamespace = "http://schemas.microsoft.com/search/local/ws/rest/v1";
        private static readonly Dictionary<string, double> SpeedsKmh = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase)
        {
            { "driving", 70.0 }, { "walking", 5.0 }, { "bicycling", 15.0 }, { "transit", 40.0 }
        };

        private readonly TcpListener listener;
        private readonly string[][] places;
        private readonly int googleQuota;
        private int googleRequests;

        public MapsServer(int _port, int _googleQuota)
        {
            this.listener = new TcpListener(IPAddress.Loopback, _port);
            this.googleQuota = _googleQuota;
            string gazetteer = Path.Combine(Path.GetDirectoryName(typeof(MapsServer).Assembly.Location), "gazetteer.txt");
            this.places = File.ReadAllLines(gazetteer).Where(l => l.Length > 0 && !l.StartsWith("#")).Select(l => l.Split(';')).ToArray();
        }

        public int Port
        {
            get
            {
                return ((IPEndPoint) this.listener.LocalEndpoint).Port;
            }
        }

        /// <summary>
        /// Arguments: the port, then optionally how many Google requests are answered before
        /// OVER_QUERY_LIMIT.
        /// </summary>
        public static void Main(string[] _args)
        {
            MapsServer server = new MapsServer(int.Parse(_args[0]), _args.Length > 1 ? int.Parse(_args[1]) : int.MaxValue);
            server.Start();
            Console.WriteLine("Listening on http://127.0.0.1:" + server.Port + "/");
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            this.listener.Start();
            Thread thread = new Thread(this.Serve);
            thread.IsBackground = true;
            thread.Start();
        }

        public void Stop()
        {
            this.listener.Stop();
        }

        private void Serve()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = this.listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    return; // stopped
                }
                using (client)
                {
                    this.Handle(client.GetStream());
                }
            }
        }

        private void Handle(NetworkStream _stream)
        {
            StreamReader reader = new StreamReader(_stream, Encoding.ASCII);
            string requestLine = reader.ReadLine();
            while (!string.IsNullOrEmpty(reader.ReadLine()))
            {
            }
            if (requestLine == null)
            {
                return;
            }
            int status = 200;
            string body;
            try
            {
                // Through a proxy the request line carries the whole URL.
                body = this.Answer(new Uri(new Uri("http://127.0.0.1/"), requestLine.Split(' ')[1]), ref status);
            }
            catch (Exception e) when (e is FormatException || e is KeyNotFoundException)
            {
                status = 400;
                body = "Bad request: " + e.Message;
            }
            byte[] content = Encoding.UTF8.GetBytes(body);
            string head = "HTTP/1.1 " + status + " " + (status == 200 ? "OK" : "Error") + "\r\nContent-Type: text/xml; charset=utf-8\r\nContent-Length: " + content.Length + "\r\nConnection: close\r\n\r\n";
            byte[] headBytes = Encoding.ASCII.GetBytes(head);
            _stream.Write(headBytes, 0, headBytes.Length);
            _stream.Write(content, 0, content.Length);
        }

        private string Answer(Uri _url, ref int _status)
        {
            string path = Uri.UnescapeDataString(_url.AbsolutePath);
            Dictionary<string, string> query = new Dictionary<string, string>();
            foreach (string pair in _url.Query.TrimStart('?').Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int equals = pair.IndexOf('=');
                query[pair.Substring(0, equals < 0 ? pair.Length : equals)] = equals < 0 ? "" : Uri.UnescapeDataString(pair.Substring(equals + 1));
            }
            bool geocode = path.Equals("/maps/api/geocode/xml", StringComparison.OrdinalIgnoreCase);
            if (geocode || path.Equals("/maps/api/distancematrix/xml", StringComparison.OrdinalIgnoreCase))
            {
                string root = geocode ? "GeocodeResponse" : "DistanceMatrixResponse";
                string status;
                string result = "";
                // One counter covers both Google paths for the whole life of the server and never
                // resets, and no key is checked. Google instead ties its quotas to the API key.
                if (Interlocked.Increment(ref this.googleRequests) > this.googleQuota)
                {
                    status = "OVER_QUERY_LIMIT";
                }
                else if (geocode)
                {
                    // Only the last three pipe-separated parts are looked at. Every street in a
                    // matching postcode or city therefore gets the same point, whereas Google
                    // geocodes the whole address. A request with no address parameter throws and
                    // gets a 400.
                    string[] place = this.Find(query["address"].Split('|'));
                    status = place == null ? "ZERO_RESULTS" : "OK";
                    result = place == null ? "" : "<result><geometry><location><lat>" + place[3] + "</lat><lng>" + place[4] + "</lng></location></geometry></result>";
                }
                else
                {
                    // Distance is 1.2 times the great-circle arc, not a road route as Google
                    // gives. Time is that distance at a fixed speed per mode; for example, 100 km
                    // straight gives 120000 m, and driving at 70 km/h (19.44 m/s) gives 6171
                    // seconds. A mode outside the four names throws and becomes a 400.
                    double metres = RoadMetres(query["origins"], query["destinations"]);
                    int seconds = TravelSeconds(metres, query.ContainsKey("mode") ? query["mode"] : "driving");
                    status = "OK";
                    result = "<row><element><status>OK</status><duration><value>" + seconds + "</value></duration><distance><value>" + Math.Round(metres) + "</value></distance></element></row>";
                }
                return "<" + root + "><status>" + status + "</status>" + result + "</" + root + ">";
            }
            bool locations = path.StartsWith("/REST/v1/Locations/", StringComparison.OrdinalIgnoreCase);
            if (locations || path.StartsWith("/REST/v1/Routes/", StringComparison.OrdinalIgnoreCase))
            {
                string key;
                // Any non-empty key is accepted, whereas Bing Maps answers 401 for a key it does
                // not know.
                if (!query.TryGetValue("key", out key) || key.Length == 0)
                {
                    _status = 401;
                    return "Access was denied: no key";
                }
                string resources = "";
                if (locations)
                {
                    string[] place = this.Find(path.Substring("/REST/v1/Locations/".Length).Split(','));
                    resources = place == null ? "" : "<Location><Point><Latitude>" + place[3] + "</Latitude><Longitude>" + place[4] + "</Longitude></Point></Location>";
                }
                else
                {
                    double metres = RoadMetres(query["wp.0"], query["wp.1"]);
                    int seconds = TravelSeconds(metres, query.ContainsKey("travelMode") ? query["travelMode"] : "driving");
                    resources = "<Route><TravelDistance>" + (metres / 1000.0).ToString("0.000", CultureInfo.InvariantCulture) + "</TravelDistance><TravelDuration>" + seconds + "</TravelDuration></Route>";
                }
                return "<Response xmlns=\"" + BingNamespace + "\"><StatusCode>200</StatusCode><ResourceSets><ResourceSet><EstimatedTotal>" + (resources.Length > 0 ? 1 : 0) + "</EstimatedTotal><Resources>" + resources + "</Resources></ResourceSet></ResourceSets></Response>";
            }
            _status = 404;
            return "Not found";
        }

        /// <summary>
        /// The address parts end with postcode, city and country; a place matches when its country
        /// does and its postcode or city does.
        /// </summary>
        private string[] Find(string[] _parts)
        {
            if (_parts.Length < 3)
            {
                return null;
            }
            string postCode = _parts[_parts.Length - 3].Trim();
            string city = _parts[_parts.Length - 2].Trim();
            string country = _parts[_parts.Length - 1].Trim();
            return this.places.FirstOrDefault(p => p[0].Equals(country, StringComparison.OrdinalIgnoreCase) && (p[1].Equals(postCode, StringComparison.OrdinalIgnoreCase) || p[2].Equals(city, StringComparison.OrdinalIgnoreCase)));
        }

        private static double RoadMetres(string _from, string _to)
        {
            double[] from = Point(_from);
            double[] to = Point(_to);
            double cosine = (Math.Sin(from[0]) * Math.Sin(to[0])) + (Math.Cos(from[0]) * Math.Cos(to[0]) * Math.Cos(to[1] - from[1]));
            return 6371000.0 * Math.Acos(Math.Max(-1.0, Math.Min(1.0, cosine))) * 1.2;
        }

        /// <summary>
        /// "LAT,LNG" in invariant numbers, as radians.
        /// </summary>
        private static double[] Point(string _value)
        {
            string[] parts = _value.Split(',');
            if (parts.Length != 2)
            {
                throw new FormatException("not a LAT,LNG pair: " + _value);
            }
            return parts.Select(p => double.Parse(p, NumberStyles.Float, CultureInfo.InvariantCulture) * Math.PI / 180.0).ToArray();
        }

        private static int TravelSeconds(double _metres, string _mode)
        {
            return (int) Math.Round(_metres / (SpeedsKmh[_mode] / 3.6));
        }
    }
}
