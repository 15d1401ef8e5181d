/*
 * Parses the arguments into one of three calls on a new NorleTia object: a geocode, a route or a
 * straight-line distance. It prints the results as name=value pairs and returns 0. When the first
 * word or the argument count fits none of them, it prints the usage to standard error and returns
 * 1.
 */
namespace NorleTia.Example
{
    using System;
    using System.Globalization;

    /// <summary>
    /// Plays the COM client's part: creates the class and makes one call from the arguments,
    /// numbers read and printed in the invariant culture.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] _args)
        {
            NorleTiaInterface locator = new NorleTia();
            CultureInfo invariant = CultureInfo.InvariantCulture;
            string errorMsg = "";
            // Seven arguments are the verb, the engine, two address lines, the postcode, the city
            // and the country. An eighth, the key, is passed as an empty string when absent, and
            // any further argument is ignored.
            if (_args.Length >= 7 && _args[0] == "geo")
            {
                double lat = 0.0;
                double lng = 0.0;
                int code = locator.AddressToGeoPosition(_args[2], _args[3], _args[4], _args[5], _args[6], ref lat, ref lng, false, ref errorMsg, int.Parse(_args[1]), _args.Length > 7 ? _args[7] : "");
                Console.WriteLine("code=" + code + " lat=" + lat.ToString(invariant) + " long=" + lng.ToString(invariant) + " error=" + errorMsg);
                return 0;
            }
            if (_args.Length >= 8 && _args[0] == "route")
            {
                int time = 0;
                double distance = 0.0;
                // Coordinates are parsed in the invariant culture, so 50.85 reads the same under a
                // comma-decimal culture. A value that does not parse throws out of Main unhandled.
                int code = locator.FindDistanceAndTimeFromGeoPos(double.Parse(_args[2], invariant), double.Parse(_args[3], invariant), double.Parse(_args[4], invariant), double.Parse(_args[5], invariant), int.Parse(_args[6]), int.Parse(_args[7]), ref time, ref distance, false, ref errorMsg, int.Parse(_args[1]), _args.Length > 8 ? _args[8] : "");
                Console.WriteLine("code=" + code + " time=" + time + " distance=" + distance.ToString(invariant) + " error=" + errorMsg);
                return 0;
            }
            if (_args.Length == 5 && _args[0] == "distance")
            {
                double distance = locator.CalculateDistance(double.Parse(_args[1], invariant), double.Parse(_args[2], invariant), double.Parse(_args[3], invariant), double.Parse(_args[4], invariant));
                Console.WriteLine("distance=" + distance.ToString(invariant));
                return 0;
            }
            Console.Error.WriteLine("usage: geo ENGINE ADDRESS1 ADDRESS2 POSTCODE CITY COUNTRY [BINGKEY]");
            Console.Error.WriteLine("       route ENGINE FROMLAT FROMLONG TOLAT TOLONG MODE AVOID [BINGKEY]");
            Console.Error.WriteLine("       distance FROMLAT FROMLONG TOLAT TOLONG");
            return 1;
        }
    }
}
