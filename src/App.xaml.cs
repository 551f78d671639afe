using System.Reflection;
using System.Windows;
using EasyVideoCompressor.Licensing;
using EasyVideoCompressor.Models;

// Default styles of this assembly's controls (SettingsRow) are in Themes/Generic.xaml.
[assembly: ThemeInfo(ResourceDictionaryLocation.None, ResourceDictionaryLocation.SourceAssembly)]

namespace EasyVideoCompressor
{
    public partial class App : Application
    {
        /// <summary>
        /// The product name from the assembly's attributes.
        /// </summary>
        public static string ProductName { get; } =
            typeof(App).Assembly.GetCustomAttribute<AssemblyProductAttribute>()?.Product;

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            // Language and theme come first, so the first window opens with them.
            AppSettings.Load().Apply();
            LicenseService.Init();
            new MainWindow().Show();
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // Set by MainWindow.RestartApp, once the settings that need a restart are saved.
            if (ThemeManager.RestartOnExit) ThemeManager.StartNewInstance();
            base.OnExit(e);
        }
    }
}
