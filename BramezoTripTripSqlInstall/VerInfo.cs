namespace Bramezo.Trip.TripSql.Install
{
    /// <summary>
    /// Contains version info for the TRIP SQL package.
    /// </summary>
    class VerInfo
    {
        /// <summary>
        /// Written as a DWORD release marker on install; GetInstalledVersion treats any nonzero
        /// value found as an earlier installation.
        /// </summary>
        internal static readonly uint RELEASECODE = 2010000;
    }
}
