/*
 * Wraps the native WinSparkle updater DLL through P/Invoke and tracks two flags. _initialized is
 * set once Init finds a non-blank rssUrl app setting, and _on is set while the native library has
 * been started. Init must run first, because Setup does nothing and Update only shows a message
 * until _initialized is true. Setup starts or stops updating from a nullable maintenance value.
 * Update does the same, then opens the update check dialog or shows a maintenance message.
 */
using System.Windows;
using System.Runtime.InteropServices;

using Microsoft.Win32;

namespace DorteBex
{
    public static class WinSparkle
    {
        // Exported functions from WinSparkle.dll

        [DllImport("WinSparkle.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void win_sparkle_init();

        [DllImport("WinSparkle.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void win_sparkle_cleanup();

        [DllImport("WinSparkle.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern void win_sparkle_set_appcast_url(string url);

        [DllImport("WinSparkle.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern void win_sparkle_set_app_details(string company_name, string app_name, string app_version);

        [DllImport("WinSparkle.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern void win_sparkle_set_registry_path(string path);

        [DllImport("WinSparkle.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void win_sparkle_check_update_with_ui();

        // Private members

        static bool _initialized = false;
        static bool _on = false;

        // Registry location of the update settings
        const string USERROOT = "HKEY_CURRENT_USER";
        const string SUBKEY = @"Software\DorteBex\WinSparkle";
        /// <summary>
        /// The full key name includes the root hive, as Registry.SetValue expects.
        /// </summary>
        const string KEYNAME = USERROOT + "\\" + SUBKEY;

        // Perform WinSparkle initialization, if there is an appcast URL set in config
        public static void Init()
        {
            // The registry values are written even when no feed URL is configured.
            SetUpdateReg();

            string appCast = System.Configuration.ConfigurationManager.AppSettings["rssUrl"];
            if (!string.IsNullOrWhiteSpace(appCast))
            {
                // Only a non-blank URL marks the updater usable; an empty or whitespace setting
                // leaves _initialized false.
                _initialized = true;

                // RSS feed URL
                win_sparkle_set_appcast_url(appCast);
            }
        }

        // Set the maintenance
        // 0 = off
        // Non-zero = available
        public static void Setup(double? maintenanceIn)
        {
            if (_initialized)
            {
                // A null value stops updating. A zero or negative value stops it only if it is
                // running, so Setup(0) with _on false does nothing.
                if (maintenanceIn == null || (maintenanceIn <= 0 && _on))
                {
                    CleanUp();
                    return;
                }

                // A positive value starts the native library once, and repeat positive calls while
                // _on is true are ignored. Init runs again here so the appcast URL is set before
                // win_sparkle_init.
                if (maintenanceIn > 0 && !_on)
                {
                    WinSparkle.Init();
                    win_sparkle_init();
                    _on = true;
                }
            }
        }

        // Clean-up WinSparkle
        public static void CleanUp()
        {
            // The _on guard makes CleanUp harmless to call when WinSparkle was never started, as
            // on application exit.
            if (_on)
            {
                win_sparkle_cleanup();
                _on = false;
            }
        }

        public static void Update(double? maintenanceIn)
        {
            if (_initialized)     // Only if update checking was setup before
            {
                // Setup runs first so the native side matches the value. A positive value
                // therefore both starts WinSparkle and opens its update check, while null or a
                // non-positive value stops it before the message appears.
                Setup(maintenanceIn);

                if (maintenanceIn == null)
                    MessageBox.Show("You are not under maintenance, please " +
                                    "contact your Brightwave sales rep in order to purchase access to ongoing updates " +
                                    "and enhancements.");
                else if (maintenanceIn > 0)
                    win_sparkle_check_update_with_ui();
                else if (maintenanceIn <= 0)
                    MessageBox.Show("Your maintenance contract has expired.Please contact your " +
                                            "Brightwave sales rep in order to renew your maintenance agreement so you can have " +
                                            "access to all the recent updates and enhancements.");
            }
            else
                MessageBox.Show("RSS feed not set");
        }

        public static void SetUpdateReg()
        {
            // Both values are written as strings under the current user's key.
            Registry.SetValue(KEYNAME, "DidRunOnce", "1");
            Registry.SetValue(KEYNAME, "CheckForUpdates", "1");
        }
    }
}
