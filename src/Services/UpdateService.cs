/*
 * Talks to the update server by posting form data to the configured UpdateUrl and deserializing a
 * <Product> XML reply. Three paths use that reply: a background new-version check, a per-file
 * update list, and a license-seat check before registration. Each reply that is checked also goes
 * through ValidateProduct, which can remove the stored license. Downloading writes the selected
 * files, and a downloaded executable is first checked against its SHA-256 value before it replaces
 * the running file.
 */
using wellevia.Data;
using wellevia.Events;
using wellevia.Interfaces;
using wellevia.Logging;
using wellevia.ViewModels;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Xml.Serialization;

namespace wellevia.Services
{
    internal class UpdateService : IUpdateService
    {
        private readonly ILogger _log;
        private readonly IEventAggregator _eventAggregator;
        private readonly IUtilsService _utilsService;
        private readonly IRsaService _rsaService;
        private readonly IDataService _dataService;
        private string _noVersion = "0.0.0.0";

        internal UpdateService(ILogger log, IEventAggregator eventAggregator, IDataService dataService, IUtilsService utilsService, IRsaService rsaService)
        {
            _log = log;
            _eventAggregator = eventAggregator;
            _utilsService = utilsService;
            _dataService = dataService;
            _rsaService = rsaService;
        }

        /// <summary>
        /// Set only by CheckNewVersion; it stays false until a valid reply reports a higher
        /// version.
        /// </summary>
        public bool NewVersionAvailable { get; set; } = false;

        /// <summary>
        /// Delay is in milliseconds; zero or less starts at once. The e-mail is sent only while
        /// licensed, otherwise an empty string is sent.
        /// </summary>
        public async void CheckNewVersion(int delay)
        {
            try
            {
                await Task.Run(async () =>
                {
                    if (delay > 0)
                    {
                        await Task.Delay(delay);
                    }

                    UpdateData data = await GetProductUpdateResponse("brun_auto", _rsaService.IsLicensed ? _rsaService.LicenseData?.Email : string.Empty);
                    if (data.IsValidResponse)
                    {
                        var newProduct = GetProductFromXml(data.Response);
                        if (newProduct != null)
                        {
                            NewVersionAvailable = new Version(newProduct.Version).CompareTo(new Version(_utilsService.CurrentVersion)) > 0;
                            ValidateProduct(newProduct);
                        }
                    }
                    else
                    {
                        _log.Warn(data.Error);
                    }
                });
            }
            catch (Exception ex)
            {
                // Nothing awaits an async void method, so an exception left here would end the program.
                _log.Error("Could not check for a new version.", ex);
            }
        }

