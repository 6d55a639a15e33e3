using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;

namespace LANDETRO.DebuglogViewer
{
	/// <summary>
	/// Represents a file browser for the disk. Supports multiple root directories,
	/// and allows for opening directories outside of those submitted directories.
	/// </summary>
	public partial class FileSystemBrowser : UserControl
	{
		// Provide event argument definition and event to use for opening files
		public class FileOpenEventArgs : RoutedEventArgs
		{
			/// <summary>
			/// Always holds at least one node when built from a single node; directly opened files
			/// may supply several.
			/// </summary>
			public ICollection<FileSystemNode> FileSystemNodes { get; protected set; }

			public FileOpenEventArgs(FileSystemNode fileSystemNode)
				: this(new[] { fileSystemNode })
			{
			}

			public FileOpenEventArgs(ICollection<FileSystemNode> fileSystemNodes) : base(FileOpenEvent)
			{
				FileSystemNodes = fileSystemNodes;
			}
		}

		public delegate void FileOpenEventHandler(object sender, FileOpenEventArgs e);

		/// <summary>
		/// Defaults to "*", which OpenDirectFiles treats as no filter and shows only the all-files
		/// entry.
		/// </summary>
		public static readonly DependencyProperty FileSearchPatternProperty =
			DependencyProperty.Register("FileSearchPattern",
			typeof (string), typeof (FileSystemBrowser), new UIPropertyMetadata("*"));
		/// <summary>
		/// Bubbling lets a containing window handle FileOpen without subscribing to this control
		/// directly.
		/// </summary>
		public static readonly RoutedEvent FileOpenEvent = EventManager.RegisterRoutedEvent(
			"FileOpen", RoutingStrategy.Bubble, typeof (FileOpenEventHandler), typeof (FileSystemBrowser));

		public event FileOpenEventHandler FileOpen
		{
			add { AddHandler(FileOpenEvent, value); }
			remove { RemoveHandler(FileOpenEvent, value); }
		}

		private void OnFileOpen(FileOpenEventArgs e)
		{
			RaiseEvent(e);
		}

		#region Exposed Properties

		/// <summary>
		/// Gets the pattern to use to search the file system.
		/// </summary>
		public string FileSearchPattern
		{
			get { return (string)GetValue(FileSearchPatternProperty); }
			set { SetValue(FileSearchPatternProperty, value); }
		}

		/// <summary>
		/// Gets the root nodes to display and the children.
		/// </summary>
		/// <remarks>
		/// These are the initial root directories, not the absolute root directory.
		/// </remarks>
		public ObservableCollection<FileSystemNode> Roots { get { return roots; } }
		private readonly ObservableCollection<FileSystemNode> roots = new ObservableCollection<FileSystemNode>();

		/// <summary>
		/// Gets the selected FileSystemNode in the tree view.
		/// </summary>
		public FileSystemNode SelectedNode { get { return fileSystemTreeView == null ? null : fileSystemTreeView.SelectedItem as FileSystemNode; } }

		protected CancellationTokenSource CancellationTokenSource { get; set; }

		#endregion Exposed Properties

		// Construct default control, create models
		public FileSystemBrowser()
		{
			InitializeComponent();
		}

		/// <summary>
		/// Loads the roots for the file system browser control.
		/// </summary>
		/// <remarks>
		/// This method should be called after all configurable properties of the control are configured.
		/// This is an asynchronous operation.
		/// </remarks>
		public void LoadRootsAsync()
		{
			// Clear the existing roots and capture the search pattern
			Roots.Clear();
			// The pattern is read on the UI thread before the task starts, because a dependency
			// property cannot be read from a worker thread.
			string fileSearchPattern = FileSearchPattern;

			// Create a new cancellation token for the browser to track its lifecycle
			if (CancellationTokenSource != null)
				CancellationTokenSource.Cancel();
			// Any earlier load is cancelled first, so an older load cannot add its roots after a
			// newer one has cleared the collection.
			CancellationTokenSource = new CancellationTokenSource();
			CancellationToken cancellationToken = CancellationTokenSource.Token;

			// Load the roots for the browser
			Task<ICollection<FileSystemNode>> loadTask = Task.Factory.StartNew(() => FileSystemNode.LoadRoots(fileSearchPattern), cancellationToken);
			// Errors from the load are routed to HandleErrors; the continuation runs only on
			// successful completion, so a failed or cancelled load leaves Roots empty.
			loadTask.HandleErrors();
			loadTask.ContinueWith((antecedent) =>
			{
				// Add the roots to the control
				foreach (FileSystemNode fileSystemNode in antecedent.Result)
				{
					// Runs on the UI thread through the captured synchronization context, because
					// Roots is bound to the tree view and must not be changed from a worker
					// thread.
					Roots.Add(fileSystemNode);
				}
			}, cancellationToken,
			TaskContinuationOptions.OnlyOnRanToCompletion,
			TaskScheduler.FromCurrentSynchronizationContext()).HandleErrors();
		}

