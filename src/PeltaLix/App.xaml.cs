using System.Windows;

namespace PeltaLix
{
    /// <summary>
    /// The start: StartupUri in App.xaml opens MainWindow.
    /// </summary>
    public partial class App : Application
    {
    }
}