        /// <summary>
        /// Builds the list of downloadable files from a fresh reply; an invalid reply yields an
        /// empty list and shows an error dialog.
        /// </summary>
        public async Task<IEnumerable<Item>> CheckForUpdates()
        {
            List<Item> items = [];

            await Task.Run(async () =>
            {
                UpdateData data = await GetProductUpdateResponse(_utilsService.CurrentProductCode, _rsaService.IsLicensed ? _rsaService.LicenseData?.Email : string.Empty);
                if (data.IsValidResponse)
                {
                    Product newProduct = GetProductFromXml(data.Response);
                    if (newProduct != null)
                    {
                        foreach (Item item in newProduct.Items)
                        {
                            // Takes the number before the first space, so "1234 KB" gives 1234. A
                            // first word that is not an integer makes int.Parse throw, and the
                            // exception reaches the caller through the awaited task.
                            item.SizeInt = int.Parse(item.Size.Split(' ')[0]);
                            // An item without its own version inherits the product version, so the
                            // comparisons below always have a value.
                            if (string.IsNullOrWhiteSpace(item.Version))
                            {
                                item.Version = newProduct.Version;
                            }

                            // The extension chooses the server sub-path, the local destination and
                            // the preselection. An item with any other extension is still added,
                            // but without a source or destination.
                            switch (Path.GetExtension(item.Name))
                            {
                                case ".exe":
                                    item.Source = new Uri(newProduct.Url + newProduct.PathExe + item.Name);
                                    item.Destination = Path.Combine(_utilsService.CurrentFolder, item.Name);
                                    item.Description = TranslationService.GetValue("MainExecutableFile");
                                    // The executable is preselected only when the server version
                                    // is strictly newer than the running one.
                                    item.IsSelected = new Version(newProduct.Version).CompareTo(new Version(_utilsService.CurrentVersion)) > 0;
                                    item.LocalVersion = _utilsService.CurrentVersion;
                                    break;
                                case ".ini":
                                    item.Source = new Uri(newProduct.Url + newProduct.PathIni + item.Name);
                                    item.Destination = Path.Combine(_utilsService.CurrentFolder, "lang", item.Name);
                                    item.Description = TranslationService.GetValue("TranslationFileFor") + " " + item.Desc;
                                    // Existing language files are preselected when the server copy
                                    // is newer. A file that is not installed shows the "Not
                                    // installed" text and keeps whatever IsSelected value came
                                    // from the XML.
                                    if (File.Exists(item.Destination))
                                    {
                                        item.LocalVersion = GetLanguageFileVersion(item.Destination);
                                        item.IsSelected = new Version(item.Version).CompareTo(new Version(item.LocalVersion)) > 0;
                                    }
                                    else
                                    {
                                        item.LocalVersion = TranslationService.GetValue("NotInstalled");
                                    }
                                    break;
                                case ".pdf":
                                    item.Source = new Uri(newProduct.Url + newProduct.PathPdf + item.Name);
                                    item.Destination = Path.Combine(_utilsService.CurrentFolder, item.Name);
                                    item.Description = TranslationService.GetValue("UserManual");
                                    if (File.Exists(item.Destination))
                                    {
                                        item.LocalVersion = GetUserManualFileVersion(item.Destination);
                                        item.IsSelected = new Version(item.Version).CompareTo(new Version(item.LocalVersion)) > 0;
                                    }
                                    else
                                    {
                                        item.LocalVersion = TranslationService.GetValue("NotInstalled");
                                    }
                                    break;
                            }
                            items.Add(item);
                        }
                        // Seat validation runs only after every item has been processed.
                        ValidateProduct(newProduct);
                    }
                }
                else
                {
                    // The raw response, or the exception text stored in it, is logged, and the
                    // user sees the shorter error text in a dialog.
                    _log.Error("The returned response does not match the expected XML format: " + Environment.NewLine + data.Response);
                    _eventAggregator.Publish(new ModalOpenEvent(new MessageViewModel(_eventAggregator, TranslationService.GetValue("Error"), data.Error)));
                }
            });

            return items;
        }

        /// <summary>
        /// Downloads items one at a time in the given order. Any failure aborts the remaining
        /// items, while files already written stay in place. The return value is true only when the
        /// executable was replaced.
        /// </summary>
        public async Task<bool> DownloadUpdates(IEnumerable<Item> items)
        {
            bool restartRequired = false;

            await Task.Run(async () =>
            {
                foreach (Item item in items)
                {
                    // GetByteArrayAsync throws on a non-success status, which ends the loop.
                    var res = await _utilsService.HttpClient.GetByteArrayAsync(item.Source);

                    switch (Path.GetExtension(item.Name))
                    {
                        case ".exe":
                            // The new executable is installed only when it is the file that the update server listed.
                            if (!string.Equals(Convert.ToHexString(SHA256.HashData(res)), item.Sha256, StringComparison.OrdinalIgnoreCase))
                            {
                                throw new InvalidDataException($"The downloaded {item.Name} does not match its checksum.");
                            }
                            // The new executable is first written under a temporary name. The
                            // running file is then moved to brun.bak, which frees its name for the
                            // final move that puts the new file in place.
                            var bakPath = Path.Combine(_utilsService.CurrentFolder, "brunnew.bak");
                            File.WriteAllBytes(bakPath, res);
                            // The backup of an earlier update is overwritten.
                            File.Move(_utilsService.CurrentFile, Path.Combine(_utilsService.CurrentFolder, "brun.bak"), true);
                            File.Move(bakPath, _utilsService.CurrentFile);
                            restartRequired = true;
                            break;
                        case ".ini":
                            // CreateDirectory does nothing when the folder already exists, so this
                            // is safe on every run.
                            _ = Directory.CreateDirectory(Path.Combine(_utilsService.CurrentFolder, "lang"));
                            File.WriteAllBytes(item.Destination, res);
                            break;
                        case ".pdf":
                            File.WriteAllBytes(item.Destination, res);
                            break;
                    }
                }
            });

            return restartRequired;
        }

