/*
 * Tracks whether this installation holds a usable license. The license is a license.xml file in
 * the settings save directory; each check loads it, runs the signature and expiry validation chain
 * against an embedded public key, and treats any reported item as failure, with an expired-license
 * item also yielding the expiration date. VerifyLicenseOnline further ties the license to this
 * machine's id and confirms it with the license server; UpdateState runs it and stores the outcome
 * in proStatus, invoking Activated on success. ActivateLicense trades an activation code for a
 * license from the server, saves it and then calls UpdateState, while Deactivate deletes the file
 * and calls UpdateState. _licenselocker serialises state reads with the online check.
 */
using System;
using System.IO;
using System.Net;

using System.Security.Cryptography;

using System.Web;

namespace Licensing2
{
    internal class LicenseManager
    {
        /// <summary>
        /// Unknown until UpdateState first runs; Checking while it waits on the online
        /// verification.
        /// </summary>
        internal enum LicenseState
        {
            Checking,
            NotActivated,
            Activated,
            Unknown
        }

        /// <summary>
        /// Written by UpdateState and read by IsActivated under _licenselocker.
        /// </summary>
        static private LicenseState proStatus;

        private static object _licenselocker;
        /// <summary>
        /// Filled only after the server accepts the license, as the URL-decoded customer name and
        /// email joined by " - ".
        /// </summary>
        internal static string Licensee;
        internal static DateTime LicenseExpiration;
        /// <summary>
        /// Called with no arguments only when UpdateState ends in Activated.
        /// </summary>
        public static NyPf9UC7yJPPBWUP6IK.LicenseActivatedHandler Activated;

        private static string _activationCode;
        /// <summary>
        /// Set only inside this class, from the license's "uacid" feature once the server accepts
        /// it.
        /// </summary>
        internal static string ActivationCode
        {
            get { return _activationCode; }
            private set { _activationCode = value; }
        }

        /// <summary>
        /// DateTime.MinValue marks that no expiration is known yet.
        /// </summary>
        static LicenseManager()
        {
            proStatus = LicenseState.Unknown;
            _licenselocker = new object();
            LicenseExpiration = DateTime.MinValue;
        }

        /// <summary>
        /// VerifyLicenseOnline holds the same lock for its whole run, including the web request, so
        /// a call made during a check waits until it ends.
        /// </summary>
        public static bool IsActivated()
        {
            lock (_licenselocker)
            {
                return proStatus == LicenseState.Activated;
            }
        }

        /// <summary>
        /// Runs synchronously and may block on the network; callers on a UI thread stall until the
        /// server answers or the request fails.
        /// </summary>
        public static void UpdateState()
        {
            proStatus = LicenseState.Checking;
            if (VerifyLicenseOnline())
            {
                proStatus = LicenseState.Activated;
                Activated?.Invoke();
                return;
            }
            proStatus = LicenseState.NotActivated;
        }

        /// <summary>
        /// Check if the license file exists.
        /// Check if the signature on the license file is valid and not altered.
        /// If there are no failed validations, the license is accepted.
        /// </summary>
        internal static bool CheckLicense(out bool expires, out DateTime expiration)
        {
            // Outputs default to "not expiring" so every return path leaves them defined.
            expires = false;
            expiration = DateTime.MinValue;

            if (!System.IO.File.Exists(System.IO.Path.Combine(FileTransferApp.AppSettings.GetInstance().SettingsFile.GetSaveDirectory(), "license.xml")))
            {
                // no license so activated
                return true;
            }

            // The chain Validate, ExpirationDate, And, Signature with the embedded key, then
            // AssertValidLicense, returns the failed checks; an empty result means the license
            // passed.
            var license = Licensing.Files.LicenseFile.Load(System.IO.File.ReadAllText(System.IO.Path.Combine(FileTransferApp.AppSettings.GetInstance().SettingsFile.GetSaveDirectory(), "license.xml")));
            var results = ejILFETxGsM10T82jO.LicenseValidationExtensions.Signature(ejILFETxGsM10T82jO.LicenseValidationExtensions.ExpirationDate(ejILFETxGsM10T82jO.LicenseValidationExtensions.Validate(license)).And(), "MIIBKjCB4wYHKoZIzj0CTBES6tVZFTGoVcjgyggWBDVFSxXF/////yHAXRLJEEJRLUAGGYJXKTE///////////////8oShVf/////gGTOUXSWYMRZNMGGETOERB///////////////yDZRgTXqpmRdOwi+a5VOpHhypcVPwcpRSz3gvBUL8g9pGLZsHEfR33OJegZPRaIgnlP04tt6EefpTOUIDsY7Hl1LdNY/o82kMadROvxpF1nT5tF8O0cVjZ1FqAsiLmKP////8SSLMK//////////+23wxmphvjoNF6enQ8UuXFOkZIL9BNQLJ0X1EudJ7Iw9l2VrLR0U/SVIXHKJdWAe5bgBhuFpy4A7pcG460DP+XPgby8A+3WCnHDHDKJ+0pUR1tapOaWEE=").AssertValidLicense();
            bool valid = true;
            // Any item makes the license invalid; only an expired-license item fills expires and
            // expiration, letting callers tell expiry apart from other failures.
            foreach (Diagnostics.LicenseItem result in results)
            {
                valid = false;
                if (result is DNda9Ne5O8yf43Ilp8.LicenseExpiredFailure)
                {
                    expires = true;
                    expiration = license.Expiration;
                }
            }
            return valid;
        }

