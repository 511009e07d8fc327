using System;
using Diagnostics;
using FilterContracts;
using Licensing.Files;

namespace ejILFETxGsM10T82jO
{
    /// <summary>
    /// One validation of a licence: its test (the filter predicate), the condition it runs under
    /// (the filter callback, none = always) and the failure it reports (the filter state).
    /// </summary>
    internal class LicenseValidation : IFilterHandler
    {
        private Predicate<LicenseFile> test;
        private Predicate<LicenseFile> condition;
        private LicenseItem failure;

        public Predicate<LicenseFile> GetFilterPredicate()
        {
            return test;
        }

        public void SetFilterPredicate(Predicate<LicenseFile> value)
        {
            test = value;
        }

        public Predicate<LicenseFile> GetFilterCallback()
        {
            return condition;
        }

        public void SetFilterCallback(Predicate<LicenseFile> value)
        {
            condition = value;
        }

        public LicenseItem GetFilterState()
        {
            return failure;
        }

        public void SetFilterState(LicenseItem p0)
        {
            failure = p0;
        }
    }
}
