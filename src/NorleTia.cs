/*
 * Turns a postal address into latitude and longitude, and a pair of coordinates into a route time
 * and distance, using Bing Maps when the engine is 0 or Google Maps when it is 1, and also
 * computes a straight-line distance offline. Each public call first asks wininet whether the
 * machine is online, then hands off to a per-engine method. That method builds a request URL,
 * loads the XML reply synchronously and reads values from the first matching elements, then
 * optionally opens the position or route in a browser. Every outcome is reported as an integer
 * code plus a message through a ref string. No state is kept between calls.
 */
namespace NorleTia
{
    using System;
    using System.Diagnostics;
    using System.Globalization;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;
    using System.Xml;

    /// <summary>
    /// COM-visible class with no class interface, so late-bound clients reach only the members of
    /// NorleTiaInterface by ProgId.
    /// </summary>
    [Guid("41D00607-4508-450B-A1A4-863AEE747420"), ClassInterface(ClassInterfaceType.None), ProgId("BelvonixAddressLocator"), ComVisible(true)]
    public class NorleTia : NorleTiaInterface
    {
        /// <summary>
        /// Returns 0 on success, 1 when offline, 2 when the request or parsing fails, 3 when Google
        /// reports its query limit, and 4 for an engine other than 0 or 1.
        /// </summary>
        public int AddressToGeoPosition(string _address1, string _address2, string _postCode, string _city, string _country, ref double _lat, ref double _long, bool _show, ref string _errorMsg, int _engine, string _bingMapsKey)
        {
            // The check runs before the outputs are reset, so on code 1 _lat and _long keep
            // whatever the caller passed in.
            if (!this.CheckInternetConnection())
            {
                _errorMsg = "No internet connection";
                return 1;
            }
            // The reset makes code 4 return 0.0 for both values; a failure after latitude is
            // parsed returns 2 with _lat already set.
            _lat = 0.0;
            _long = 0.0;
            // Engine 0 is Bing and needs _bingMapsKey; engine 1 is Google and ignores the key.
            if (_engine == 0)
            {
                return this.AddressToGeoPositionBingMaps(_address1, _address2, _postCode, _city, _country, ref _lat, ref _long, _show, ref _errorMsg, _bingMapsKey);
            }
            if (_engine == 1)
            {
                return this.AddressToGeoPositionGoogleMaps(_address1, _address2, _postCode, _city, _country, ref _lat, ref _long, _show, ref _errorMsg);
            }
            _errorMsg = "Incorrect maps engine";
            return 4;
        }

        private int AddressToGeoPositionGoogleMaps(string _address1, string _address2, string _postCode, string _city, string _country, ref double _lat, ref double _long, bool _show, ref string _errorMsg)
        {
            try
            {
                string uriString = this.BuildGeoPosURLGoogleMaps(_address1, _address2, _postCode, _city, _country);
                // Given a URL, XmlTextReader fetches the reply itself, so Load blocks until the
                // whole response has arrived.
                XmlTextReader reader = new XmlTextReader(uriString);
                // With DTD processing set to ignore, a DOCTYPE in the reply is skipped rather than
                // processed.
                reader.DtdProcessing = DtdProcessing.Ignore;
                XmlDocument document = new XmlDocument();
                try
                {
                    document.Load(reader);
                }
                finally
                {
                    // The finally releases the response stream even when Load throws; that
                    // exception still reaches the outer catch and becomes code 2.
                    reader.Close();
                }
                XmlElement documentElement = document.DocumentElement;
                XmlNodeList statusNodes = documentElement.GetElementsByTagName("status");
                // Only OVER_QUERY_LIMIT maps to code 3. With any other status that carries no
                // location, SelectSingleNode returns null and reading InnerXml throws, which ends
                // in code 2.
                if (statusNodes.Count > 0 && statusNodes[0].InnerText == "OVER_QUERY_LIMIT")
                {
                    _errorMsg = "Google Maps: Over Query Limit";
                    return 3;
                }
                // The path starts at the document root, so the first result element supplies both
                // coordinates when the reply lists several.
                XmlNode node = documentElement.SelectSingleNode("/GeocodeResponse/result/geometry/location/lat");
                // The invariant culture parses "51.5" with a period even on machines whose locale
                // uses a decimal comma.
                _lat = Convert.ToDouble(node.InnerXml, CultureInfo.InvariantCulture);
                node = documentElement.SelectSingleNode("/GeocodeResponse/result/geometry/location/lng");
                _long = Convert.ToDouble(node.InnerXml, CultureInfo.InvariantCulture);
                // The browser opens only after both coordinates are set. If Process.Start throws,
                // the catch returns 2 while _lat and _long keep the parsed values.
                if (_show)
                {
                    this.ShowPosGoogleMaps(_lat, _long);
                }
                _errorMsg = "";
                return 0;
            }
            catch
            {
                // This bare catch treats a null address part (Uri.EscapeDataString throws on
                // null), a network error, malformed XML and an unparseable number the same way.
                _errorMsg = "Incorrect connection to Geo Locator or incorrect address";
                return 2;
            }
        }

