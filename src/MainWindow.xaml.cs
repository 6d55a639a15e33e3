/*
 * This code-behind for the main window forwards files opened in FileSystemBrowser to
 * DebuglogCoordinator. It also saves settings on closing, runs the menu commands, and collapses or
 * restores the left pane. Each handler runs its body through ClientErrorHandler.Execute, so an
 * exception shows as a warning instead of escaping the event.
 */
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;

namespace LANDETRO.DebuglogViewer
{
	/// <summary>
	/// Interaction logic for MainWindow.xaml
	/// </summary>
	public partial class MainWindow : Window
	{
		/// <summary>
		/// This is the width, in device-independent units, that the left column shrinks to while
		/// collapsed.
		/// </summary>
		public const double ExpanderMinLength = 23;
		
		/// <summary>
		/// The field stays null until the first collapse, then holds the width to restore.
		/// </summary>
		private GridLength? leftPaneWidth;
		
		public FileSystemBrowser FileSystemBrowser
		{
			get { return this.fileSystemBrowser; }
		}
		
		public DebuglogCoordinator DebuglogCoordinator
		{
			get { return this.debuglogCoordinator; }
		}

		public LogView LogView
		{
			get { return this.logView; }
		}

		public MainWindow()
		{
			this.InitializeComponent();

			var trace = System.Diagnostics.Trace.Listeners["TextListener"];
		}

		private void fileSystemBrowser_FileOpen(object sender, FileSystemBrowser.FileOpenEventArgs e)
		{
			ClientErrorHandler.Current.Execute(() =>
			{
				// User double-clicked in FileSystemBrowser
				string[] filePathArray = e.FileSystemNodes.Select(node => node.FullPath).ToArray();
				// All selected paths go to the coordinator in one call.
				this.DebuglogCoordinator.CreateDebuglogLoaders(filePathArray);
			});
		}
		
		private void mainWindow_Closing(object sender, CancelEventArgs e)
		{
			ClientErrorHandler.Current.Execute(() =>
			{
				LANDETRO.DebuglogViewer.Properties.Settings.Default.Save();
			});
		}

		private void exitMenuItem_Click(object sender, RoutedEventArgs e)
		{
			ClientErrorHandler.Current.Execute(() =>
			{
				Application.Current.Shutdown();
			});
		}

		private void copyMenuItem_Click(object sender, RoutedEventArgs e)
		{
			ClientErrorHandler.Current.Execute(() =>
			{
				// This runs WPF's built-in Copy command against the grid, so the grid copies its
				// own selection.
				ApplicationCommands.Copy.Execute(null, this.LogView.EntriesDataGrid);
			});
		}

		private void aboutMenuItem_Click(object sender, RoutedEventArgs e)
		{
			ClientErrorHandler.Current.Execute(() =>
			{
				var aboutDialog = new AboutDialog();
				aboutDialog.ShowDialog();
			});
		}
		
		private void leftPaneExpander_Expanded(object sender, RoutedEventArgs e)
		{
			ClientErrorHandler.Current.Execute(() =>
			{
				// If the pane expands before it has ever collapsed, the null check leaves the
				// width from the XAML in place.
				if (this.leftPaneWidth != null)
				{
					this.leftPaneColumn.Width = this.leftPaneWidth.Value;
				}
				this.leftPaneGridSplitter.Visibility = Visibility.Visible;
			});
		}
		
		private void leftPaneExpander_Collapsed(object sender, RoutedEventArgs e)
		{
			ClientErrorHandler.Current.Execute(() =>
			{
				// ActualWidth captures the rendered width, including any splitter drag, and it is
				// stored as a fixed pixel length, so a star-sized column comes back fixed.
				this.leftPaneWidth = new GridLength(this.leftPaneColumn.ActualWidth);
				this.leftPaneColumn.Width = new GridLength(ExpanderMinLength);
				this.leftPaneGridSplitter.Visibility = Visibility.Collapsed;
			});
		}
	}
}