		/// <summary>
		/// Deletes the file from the system designated by the given node.
		/// </summary>
		/// <param name="fileSystemNode">The node designating the file to delete.</param>
		/// <param name="shouldPromptUser">Whether to prompt the user with a confirmation before deleting the file.</param>
		protected void DeleteFile(FileSystemNode fileSystemNode, bool shouldPromptUser = true)
		{
			if (shouldPromptUser)
			{
				// The full path is shown so the user can confirm exactly which file is removed;
				// any answer other than Yes cancels.
				MessageBoxResult result = MessageBox.Show("Are you sure you want to permanently delete this file?" + Environment.NewLine + fileSystemNode.FullPath,
					"Delete File", MessageBoxButton.YesNo, MessageBoxImage.Warning);
				if (result != MessageBoxResult.Yes)
					return;
			}

			// Delete the file from the system
			File.Delete(fileSystemNode.FullPath);

			// Update state if the file was in a directory in the tree
			if (fileSystemNode.Parent != null)
			{
				// Nodes without a parent, such as files opened directly or root nodes, are deleted
				// from disk but have no tree collection to leave.
				fileSystemNode.Parent.Children.Remove(fileSystemNode);
			}
		}

		/// <summary>
		/// Opens a file (or files) on the system, not necessarily in any of the directories.
		/// </summary>
		public void OpenDirectFiles()
		{
			// Determine the filter to use to get all the files
			const string anyFiles = "All files (*.*)|*.*";
			string filter = anyFiles;
			string fileSearchPattern = FileSearchPattern;
			if (fileSearchPattern != "*")
			{
				// A pattern like "*.log|*.txt" becomes "*.log;*.txt", since the dialog filter uses
				// '|' to split description from pattern and ';' to join patterns within one entry.
				filter = fileSearchPattern.Replace('|', ';');
				filter = "Filtered files (" + filter + ")|" + filter + "|" + anyFiles;
			}
			
			// Open the file from the user's system
			OpenFileDialog openFile = new OpenFileDialog {Filter = filter, Multiselect = true};
			bool? loadFiles = openFile.ShowDialog();
			// ShowDialog can return null or false; both mean the user did not confirm, so nothing
			// is opened.
			if (!loadFiles.GetValueOrDefault() || !loadFiles.HasValue)
				return;

			// Convert the list of file paths into a list of file system nodes
			var fileSystemNodes = openFile.FileNames.Select(
				(filePath) => new FileSystemNode(new FileInfo(filePath), null, "*")).ToList();

			// Tell the listeners that the user wants to open the file nodes
			OnFileOpen(new FileOpenEventArgs(fileSystemNodes));
		}

		/// <summary>
		/// Opens a directory from the system, not necessarily a particular file.
		/// </summary>
		public void OpenDirectoryPath()
		{
			// Request a file system path from the user
			OpenDirectoryDialog browseDirectory = new OpenDirectoryDialog {CheckExists = true};
			bool? loadDirectory = browseDirectory.ShowDialog();
			if (!loadDirectory.GetValueOrDefault() || !loadDirectory.HasValue)
				return;

			// Create a file system node for the directory
			string directoryPath = browseDirectory.DirectoryPath;
			// Captured here for the same reason as in LoadRootsAsync: the dependency property is
			// read only on the UI thread.
			string fileSearchPattern = FileSearchPattern;
			Task<FileSystemNode> createFileSystemNodeTask = Task.Factory.StartNew(() =>
			{
				return new FileSystemNode(new DirectoryInfo(directoryPath), null, fileSearchPattern);
			});
			createFileSystemNodeTask.HandleErrors();
			// Not tied to the browser's cancellation token, so a root added by the user survives a
			// later reload in progress, although LoadRootsAsync clears Roots when it runs again.
			createFileSystemNodeTask.ContinueWith((antecedent) =>
			{
				// When the result of the task returns
				FileSystemNode fileSystemNode = antecedent.Result;

				// Add to the roots
				Roots.Add(fileSystemNode);

				// Select the node
				fileSystemNode.IsSelected = true;

				// Focus on the node
				TreeViewItem treeViewItem = fileSystemTreeView.ItemContainerGenerator.ContainerFromItem(fileSystemNode) as TreeViewItem;
				if (treeViewItem != null)
				{
					treeViewItem.BringIntoView();
					treeViewItem.Focus();
				}
			},
			CancellationToken.None,
			TaskContinuationOptions.OnlyOnRanToCompletion,
			TaskScheduler.FromCurrentSynchronizationContext()).HandleErrors();
		}

