/*
 * Declares small shared contracts: an entry kind value, a get/set interface for a license-file
 * filter predicate, callback and state, and a delegate for FTP SSL validation events.
 */
namespace LinkTypes
{
    public enum EntryKind
    {
        /// <summary>
        /// Link, with explicit value 2, is the only member.
        /// </summary>
        Link = 2
    }
}

namespace FilterContracts
{
    internal interface IFilterHandler
    {
        System.Predicate<Licensing.Files.LicenseFile> GetFilterPredicate();
        void SetFilterPredicate(System.Predicate<Licensing.Files.LicenseFile> value);
        System.Predicate<Licensing.Files.LicenseFile> GetFilterCallback();
        void SetFilterCallback(System.Predicate<Licensing.Files.LicenseFile> value);
        Diagnostics.LicenseItem GetFilterState();
        void SetFilterState(Diagnostics.LicenseItem p0);
    }
}

namespace ControlEvents
{
    public delegate void ControlEventHandler(FluentFTP.FtpClient control, FluentFTP.FtpSslValidationEventArgs e);
}
