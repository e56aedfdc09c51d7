/*
 * Backs a storage browser dialog by wrapping a StorageBrowserViewModel built from an index root
 * and view mode. It copies that view model's selected directory into SelectedFolder, shows or
 * hides the dialog's buttons by view mode, and ends the dialog through the dialog service. The
 * select command stores the chosen path as the callback result before setting a true dialog
 * result. OK and Cancel only set the dialog result.
 */
using System.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FenleNex.Win.SharedDependencies.StorageBrowserComponent.Indexing;
using FenleNex.Win.SharedDependencies.StorageBrowserComponent.ViewModels;
using System.Windows.Input;
using static FenleNex.Win.SharedDependencies.StorageBrowserComponent.Constants.StorageBrowserItemConstants;
using FenleNex.Win.SharedDependencies.StorageBrowserComponent.Constants;
using System.Windows;
using DialogComponent;

namespace FenleNex.Win.SharedDependencies.StorageBrowserDialog.ViewModels
{
	public class StorageBrowserDialogViewModel : INotifyPropertyChanged
	{
		StorageBrowserViewModel _storageBrowserVM;

		DialogServiceComponent _dialogService = null;

		public event PropertyChangedEventHandler PropertyChanged;
		public ICommand NewFolderClick { get; set; }
		public ICommand OkClick { get; set; }
		public ICommand SelectClick { get; set; }
		public ICommand CancelClick { get; set; }

		private string _selectedFolder = null;
		private StorageBrowserFolderViewModel _selectedFolderViewModel = null;

		private Visibility _newFolderVisibility = Visibility.Collapsed;
		private Visibility _selectionVisibility = Visibility.Collapsed;
		private Visibility _noSelectionVisibility = Visibility.Collapsed;

		/// <summary>
		/// The tree must have at least one root, since TreeviewRoot[0] is read directly. The root
		/// starts selected, so Select returns the root's path even if the user never clicks a
		/// folder.
		/// </summary>
		public StorageBrowserDialogViewModel(IIndexRoot indexRoot, ViewMode viewMode, DialogServiceComponent dialogService)
		{
			_storageBrowserVM = new StorageBrowserViewModel(indexRoot, viewMode);
			_dialogService = dialogService;

			NewFolderClick = new RelayCommand(CreateNewFolder);
			SelectClick = new RelayCommand(CloseResultDialog);
			OkClick = new RelayCommand(CloseDialog);
			CancelClick = new RelayCommand(CancelCloseDialog);

			_storageBrowserVM.PropertyChanged += _storageBrowserVM_PropertyChanged;
			StorageBrowserVM.TreeviewRoot[0].IsExpanded = true;

			SelectedFolder = StorageBrowserVM.TreeviewRoot[0].FullPath;
			_selectedFolderViewModel = StorageBrowserVM.TreeviewRoot[0];

			setViewMode(viewMode);
		}

		/// <summary>
		/// This handler reacts to any property change on the inner view model, not only the
		/// selection. A null SelectedDirectory sets SelectedFolder to null, which makes
		/// CreateNewFolder do nothing.
		/// </summary>
		private void _storageBrowserVM_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{			
			_selectedFolderViewModel = _storageBrowserVM.SelectedDirectory;
			SelectedFolder = _storageBrowserVM.SelectedDirectory?.FullPath;
		}

		public StorageBrowserViewModel StorageBrowserVM
		{
			get
			{
				return _storageBrowserVM;
			}
			set
			{
				_storageBrowserVM = value;
			}
		}

		public string SelectedFolder
		{
			get
			{
				return _selectedFolder;
			}
			set
			{
				_selectedFolder = value;				
				OnPropertyChanged("SelectedFolder");
			}
		}

		public Visibility NewFolderVisibility
		{
			get
			{
				return _newFolderVisibility;
			}
			set
			{
				_newFolderVisibility = value;				
				OnPropertyChanged("NewFolderVisibility");
			}
		}

		public Visibility SelectionVisibility
		{
			get
			{
				return _selectionVisibility;
			}
			set
			{
				_selectionVisibility = value;
				OnPropertyChanged("SelectionVisibility");
			}
		}

		public Visibility NoSelectionVisibility
		{
			get
			{
				return _noSelectionVisibility;
			}
			set
			{
				_noSelectionVisibility = value;
				OnPropertyChanged("NoSelectionVisibility");
			}
		}

		/// <summary>
		/// This method only ever sets values to Visible. Every other panel keeps its Collapsed
		/// default, and a mode not listed leaves all three collapsed. For example, Folders shows
		/// both the new-folder and selection controls, while None shows only the no-selection
		/// panel.
		/// </summary>
		private void setViewMode(ViewMode viewMode)
		{
			switch (viewMode)
			{
				case ViewMode.FilesAndFolders:
					SelectionVisibility = Visibility.Visible;
					break;
				case ViewMode.Files:
					SelectionVisibility = Visibility.Visible;
					break;
				case ViewMode.Folders:
					NewFolderVisibility = Visibility.Visible;
					SelectionVisibility = Visibility.Visible;
					break;
				case ViewMode.None:
					NoSelectionVisibility = Visibility.Visible;
					break;
				case ViewMode.FolderOnly:
					SelectionVisibility = Visibility.Visible;
					break;
			}
		}

		/// <summary>
		/// The check is on the path string, not on the view model. It relies on both fields being
		/// set together, as the constructor and change handler do.
		/// </summary>
		private void CreateNewFolder()
		{
			if(_selectedFolder != null)
			{
				_selectedFolderViewModel.createTempFolder();
			}
		}
		private void CloseResultDialog()
		{
			_dialogService.DialogCallbackResult = _selectedFolder;
			_dialogService.Dialog.DialogResult = true;
		}

		/// <summary>
		/// Unlike CloseResultDialog, this leaves DialogCallbackResult unchanged.
		/// </summary>
		private void CloseDialog()
		{
			_dialogService.Dialog.DialogResult = true;
		}

		private void CancelCloseDialog()
		{
			_dialogService.Dialog.DialogResult = false;
		}

		/// <summary>
		/// The setters pass names explicitly. CallerMemberName only supplies the name when a caller
		/// omits it.
		/// </summary>
		protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = "")
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}
	}
}