        private string BuildGeoPosURLGoogleMaps(string _address1, string _address2, string _postCode, string _city, string _country)
        {
            // Each part is escaped, so an ampersand, hash or question mark stays in its part, and
            // the pipe joins the five parts into one query.
            _postCode = Uri.EscapeDataString(_postCode);
            _address1 = Uri.EscapeDataString(_address1);
            _address2 = Uri.EscapeDataString(_address2);
            _city = Uri.EscapeDataString(_city);
            _country = Uri.EscapeDataString(_country);
            string str = "http://maps.googleapis.com/maps/api/geocode/xml?address=";
            str = str + _address1 + "|";
            str = str + _address2 + "|";
            str = str + _postCode + "|";
            str = str + _city + "|";
            str = str + _country;
            // With parts "A", "", "B", "C", "D" the query becomes address=A||B|C|D&sensor=false,
            // so an empty part still leaves its separator.
            return (str + "&sensor=false");
        }

        /// <summary>
        /// Works like the Google path but without a status check, so every failure of Bing,
        /// including a rejected key, comes back as code 2.
        /// </summary>
        private int AddressToGeoPositionBingMaps(string _address1, string _address2, string _postCode, string _city, string _country, ref double _lat, ref double _long, bool _show, ref string _errorMsg, string _bingMapsKey)
        {
            try
            {
                string uriString = this.BuildGeoPosURLBingMaps(_address1, _address2, _postCode, _city, _country, _bingMapsKey);
                XmlTextReader reader = new XmlTextReader(uriString);
                reader.DtdProcessing = DtdProcessing.Ignore;
                XmlDocument document = new XmlDocument();
                try
                {
                    document.Load(reader);
                }
                finally
                {
                    reader.Close();
                }
                XmlElement documentElement = document.DocumentElement;
                // GetElementsByTagName searches the whole tree, so the first Latitude in document
                // order is used. When none exists, the indexer yields null and the next line
                // throws, giving code 2.
                XmlNodeList elementsByTagName = documentElement.GetElementsByTagName("Latitude");
                XmlNode node = elementsByTagName[0];
                _lat = Convert.ToDouble(node.InnerText, CultureInfo.InvariantCulture);
                elementsByTagName = documentElement.GetElementsByTagName("Longitude");
                node = elementsByTagName[0];
                _long = Convert.ToDouble(node.InnerText, CultureInfo.InvariantCulture);
                if (_show)
                {
                    this.ShowPosBingMaps(_lat, _long);
                }
                _errorMsg = "";
                return 0;
            }
            catch
            {
                _errorMsg = "Incorrect connection to Geo Locator or incorrect address";
                return 2;
            }
        }

        /// <summary>
        /// Address parts, each escaped, become one path segment joined by commas; an empty part
        /// still leaves its comma in place.
        /// </summary>
        private string BuildGeoPosURLBingMaps(string _address1, string _address2, string _postCode, string _city, string _country, string _bingMapsKey)
        {
            _postCode = Uri.EscapeDataString(_postCode);
            _address1 = Uri.EscapeDataString(_address1);
            _address2 = Uri.EscapeDataString(_address2);
            _city = Uri.EscapeDataString(_city);
            _country = Uri.EscapeDataString(_country);
            string str = "http://dev.virtualearth.net/REST/v1/Locations/";
            str = str + _address1 + ",";
            str = str + _address2 + ",";
            str = str + _postCode + ",";
            str = str + _city + ",";
            str = str + _country;
            // The output=xml parameter asks for an XML reply, which is what XmlTextReader parses.
            // Parts "A", "", "B", "C", "D" give Locations/A,,B,C,D?output=xml&key= followed by the
            // key as passed.
            return (str + "?output=xml&key=" + _bingMapsKey);
        }

