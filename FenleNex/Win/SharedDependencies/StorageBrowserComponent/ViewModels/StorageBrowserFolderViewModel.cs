using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using FenleNex.Win.SharedDependencies.StorageBrowserComponent.Constants;
using FenleNex.Win.SharedDependencies.StorageBrowserComponent.Indexing;

namespace FenleNex.Win.SharedDependencies.StorageBrowserComponent.ViewModels
{
    /// <summary>
    /// One folder of the tree. Its subfolders are listed when it is first expanded; selecting it
    /// makes it the browser's selected folder. A folder made here has no index entry yet: it
    /// exists on the storage once something is written into it.
    /// </summary>
    public class StorageBrowserFolderViewModel : INotifyPropertyChanged
    {
        private readonly IIndexDirectory _directory;
        private readonly StorageBrowserViewModel _browser;
        private bool _isExpanded;
        private bool _isSelected;
        private bool _loaded;

        public event PropertyChangedEventHandler PropertyChanged;

        public StorageBrowserFolderViewModel(IIndexDirectory directory, string fullPath, StorageBrowserFolderViewModel parent, StorageBrowserViewModel browser)
        {
            _directory = directory;
            _browser = browser;
            FullPath = fullPath;
            Parent = parent;
            // Without an index entry, the name is the last backslash-separated segment, e.g.
            // "A\B\New folder" gives "New folder".
            Name = directory?.Name ?? fullPath.Split('\\').Last();
        }

        public string Name { get; }

        public string FullPath { get; }

        public StorageBrowserFolderViewModel Parent { get; }

        public ObservableCollection<StorageBrowserFolderViewModel> Children { get; } = new ObservableCollection<StorageBrowserFolderViewModel>();

        public bool IsExpanded
        {
            get => _isExpanded;
            set
            {
                _isExpanded = value;
                // Children are listed only once, on the first expansion, so later index changes
                // are not shown. A folder without an index entry never lists any.
                if (value && !_loaded && _directory != null)
                {
                    _loaded = true;
                    foreach (var directory in _directory.Directories)
                    {
                        Children.Add(new StorageBrowserFolderViewModel(directory, directory.FullPath, this, _browser));
                    }
                }
                OnPropertyChanged(nameof(IsExpanded));
            }
        }

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                _isSelected = value;
                // Deselecting leaves the browser's selected folder as it is. Only selecting sets
                // it.
                if (value)
                {
                    _browser.SelectedDirectory = this;
                }
                OnPropertyChanged(nameof(IsSelected));
            }
        }

        /// <summary>
        /// Adds "New folder" (or "New folder (2)" ...) under this folder and selects it.
        /// </summary>
        public void createTempFolder()
        {
            // Expanding first loads the existing subfolders, so the name check below sees them.
            IsExpanded = true;
            var name = StorageBrowserItemConstants.NewFolderName;
            // Numbering starts at (2): with "New folder" and "New folder (2)" taken, the new one
            // is "New folder (3)". Names are compared case-sensitively.
            for (var i = 2; Children.Any(child => child.Name == name); i++)
            {
                name = $"{StorageBrowserItemConstants.NewFolderName} ({i})";
            }

            // At the root the path is empty, so the name alone becomes the path.
            var folder = new StorageBrowserFolderViewModel(null, string.IsNullOrEmpty(FullPath) ? name : FullPath + "\\" + name, this, _browser);
            Children.Add(folder);
            folder.IsSelected = true;
        }

        private void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