        /// <summary>
        /// Returns false only when a valid reply shows seats in use reaching the available count;
        /// for example, LSU 3 with LSA 3 refuses. Any network or format failure returns true and
        /// leaves the decision to offline validation.
        /// </summary>
        public async Task<bool> CanRegister(LicenseData licenseData)
        {
            bool canRegister = true;

            await Task.Run(async () =>
            {
                UpdateData data = await GetProductUpdateResponse("brun_auto", licenseData?.Email);
                if (data.IsValidResponse)
                {
                    Product product = GetProductFromXml(data.Response);
                    if (product != null && product.LSU >= product.LSA)
                    {
                        _log.Warn($"License is currently used on {product.LSU} devices. Available license seats is {product.LSA}. License can not be applied.");
                        canRegister = false;
                    }
                }
                else
                {
                    _log.Warn("Could not validate the license data online. Continuing with offline validation. " + data.Error);
                }
            });

            return canRegister;
        }

        /// <summary>
        /// Win32 call used by GetId to read the volume serial number of C:\.
        /// </summary>
        [DllImport("Kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool GetVolumeInformation(
            string RootPathName,
            StringBuilder VolumeNameBuffer,
            int VolumeNameSize,
            ref uint VolumeSerialNumber,
            ref uint MaximumComponentLength,
            ref uint FileSystemFlags,
            StringBuilder FileSystemNameBuffer,
            int nFileSystemNameSize);

        /// <summary>
        /// Posts the product code and, when a machine id is available, machine, OS, runtime and
        /// license fields. Error is set only on the failure paths: a reply that does not start with
        /// "&lt;Product&gt;", a non-success status, or an exception. Response keeps the raw text
        /// for logging.
        /// </summary>
        private async Task<UpdateData> GetProductUpdateResponse(string product, string prodlic)
        {
            UpdateData updateData = new UpdateData();
            try
            {
                var values = new Dictionary<string, string>
                {
                    { "product", product }
                };
                string machineId = GetId();

                // Without a machine id, only the product code is sent.
                if (!string.IsNullOrEmpty(machineId))
                {
                    values.Add("machine_id", machineId);
                    values.Add("machine_name", Environment.MachineName.ToString());
                    values.Add("os_vers", Environment.OSVersion.ToString());
                    values.Add("os_arch", RuntimeInformation.OSArchitecture.ToString());
                    values.Add("net_vers", RuntimeInformation.FrameworkDescription.ToString());
                    values.Add("prod_vers", _utilsService.CurrentVersion);
                    values.Add("prod_arch", RuntimeInformation.ProcessArchitecture.ToString());
                    values.Add("prod_lic", prodlic);
                }

                FormUrlEncodedContent content = new(values);
                using HttpResponseMessage response = await _utilsService.HttpClient.PostAsync(_dataService.Data.Settings.UpdateUrl, content);

                if (response.IsSuccessStatusCode)
                {
                    string responseString = await response.Content.ReadAsStringAsync();
                    // The check is on the exact leading text, so a reply starting with whitespace
                    // or an XML declaration also counts as the wrong format.
                    if (!responseString.StartsWith("<Product>"))
                    {
                        updateData.Response = responseString;
                        updateData.Error = TranslationService.GetValue("CheckFailureFormat");
                    }
                    else
                    {
                        updateData.Response = responseString;
                    }
                }
                else
                {
                    // For example, a 503 reply gives the CheckFailureStatus text followed by "
                    // 503".
                    updateData.Error = $"{TranslationService.GetValue("CheckFailureStatus")} {(int)response.StatusCode}";
                }
            }
            catch (Exception ex)
            {
                // On an exception, Response holds the full exception text, which CheckForUpdates
                // then logs.
                updateData.Response = ex.ToString();
                updateData.Error = ex.Message;
            }

            return updateData;
        }

        /// <summary>
        /// Returns null after logging the reply and the exception when the XML does not deserialize
        /// into a Product; callers treat null as "no data".
        /// </summary>
        private Product GetProductFromXml(string xml)
        {
            try
            {
                XmlSerializer serializer = new XmlSerializer(typeof(Product));
                using (TextReader reader = new StringReader(xml))
                {
                    return (Product)serializer.Deserialize(reader);
                }
            }
            catch (Exception ex)
            {
                _log.Error($"Server response:{Environment.NewLine}{xml}{Environment.NewLine}{ex.ToString()}");
                return null;
            }
        }

        private string GetLanguageFileVersion(string file)
        {
            try
            {
                using StreamReader sr = new(file);
                Match match = Regex.Match(sr.ReadLine() ?? _noVersion, @"\d+(?:\.\d+)+");
                return match.Success ? match.Value : _noVersion;
            }
            catch
            {
                return _noVersion;
            }
        }

        /// <summary>
        /// Scans the manual line by line for the version marker and extracts the number between
        /// double underscores. For example, "__1.4__" gives "1.4". With no marker, or on any read
        /// error, the result is 0.0.0.0.
        /// </summary>
        private string GetUserManualFileVersion(string file)
        {
            try
            {
                using StreamReader sr = new(file);
                while (!sr.EndOfStream)
                {
                    var line = sr.ReadLine();
                    if (line.IndexOf("https://vendor.example/pdfversion__") > 0)
                    {
                        Match match = Regex.Match(line ?? _noVersion, @"__\d+(?:\.\d+)+__");
                        return match.Success ? match.Value.Replace("__", string.Empty) : _noVersion;
                    }
                }
            }
            catch
            {
                return _noVersion;
            }
            return _noVersion;
        }

        private string GetId()
        {
            uint serNum = 0;
            uint maxCompLen = 0;
            uint volFlags = 0;

            try
            {
                // The buffers of 255 characters receive the volume and file system names, which
                // are not used; only the serial number matters.
                bool isReading = GetVolumeInformation(@"C:\", new StringBuilder(255), 255, ref serNum, ref maxCompLen, ref volFlags, new StringBuilder(255), 255);
                if (isReading)
                {
                    using var sha1 = SHA1.Create();
                    // Hashes the serial number written as invariant decimal text. The hex string
                    // with dashes removed is 40 uppercase characters. Any failure returns null, so
                    // no machine fields are sent.
                    byte[] hash = sha1.ComputeHash(Encoding.UTF8.GetBytes(serNum.ToString(CultureInfo.InvariantCulture)));
                    return BitConverter.ToString(hash).Replace("-", "");
                }
            }
            catch { }

            return null;
        }

        private void ValidateProduct(Product product)
        {
            // Acts only when seats in use exceed those available and local validation with an
            // empty string fails. Equality does not trigger removal here, unlike the stricter test
            // in CanRegister.
            if (product.LSU > product.LSA && !_rsaService.ValidateLicense(string.Empty))
            {
                _log.Warn($"License is currently used on {product.LSU} devices which is more than the allowed {product.LSA} license seats. License will be removed.");
                // Along with the license, the icon size is reset to 16. The change is then saved
                // through SaveDataEvent.
                _dataService.Data.Settings.IconSize = 16;
                _dataService.Data.License = null;
                _eventAggregator.Publish(new SaveDataEvent());
                // Starts another background check after one second, which runs ValidateProduct
                // again on the fresh reply.
                CheckNewVersion(1000);
            }
        }
    }
}