        /// <summary>
        /// Coordinates are appended in the invariant culture, so only the comma between them
        /// splits the pair.
        /// </summary>
        private string BuildTimeDistURLFromGeoPosGoogleMaps(double _fromLat, double _fromLong, double _toLat, double _toLong, int _mode, int _avoid)
        {
            // For (1.5, 2) to (3, 4) with mode 2 and avoid 1, this produces
            // origins=1.5,2&destinations=3,4&mode=bicycling&avoid=tolls&units=metric&sensor=false;
            // a whole double such as 2.0 prints as "2".
            string str = "http://maps.googleapis.com/maps/api/distancematrix/xml?origins=";
            str = str + _fromLat.ToString(CultureInfo.InvariantCulture) + ",";
            str = str + _fromLong.ToString(CultureInfo.InvariantCulture);
            str = str + "&destinations=";
            str = str + _toLat.ToString(CultureInfo.InvariantCulture) + ",";
            str = str + _toLong.ToString(CultureInfo.InvariantCulture);
            str = str + "&mode=";
            // Any mode outside 0 to 2 falls back to driving.
            switch (_mode)
            {
                case 0:
                    str = str + "driving";
                    break;

                case 1:
                    str = str + "walking";
                    break;

                case 2:
                    str = str + "bicycling";
                    break;

                default:
                    str = str + "driving";
                    break;
            }
            // With no default branch, an avoid value outside 0 to 2 adds no avoid parameter.
            switch (_avoid)
            {
                case 0:
                    break;

                case 1:
                    str = str + "&avoid=tolls";
                    break;

                case 2:
                    str = str + "&avoid=highways";
                    break;
            }
            str = str + "&units=metric";
            return (str + "&sensor=false");
        }

        /// <summary>
        /// Uses the same codes as AddressToGeoPosition. On code 1 or 4, _time and _distance are
        /// left as passed. On code 2 they hold 0 and the straight-line estimate.
        /// </summary>
        public int FindDistanceAndTimeFromGeoPos(double _fromLat, double _fromLong, double _toLat, double _toLong, int _mode, int _avoid, ref int _time, ref double _distance, bool _show, ref string _errorMsg, int _engine, string _bingMapsKey)
        {
            if (!this.CheckInternetConnection())
            {
                _errorMsg = "No internet connection";
                return 1;
            }
            if (_engine == 0)
            {
                return this.FindDistanceAndTimeFromGeoPosBingMaps(_fromLat, _fromLong, _toLat, _toLong, _mode, _avoid, ref _time, ref _distance, _show, ref _errorMsg, _bingMapsKey);
            }
            if (_engine == 1)
            {
                return this.FindDistanceAndTimeFromGeoPosGoogleMaps(_fromLat, _fromLong, _toLat, _toLong, _mode, _avoid, ref _time, ref _distance, _show, ref _errorMsg);
            }
            _errorMsg = "Incorrect maps engine";
            return 4;
        }

        /// <summary>
        /// Haversine great-circle distance in metres on a 6367 km sphere, rounded to 2 decimals.
        /// One degree of latitude along a meridian gives 6367000 * pi / 180, about 111125.1 m.
        /// </summary>
        public double CalculateDistance(double _fromLat, double _fromLong, double _toLat, double _toLong)
        {
            // The radius is in kilometres; the result is multiplied by 1000 at the return to give
            // metres.
            double earthRadiusKm = 6367.0;
            // Both differences pass through a squared sine, so swapping the from and to points
            // gives the same distance.
            double deltaLat = this.DegreeToRadian(_fromLat) - this.DegreeToRadian(_toLat);
            double deltaLong = this.DegreeToRadian(_fromLong) - this.DegreeToRadian(_toLong);
            double a = (Math.Sin(deltaLat / 2.0) * Math.Sin(deltaLat / 2.0)) + (((Math.Cos(this.DegreeToRadian(_toLat)) * Math.Cos(this.DegreeToRadian(_fromLat))) * Math.Sin(deltaLong / 2.0)) * Math.Sin(deltaLong / 2.0));
            // Identical points give a = 0 and a distance of 0. Antipodal points give a = 1 and an
            // angle of pi, about 20002520.4 m.
            double centralAngle = 2.0 * Math.Atan2(Math.Sqrt(a), Math.Sqrt(1.0 - a));
            return Math.Round((centralAngle * earthRadiusKm) * 1000.0, 2);
        }

        private double DegreeToRadian(double _angle)
        {
            // 180 becomes pi and 90 becomes pi/2.
            return ((Math.PI * _angle) / 180.0);
        }

        private double RadianToDegree(double _angle)
        {
            // This is the inverse of DegreeToRadian: pi becomes 180.
            return ((180.0 * _angle) / Math.PI);
        }