        /// <summary>
        /// We read the license file and validate it, and check that it was issued for the hardware id of this computer.
        /// </summary>
        /// <returns>Returns true if there is no license file, or if the license is valid and belongs to this computer.</returns>
        internal static bool CheckLicenseWithHardwareId(out bool expires, out DateTime expiration)
        {
            // Same file and validation steps as CheckLicense, plus a machine binding check.
            expires = false;
            expiration = DateTime.MinValue;

            if (!System.IO.File.Exists(System.IO.Path.Combine(FileTransferApp.AppSettings.GetInstance().SettingsFile.GetSaveDirectory(), "license.xml")))
            {
                // no license so activated
                return true;
            }

            var license = Licensing.Files.LicenseFile.Load(System.IO.File.ReadAllText(System.IO.Path.Combine(FileTransferApp.AppSettings.GetInstance().SettingsFile.GetSaveDirectory(), "license.xml")));
            var results = ejILFETxGsM10T82jO.LicenseValidationExtensions.Signature(ejILFETxGsM10T82jO.LicenseValidationExtensions.ExpirationDate(ejILFETxGsM10T82jO.LicenseValidationExtensions.Validate(license)).And(), "MIIBKjCB4wYHKoZIzj0CTBES6tVZFTGoVcjgyggWBDVFSxXF/////yHAXRLJEEJRLUAGGYJXKTE///////////////8oShVf/////gGTOUXSWYMRZNMGGETOERB///////////////yDZRgTXqpmRdOwi+a5VOpHhypcVPwcpRSz3gvBUL8g9pGLZsHEfR33OJegZPRaIgnlP04tt6EefpTOUIDsY7Hl1LdNY/o82kMadROvxpF1nT5tF8O0cVjZ1FqAsiLmKP////8SSLMK//////////+23wxmphvjoNF6enQ8UuXFOkZIL9BNQLJ0X1EudJ7Iw9l2VrLR0U/SVIXHKJdWAe5bgBhuFpy4A7pcG460DP+XPgby8A+3WCnHDHDKJ+0pUR1tapOaWEE=").AssertValidLicense();
            bool valid = true;
            foreach (Diagnostics.LicenseItem result in results)
            {
                valid = false;
                if (result is DNda9Ne5O8yf43Ilp8.LicenseExpiredFailure)
                {
                    expires = true;
                    expiration = license.Expiration;
                }
            }
            if (valid)
            {
                // The machine id is compared to the license's "uhid" feature only after signature
                // and expiry passed; a mismatch makes the result false.
                string hdid = xiUCL6CewRXIoiVcLSJ.MachineId.Value();
                string purchaseHDID = license.ProductFeatures.Get("uhid");
                if (purchaseHDID != hdid)
                {
                    valid = false;
                }
            }

            return valid;
        }


