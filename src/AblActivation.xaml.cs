/*
 * Lets the user activate either online with a username and password, or offline by swapping an
 * activation certificate for an activation code, depending on the offline checkbox. Both paths run
 * the license work as a background job on the hosting RegistrationWindow. They then ask that
 * window to check the license, and a good result opens the app. CurrentWindow must be set before
 * any handler runs; the window sets it when the page finishes loading. The password box and the
 * plain text box copy their value to each other, so either one can hold the current password.
 */
using System.Windows;
using System.Windows.Controls;

namespace DorteBex
{
    public partial class AblActivation : Page, IBaseActivationPage
    {
        public AblActivation()
        {
            InitializeComponent();
            // Focus starts in the username field so the user can type at once.
            tbUsername.Focus();
        }

        private void GetLicense(object sender, RoutedEventArgs e)
        {
            // Controls are read here on the UI thread, because the job lambdas below run on a
            // background worker and use only these captured copies.
            var username = tbUsername.Text;
            var password = GetPassword();

            if (OnlineMode)
            {
                CurrentWindow.RunJob(() =>
                {
                    App.Licensing.NewLicense();
                    App.Licensing.SetCredentials(username, password, true);

                    // CheckLicense returns false when the refreshed status does not count as
                    // acquired; when it returns true it has already opened the app window and
                    // closed the registration window.
                    if (!CurrentWindow.CheckLicense())
                    {
                        App.Licensing.ActivationFailedMessage();
                    }
                });
            }
            else
            {
                // Offline mode pairs the username with the activation code pasted back in; the
                // code is read before the job starts for the same threading reason.
                var activationCode = tbActivationCode.Text;
                CurrentWindow.RunJob(() =>
                {
                    App.Licensing.NewLicense();
                    App.Licensing.RunActivationCert(username, activationCode);

                    if (!CurrentWindow.CheckLicense())
                    {
                        App.Licensing.ActivationFailedMessage();
                    }
                });
            }
        }

        public void Generate(object sender, RoutedEventArgs e)
        {
            var username = tbUsername.Text;
            var password = GetPassword();

            // Unlike activation, this runs on the UI thread. ReturnLicense and SetCredentials
            // (with false as the third argument) both run before the certificate is built from the
            // username.
            App.Licensing.ReturnLicense();
            App.Licensing.SetCredentials(username, password, false);

            Generate();
        }

        private string GetPassword()
        {
            // imgEye is visible only while the plain text box shows the password (see
            // EyeOffClick), so Collapsed means the PasswordBox holds the current value.
            return imgEye.Visibility == Visibility.Collapsed ? pbPassword.Password : tbPassword.Text;
        }

        private void Generate()
        {
            tbActivationCertificate.Text = App.Licensing.GetActivationCert(tbUsername.Text);
        }

        private void EyeOffClick(object sender, RoutedEventArgs e)
        {
            imgEyeOff.Visibility = Visibility.Collapsed;
            imgEye.Visibility = Visibility.Visible;
            // The value is copied before visibility is swapped so the revealed text matches what
            // was typed; the caret and scroll then move to the end so typing continues after the
            // last character.
            tbPassword.Text = pbPassword.Password;
            pbPassword.Visibility = Visibility.Collapsed;
            tbPassword.Visibility = Visibility.Visible;
            tbPassword.CaretIndex = tbPassword.Text.Length;
            tbPassword.ScrollToEnd();
            tbPassword.Focus();
        }

        private void EyeClick(object sender, RoutedEventArgs e)
        {
            imgEye.Visibility = Visibility.Collapsed;
            imgEyeOff.Visibility = Visibility.Visible;
            // Copying back before hiding the text box keeps both controls in step, so GetPassword
            // reads the same value whichever one is shown.
            pbPassword.Password = tbPassword.Text;
            pbPassword.Visibility = Visibility.Visible;
            tbPassword.Visibility = Visibility.Collapsed;
            pbPassword.Focus();
        }

        private void OfflineActivation(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            CurrentWindow.SetOfflineActivation();
        }

        private void OnlineActivation(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            CurrentWindow.SetOnlineActivation();
        }

        private void Cancel(object sender, RoutedEventArgs e)
        {
            CurrentWindow.Cancel();
        }

        private void CopyToClipboard(object sender, RoutedEventArgs e)
        {
            Clipboard.SetText(tbActivationCertificate.Text);
            MessageBox.Show("Certificate has been copied to clipboard");
        }

        private void CopyFromClipboard(object sender, RoutedEventArgs e)
        {
            tbActivationCode.Text = Clipboard.GetText();
            MessageBox.Show("Activation code has been pasted from clipboard");
        }

        private void ActivationCertificateTextChanged(object sender, TextChangedEventArgs e)
        {
            // Both clipboard buttons appear only once a certificate exists, so pasting a code is
            // offered only after a certificate has been generated.
            btnCopyToClipboard.Visibility = tbActivationCertificate.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
            btnCopyFromClipboard.Visibility = btnCopyToClipboard.Visibility;
        }

        private void ActivationCodeTextChanged(object sender, TextChangedEventArgs e)
        {
            SetActivateButtonVisibility();
        }

        private void OfflineChange(object sender, RoutedEventArgs e)
        {
            SetActivateButtonVisibility();
        }

        private void SetActivateButtonVisibility()
        {
            if (OnlineMode)
            {
                btnActivateApp.Visibility = Visibility.Visible;
            }
            else
            {
                // Offline activation needs a code, so the button stays hidden while the code box
                // is empty, for example after pasting an empty clipboard.
                btnActivateApp.Visibility = tbActivationCode.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        /// <summary>
        /// IsChecked is a nullable bool: null and false both mean online, and only true selects
        /// offline.
        /// </summary>
        public bool OnlineMode { get { return !cbOffline.IsChecked.HasValue || !cbOffline.IsChecked.Value; } }

        public RegistrationWindow CurrentWindow { get; set; }
    }
}
