using System.Windows;

namespace Tao.CustomControl
{
    /// <summary>
    /// The base of the application's windows.
    /// </summary>
    public class AppWindow : Window
    {
    }
}
