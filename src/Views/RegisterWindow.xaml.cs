/*
 * Runs the modal license registration dialog. Refresh reads LicenseService's status and switches
 * between two layouts. An unregistered user sees the entry form with the trial notice and any load
 * error. A registered user sees the stored email, code and expiry with a reset button. The code
 * box reformats itself as the user types. Register_Click checks the fields locally, then awaits
 * LicenseService.ActivateAsync and calls Refresh on success. Reset_Click clears the license and
 * also calls Refresh.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using EasyVideoCompressor.Licensing;

namespace EasyVideoCompressor.Views
{
    public partial class RegisterWindow
    {
        /// <summary>
        /// A re-entrancy guard: setting CodeBox.Text inside its own TextChanged handler raises the
        /// event again.
        /// </summary>
        private bool _formatting;

        private RegisterWindow()
        {
            InitializeComponent();
            Refresh();
        }

        private void Refresh()
        {
            var Status = LicenseService.GetStatus();
            bool Registered = Status.Registered;

            FormPanel.Visibility = Registered ? Visibility.Collapsed : Visibility.Visible;
            InfoPanel.Visibility = Registered ? Visibility.Visible : Visibility.Collapsed;

            BtnBuy.Visibility = Registered ? Visibility.Collapsed : Visibility.Visible;
            BtnReset.Visibility = Registered ? Visibility.Visible : Visibility.Collapsed;
            BtnCancel.Visibility = Registered ? Visibility.Collapsed : Visibility.Visible;
            BtnRegister.Visibility = Registered ? Visibility.Collapsed : Visibility.Visible;
            BtnOk.Visibility = Registered ? Visibility.Visible : Visibility.Collapsed;

            if (Registered)
            {
                TxtEmail.Text = Status.Email;
                TxtCode.Text = Status.Code16;
                // A null expiry date is shown as "-".
                TxtExpiry.Text = Status.ExpiryDate?.ToShortDateString() ?? "-";
            }
            else
            {
                NameBox.Focus();
                TxtTrial.Text = Status.TrialExpired
                    ? Translator.Get("RegTrialExpired")
                    : Translator.Format("RegTrialLeft", Status.TrialDaysLeft);
                TxtTrial.Visibility = Visibility.Visible;

                // A license load error is shown on the form even before any input is entered.
                if (!string.IsNullOrEmpty(LicenseService.LoadError))
                {
                    ShowError(LicenseService.LoadError);
                }
            }
        }

        /// <summary>認証コードの自動整形（英数字4文字ごとに「-」）。</summary>
        private void CodeBox_TextChanged(object Sender, TextChangedEventArgs E)
        {
            if (_formatting) return;
            TxtError.Visibility = Visibility.Collapsed;

            var Sb = new StringBuilder();
            // NFKC normalization turns full-width letters and digits into ASCII, which the filter
            // then keeps. Every other character, including dashes and spaces, is dropped.
            foreach (char C in CodeBox.Text.Normalize(NormalizationForm.FormKC))
            {
                if (C < 128 && char.IsLetterOrDigit(C)) Sb.Append(C);
            }

            string Clean = new string(Sb.ToString().ToUpperInvariant().Take(16).ToArray());

            // Groups the cleaned code by four. For example, "abcd efgh12" becomes "ABCDEFGH12",
            // which needs (10 + 3) / 4 = 3 groups and gives "ABCD-EFGH-12".
            var Parts = Enumerable.Range(0, (Clean.Length + 3) / 4)
                                  .Select(I => Clean.Substring(I * 4, Math.Min(4, Clean.Length - I * 4)));
            string Formatted = string.Join("-", Parts);

            // Returning here when nothing changed leaves the caret alone. After a real reformat,
            // the caret always moves to the end.
            if (Formatted == CodeBox.Text) return;

            _formatting = true;
            CodeBox.Text = Formatted;
            CodeBox.CaretIndex = Formatted.Length;
            _formatting = false;
        }

        private void ShowError(string Message)
        {
            TxtError.Text = Message;
            TxtError.Visibility = Visibility.Visible;
        }

        private async void Register_Click(object Sender, RoutedEventArgs E)
        {
            string Name = NameBox.Text.Trim();
            string Email = EmailBox.Text.Trim();
            string Code = CodeBox.Text.Trim();

            if (Name.Length == 0 || Email.Length == 0 || Code.Length == 0)
            {
                ShowError(Translator.Get("RegFillAll"));
                return;
            }
            // The email must contain exactly one @, no whitespace, and a dot with text on both
            // sides after the @.
            if (!Regex.IsMatch(Email, @"^[^\s@]+@[^\s@]+\.[^\s@]+$"))
            {
                ShowError(Translator.Get("RegInvalidEmail"));
                return;
            }
            // The code must hold 16 characters once the dashes are removed. The auto-formatter
            // caps it at 16, so shorter input is what fails here.
            if (Code.Replace("-", "").Length != 16)
            {
                ShowError(Translator.Get("RegCodeHint"));
                return;
            }

            // The button stays disabled while activation is awaited, so it cannot be clicked
            // again. The finally block restores it whatever the outcome.
            BtnRegister.IsEnabled = false;
            BtnRegister.Content = Translator.Get("RegRegistering");
            TxtError.Visibility = Visibility.Collapsed;

            try
            {
                // ActivateAsync returns null on success. Otherwise it returns a message, which is
                // shown inside the localized failure text.
                string Error = await LicenseService.ActivateAsync(Name, Email, Code);

                if (Error != null)
                {
                    ShowError(Translator.Format("RegFailed", Error));
                }
                else
                {
                    // On success, Refresh swaps the form for the registered-info layout.
                    Refresh();
                }
            }
            finally
            {
                BtnRegister.IsEnabled = true;
                BtnRegister.Content = Translator.Get("RegRegister");
            }
        }

        private void Reset_Click(object Sender, RoutedEventArgs E)
        {
            if (!Msg.Confirm(this,
                    Translator.Get("RegResetConfirm"),
                    Translator.Get("RegReset"), kind: MessageKind.Question))
                return;

            // The license is reset only after the user confirms, and Refresh then shows the entry
            // form again.
            LicenseService.Reset();
            Refresh();
        }

        private void Buy_Click(object Sender, RoutedEventArgs E)
        {
            // The purchase link opens through the shell. Any error from the launch is caught and
            // nothing is shown.
            try { Process.Start(new ProcessStartInfo(LicenseService.BuyUrl) { UseShellExecute = true }); } catch { }
        }

        private void Close_Click(object Sender, RoutedEventArgs E) => Close();

        public static void ShowDialogFor(Window owner = null)
        {
            var Win = new RegisterWindow();
            // The owner is attached only when it is visible.
            if (owner != null && owner.IsVisible) Win.Owner = owner;
            Win.ShowDialog();
        }
    }
}
