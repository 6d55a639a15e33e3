/*
 * A dialog that reads a directory path from a text box; OK stores it in DirectoryPath and closes
 * the dialog with a true result.
 */
using System.IO;
using System.Windows;

namespace LANDETRO.DebuglogViewer
{
	/// <summary>
	/// Defines an interaction logic for OpenDirectoryDialog.xaml.
	/// </summary>
	public partial class OpenDirectoryDialog : Window
	{
		public string DirectoryPath { get; set; }

		public bool CheckExists { get; set; }

		public OpenDirectoryDialog()
		{
			InitializeComponent();
		}

		private void okButton_Click(object sender, RoutedEventArgs e)
		{
			ClientErrorHandler.Current.Execute(() =>
			{
				string directoryPath = directoryPathTextBox.Text;

				// When CheckExists is set and the directory is missing, the throw is shown as a
				// warning, and the dialog stays open with DirectoryPath unchanged.
				if (this.CheckExists && !Directory.Exists(directoryPath))
				{
					throw new DirectoryNotFoundException();
				}

				this.DirectoryPath = directoryPath;
				this.DialogResult = true;
			});
		}
	}
}