		#region Event Handlers

		// Preload the controls
		private void fileSystemBrowser_Loaded(object sender, RoutedEventArgs e)
		{
			// Roots load when the control loads, so FileSearchPattern must be set before then or
			// LoadRootsAsync called again afterwards.
			ClientErrorHandler.Current.Execute(() =>
			{
				LoadRootsAsync();
			});
		}

		// Check if the open command can execute
		private void openCommandCanExecute(object sender, CanExecuteRoutedEventArgs e)
		{
			// An explicit command parameter takes precedence over the tree selection, so a caller
			// can target a node that is not selected.
			FileSystemNode fileSystemNode = e.Parameter as FileSystemNode ?? SelectedNode;
			e.CanExecute = fileSystemNode != null && !fileSystemNode.IsDirectory;
		}

		// Execute the open commmand
		private void openCommandExecuted(object target, ExecutedRoutedEventArgs e)
		{
			ClientErrorHandler.Current.Execute(() =>
			{
				FileSystemNode fileSystemNode = e.Parameter as FileSystemNode ?? SelectedNode;
				if (fileSystemNode != null && !fileSystemNode.IsDirectory)
				{
					OnFileOpen(new FileOpenEventArgs(fileSystemNode));
				}
			});
		}

		// Check if the delete command can execute
		private void deleteCommandCanExecute(object sender, CanExecuteRoutedEventArgs e)
		{
			FileSystemNode fileSystemNode = e.Parameter as FileSystemNode ?? SelectedNode;
			// Only files may be deleted; directories are excluded here and again in the executed
			// handler.
			e.CanExecute = fileSystemNode != null && !fileSystemNode.IsDirectory;
		}

		// Execute the delete command
		private void deleteCommandExecuted(object target, ExecutedRoutedEventArgs e)
		{
			ClientErrorHandler.Current.Execute(() =>
			{
				FileSystemNode fileSystemNode = e.Parameter as FileSystemNode ?? SelectedNode;
				if (fileSystemNode != null && !fileSystemNode.IsDirectory)
				{
					DeleteFile(fileSystemNode);
				}
			});
		}

		// Check if the refresh command can execute
		private void refreshCommandCanExecute(object sender, CanExecuteRoutedEventArgs e)
		{
			FileSystemNode fileSystemNode = e.Parameter as FileSystemNode ?? SelectedNode;
			e.CanExecute = fileSystemNode != null;
		}

		// Execute the refresh command
		private void refreshCommandExecuted(object target, ExecutedRoutedEventArgs e)
		{
			ClientErrorHandler.Current.Execute(() =>
			{
				FileSystemNode fileSystemNode = e.Parameter as FileSystemNode ?? SelectedNode;
				if (fileSystemNode != null)
				{
					// An expanded directory reloads its own children; a file or collapsed
					// directory instead reloads its parent's listing, and a root with neither is
					// left unchanged.
					if (fileSystemNode.IsDirectory && fileSystemNode.IsExpanded)
					{
						// Preload the child nodes
						fileSystemNode.LoadChildrenAsync();
					}
					else if (fileSystemNode.Parent != null)
					{
						// Preload the child nodes of the parent for this node
						fileSystemNode.Parent.LoadChildrenAsync();
					}
				}
			});
		}

		// Workaround the stupid tree view item only handling left mouse button for double-clicked events
		private void treeViewItem_MouseDoubleClick(object sender, MouseButtonEventArgs e)
		{
			ClientErrorHandler.Current.Execute(() =>
			{
				FrameworkElement baseSource = e.Source as FrameworkElement;
				FrameworkElement originalSource = e.OriginalSource as FrameworkElement;
				if (baseSource == null || originalSource == null)
					return;

				// Make sure we're double-clicking on the same tree view item,
				// and not some other tree view item
				if (baseSource.DataContext != originalSource.DataContext)
					return;

				// Handle opening files
				FileSystemNode fileSystemNode = originalSource.DataContext as FileSystemNode;
				if (fileSystemNode != null && !fileSystemNode.IsDirectory)
				{
					OnFileOpen(new FileOpenEventArgs(fileSystemNode));
				}
			});
		}		

		// Execute the open direct file command
		private void openDirectFilesButton_Click(object sender, RoutedEventArgs e)
		{
			ClientErrorHandler.Current.Execute(() =>
			{
				OpenDirectFiles();
			});
		}

		// Execute the open path command
		private void openDirectoryPathButton_Click(object sender, RoutedEventArgs e)
		{
			ClientErrorHandler.Current.Execute(() =>
			{
				OpenDirectoryPath();
			});
		}

		#endregion Event Handlers
	}
}
