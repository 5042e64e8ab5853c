/*
 * Collects a license code and hands it to the hosting RegistrationWindow, which fetches the
 * license from the server on a background job. The other handlers only switch the window's frame
 * to the offline page, the username page, or back to the main page.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace DorteBex
{
    public partial class OnlineActivation : Page, IBaseActivationPage
    {
        public OnlineActivation()
        {

            InitializeComponent();
            tbLicenseCode.Focus();
        }

        private void GetLicense(object sender, RoutedEventArgs e)
        {
            string licenseCode = tbLicenseCode.Text;
            CurrentWindow.GetLicenseOnline(licenseCode);
        }

        private void OfflineActivation(object sender, MouseButtonEventArgs e)
        {
            CurrentWindow.SetOfflineActivation();
        }

        private void AblActivation(object sender, MouseButtonEventArgs e)
        {
            CurrentWindow.SetAblActivation();
        }

        private void Cancel(object sender, RoutedEventArgs e)
        {
            CurrentWindow.Cancel();
        }

        public RegistrationWindow CurrentWindow { get; set; }
    }
}
