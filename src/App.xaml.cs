/*
 * Starts the application: reads three app settings, each given a key and a default, and hooks a
 * handler for unhandled exceptions in this AppDomain. It then creates the shared licensing object
 * and picks the first window from whether a license is already held. On exit it stops WinSparkle
 * and disposes that licensing object.
 */
using System;
using System.Windows;
using static DorteBex.Ralvevex;

namespace DorteBex
{
    public partial class App : Application
    {
        public static string AppCode { get; set; }
        public static string AppName { get; set; }
        public static string AppDesc { get; set; }
        /// <summary>
        /// Pages reach the licensing state through this property, so it must be assigned before
        /// SetStartupUri reads it.
        /// </summary>
        public static LicensingLogic Licensing { get; set; }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // App Default Settings
            AppCode = AppUtils.DefAppSettings("appCode", "demo");
            AppName = AppUtils.DefAppSettings("appName", String.Empty);
            AppDesc = AppUtils.DefAppSettings("appDesc", String.Empty);

            AppDomain.CurrentDomain.UnhandledException += AppUtils.ErrorHandler;

            // Instantiate licensing
            Licensing = new LicensingLogic();

            // Set start up URL based on status of 'License Acquired'
            SetStartupUri();
        }

        protected override void OnExit(ExitEventArgs e)
        {
            base.OnExit(e);

            WinSparkle.CleanUp();
            Licensing.Dispose();
        }

        private void SetStartupUri()
        {
            // A held license skips registration and opens AppWindow directly; otherwise
            // RegistrationWindow is shown.
            if (Licensing.LicenseAcquired)
                StartupUri = new Uri("/DorteBex;component/AppWindow.xaml", UriKind.Relative);
            else
                StartupUri = new Uri("/DorteBex;component/RegistrationWindow.xaml", UriKind.Relative);
        }
    }
}
