using ejILFETxGsM10T82jO;
namespace DNda9Ne5O8yf43Ilp8
{
    /// <summary>
    /// The failure of the expiration check.
    /// </summary>
    internal class LicenseExpiredFailure : LicenseFailure
    {
        public LicenseExpiredFailure()
            : base("The licence has expired.")
        {
        }
    }
}
