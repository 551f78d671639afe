using System;
using System.Windows;
using EasyVideoCompressor.Licensing;
using EasyVideoCompressor.Models;
using EasyVideoCompressor.Views;
using Tao.CustomControl;

namespace EasyVideoCompressor
{
    /// <summary>
    /// The application's main window.
    /// </summary>
    public partial class MainWindow : AppWindow
    {
        public MainWindow()
        {
            InitializeComponent();
            UpdateTitle();
            // Activation and reset both raise Changed; the trial text in the title follows them.
            LicenseService.Changed += UpdateTitle;
            Closed += (S, E) => LicenseService.Changed -= UpdateTitle;
        }

        /// <summary>
        /// The product name, and while unregistered the trial's state, as RegisterWindow shows it.
        /// </summary>
        private void UpdateTitle()
        {
            var Status = LicenseService.GetStatus();
            Title = Status.Registered ? App.ProductName
                : App.ProductName + " - " + (Status.TrialExpired
                    ? Translator.Get("RegTrialExpired")
                    : Translator.Format("RegTrialLeft", Status.TrialDaysLeft));
        }

        private void Window_ContentRendered(object Sender, EventArgs E)
        {
            // Only now, once this window is shown: a dialog closed before it would be the last
            // window, and closing it would end the application.
            if (LicenseService.ShouldNagUnregistered) RegisterWindow.ShowDialogFor(this);
        }

        private void Settings_Click(object Sender, RoutedEventArgs E) => SettingsWindow.ShowDialogFor(this);

        private void Register_Click(object Sender, RoutedEventArgs E) => RegisterWindow.ShowDialogFor(this);

        /// <summary>
        /// Closes the window, and with it the application; App.OnExit then starts a new instance.
        /// </summary>
        public void RestartApp()
        {
            ThemeManager.RestartOnExit = true;
            Close();
        }
    }
}
