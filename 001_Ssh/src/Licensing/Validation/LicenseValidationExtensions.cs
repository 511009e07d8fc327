using System;
using Licensing.Files;
using DNda9Ne5O8yf43Ilp8;

namespace ejILFETxGsM10T82jO
{
    /// <summary>
    /// Builds the validations of a licence: Validate(license), then the checks joined with And(),
    /// then AssertValidLicense() for the failures.
    /// </summary>
    internal static class LicenseValidationExtensions
    {
        public static LicenseValidationChain Validate(this LicenseFile license)
        {
            return new LicenseValidationChain(license);
        }

        /// <summary>
        /// Adds the check that the licence has not expired.
        /// </summary>
        public static LicenseValidationChain ExpirationDate(this LicenseValidationChain chain)
        {
            return chain.Add(license => license.Expiration > DateTime.Now, new LicenseExpiredFailure());
        }

        /// <summary>
        /// Adds the check that the licence's signature verifies against the public key
        /// (see SignatureCheck).
        /// </summary>
        public static LicenseValidationChain Signature(this LicenseValidationChain chain, string publicKey)
        {
            return chain.Add(license => SignatureCheck.Verify(license, publicKey), new LicenseFailure("The licence signature is not valid."));
        }
    }
}
