using wellevia.Data;

namespace wellevia.Interfaces
{
    public interface IRsaService
    {
        bool IsLicensed { get; }
        LicenseData LicenseData { get; }
        bool ValidateLicense(string licenseText);
        LicenseData GetLicenseData(string licenseText);
    }
}