        /// <summary>
        /// Validates the license file, checks that it belongs to this computer
        /// and verifies the activation with the license server.
        /// </summary>
        private static bool VerifyLicenseOnline()
        {
            // The lock covers the file read and the blocking download, so only one verification
            // runs at a time.
            lock (_licenselocker)
            {
                // The address ends in "?hd=" so the machine id can be appended directly.
                string verifyurl = Application.AppInfo.LicenseCheckUrl() + "?hd=";

                // With no license file the method reports true, and UpdateState then sets the
                // state to Activated.
                if (!System.IO.File.Exists(System.IO.Path.Combine(FileTransferApp.AppSettings.GetInstance().SettingsFile.GetSaveDirectory(), "license.xml")))
                {
                    // no license so activated
                    return true;
                }

                var license = Licensing.Files.LicenseFile.Load(System.IO.File.ReadAllText(System.IO.Path.Combine(FileTransferApp.AppSettings.GetInstance().SettingsFile.GetSaveDirectory(), "license.xml")));
                var results = ejILFETxGsM10T82jO.LicenseValidationExtensions.Signature(ejILFETxGsM10T82jO.LicenseValidationExtensions.ExpirationDate(ejILFETxGsM10T82jO.LicenseValidationExtensions.Validate(license)).And(), "MIIBKjCB4wYHKoZIzj0CTBES6tVZFTGoVcjgyggWBDVFSxXF/////yHAXRLJEEJRLUAGGYJXKTE///////////////8oShVf/////gGTOUXSWYMRZNMGGETOERB///////////////yDZRgTXqpmRdOwi+a5VOpHhypcVPwcpRSz3gvBUL8g9pGLZsHEfR33OJegZPRaIgnlP04tt6EefpTOUIDsY7Hl1LdNY/o82kMadROvxpF1nT5tF8O0cVjZ1FqAsiLmKP////8SSLMK//////////+23wxmphvjoNF6enQ8UuXFOkZIL9BNQLJ0X1EudJ7Iw9l2VrLR0U/SVIXHKJdWAe5bgBhuFpy4A7pcG460DP+XPgby8A+3WCnHDHDKJ+0pUR1tapOaWEE=").AssertValidLicense();
                bool valid = true;
                foreach (Diagnostics.LicenseItem result in results)
                {
                    valid = false;
                    // Recorded on any failure, not only on expiry.
                    LicenseManager.LicenseExpiration = license.Expiration;
                    if (result is DNda9Ne5O8yf43Ilp8.LicenseExpiredFailure)
                    {
                        Logging2.AppLog main = Logging2.AppLog.GetInstance();
                        Logging2.AppLog.LogLevel type = Logging2.AppLog.LogLevel.Warning;
                        String id = "LICENSEEXPIRED";
                        object[] param = new String[] { 
                            license.Expiration.ToString()
                        };
                        // The expiration goes into the localized LICENSEEXPIRED message in the
                        // default date format.
                        main.LogLocalized(type, id, param);
                    }
                }
                if (valid)
                {
                    // A license issued for another machine returns false here without contacting
                    // the server.
                    string hdid = xiUCL6CewRXIoiVcLSJ.MachineId.Value();
                    string purchaseHDID = license.ProductFeatures.Get("uhid");
                    if (purchaseHDID != hdid)
                    {
                        return false;
                    }

                    // A failed request, such as no network, is swallowed and valid stays true, so
                    // the state stays Activated offline, but ActivationCode and Licensee are then
                    // left unset.
                    try
                    {

                        WebClient client = new WebClient();
                        // The request carries an MD5 of the machine id, the activation code and a
                        // fixed salt literal, which the server can recompute to check the
                        // parameters.
                        string hasactivationcode = Application.AppInfo.ComputeMd5Hex(hdid + license.ProductFeatures.Get("uacid") + "{LICENSE-CHECK-SALT}");
                        string contents = client.DownloadString(verifyurl + hdid + "&act=" + license.ProductFeatures.Get("uacid") + "&val=" + hasactivationcode);
                        // Only the replies "5", "4" and "54" revoke the license; any other text,
                        // including empty, counts as accepted.
                        if (contents == "5" || contents == "4" || contents == "54")
                        {
                            //license is no longer valid
                            return false;
                        }
                        else
                        {
                            // These fields are filled only on this accepted path.
                            LicenseManager.ActivationCode = license.ProductFeatures.Get("uacid");
                            LicenseManager.Licensee = HttpUtility.UrlDecode(license.Customer.Name) + " - " + HttpUtility.UrlDecode(license.Customer.Email);
                            LicenseManager.LicenseExpiration = license.Expiration;
                        }
                    }
                    catch (Exception e)
                    {
                        //we can have a valid license and no internet access, we dont alert about the activation proccess in this case
                    }
                }

                return valid;
            }
        }


