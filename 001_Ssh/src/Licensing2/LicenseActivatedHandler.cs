namespace Licensing2
{
    /// <summary>
    /// Called when LicenseManager finds the program activated.
    /// </summary>
    public delegate void LicenseActivatedHandler();
}
