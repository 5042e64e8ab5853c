/*
 * Reads application settings once at construction into read-only properties. The numeric settings
 * use Parse, so a missing or non-numeric value throws and stops construction. The LicenseMode
 * string decides which connection settings are read, and every other connection property stays
 * null.
 */
using System;
using System.Configuration;

namespace DorteBex
{
    public class NalpLibConfiguration
    {
        public enum LicenseModes
        {
            Internet,
            Relay,
            LanDaemon,
            Passive,
        };

        public NalpLibConfiguration()
        {
            // Parse throws when the key is absent, because the lookup then returns null.
            CustomerID = Int32.Parse(ConfigurationManager.AppSettings["customerID"]);
            ProductID = Int32.Parse(ConfigurationManager.AppSettings["productID"]);

            X = UInt32.Parse(ConfigurationManager.AppSettings["securityConstantX"]);
            Y = UInt32.Parse(ConfigurationManager.AppSettings["securityConstantY"]);
            Z = UInt32.Parse(ConfigurationManager.AppSettings["securityConstantZ"]);
            // ForceReg is true only for exactly "1"; any other value or a missing key gives false.
            ForceReg = ConfigurationManager.AppSettings["forceReg"] == "1";
            LicenseMode = ConfigurationManager.AppSettings["licenseMode"];
            // Internet mode matches none of these branches and reads no extra settings. Relay
            // reuses DaemonIP and DaemonPort for its own keys.
            if (LicenseMode == NalpLibConfiguration.LicenseModes.LanDaemon.ToString())
            {
                DaemonIP = ConfigurationManager.AppSettings["daemonIP"];
                DaemonPort = ConfigurationManager.AppSettings["daemonPort"];
                DaemonUser = ConfigurationManager.AppSettings["daemonUser"];
                DaemonPass = ConfigurationManager.AppSettings["daemonPass"];
            }
            else if(LicenseMode == NalpLibConfiguration.LicenseModes.Relay.ToString())
            {
                DaemonIP = ConfigurationManager.AppSettings["relayIp"];
                DaemonPort = ConfigurationManager.AppSettings["relayPort"];
            }
            else if (LicenseMode == NalpLibConfiguration.LicenseModes.Passive.ToString())
            {
                ClientID = ConfigurationManager.AppSettings["clientId"];
                // Passive mode always turns ForceReg off, whatever the setting says.
                ForceReg = false;
            }
        }

        public bool ForceReg { get; }
        public string ClientID { get; }
        public string LicenseMode { get; }
        public string DaemonIP { get; }
        public string DaemonPort { get; }
        public string DaemonUser { get; }
        public string DaemonPass { get; }
        public int CustomerID { get; }
        public int ProductID { get; }
        public uint X { get; }
        public uint Y { get; }
        public uint Z { get; }
    }
}
