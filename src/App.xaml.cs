using System.Windows;

namespace ElreRo.Desktop
{
    /// <summary>
    /// The WPF application of the desktop client; its start-up window is MainWindow.
    /// The process itself starts in <see cref="Program.Main"/>.
    /// </summary>
    public partial class App : Application
    {
    }
}
