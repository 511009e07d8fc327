using System;
using Licensing.Files;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Security;

namespace ejILFETxGsM10T82jO
{
    /// <summary>
    /// Verifies a licence's signature: ECDSA with SHA-256 over the licence's canonical XML without
    /// its Signature element (LicenseFile.GetSignedData). The public key is the base64 DER
    /// SubjectPublicKeyInfo of an EC key; the Signature element holds the base64 DER SEQUENCE of
    /// r and s. A key, signature or algorithm that cannot be read or used fails the check.
    /// </summary>
    internal static class SignatureCheck
    {
        public static bool Verify(LicenseFile license, string publicKey)
        {
            try
            {
                ISigner signer = SignerUtilities.GetSigner("SHA-256withECDSA");
                signer.Init(false, PublicKeyFactory.CreateKey(Convert.FromBase64String(publicKey)));
                byte[] data = license.GetSignedData();
                signer.BlockUpdate(data, 0, data.Length);
                return signer.VerifySignature(Convert.FromBase64String(license.GetSignature()));
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
