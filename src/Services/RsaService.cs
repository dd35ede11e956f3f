/*
 * Checks a license string and records the outcome in IsLicensed and LicenseData. GetLicenseData
 * decodes the string into user fields and a signature. ValidateLicense then verifies the signature
 * with an embedded RSA public key and SHA-512 and checks the end date.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using wellevia.Data;
using wellevia.Interfaces;

namespace wellevia.Services
{
    using Logging;

    internal class RsaService : IRsaService
    {
        private readonly ILogger _log;
        /// <summary>
        /// Public key in the XML form that FromXmlString reads; only verification needs it.
        /// </summary>
        private readonly string _publicKey = @"<RSAKeyValue><Modulus>qKEPHsQm90h4C+PPanMO3NdG1ViI8pl77VIgKpXrCFGEqcNsR8BAB7URjgnJ1oaQjJTYdtFNG5YmjqfVxXP+roo+Xsr+wYwMojfOcnAZtky8LRgXJzJwYju7drIAQlk83pZTL79mica78DJk25FcXO12G7tvEUe2y96wpyMbIUcvOrFodqGpYoEjv1nJ1fbpRhM+u76y10cNxdwuzasAW5R4lIM/o4ZxpgMkJkVPZ3NCDbBBSHzDCJZQerXeKTflolCxm5QqvOOJJKzdKUgZTGUlUQT2/OKuEz+T1LfyiPUljkQwmclZgQN29Q8hGgj7HoQVQDNPh0FMVUDfa2+FyQ==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        public RsaService(ILogger log)
        {
            _log = log;
        }

        /// <summary>
        /// Returns IsLicensed, which becomes true only when the signature verifies and the current
        /// time is not past EndDate.
        /// </summary>
        public bool ValidateLicense(string licenseText)
        {
            var licenseData = GetLicenseData(licenseText);
            if (licenseData == null)
            {
                IsLicensed = false;
                LicenseData = null;
                return IsLicensed;
            }

            try
            {
                using (var csp = new RSACryptoServiceProvider())
                {
                    try
                    {
                        csp.FromXmlString(_publicKey);
                        // The signed bytes are the UTF-8 bytes of the Base64 user part as it
                        // appears in the license, not the decoded fields.
                        var isValidated = csp.VerifyData(licenseData.UserData, CryptoConfig.MapNameToOID("SHA512"), licenseData.SignatureData);
                        if (isValidated)
                        {
                            // The end date itself still counts as valid.
                            if (DateTime.Now.CompareTo(licenseData.EndDate) <= 0)
                            {
                                IsLicensed = true;
                                LicenseData = licenseData;
                            }
                            else
                            {
                                _log.Warn("License expired on " + licenseData.EndDate.ToShortDateString());
                            }
                        }
                        else
                        {
                            _log.Warn("License signature not verified!");
                        }
                    }
                    finally
                    {
                        // Keeps the key container from being stored in the provider after the
                        // object is disposed.
                        csp.PersistKeyInCsp = false;
                    }
                }
            }
            catch (Exception e)
            {
                _log.Warn("License is invalid!", e);
            }

            return IsLicensed;
        }

        public bool IsLicensed { get; private set; }
        public LicenseData LicenseData { get; private set; }

        /// <summary>
        /// The license is Base64 of "userPart|signature". The user part is Base64 of
        /// "id|email|endDate|userName", and the signature is Base64 bytes. Any decoding failure or
        /// missing field yields null with a warning.
        /// </summary>
        public LicenseData GetLicenseData(string licenseText)
        {
            try
            {
                // Text under 512 characters is rejected before any decoding.
                if (string.IsNullOrWhiteSpace(licenseText) || licenseText.Length < 512)
                {
                    return null;
                }

                var licenseParts = Encoding.UTF8.GetString(Convert.FromBase64String(licenseText)).Split('|');
                var userData = Encoding.UTF8.GetString(Convert.FromBase64String(licenseParts[0])).Split('|');
                return new LicenseData()
                {
                    Id = userData[0], Email = userData[1], EndDate = DateTime.Parse(userData[2]), UserName = userData[3],
                    UserData = Encoding.UTF8.GetBytes(licenseParts[0]), SignatureData = Convert.FromBase64String(licenseParts[1])
                };
            }
            catch (Exception e)
            {
                _log.Warn("License is invalid!", e);
                return null;
            }
        }
    }
}
