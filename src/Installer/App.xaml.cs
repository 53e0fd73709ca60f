using System.Windows;

namespace Ixneria.Installer
{
    public partial class App : Application
    {
    }
}
