/*
 * Shows the app's modal message dialog and offers the app-wide calls for it. Msg picks a title,
 * button captions and a MessageKind, then calls ShowCore. ShowCore moves the call onto the UI
 * thread if needed, builds a MessageWindow and blocks until it closes. It returns Accepted, which
 * only the primary button sets to true.
 */
using System.Windows;

namespace EasyVideoCompressor.Views
{
    /// <summary>アプリ共通のメッセージダイアログ。</summary>
    public partial class MessageWindow
    {
        /// <summary>OKを押した（キャンセル・×で閉じた場合はfalse）。</summary>
        public bool Accepted { get; private set; }

        /// <summary>
        /// Private, so dialogs are created only through ShowCore. A null or empty title collapses
        /// the heading and drops the message's top margin, so the text moves up.
        /// </summary>
        private MessageWindow(string message, string title, string primary, string secondary, MessageKind kind)
        {
            InitializeComponent();

            Title = title ?? "";
            TxtTitle.Text = title ?? "";
            TxtTitle.Visibility = string.IsNullOrEmpty(title) ? Visibility.Collapsed : Visibility.Visible;
            TxtMessage.Text = message ?? "";
            TxtMessage.Margin = string.IsNullOrEmpty(title) ? new Thickness(0) : new Thickness(0, 8, 0, 0);

            BtnPrimary.Content = primary;
            // A null secondary caption means a single-button dialog. Otherwise the second button
            // also gets IsCancel, so Escape closes the dialog and Accepted stays false.
            if (secondary == null) BtnSecondary.Visibility = Visibility.Collapsed;
            else { BtnSecondary.Content = secondary; BtnSecondary.IsCancel = true; }

            // 種別ごとの色と記号
            string soft, strong; object geom;
            switch (kind)
            {
                case MessageKind.Error:    soft = "Brush.DangerSoft";  strong = "Brush.Danger";  geom = FindResource("Icon.CircleAlert"); break;
                case MessageKind.Warning:  soft = "Brush.WarningSoft"; strong = "Brush.Warning"; geom = FindResource("Icon.TriangleAlert"); break;
                case MessageKind.Question: soft = "Brush.AccentSoft";  strong = "Brush.Accent";  geom = FindResource("Icon.CircleHelp"); break;
                default:                   soft = "Brush.AccentSoft";  strong = "Brush.Accent";  geom = FindResource("Icon.Info"); break;
            }
            // The soft background falls back to the accent brush if its key is missing. The strong
            // brush and the icon use FindResource, which throws when a key is absent.
            IconHost.Background = (System.Windows.Media.Brush)(TryFindResource(soft) ?? FindResource("Brush.AccentSoft"));
            IconGlyph.Foreground = (System.Windows.Media.Brush)FindResource(strong);
            IconGlyph.Data = (System.Windows.Media.Geometry)geom;
        }

        private void Primary_Click(object sender, RoutedEventArgs e) { Accepted = true; Close(); }
        private void Secondary_Click(object sender, RoutedEventArgs e) { Close(); }

        internal static bool ShowCore(Window owner, string message, string title, string primary, string secondary, MessageKind kind)
        {
            var app = Application.Current;
            // Off the UI thread, the same call is re-run synchronously through the dispatcher and
            // its result is passed back to the caller.
            if (app != null && !app.Dispatcher.CheckAccess())
                return app.Dispatcher.Invoke(() => ShowCore(owner, message, title, primary, secondary, kind));

            var window = new MessageWindow(message, title, primary, secondary, kind);
            // The owner is attached only when it is visible. Otherwise the dialog opens centred on
            // the screen.
            if (owner != null && owner.IsVisible) window.Owner = owner;
            else window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            window.ShowDialog();
            return window.Accepted;
        }
    }

    /// <summary>アプリ全体のメッセージ呼び出し口。</summary>
    public static class Msg
    {
        /// <summary>
        /// Info, Warn and Error show one OK button and ignore the result. A missing title becomes
        /// the product name.
        /// </summary>
        public static void Info(Window owner, string message, string title = null) =>
            MessageWindow.ShowCore(owner, message, title ?? App.ProductName, Translator.Get("Ok"), null, MessageKind.Info);

        public static void Warn(Window owner, string message, string title = null) =>
            MessageWindow.ShowCore(owner, message, title ?? App.ProductName, Translator.Get("Ok"), null, MessageKind.Warning);

        public static void Error(Window owner, string message, string title = null) =>
            MessageWindow.ShowCore(owner, message, title ?? App.ProductName, Translator.Get("Ok"), null, MessageKind.Error);

        /// <summary>
        /// Confirm returns true only when Yes is clicked. No, Escape or the close box all give
        /// false.
        /// </summary>
        public static bool Confirm(Window owner, string message, string title = null, MessageKind kind = MessageKind.Question) =>
            MessageWindow.ShowCore(owner, message, title ?? App.ProductName, Translator.Get("Yes"), Translator.Get("No"), kind);
    }
}
