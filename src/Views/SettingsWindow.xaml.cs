/*
 * Dialog for choosing language and theme: it loads saved settings into radio buttons on
 * construction, writes the chosen values back on OK, and offers to restart the app if either
 * changed. The constructor is private, so instances come only from ShowDialogFor, which shows the
 * window modally.
 */
using System.Linq;
using System.Windows;
using EasyVideoCompressor.Models;
using Tao.CustomControl;

namespace EasyVideoCompressor.Views
{
    /// <summary>语言 + 主题设置：保存后如有变更则询问是否重启生效。</summary>
    public partial class SettingsWindow : AppWindow
    {
        private readonly AppSettings _settings = AppSettings.Load();

        private SettingsWindow()
        {
            InitializeComponent();
            foreach (var r in new[] { LangAuto, LangZh, LangEn })
                r.IsChecked = (string)r.Tag == _settings.Language;
            // If the saved language matches no radio tag, Auto is selected so that one option is
            // always checked.
            if (new[] { LangAuto, LangZh, LangEn }.All(R => !R.IsChecked.GetValueOrDefault()))
                LangAuto.IsChecked = true;
            ThemeDefault.IsChecked = ThemeManager.Current == ThemeManager.Default;
            ThemeClaude.IsChecked = ThemeManager.Current == ThemeManager.Claude;
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            // Falls back to LanguageAuto when no button is checked or the checked button's Tag is
            // not a string.
            var lang = (new[] { LangAuto, LangZh, LangEn }.FirstOrDefault(R => R.IsChecked.GetValueOrDefault())?.Tag as string) ?? AppSettings.LanguageAuto;
            var theme = ThemeClaude.IsChecked.GetValueOrDefault() ? ThemeManager.Claude : ThemeManager.Default;

            var langChanged = lang != _settings.Language;
            // The theme is compared against the running theme, not the saved setting.
            var themeChanged = theme != ThemeManager.Current;
            _settings.Language = lang;
            _settings.Theme = theme;
            _settings.Save();
            Close();

            // The prompt runs after Close and needs an owner, which is cast to MainWindow; without
            // an owner, settings are saved but no restart is offered.
            if ((langChanged || themeChanged) && Owner != null &&
                Msg.Confirm(Owner, Translator.Get("SettingRestartAsk"), null, MessageKind.Question)) ((MainWindow)Owner).RestartApp();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e) => Close();

        /// <summary>模态弹出；owner 可见时设为其所有者</summary>
        public static void ShowDialogFor(Window? owner)
        {
            var w = new SettingsWindow();
            // An owner is set only when it is visible, so a hidden owner leaves the dialog without
            // one.
            if (owner != null && owner.IsVisible) w.Owner = owner;
            w.ShowDialog();
        }
    }
}
