/*
 * Static helpers for the application: an unhandled-exception handler that shows a message box,
 * existence checks for two helper files, time and build formatting, and small conversions for XML,
 * enum descriptions, strings and a security offset. The settings getters all go through
 * DefAppSettings, which falls back to a computed default when the config key is blank.
 * LicenseAcquired answers from the status list at the bottom of the class.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Xml;
using static DorteBex.Ralvevex;
using System.ComponentModel;
using System.Globalization;

namespace DorteBex
{
    public static class AppUtils
    {
        public static void ErrorHandler(object sender, UnhandledExceptionEventArgs args)
        {
            // The signature matches UnhandledExceptionEventHandler, and ExceptionObject is cast
            // straight to Exception, so it relies on that object being one.
            Exception ex = (Exception)args.ExceptionObject;
            MessageBox.Show(ex.Message, "Application exception", MessageBoxButton.OK);
        }

        public static void CheckRalvevexLibrary()
        {
            // The path is relative, so it resolves against the current working directory, which
            // need not be the executable's folder.
            if (!File.Exists("RalvevexFilechck.dll"))
            {
                throw new Exception("Filechk Missing, please reinstall application");
            }
        }

        public static void CheckPassiveLibrary()
        {
            if (!File.Exists("PassiveFilechck.dll"))
            {
                throw new Exception("Filechk Missing, please reinstall application");
            }
        }

        public static string GetNodeValue(XmlNode node)
        {
            // Yields the first child's Value, e.g. the text of <a>x</a>, and an empty string for a
            // childless node.
            return node.FirstChild == null ? string.Empty : node.FirstChild.Value;
        }

        public static string GetBuildPlatform()
        {
            string build = "";
            // IntPtr is 8 bytes only in a 64-bit process, so this reports the process bitness
            // rather than the OS.
            if (IntPtr.Size == 8) build = "x64";
            else build = "x86";

            return build;
        }

        public static string ExpiresIn(double seconds)
        {
            string result = "Expired";
            // Negative input means the time has passed; e.g. 90061 seconds becomes "1 days 1 hours
            // 1 minutes 1 seconds".
            if (seconds >= 0)
            {
                TimeSpan span = TimeSpan.FromSeconds(seconds);
                result = $"{span.Days} days {span.Hours} hours {span.Minutes} minutes {span.Seconds} seconds";
            }
            return result;
        }

        public static string ExpiresIn(DateTime date)
        {
            // Measured against the local clock with no expiry check, so a past date gives negative
            // components.
            TimeSpan span = date.Subtract(DateTime.Now);
            return $"{span.Days} days {span.Hours} hours {span.Minutes} minutes {span.Seconds} seconds";
        }

        public static long ToUnixTime(DateTime date)
        {
            // The date is used as given, with no UTC conversion, and the cast truncates, so
            // 1970-01-01 00:00:01.9 gives 1.
            return (long)date.Subtract(new DateTime(1970, 1, 1)).TotalSeconds;
        }

        public static bool LicenseAcquired(LicenseStatus licenseStatus)
        {
            return _licenseAquiredList.Contains(licenseStatus);
        }

        public static string GetEnumDescription(Enum value)
        {
            var fieldInfo = value.GetType().GetField(value.ToString());
            // Looks up the enum field by its name and reads its DescriptionAttribute; without one,
            // the name itself is returned.
            var attributes = fieldInfo.GetCustomAttributes(typeof(DescriptionAttribute), false) as DescriptionAttribute[];

            if (attributes != null && attributes.Length > 0)
            {
                return attributes[0].Description;
            }
            return value.ToString();
        }

        public static string ConstructXMLVariableTag(Dictionary<string, string> ValuePair, string TagName)
        {
            XmlDocument doc = new XmlDocument();
            XmlElement root = doc.CreateElement("data");
            doc.AppendChild(root);

            XmlElement element = doc.CreateElement(TagName);
            root.AppendChild(element);

            // Builds <data><TagName><key>value</key>...</TagName></data>, e.g. {"a":"1"} with
            // "vars" gives <data><vars><a>1</a></vars></data>. Keys must be valid XML names, and
            // InnerText escapes special characters in values.
            foreach (var pair in ValuePair)
            {
                XmlElement ele = doc.CreateElement(pair.Key.ToString());
                try
                {
                    ele.InnerText = pair.Value.ToString();
                    element.AppendChild(ele);
                }
                catch (Exception)
                {
                    // Rethrows unchanged, keeping the original stack trace.
                    throw;
                }
            }                        
            return doc.OuterXml;
        }

        public static uint CalculateSecurityOffSet(uint SecurityRandom, uint X, uint Y, uint Z)
        {
            // % binds before +, so only the product is reduced: random 5, X 10, Y 3, Z 7 gives 10
            // + 15 % 7 = 11. A Z of zero throws DivideByZeroException.
            return (uint)(X + (SecurityRandom * Y) % Z);
        }

        public static string GetLanguage()
        {
            var culture = CultureInfo.InstalledUICulture;
            // The config value wins, and otherwise the installed OS UI culture name such as
            // "en-US" is used.
            return DefAppSettings("appLanguage", culture.Name);
        }

        public static string GetVersion()
        {
            var current = System.Windows.Application.ResourceAssembly;
            // Falls back to the major number of the WPF resource assembly's version, while
            // GetBuild uses the minor number.
            return DefAppSettings("version", current.GetName().Version.Major.ToString());
        }

        public static string GetBuild()
        {
            var current = System.Windows.Application.ResourceAssembly;
            return DefAppSettings("build", current.GetName().Version.Minor.ToString());
        }

        public static string GetEdition()
        {
            return DefAppSettings("edition", "ENT");
        }

        public static string DefAppSettings(string key, string defValue)
        {
            string rValue = System.Configuration.ConfigurationManager.AppSettings[key];
            // Null, empty and whitespace-only settings all count as missing.
            return string.IsNullOrWhiteSpace(rValue) ? defValue : rValue;
        }

        public static byte[] StringToBytes(string value)
        {
            // Null becomes empty and a NUL terminator is appended, so "ab" gives three bytes
            // ending in zero.
            return Encoding.UTF8.GetBytes((value ?? "") + "\0");
        }
        /// <summary>
        /// The ten statuses that LicenseAcquired treats as holding a license, and any other status
        /// returns false.
        /// </summary>
        private static List<LicenseStatus> _licenseAquiredList = new List<LicenseStatus>()
        {
            LicenseStatus.PROD_AUTHORIZED,
            LicenseStatus.PROD_CONCURRENT,
            LicenseStatus.PROD_NETWORK,
            LicenseStatus.PROD_NETWORK_LTCO,
            LicenseStatus.PROD_ABL,
            LicenseStatus.PROD_ABL_CONCURRENT,
            LicenseStatus.PROD_LTCO_AUTHORIZED,
            LicenseStatus.PROD_LTCO_CONCURRENT,
            LicenseStatus.PROD_LTCO_ACCOUNT,
            LicenseStatus.PROD_LTCO_ACCOUNT_CONCURRENT
        };
    }
}
