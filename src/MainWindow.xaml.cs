/*
 * A registration page that mirrors the shared App.Licensing state in its buttons and forwards
 * actions to its hosting RegistrationWindow. The actions are starting or continuing a trial,
 * online activation, the netseat request, passive activation from a text file, and a code popup.
 * CurrentWindow must be set before any button handler runs, because every action goes through it.
 * UpdateLicenseStatus re-derives all button state and, while the status is in trial, runs a
 * one-second timer that counts down the remaining trial seconds in a label.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

using Microsoft.Win32;
using static DorteBex.Ralvevex;

namespace DorteBex
{
    public interface IBaseActivationPage
    {
        RegistrationWindow CurrentWindow { get; set; }
    }

    public partial class MainWindow : Page, IBaseActivationPage
    {
        DispatcherTimer timer = new DispatcherTimer();

        NalpLibConfiguration config;

        /// <summary>
        /// Remaining trial seconds, seeded from GetTrialExpirySecs and decremented once per timer
        /// tick.
        /// </summary>
        long ExpiresIn;

        public RegistrationWindow CurrentWindow { get; set; }

        public MainWindow()
        {
            InitializeComponent();

            config = new NalpLibConfiguration();
            // Passes false so construction reads the status App.Licensing already holds, without
            // refreshing it.
            UpdateLicenseStatus(false);

            // Timer for updating the expire details
            timer.Interval = TimeSpan.FromSeconds(1);
            timer.Tick += new EventHandler(Tick);
        }

        private void StartTrial(object sender, RoutedEventArgs e)
        {
            App.Licensing.NewLicense();
            // Creates a fresh license and requests one from the server with an empty string, then
            // updates the buttons from the refreshed status.
            App.Licensing.GetLicenseFromServer(string.Empty);

            UpdateLicenseStatus(true);

            // The status is refreshed again to branch on it: in trial moves the window on, an
            // already-active computer only shows a message, and any other status leaves the page
            // as updated.
            LicenseStatus StatusCode = (LicenseStatus)App.Licensing.RefreshLicenseStatus();
            if (StatusCode == LicenseStatus.PROD_INTRIAL)
            {
                CurrentWindow.ContinueApp();
            }
            else if (StatusCode == LicenseStatus.PROD_COMPUTERIDALREADYACTIVE)
            {
                MessageBox.Show("Computer already active");
            }
        }

        private void UpdateLicenseStatus(bool refresh = true)
        {
            // The countdown is stopped first, so a status that has left trial leaves no timer
            // running; only the in-trial branch restarts it.
            timer.Stop();

            // Refresh Value
            if (refresh) { App.Licensing.RefreshLicenseStatus(); }

            btnActivateAppLtco.Visibility =
                (App.Licensing.LanDeamonMode)
                    ? Visibility.Visible : Visibility.Collapsed;

            // Activation is offered until a license is held. Start Trial also needs LanDeamonMode
            // off, no trial in progress and a status other than already active.
            btnActivateApp.IsEnabled = !App.Licensing.LicenseAcquired;

            // update the status of the start trial button
            // the trial button can't be used in passive mode
            btnStartTrial.IsEnabled =
                   (App.Licensing.PassiveMode == false && !App.Licensing.LanDeamonMode
                    && App.Licensing.LicenseStatus != LicenseStatus.PROD_INTRIAL
                    && !App.Licensing.LicenseAcquired
                    && App.Licensing.LicenseStatus != LicenseStatus.PROD_COMPUTERIDALREADYACTIVE
                   );

            // update ContinueTrial control
            if (App.Licensing.LicenseStatus == LicenseStatus.PROD_INTRIAL)
            {
                btnContinueTrial.Visibility = Visibility.Visible;
                btnStartTrial.Visibility = Visibility.Hidden;

                // The countdown is reseeded from the licensing object on every update, so the
                // label resyncs with it.
                ExpiresIn = App.Licensing.GetTrialExpirySecs();
                timer.Start();

            }
            else
            {
                btnContinueTrial.Visibility = Visibility.Hidden;
                btnStartTrial.Visibility = Visibility.Visible;
                // Leftover countdown text is cleared because the timer stays stopped on this
                // branch.
                lblTrialExpiresIn.Content = string.Empty;
            }
        }

        private void ActivatePassive()
        {
            OpenFileDialog openFileDialog = new OpenFileDialog();
            openFileDialog.Filter = "Text files (*.txt)|*.txt";

            if (openFileDialog.ShowDialog() == true)
            {
                // The file read and activation run inside the window's RunJob, and CheckLicense
                // decides success; on failure the licensing object shows its own message.
                CurrentWindow.RunJob(() =>
                {
                    var text = System.IO.File.ReadAllText(openFileDialog.FileName);
                    App.Licensing.RunActivationCert(App.Licensing.Config.ClientID, text);

                    if (!CurrentWindow.CheckLicense())
                        App.Licensing.ActivationFailedMessage();

                });
            }
        }

        private void GetLicense(object sender, RoutedEventArgs e)
        {
            // LanDeamonMode takes priority over PassiveMode; the window switches to online
            // activation only when neither is set.
            if (App.Licensing.LanDeamonMode)
            {
                CurrentWindow.GetLicenseOnline("netseat");
            }
            else if (App.Licensing.PassiveMode)
            {
                ActivatePassive();
            }
            else
            {

                CurrentWindow.SetOnlineActivation();
            }
        }

        private void ContinueTrial(object sender, RoutedEventArgs e)
        {
            CurrentWindow.ContinueApp();
        }

        private void Tick(object sender, EventArgs e)
        {
            // Pre-decrement: with ExpiresIn at 60, the first tick passes 59, so the label runs one
            // second behind the seeded value.
            lblTrialExpiresIn.Content = "Trial expires in " + AppUtils.ExpiresIn((double)(--ExpiresIn));
        }

        private void GetLtcoLicense(object sender, RoutedEventArgs e)
        {
            CurrentWindow.OpenLtcoCodePopup();
        }
    }
}