        /// <summary>
        /// This P/Invoke binds to the Windows wininet library, so these calls need Windows.
        /// </summary>
        [DllImport("wininet.dll")]
        private static extern bool InternetGetConnectedState(out int _flags, int _reserved);
        private bool CheckInternetConnection()
        {
            int flags;
            // The flags are discarded and only the boolean decides. A true result does not mean
            // the map host will answer; a failed request still ends as code 2.
            return InternetGetConnectedState(out flags, 0);
        }

        private int FindDistanceAndTimeFromGeoPosGoogleMaps(double _fromLat, double _fromLong, double _toLat, double _toLong, int _mode, int _avoid, ref int _time, ref double _distance, bool _show, ref string _errorMsg)
        {
            try
            {
                string uriString = this.BuildTimeDistURLFromGeoPosGoogleMaps(_fromLat, _fromLong, _toLat, _toLong, _mode, _avoid);
                XmlTextReader reader = new XmlTextReader(uriString);
                reader.DtdProcessing = DtdProcessing.Ignore;
                XmlDocument document = new XmlDocument();
                try
                {
                    document.Load(reader);
                }
                finally
                {
                    reader.Close();
                }
                XmlElement documentElement = document.DocumentElement;
                XmlNodeList statusNodes = documentElement.GetElementsByTagName("status");
                if (statusNodes.Count > 0 && statusNodes[0].InnerText == "OVER_QUERY_LIMIT")
                {
                    _errorMsg = "Google Maps: Over Query Limit";
                    return 3;
                }
                // The first element of the first row is read: duration into the int _time, and
                // distance, as returned under metric units, into _distance.
                XmlNode node = documentElement.SelectSingleNode("/DistanceMatrixResponse/row/element/duration/value");
                // Convert.ToInt32 on a string throws on text such as "12.5", which the catch turns
                // into code 2.
                _time = Convert.ToInt32(node.InnerXml);
                node = documentElement.SelectSingleNode("/DistanceMatrixResponse/row/element/distance/value");
                _distance = Convert.ToDouble(node.InnerXml, CultureInfo.InvariantCulture);
                if (_show)
                {
                    this.ShowMapFromGeoPosGoogleMaps(_fromLat, _fromLong, _toLat, _toLong);
                }
                _errorMsg = "";
                return 0;
            }
            catch
            {
                // On any failure the caller still gets a usable distance: _time is 0 and _distance
                // is the straight-line figure from CalculateDistance, with code 2.
                _time = 0;
                _distance = this.CalculateDistance(_fromLat, _fromLong, _toLat, _toLong);
                _errorMsg = "Incorrect connection to Geo Locator";
                return 2;
            }
        }

        private int FindDistanceAndTimeFromGeoPosBingMaps(double _fromLat, double _fromLong, double _toLat, double _toLong, int _mode, int _avoid, ref int _time, ref double _distance, bool _show, ref string _errorMsg, string _bingMapsKey)
        {
            try
            {
                string uriString = this.BuildTimeDistURLFromGeoPosBingMaps(_fromLat, _fromLong, _toLat, _toLong, _mode, _avoid, _bingMapsKey);
                XmlTextReader reader = new XmlTextReader(uriString);
                reader.DtdProcessing = DtdProcessing.Ignore;
                XmlDocument document = new XmlDocument();
                try
                {
                    document.Load(reader);
                }
                finally
                {
                    reader.Close();
                }
                XmlElement documentElement = document.DocumentElement;
                XmlNodeList elementsByTagName = documentElement.GetElementsByTagName("TravelDistance");
                XmlNode node = elementsByTagName[0];
                // TravelDistance is scaled by 1000, so 12.5 becomes 12500.
                _distance = Convert.ToDouble(node.InnerText, CultureInfo.InvariantCulture) * 1000.0;
                elementsByTagName = documentElement.GetElementsByTagName("TravelDuration");
                node = elementsByTagName[0];
                _time = Convert.ToInt32(node.InnerText);
                if (_show)
                {
                    this.ShowMapFromGeoPosBingMaps(_fromLat, _fromLong, _toLat, _toLong);
                }
                _errorMsg = "";
                return 0;
            }
            catch
            {
                // This is the same fallback as the Google path: no time, straight-line metres, and
                // code 2.
                _time = 0;
                _distance = this.CalculateDistance(_fromLat, _fromLong, _toLat, _toLong);
                _errorMsg = "Incorrect connection to Geo Locator";
                return 2;
            }
        }

