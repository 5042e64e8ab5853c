/*
 * Activates offline with a license code. The user generates a certificate, or a trial certificate
 * when no code is entered, copies it out, and pastes back an activation code. That code is
 * imported on a background job through the hosting RegistrationWindow. The remaining handlers
 * switch the window's frame to the online page, the username page or the main page.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace DorteBex
{
    public partial class OfflineActivation : Page, IBaseActivationPage
    {
        public OfflineActivation()
        {

            InitializeComponent();
            tbLicenseCode.Focus();
        }

        private void GetLicense(object sender, RoutedEventArgs e)
        {
            string licenseCode = tbLicenseCode.Text;
            var activationCode = tbActivationCode.Text;
            // Both codes are captured before RunJob because the lambda runs on a worker thread;
            // CheckLicense opens the app when the refreshed status counts as acquired.
            CurrentWindow.RunJob(() =>
            {
                App.Licensing.NewLicense();
                App.Licensing.RunActivationCert(licenseCode, activationCode);

                if (!CurrentWindow.CheckLicense())
                {
                    App.Licensing.ActivationFailedMessage();
                }
            });
        }

        private void OnlineActivation(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            CurrentWindow.SetOnlineActivation();
        }

        private void AblActivation(object sender, MouseButtonEventArgs e)
        {
            CurrentWindow.SetAblActivation();
        }

        private void Cancel(object sender, RoutedEventArgs e)
        {
            CurrentWindow.Cancel();
        }

        private void Generate(object sender, RoutedEventArgs e)
        {
            // ReturnLicense runs before each certificate is generated, in the same order as on the
            // username page.
            App.Licensing.ReturnLicense();
            tbActivationCertificate.Text = App.Licensing.GetActivationCert(tbLicenseCode.Text);
        }

        private void GenerateTrial(object sender, RoutedEventArgs e)
        {
            App.Licensing.ReturnLicense();
            // An empty license code is passed here to produce the trial certificate.
            tbActivationCertificate.Text = App.Licensing.GetActivationCert(string.Empty);
        }

        private void LicenseCodeTextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // Only one generate button is visible at a time: Generate while a code is typed,
            // GenerateTrial while the box is empty. Hidden rather than Collapsed keeps their
            // layout space.
            btnGenerate.Visibility = tbLicenseCode.Text.Length > 0 ? Visibility.Visible : Visibility.Hidden;
            btnGenerateTrial.Visibility = tbLicenseCode.Text.Length > 0 ? Visibility.Hidden : Visibility.Visible;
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

        private void ActivationCertificateTextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // Both copy buttons follow whether a certificate exists; Hidden keeps the layout from
            // shifting when they appear.
            btnCopyToClipboard.Visibility = tbActivationCertificate.Text.Length > 0 ? Visibility.Visible : Visibility.Hidden;
            btnCopyFromClipboard.Visibility = tbActivationCertificate.Text.Length > 0 ? Visibility.Visible : Visibility.Hidden;
        }

        public RegistrationWindow CurrentWindow { get; set; }
    }
}
