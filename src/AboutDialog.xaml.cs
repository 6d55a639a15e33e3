namespace LANDETRO.DebuglogViewer
{
    using System;
    using System.Linq;
    using System.Reflection;
    using System.Windows;
    using System.Windows.Controls;

    /// <summary>
    ///   Interaction logic for AboutDialog.xaml
    /// </summary>
    /// <remarks>
    ///   http://msdn.microsoft.com/en-us/library/ms771654.aspx
    /// </remarks>
    public partial class AboutDialog : Window
    {
        public System.Version AssemblyVersion
        {
            get
            {
                return Assembly.GetExecutingAssembly().GetName().Version;
            }
        }

        public string AssemblyCopyright
        {
            get
            {
                // Only attributes declared on this assembly are looked at, not inherited ones.
                // FirstOrDefault yields null when there are none.
                var attribute = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyCopyrightAttribute), inherit: false).FirstOrDefault();
                if (attribute == null)
                {
                    return "";
                }

                return ((AssemblyCopyrightAttribute)attribute).Copyright;
            }
        }

        public AboutDialog()
        {
            InitializeComponent();
        }

        private void okButton_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult on a window opened with ShowDialog closes it, and ShowDialog
            // then returns true.
            this.DialogResult = true;
        }
    }
}