        private string BuildTimeDistURLFromGeoPosBingMaps(double _fromLat, double _fromLong, double _toLat, double _toLong, int _mode, int _avoid, string _bingMapsKey)
        {
            // For (1.5, 2) to (3, 4) with mode 1 and avoid 3, this gives
            // wp.0=1.5,2&wp.1=3,4&travelMode=Walking&avoid=minimizeHighways&key= followed by the
            // key.
            string str = "http://dev.virtualearth.net/REST/V1/Routes/Driving?o=xml&wp.0=";
            str = str + _fromLat.ToString(CultureInfo.InvariantCulture) + ",";
            str = str + _fromLong.ToString(CultureInfo.InvariantCulture);
            str = str + "&wp.1=";
            str = str + _toLat.ToString(CultureInfo.InvariantCulture) + ",";
            str = str + _toLong.ToString(CultureInfo.InvariantCulture);
            str = str + "&travelMode=";
            // Mode 2 means Transit here but bicycling in the Google builder, so the same number
            // asks for a different kind of travel depending on the engine.
            switch (_mode)
            {
                case 0:
                    str = str + "Driving";
                    break;

                case 1:
                    str = str + "Walking";
                    break;

                case 2:
                    str = str + "Transit";
                    break;

                default:
                    str = str + "Driving";
                    break;
            }
            // Values 3 and 4 are accepted only here; the Google builder adds nothing for them.
            switch (_avoid)
            {
                case 0:
                    break;

                case 1:
                    str = str + "&avoid=tolls";
                    break;

                case 2:
                    str = str + "&avoid=highways";
                    break;

                case 3:
                    str = str + "&avoid=minimizeHighways";
                    break;

                case 4:
                    str = str + "&avoid=minimizeTolls";
                    break;
            }
            return (str + "&key=" + _bingMapsKey);
        }

        private void ShowPosGoogleMaps(double _lat, double _long)
        {
            // Process.Start hands the URL to the shell, which opens it with the default handler
            // for http links.
            string url = "http://maps.google.com/maps?f=q&hl=en&q=" + _lat.ToString(CultureInfo.InvariantCulture) + "," + _long.ToString(CultureInfo.InvariantCulture);
            Process.Start(url);
        }

        private void ShowMapFromGeoPosGoogleMaps(double _fromLat, double _fromLong, double _toLat, double _toLong)
        {
            // saddr holds the start point and daddr the destination, each as lat,long in invariant
            // culture.
            string url = "http://maps.google.com/maps?saddr=" + _fromLat.ToString(CultureInfo.InvariantCulture) + "," + _fromLong.ToString(CultureInfo.InvariantCulture);
            url = url + "&daddr=" + _toLat.ToString(CultureInfo.InvariantCulture) + "," + _toLong.ToString(CultureInfo.InvariantCulture);
            Process.Start(url);
        }

        private void ShowMapFromAddressGoogleMaps(string _fromAddress1, string _fromAddress2, string _fromPostCode, string _fromCity, string _fromCountry, string _toAddress1, string _toAddress2, string _toPostCode, string _toCity, string _toCountry)
        {
            // Unlike BuildGeoPosURLGoogleMaps, the parts are inserted unescaped, so a space or
            // ampersand in a part reaches the URL as typed.
            string str = "http://maps.google.com/maps?saddr=" + _fromAddress1 + "|" + _fromAddress2 + "|" + _fromPostCode + "|" + _fromCity + "|" + _fromCountry;
            str = str + "&daddr=" + _toAddress1 + "|" + _toAddress2 + "|" + _toPostCode + "|" + _toCity + "|" + _toCountry;
            Process.Start(str);
        }

        private void ShowPosBingMaps(double _lat, double _long)
        {
            // where1 takes the pair as lat,long, the same shape ShowPosGoogleMaps uses.
            string url = "http://www.bing.com/maps/?v=2&where1=" + _lat.ToString(CultureInfo.InvariantCulture) + "," + _long.ToString(CultureInfo.InvariantCulture);
            Process.Start(url);
        }

        private void ShowMapFromGeoPosBingMaps(double _fromLat, double _fromLong, double _toLat, double _toLong)
        {
            // The route is written as rtp=pos.lat_long~pos.lat_long, so (1.5, 2) to (3, 4) gives
            // rtp=pos.1.5_2~pos.3_4.
            string url = "http://bing.com/maps/default.aspx?v=2&rtp=pos." + _fromLat.ToString(CultureInfo.InvariantCulture) + "_" + _fromLong.ToString(CultureInfo.InvariantCulture);
            url = url + "~pos." + _toLat.ToString(CultureInfo.InvariantCulture) + "_" + _toLong.ToString(CultureInfo.InvariantCulture);
            Process.Start(url);
        }
    }
}
