using System.Collections.Generic;
using System.ComponentModel;
using FenleNex.Win.SharedDependencies.StorageBrowserComponent.Constants;
using FenleNex.Win.SharedDependencies.StorageBrowserComponent.Indexing;

namespace FenleNex.Win.SharedDependencies.StorageBrowserComponent.ViewModels
{
    /// <summary>
    /// The folder tree of one storage, starting at its root, and the folder selected in it.
    /// </summary>
    public class StorageBrowserViewModel : INotifyPropertyChanged
    {
        private StorageBrowserFolderViewModel _selectedDirectory;

        public event PropertyChangedEventHandler PropertyChanged;

        public StorageBrowserViewModel(IIndexRoot indexRoot, ViewMode viewMode)
        {
            ViewMode = viewMode;
            TreeviewRoot = new List<StorageBrowserFolderViewModel> { new StorageBrowserFolderViewModel(indexRoot, indexRoot.FullPath ?? string.Empty, null, this) };
        }

        public ViewMode ViewMode { get; }

        public IList<StorageBrowserFolderViewModel> TreeviewRoot { get; }

        public StorageBrowserFolderViewModel SelectedDirectory
        {
            get => _selectedDirectory;
            set
            {
                _selectedDirectory = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SelectedDirectory)));
            }
        }
    }
}
