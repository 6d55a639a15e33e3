/*
 * This WPF value converter maps a FileSystemInfo to one of four icons from the application's
 * resources, loaded once per instance. Files get FileIcon. Parentless directories get DriveIcon
 * when their path has a colon second, or NetworkIcon when it starts with a backslash. Other
 * directories get FolderIcon, and any other value gives null. Converting back is not supported,
 * and the shared instance comes from Singleton.
 */
using System;
using System.Globalization;
using System.IO;
using System.Windows.Data;
using System.Windows.Media.Imaging;

namespace LANDETRO.DebuglogViewer
{
    /// <summary>
    /// Converts a file system entry to the icon that represents it.
    /// </summary>
    [ValueConversion(typeof(FileSystemInfo), typeof(BitmapSource))]
    public class FileSystemIconConverter : IValueConverter
    {
        public static FileSystemIconConverter Singleton
        {
            get { return singleton.Value; }
        }
        /// <summary>
        /// The icon fields load when this single instance is first built, on the first read of
        /// Singleton.
        /// </summary>
        private static readonly Lazy<FileSystemIconConverter> singleton = new Lazy<FileSystemIconConverter>(() => new FileSystemIconConverter());

        public readonly BitmapSource DriveIcon = LoadIcon("pack://application:,,,/Images/Hard_Drive.ico");

        public readonly BitmapSource FolderIcon = LoadIcon("pack://application:,,,/Images/folder.ico");

        public readonly BitmapSource FileIcon = LoadIcon("pack://application:,,,/Images/Generic_Document.ico");

        public readonly BitmapSource NetworkIcon = LoadIcon("pack://application:,,,/Images/Network_Folder.ico");

        private FileSystemIconConverter()
        {
        }

        public static BitmapImage LoadIcon(string uriSource)
        {
            var uri = new Uri(uriSource);
            var bitmapImage = new BitmapImage(uri);
            // Freezing makes the image read-only, so it can be shared across bindings and threads.
            bitmapImage.Freeze();
            return bitmapImage;
        }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A null or non-FileSystemInfo value leaves info null; both type tests below then fail
            // and null is returned.
            var info = value as FileSystemInfo;

            if (info is FileInfo)
            {
                return this.FileIcon;
            }

            if (info is DirectoryInfo)
            {
                var directoryInfo = info as DirectoryInfo;
                
                // Is it a logical drive?
                if (directoryInfo.Parent == null && directoryInfo.FullName.Length >= 2 && directoryInfo.FullName[1] == ':')
                {
                    return this.DriveIcon;
                }

                // Is it a UNC directory (e.g. "\\SomeMachine\SomeShare")?
                if (directoryInfo.Parent == null && directoryInfo.FullName.StartsWith("\\", StringComparison.OrdinalIgnoreCase))
                {
                    return this.NetworkIcon;
                }

                return this.FolderIcon;
            }

            return null;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
