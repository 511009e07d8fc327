namespace LinkTypes
{
    /// <summary>
    /// Defines only the value 2.
    /// </summary>
    public enum EntryKind
    {
        Link = 2
    }
}

namespace FilterContracts
{
    /// <summary>
    /// Paired getters and setters for a filter predicate, a callback and a state item.
    /// </summary>
    internal interface IFilterHandler
    {
        System.Predicate<asogMCZeiA7qifm0ab.LicenseFile> GetFilterPredicate();
        void SetFilterPredicate(System.Predicate<asogMCZeiA7qifm0ab.LicenseFile> value);
        System.Predicate<asogMCZeiA7qifm0ab.LicenseFile> GetFilterCallback();
        void SetFilterCallback(System.Predicate<asogMCZeiA7qifm0ab.LicenseFile> value);
        Diagnostics.LicenseItem GetFilterState();
        void SetFilterState(Diagnostics.LicenseItem p0);
    }
}

namespace ControlEvents
{
    public delegate void ControlEventHandler(nP08DihXFc2qeJxQl92.FtpClient control, a6EHBEhOnm6J0wwqovf.ControlEventArgs e);
}
