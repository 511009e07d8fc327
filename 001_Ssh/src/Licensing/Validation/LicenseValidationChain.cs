using System;
using System.Collections.Generic;
using Diagnostics;
using FilterContracts;
using Licensing.Files;

namespace ejILFETxGsM10T82jO
{
    /// <summary>
    /// The validations asked of one licence, run in the order they were added.
    /// </summary>
    internal class LicenseValidationChain
    {
        private readonly LicenseFile license;
        private readonly List<IFilterHandler> validations = new List<IFilterHandler>();

        public LicenseValidationChain(LicenseFile license)
        {
            this.license = license;
        }

        internal LicenseValidationChain Add(Predicate<LicenseFile> test, LicenseItem failure)
        {
            IFilterHandler validation = new LicenseValidation();
            validation.SetFilterPredicate(test);
            validation.SetFilterState(failure);
            validations.Add(validation);
            return this;
        }

        /// <summary>
        /// Joins the next validation to the ones before it.
        /// </summary>
        public LicenseValidationChain And()
        {
            return this;
        }

        /// <summary>
        /// Runs each validation whose condition holds (one without a condition always runs) and
        /// returns the failures of those whose test fails; none means the licence is valid.
        /// </summary>
        public IEnumerable<LicenseItem> AssertValidLicense()
        {
            List<LicenseItem> failures = new List<LicenseItem>();
            foreach (IFilterHandler validation in validations)
            {
                Predicate<LicenseFile> condition = validation.GetFilterCallback();
                if ((condition == null || condition(license)) && !validation.GetFilterPredicate()(license))
                {
                    failures.Add(validation.GetFilterState());
                }
            }
            return failures;
        }
    }
}
