/*
 * Shows the standard open-file, save-file and folder-picker dialogs and returns the chosen path,
 * or null when the user cancels. Paths from the two file dialogs go through GetUncPath. On each
 * call it reads the current user's mapped network drives from the registry. When a path begins
 * with a mapped drive, it rewrites the path onto that share's UNC root. Folder paths are returned
 * as the dialog gives them, without that rewrite.
 */
#nullable disable

using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using wellevia.Interfaces;


namespace wellevia.Services
{
    internal  class DialogService : IDialogService
    {
        /// <summary>
        /// Returns null on cancel. With DereferenceLinks off, picking a shortcut yields the
        /// shortcut file's own path rather than its target.
        /// </summary>
        public string BrowseForFile(string filter, string title, string directory)
        {
            OpenFileDialog fileDialog = new()
            {
                DereferenceLinks = false,
                Multiselect = false,
                CheckFileExists = true,
                CheckPathExists = true,
                Filter = filter,
                Title = title,
                InitialDirectory = directory
            };

            string location = null;
            if (fileDialog.ShowDialog() == true)
            {
                location = GetUncPath(fileDialog.FileName);
            }

            return location;
        }

        public string BrowseForFolder(string description)
        {
            string selectedPath = null;
            // Unlike the file dialogs, the chosen folder is not passed through GetUncPath, so a
            // folder on a mapped drive comes back with its drive letter.
            var dialog = new System.Windows.Forms.FolderBrowserDialog
            {
                ShowNewFolderButton = true,
                UseDescriptionForTitle = true,
                Description = description
            };

            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                selectedPath = dialog.SelectedPath;
            }

            return selectedPath;
        }

        /// <summary>
        /// The dialog opens in the user's Documents folder with fileName filled in. It returns null
        /// on cancel, otherwise the chosen path after UNC rewriting.
        /// </summary>
        public string SaveFileLocation(string filter, string title, string fileName)
        {
            SaveFileDialog fileDialog = new()
            {
                Filter = filter,
                InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                Title = title,
                FileName = fileName
            };

            string location = null;
            if (fileDialog.ShowDialog() == true)
            {
                location = GetUncPath(fileDialog.FileName);
            }

            return location;
        }

        static string GetUncPath(string fullPath)
        {
            // Already a UNC path or too short to be a mapped drive path (e.g. "C:\")
            if (fullPath.StartsWith(@"\") || fullPath.Length < 3)
            {
                return fullPath;
            }

            var mappedDrives = GetAllMappedNetworkDrives();
            if (!mappedDrives.Any())
            {
                return fullPath;
            }

            // Upper-casing lets "z:" look up "Z:". The dictionary compares keys case-sensitively,
            // so a match also needs the registry subkey name to be upper case.
            string driveId = fullPath.Substring(0, 2).ToUpperInvariant();
            if (mappedDrives.TryGetValue(driveId, out string shareName))
            {
                // Only the leading drive id is swapped, in either case. With "Z:" mapped to
                // "\\srv\share", "z:\a.txt" becomes "\\srv\share\a.txt".
                return shareName + fullPath.Substring(2);
            }

            return fullPath;
        }

        /// <summary>
        /// Builds a map from a drive id such as "Z:" to the RemotePath stored under HKCU\Network,
        /// which holds one subkey per drive. A missing Network key gives an empty map. A drive
        /// whose RemotePath is missing or empty is left out.
        /// </summary>
        static Dictionary<string, string> GetAllMappedNetworkDrives()
        {
            var mappedDrives = new Dictionary<string, string>();
            using (var networkKey = Registry.CurrentUser.OpenSubKey("Network"))
            {
                if (networkKey is null)
                {
                    return mappedDrives;
                }

                var driveLetters = networkKey.GetSubKeyNames();
                foreach (string driveLetter in driveLetters)
                {
                    using (var driveKey = Registry.CurrentUser.OpenSubKey("Network\\" + driveLetter))
                    {
                        if (driveKey is null)
                        {
                            return mappedDrives;
                        }

                        string shareName = driveKey.GetValue("RemotePath", string.Empty).ToString();
                        if (!string.IsNullOrEmpty(shareName))
                        {
                            mappedDrives.Add(driveLetter + ":", shareName);
                        }
                    }
                }
            }

            return mappedDrives;
        }
    }
}