        /// <summary>
        /// Takes the activation code the user entered and returns "OK" on success, otherwise a
        /// message to show the user.
        /// </summary>
        internal static string ActivateLicense(string message)
        {
            string validationstatus = "";
            string hdid = xiUCL6CewRXIoiVcLSJ.MachineId.Value();

            // Signed like the online check but with a different salt literal.
            String hardwareValidate = Application.AppInfo.ComputeMd5Hex(hdid + message + "{ACTIVATION-SALT}");

            WebClient client = new WebClient();
            try
            {
                string contents = client.DownloadString(Application.AppInfo.ActivationUrl() + "?hd=" + hdid + "&act=" + message + "&val=" + hardwareValidate);

                // Numeric server replies 2 to 6 and replies starting with "err" are error codes
                // mapped to messages; nothing is written to disk for them.
                if (contents == "2")
                {
                    //not exist
                    validationstatus = "Activation Code is invalid, please check it or contact " + Application.AppInfo.SupportEmail();
                }
                else if (contents == "3")
                {
                    //already used
                    validationstatus = Localization.Localizer.Instance.GetResource("ALREADYACTIVATED");
                }
                else if (contents == "4")
                {
                    //wrong
                    validationstatus = Localization.Localizer.Instance.GetResource("WRONGACTIVATION");
                }
                else if (contents == "5")
                {
                    //internal error
                    validationstatus = "Internal error (code 5) while activating the license, contact " + Application.AppInfo.SupportEmail();
                }
                else if (contents == "6")
                {
                    validationstatus = "There was an error (code 6) activating the license contact " + Application.AppInfo.SupportEmail() + " or try it again later";

                }
                else if (contents.StartsWith("err"))
                {
                    validationstatus = "There was an error (code e) activating the license contact " + Application.AppInfo.SupportEmail() + " or try it again later";

                }
                else
                {
                    //ok
                    var license = Licensing.Files.LicenseFile.Load(contents);
                    var results = ejILFETxGsM10T82jO.LicenseValidationExtensions.Signature(ejILFETxGsM10T82jO.LicenseValidationExtensions.ExpirationDate(ejILFETxGsM10T82jO.LicenseValidationExtensions.Validate(license)).And(), "MIIBKjCB4wYHKoZIzj0CTBES6tVZFTGoVcjgyggWBDVFSxXF/////yHAXRLJEEJRLUAGGYJXKTE///////////////8oShVf/////gGTOUXSWYMRZNMGGETOERB///////////////yDZRgTXqpmRdOwi+a5VOpHhypcVPwcpRSz3gvBUL8g9pGLZsHEfR33OJegZPRaIgnlP04tt6EefpTOUIDsY7Hl1LdNY/o82kMadROvxpF1nT5tF8O0cVjZ1FqAsiLmKP////8SSLMK//////////+23wxmphvjoNF6enQ8UuXFOkZIL9BNQLJ0X1EudJ7Iw9l2VrLR0U/SVIXHKJdWAe5bgBhuFpy4A7pcG460DP+XPgby8A+3WCnHDHDKJ+0pUR1tapOaWEE=").AssertValidLicense();
                    // An expired-license item only logs a warning and leaves the status empty; any
                    // other failure sets INVALIDLICENSE, which blocks saving.
                    foreach (Diagnostics.LicenseItem result in results)
                    {
                        if (result is DNda9Ne5O8yf43Ilp8.LicenseExpiredFailure)
                        {
                            Logging2.AppLog.GetInstance().Write(Logging2.AppLog.LogLevel.Warning, Localization.Localizer.Instance.GetFormattedResource("LICENSEEXPIRED", new object[] {
                                    license.Expiration.ToShortDateString()                                    })
                                );
                        }
                        else
                        {
                            validationstatus = Localization.Localizer.Instance.GetResource("INVALIDLICENSE");
                        }
                    }
                    // An empty status means no failure except possibly expiry. The file is written
                    // first because UpdateState reads it from disk to recompute the state.
                    if (validationstatus.Length == 0)
                    {
                        File.WriteAllText(Path.Combine(FileTransferApp.AppSettings.GetInstance().SettingsFile.GetSaveDirectory(), "license.xml"), contents);
                        UpdateState();
                        if (LicenseManager.IsActivated())
                        {
                            validationstatus = "OK";
                        }
                        else
                        {
                            validationstatus = "OK";
                        }
                    }

                }
            }
            catch (Exception e)
            {
                // Any exception, including a malformed reply that fails to load, is reported with
                // the full exception text.
                validationstatus = "There was an error activating the license contact " + Application.AppInfo.SupportEmail() + " or try it again later. Error code: " + e.ToString();

            }


            return validationstatus;
        }

        /// <summary>
        /// Deletion errors are ignored. With the file gone, UpdateState's online check takes the
        /// no-license path and returns true.
        /// </summary>
        internal static void Deactivate()
        {
            try
            {
                if (System.IO.File.Exists(System.IO.Path.Combine(FileTransferApp.AppSettings.GetInstance().SettingsFile.GetSaveDirectory(), "license.xml")))
                    System.IO.File.Delete(System.IO.Path.Combine(FileTransferApp.AppSettings.GetInstance().SettingsFile.GetSaveDirectory(), "license.xml"));
            }
            catch(Exception e)
            { }

            UpdateState();
        }

        /// <summary>
        /// Puts a 4000 ms timeout on every request it issues.
        /// </summary>
        private class TimeoutWebClient : WebClient
        {
            protected override WebRequest GetWebRequest(Uri address)
            {
                WebRequest request = base.GetWebRequest(address);
                request.Timeout = 4000;
                return request;
            }
        }
    }
}
