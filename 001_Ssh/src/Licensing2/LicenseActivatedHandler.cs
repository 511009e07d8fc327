namespace NyPf9UC7yJPPBWUP6IK
{
    /// <summary>
    /// Called when LicenseManager finds the program activated.
    /// </summary>
    public delegate void LicenseActivatedHandler();
}
