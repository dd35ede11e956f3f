using System.Collections.Generic;
using System.Threading.Tasks;
using wellevia.Data;

namespace wellevia.Interfaces
{
    public interface IUpdateService
    {
        bool NewVersionAvailable { get; set; }
        void CheckNewVersion(int delay);
        Task<IEnumerable<Item>> CheckForUpdates();
        Task<bool> DownloadUpdates(IEnumerable<Item> items);
        Task<bool> CanRegister(LicenseData licenseData);
    }
}
