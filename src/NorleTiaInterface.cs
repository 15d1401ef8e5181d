/*
 * Declares the three operations that NorleTia exposes to COM clients; the Guid fixes this
 * interface's identity.
 */
namespace NorleTia
{
    using System;
    using System.Runtime.InteropServices;

    [Guid("F892B9F3-6596-422C-A3AE-F80E3276C887")]
    public interface NorleTiaInterface
    {
        /// <summary>
        /// DispIds 1 to 3 give late-bound callers fixed dispatch numbers that do not depend on
        /// member order.
        /// </summary>
        [DispId(1)]
        int AddressToGeoPosition(string _address1, string _address2, string _postCode, string _city, string _country, ref double _lat, ref double _long, bool _show, ref string _errorMsg, int _engine, string _bingMapsKey);
        [DispId(2)]
        int FindDistanceAndTimeFromGeoPos(double _fromLat, double _fromLong, double _toLat, double _toLong, int _mode, int _avoid, ref int _time, ref double _distance, bool _show, ref string _errorMsg, int _engine, string _bingMapsKey);
        [DispId(3)]
        double CalculateDistance(double _fromLat, double _fromLong, double _toLat, double _toLong);
    }
}
