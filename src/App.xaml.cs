using System.Windows;

namespace LANDETRO.DebuglogViewer
{
    public partial class App : Application
    {
    }
}
