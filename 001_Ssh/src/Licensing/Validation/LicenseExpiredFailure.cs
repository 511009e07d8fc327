namespace Licensing.Validation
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
