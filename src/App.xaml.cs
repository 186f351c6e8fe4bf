using System.Windows;
using Application = System.Windows.Application;

namespace ESC_Toolset
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
    }
}
