/*
 * Hosts the registration flow in a frame that switches between the main page and the three
 * activation pages; each page receives this window as CurrentWindow when it finishes loading.
 * Activation work goes through RunJob on a BackgroundWorker, with a loader overlay shown until the
 * work completes. CheckLicense then opens the app window and closes this one once the refreshed
 * status counts as acquired.
 */
using System.Windows.Media.Animation;
using System.Windows.Navigation;
using System.ComponentModel;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace DorteBex
{
    public partial class RegistrationWindow : Window
    {
        private readonly NalpLibConfiguration config;

        public RegistrationWindow()
        {
            InitializeComponent();
            SetMainWindow();
            config = new NalpLibConfiguration();

            AppName.Text = App.AppName;
            AppDesc.Text = App.AppDesc;
        }

        private void Window_Close(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Closing shuts down the whole application, not just this window.
            System.Windows.Application.Current.Shutdown();
        }

        private void Window_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (e.ChangedButton == System.Windows.Input.MouseButton.Left)
            {
                // DragMove needs the left button to be held down, hence the button check.
                this.DragMove();
            }
        }

        public void Cancel()
        {
            SetMainWindow();
        }       

        public void SetMainWindow()
        {
            MainFrame.Source = new Uri(@"/MainWindow.xaml", UriKind.Relative);
        }

        public void SetOnlineActivation()
        {
            MainFrame.Source = new Uri(@"/OnlineActivation.xaml", UriKind.Relative);
        }

        public void SetOfflineActivation()
        {
            MainFrame.Source = new Uri(@"/OfflineActivation.xaml", UriKind.Relative);
        }

        public void SetAblActivation()
        {
            MainFrame.Source = new Uri(@"/AblActivation.xaml", UriKind.Relative);
        }

        public bool CheckLicense()
        {
            bool result = true;

            // This is called from background jobs, so the window creation below is marshalled to
            // the UI thread through the Dispatcher.
            var licenseStatus = (Ralvevex.LicenseStatus)App.Licensing.RefreshLicenseStatus();

            if (AppUtils.LicenseAcquired(licenseStatus))
            {
                //launch app
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    var window = new AppWindow();
                    window.Show();
                    this.Close();
                });
            }
            else
            {
                result = false;
            }

            return result;
        }

        /// <summary>
        /// Executes given action as work using a background worker
        /// </summary>
        public void RunJob(Action job)
        {
            // A new worker is created per call, so jobs can overlap, and whichever finishes first
            // hides the loader.
            BackgroundWorker bw = new BackgroundWorker();

            bw.DoWork += (workSender, workE) =>
            {
                job();
            };

            bw.RunWorkerCompleted += (completeSender, completeE) =>
            {
                // RunWorkerCompleted is raised on the UI thread when the worker is started from
                // it, so the loader can be changed directly here.
                Loader.Visibility = Visibility.Hidden;
            };

            Loader.Visibility = Visibility.Visible;
            bw.RunWorkerAsync();
        }

        public void ContinueApp()
        {
            var window = new AppWindow();
            window.Show();
            this.Close();           
        }

        public void GetLicenseOnline(string licenseCode)
        {
            RunJob(() =>
            {
                App.Licensing.NewLicense();
                App.Licensing.GetLicenseFromServer(licenseCode);

                if (!CheckLicense())
                {
                    App.Licensing.ActivationFailedMessage();
                }
            });
        }

        /// <summary>
        /// Each page that loads into the frame gets this window as CurrentWindow; this is how its
        /// buttons reach Cancel, RunJob, GetLicenseOnline and the Set...Activation methods.
        /// </summary>
        private void MainFrameLoadCompleted(object sender, NavigationEventArgs e)
        {
            (MainFrame.Content as IBaseActivationPage).CurrentWindow = this;
        }

        private void LtcoCheckout(object sender, RoutedEventArgs e)
        {
            // The popup closes before the job starts, and the entered code goes through the same
            // online path that OnlineActivation uses.
            popLtcoCheckout.IsOpen = false;
            GetLicenseOnline(tbLtcoCode.Text);
        }

        private void CloseLtcoCheckoutPopup(object sender, RoutedEventArgs e)
        {
            popLtcoCheckout.IsOpen = false;
        }

        public void OpenLtcoCodePopup()
        {
            popLtcoCheckout.IsOpen = true;
        }        
    }
}
