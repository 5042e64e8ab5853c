/*
 * Wraps a native licensing library called through P/Invoke. Init builds an XML parameter block,
 * opens the library and validates it against the configured customer and product IDs; the other
 * methods then query the license status, features, user fields and the computer ID. Those query
 * methods subtract a security offset computed in Init from each native status, so Init must run
 * first. The offset stays zero when X, Y or Z is zero. String results arrive as native ANSI
 * pointers, which are read with Marshal and then released with PSLFree. PSLClose closes the
 * library and can delete the files in the working directory.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace DorteBex
{
    public class Passive
    {
        /// <summary>
        /// Zero until Init computes it; subtracted from the status returned by each query wrapper
        /// below.
        /// </summary>
        private uint _securityOffset = 0;
        /// <summary>
        /// Set by Init under the user's application data folder; WorkDir exposes it, and PSLClose
        /// with removeFiles deletes files from it.
        /// </summary>
        private string _workDir;

        [DllImport("PassiveFilechck.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int PSLLibOpen(byte[] xmlParams);

        [DllImport("PassiveFilechck.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int PSLLibClose();

        [DllImport("PassiveFilechck.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int PSLGetErrorMsg(int errorNumber, out IntPtr errorMessage);

        [DllImport("PassiveFilechck.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int PSLGetFilepath(byte[] extension, out IntPtr filepath);

        [DllImport("PassiveFilechck.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int PSLValidateLibrary(int customerID, int productID);

        [DllImport("PassiveFilechck.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int PSLGetVersion(out IntPtr version);

        [DllImport("PassiveFilechck.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int PSLGetComputerID(out IntPtr computerID);

        [DllImport("PassiveFilechck.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int PSLGetLicenseStatus(out int licenseStatus);

        [DllImport("PassiveFilechck.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int PSLGetLicenseCode(out IntPtr licenseCode);

        [DllImport("PassiveFilechck.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int PSLImportLicense(byte[] licenseCode, ref int licenseStatus, byte[] certificate);

        [DllImport("PassiveFilechck.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int PSLGetFeatureStatus(byte[] featureName, ref int featureStatus);

        [DllImport("PassiveFilechck.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int PSLGetUDFValue(byte[] fieldname, out IntPtr fieldValue);

        [DllImport("PassiveFilechck.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int PSLGetNumbAvailProc(ref int maxProc, ref int availProc);

        [DllImport("PassiveFilechck.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int PSLFree(IntPtr myvar);

        /// <summary>
        /// Returns the native status and stops at the first negative one. badImage is set when the
        /// DLL cannot be loaded into this process, and the returned status is then still 0.
        /// </summary>
        public int Init( ref bool badImage)
        {
            _workDir = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData) + @"\Nalpeiron\" + App.AppCode + "Passive";
            NalpLibConfiguration nalpLibConfiguration = new NalpLibConfiguration();
            int status = 0;

            var seed = new Random();

            // Random value in 1..499 (the upper bound of Next is exclusive); it is sent to the
            // library as SecurityValue and also used to derive the offset.
            uint securityValue = (uint)seed.Next(1, 500);

            if (nalpLibConfiguration.X != 0 && nalpLibConfiguration.Y != 0 && nalpLibConfiguration.Z != 0)
            {
                _securityOffset = AppUtils.CalculateSecurityOffSet(securityValue, nalpLibConfiguration.X, nalpLibConfiguration.Y, nalpLibConfiguration.Z);
            }
            
            // Each pair is passed to the library inside the PSLXMLParams tag built below;
            // WorkGroup and MaxLogSize are sent as empty strings.
            Dictionary<string, string> paramKeyValuePairs = new Dictionary<string, string>()
            {
                {"SecurityValue", securityValue.ToString()},
                {"LicenseCode", nalpLibConfiguration.ClientID},
                {"LogLevel", "4"},
                {"WorkGroup", "" },
                {"MaxLogSize", "" },
                {"WorkDir", _workDir },
                {"LogQLen", "300"}
            };

            //encapsulate the settings into an XML Library Parameters tag, which is accepted by PSLLibOpen
            string xmlVariableTag = AppUtils.ConstructXMLVariableTag(paramKeyValuePairs, "PSLXMLParams");

            byte[] xmlSettingsParams = AppUtils.StringToBytes(xmlVariableTag);

            try
            {
                // Statuses from PSLLibOpen and PSLValidateLibrary are returned as they are,
                // without the security offset being subtracted.
                status = Passive.PSLLibOpen(xmlSettingsParams);
                if (status < 0)
                {
                    return status;
                }
            }
            catch (BadImageFormatException)
            {
                badImage = true;
                return status;
            }

            status = Passive.PSLValidateLibrary(nalpLibConfiguration.CustomerID, nalpLibConfiguration.ProductID);
            if (status < 0)
            {
                return status;
            }

            return status;
        }

        public int GetNumbAvailProc(ref int maximum, ref int available)
        {
            int status = 0;

            status = Passive.PSLGetNumbAvailProc(ref maximum, ref available);

            // The offset is removed from the raw status; for example, a native 150 with an offset
            // of 150 yields 0. The same arithmetic applies in each wrapper below.
            status -= (int)_securityOffset;

            return status;
        }

        public int PSLGetComputerID(out string computerID)
        {
            int status = 0;
            IntPtr securedComputerIdentifier = new IntPtr();

            status = Passive.PSLGetComputerID(out securedComputerIdentifier);

            status -= (int)_securityOffset;

            // The ANSI string is read before PSLFree releases the native buffer, so the managed
            // copy survives the free.
            computerID = Marshal.PtrToStringAnsi(securedComputerIdentifier);

            Passive.PSLFree(securedComputerIdentifier);

            return status;
        }        

        public int GetAAFieldValue(string fieldname, ref string fieldValue)
        {
            int status = 0;
            IntPtr pValue = new IntPtr();

            // The field name is converted with AppUtils.StringToBytes, the same helper used for
            // the other byte parameters in this class.
            byte[] pUdfFilename = AppUtils.StringToBytes(fieldname);

            status = Passive.PSLGetUDFValue(pUdfFilename, out pValue);

            status -= (int)_securityOffset;


            fieldValue = Marshal.PtrToStringAnsi(pValue);

            Passive.PSLFree(pValue);

            return status;
        }

        public int GetFeatureStatus(string featureName, ref int featureStatus)
        {
            int status = 0;
            byte[] pFilename = AppUtils.StringToBytes(featureName);

            status = Passive.PSLGetFeatureStatus(pFilename, ref featureStatus);
            status -= (int)_securityOffset;

            return status;
        }

        public int GetLicenseStatus(ref int licenseStatus)
        {
            int status = 0;

            status = Passive.PSLGetLicenseStatus(out licenseStatus);

            status -= (int)_securityOffset;

            return status;
        }

        public int ImportActivationCert(string licenseCode, string certificate)
        {
            int status = 0;
            int licenseStatus = 0;
            IntPtr securedCertificate = new IntPtr();

            //license code may be blank/null
            byte[] securedLicenseCode = AppUtils.StringToBytes(licenseCode);
            byte[] certificateBytes = AppUtils.StringToBytes(certificate);

            // An empty license code is sent as null instead of its byte form. The licenseStatus
            // filled in by the library is not passed back to the caller.
            status = Passive.PSLImportLicense(licenseCode == "" ? null : securedLicenseCode, ref licenseStatus, certificateBytes);

            status -= (int)_securityOffset;

            certificate = Marshal.PtrToStringAnsi(securedCertificate);

            Passive.PSLFree(securedCertificate);

            return status;
        }

        internal void PSLClose(bool removeFiles = false)
        {
            // The library is closed whether or not files are removed.
            PSLLibClose();

            if (removeFiles) {
                // Only files directly inside the working directory are deleted, and subdirectories
                // stay. Directory.GetFiles throws if that directory does not exist.
                var filePaths = Directory.GetFiles(_workDir, "*.*", SearchOption.TopDirectoryOnly);

                filePaths.ToList().ForEach(x => File.Delete(x));
            }
        }

        public string WorkDir
        {
            get
            {
                return _workDir;
            }
        }
    }
}
