/*
 * Lets the user pick an icon for one or more shortcuts from a grid of images. The constructor
 * tries to open the file named in the first shortcut's Icon value and, if that yields nothing,
 * falls back to the icons folder beside the program. The browse command loads any other file the
 * same way. Images holds the candidates, and SelectedItem drives Header and enables OK. OK writes
 * the chosen SavePath into every shortcut, asks for each image to be reloaded and closes the
 * modal.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using wellevia.Common;
using wellevia.Data;
using wellevia.Events;
using wellevia.Interfaces;
using wellevia.Services;
using static System.Environment;

namespace wellevia.ViewModels
{
    internal class ImageSelectorViewModel : ObservableObject
    {
        private readonly IEventAggregator _eventAggregator;
        private readonly IDataService _dataService;
        private readonly IImageService _imageService;
        private readonly IDialogService _dialogService;
        /// <summary>
        /// Every shortcut in this set receives the same icon on OK.
        /// </summary>
        private readonly IEnumerable<Shortcut> _shortcuts;

        private RelayCommand _okCommand;
        private RelayCommand _cancelCommand;
        private RelayCommand _localFilesCommand;
        private RelayCommand _browseFileCommand;

        ImageData _selectedItem;
        /// <summary>
        /// Starting folder for the browse dialog; it is set only when the constructor's Icon path
        /// resolves to an existing file.
        /// </summary>
        private string _lastFolder;

        //constructor
        #region Constructor

        internal ImageSelectorViewModel(IEventAggregator eventAggregator, IDataService dataService, IImageService imageService, IDialogService dialogService, IEnumerable<Shortcut> shortcuts)
        {
            _eventAggregator = eventAggregator;
            _dataService = dataService;
            _imageService = imageService;
            _dialogService = dialogService;
            _shortcuts = shortcuts;

            Images = new ObservableCollection<ImageData>();

            try
            {
                // Only the first shortcut's Icon is inspected, in the "file,index" form, e.g.
                // "%SystemRoot%\system32\shell32.dll,4".
                string path = shortcuts.FirstOrDefault()?.Icon;

                // The comma must come after the first character, and exactly two parts are
                // required, so a path containing a second comma is ignored. The index part is not
                // used; the whole file is scanned.
                if (!string.IsNullOrWhiteSpace(path) && path.IndexOf(',') > 0)
                {
                    string[] parts = path.Split(',');

                    if (parts.Length == 2)
                    {
                        // Expands environment variables and strips surrounding quotes; a blank
                        // file part becomes null, for which File.Exists returns false.
                        string resolvedPath = string.IsNullOrWhiteSpace(parts[0]) ? null : ExpandEnvironmentVariables(parts[0]).Trim('"');

                        if (File.Exists(resolvedPath))
                        {
                            _lastFolder = Path.GetDirectoryName(resolvedPath);
                            LoadFromFile(resolvedPath);
                        }
                    }
                }
            }
            finally
            {
                // Runs even if the parsing throws, so the list falls back to the local icons
                // whenever nothing was loaded; any exception still propagates afterwards.
                if (Images.Any() == false)
                    ExecuteLocalFilesCommand();
            }
        }

        #endregion

        //properties
        #region Properties

        public IDataService DataService => _dataService;
        public ObservableCollection<ImageData> Images { get; set; }
        public string Header => SelectedItem?.Name;

        public ImageData SelectedItem
        {
            get => _selectedItem;
            set
            {
                _selectedItem = value;
                OnPropertyChanged(nameof(SelectedItem));
                OnPropertyChanged(nameof(Header));
            }
        }

        public bool ShowNames
        {
            get => _dataService.Data.Settings.ShowNames;
            set
            {
                _dataService.Data.Settings.ShowNames = value;
                OnPropertyChanged(nameof(ShowNames));
            }
        }

        public ICommand OkCommand
        {
            get
            {
                // OK is enabled only while an image is selected.
                _okCommand ??= new RelayCommand(ExecuteOkCommand, () => SelectedItem != null);

                return _okCommand;
            }
        }

        public ICommand CancelCommand
        {
            get
            {
                _cancelCommand ??= new RelayCommand(ExecuteCancelCommand);

                return _cancelCommand;
            }
        }

        public ICommand LocalFilesCommand
        {
            get
            {
                _localFilesCommand ??= new RelayCommand(ExecuteLocalFilesCommand);

                return _localFilesCommand;
            }
        }

        public ICommand BrowseFileCommand
        {
            get
            {
                _browseFileCommand ??= new RelayCommand(ExecuteBrowseFileCommand);

                return _browseFileCommand;
            }
        }

        #endregion

        //private methods
        #region Private

        private void ExecuteOkCommand()
        {
            foreach (Shortcut shortcut in _shortcuts)
            {
                // Every shortcut gets the selected image's SavePath and its own LoadImageEvent,
                // before the single close event is published.
                shortcut.Icon = SelectedItem.SavePath;
                _eventAggregator.Publish(new LoadImageEvent(shortcut));
            }

            _eventAggregator.Publish(new ModalCloseEvent(this));
        }

        private void ExecuteCancelCommand()
        {
            _eventAggregator.Publish(new ModalCloseEvent(this));
        }

        private void ExecuteLocalFilesCommand()
        {
            // Replaces whatever was shown, including images loaded from a file.
            Images.Clear();

            string iconsFolderPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "icons");

            if (Directory.Exists(iconsFolderPath))
            {
                var pngFiles = Directory.EnumerateFiles(iconsFolderPath, "*.png", SearchOption.TopDirectoryOnly);
                var icoFiles = Directory.EnumerateFiles(iconsFolderPath, "*.ico", SearchOption.TopDirectoryOnly);
                // Only the top folder is searched; Union also drops duplicates, and the files are
                // shown sorted by full path.
                var files = pngFiles.Union(icoFiles).OrderBy(x => x).ToList();

                foreach (string file in files)
                {
                    Images.Add(new ImageData(file, _imageService.LoadImageFromPath(file)));
                }
            }
        }

        private void ExecuteBrowseFileCommand()
        {
            // Starts in the folder of the current icon, otherwise in the system directory; a
            // cancelled or empty result leaves the images as they are.
            string path = _dialogService.BrowseForFile(TranslationService.GetValue("AllFiles") + " (*.*)|*.*", TranslationService.GetValue("BrowseFileTitle"), _lastFolder ?? SystemDirectory);

            if (!string.IsNullOrWhiteSpace(path))
                LoadFromFile(path);
        }

        private void LoadFromFile(string filePath)
        {
            Images.Clear();

            // The extension is lowercased, so ".PNG" also counts as an image file.
            string ext = Path.GetExtension(filePath).ToLowerInvariant();

            if (ext == ".ico" || ext == ".png")
            {
                BitmapSource bmpSrc = _imageService.LoadImageFromPath(filePath);

                // A loose image file is stored with index -1, unlike the 0-based indexes used for
                // icons inside other files.
                if (bmpSrc != null)
                    Images.Add(new ImageData(filePath, -1, bmpSrc));
            }
            else
            {
                // Other files are probed for embedded icons at indexes 0 through 512, 513 calls in
                // all; each index that returns an image is added, and gaps are skipped.
                for (int iconIndex = 0; iconIndex <= 512; iconIndex++)
                {
                    BitmapSource bmpSrc = _imageService.LoadIconFromFileAndIndex(filePath, iconIndex);

                    if (bmpSrc != null)
                        Images.Add(new ImageData(filePath, iconIndex, bmpSrc));
                }
            }
        }

        #endregion
    }
}
