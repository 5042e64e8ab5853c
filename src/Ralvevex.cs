/*
 * Wraps a native licensing and usage-analytics library for managed callers through P/Invoke
 * declarations and one instance method per operation. Init must run first: it builds an XML
 * parameter block that includes a random security value, opens the library, validates it against
 * configured customer and product IDs, and stores _securityOffset. Most instance wrappers subtract
 * that offset from the native return code, while the static helpers and the analytics session
 * calls (app start/stop, login, features, exceptions, privacy, stats) return the native code
 * unchanged. Wrappers that receive native strings copy them with Marshal.PtrToStringAnsi and then
 * release the native buffer. ApplicationStart and ApplicationEnd share one transaction ID through
 * a field.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace DorteBex
{
    public class Ralvevex
    {
        /// <summary>
        /// Set only by Init to the per-application folder under the roaming ApplicationData
        /// directory, so it stays null until Init runs; the WorkDir property exposes it read-only.
        /// </summary>
        private string _workDir;
        /// <summary>
        /// Filled by NSAAppStart in ApplicationStart and passed back to NSAAppStop in
        /// ApplicationEnd, so the same instance must perform both calls for the start and stop to
        /// carry the same ID.
        /// </summary>
        private uint _applicationTxnID = 0u;
        /// <summary>
        /// Stays 0 unless Init finds all three configuration values X, Y and Z nonzero. Because
        /// almost every instance wrapper subtracts it, a nonzero offset changes the numbers callers
        /// receive. For example, a raw return of 37 with an offset of 37 is reported as 0.
        /// </summary>
        private uint _securityOffset = 0u;

        /// <summary>
        /// Matches the callback parameter of NSLSetCredentials. SetCredentials passes null for it.
        /// Any delegate passed instead must stay referenced for as long as native code may call it,
        /// or the garbage collector can collect it.
        /// </summary>
        public delegate int UserAuth(string username, string password, IntPtr data, ref string authToken, int outDataSize, ref IntPtr outData);

        /// <summary>
        /// Does no work, so _workDir is null and _securityOffset is 0 until Init is called.
        /// </summary>
        public Ralvevex()
        {
            // constructor logic, nothing needed
        }

        /// <summary>
        /// Every import uses Cdecl and targets the same DLL. Strings travel as byte[] buffers,
        /// which marshal as a pointer to their first byte, so the Ansi CharSet has no effect on
        /// those parameters.
        /// </summary>
        [DllImport("RalvevexFilechck.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern int NalpLibOpen(byte[] xmlParms);

        [DllImport("RalvevexFilechck.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern int NalpLibClose();

        /// <summary>
        /// Out IntPtr results like this one point to memory owned by the native library. The
        /// managed wrappers copy the text and then hand the pointer to NSLFree or NSAFree.
        /// </summary>
        [DllImport("RalvevexFilechck.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern int NalpGetFilepath(byte[] extension, out IntPtr filepath);
        
        [DllImport("RalvevexFilechck.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern int NSLGetHostName(out IntPtr hostname);
        
        [DllImport("RalvevexFilechck.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern int NSLGetLicenseStatus(out int licenseStatus);

        /// <summary>
        /// The status integer is passed by reference so the library can write it back. GetLicense
        /// reads it into a local variable and does not use it further.
        /// </summary>
        [DllImport("RalvevexFilechck.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern int NSLGetLicense(byte[] licenseCode, ref int licenseStatus, byte[] regInfo);

        /// <summary>
        /// The callback, dataSize and data arguments let a caller supply a custom authenticator.
        /// The managed SetCredentials wrapper supplies none of them.
        /// </summary>
        [DllImport("RalvevexFilechck.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern int NSLSetCredentials(byte[] ursername, byte[] password, UserAuth userAuthenticator, int dataSize, IntPtr data);
        
        /// <summary>
        /// Returns the raw inData and outData pointers to the caller of GetCredentials without
        /// copying or freeing them; only the username buffer is freed there.
        /// </summary>
        [DllImport("RalvevexFilechck.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern int NSLGetCredentials(out int lastReturn, out IntPtr username, out IntPtr inData, out IntPtr outData);

        [DllImport("RalvevexFilechck.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern int NSLCheckCredentials();

        [DllImport("RalvevexFilechck.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern int NSLClearCredentials();

        [DllImport("RalvevexFilechck.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern int NSLGetComputerID(out IntPtr computerID);

        [DllImport("RalvevexFilechck.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern int NSAGetComputerID(out IntPtr computerID);

        /// <summary>
        /// The Exp*Sec imports fill two integers by reference. The wrappers keep the expiry seconds
        /// and discard the epoch seconds.
        /// </summary>
        [DllImport("RalvevexFilechck.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern int NSLGetSubExpSec(ref int expirySecs, ref int epochSecs);

        [DllImport("RalvevexFilechck.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern int NSLGetSubExpDate(out IntPtr expiryDateTime);

        [DllImport("RalvevexFilechck.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern int NSLGetTrialExpSec(ref int expirySecs, ref int epochSecs);
        
        [DllImport("RalvevexFilechck.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern int NSLGetTrialExpDate(out IntPtr expiryDateTime);

        [DllImport("RalvevexFilechck.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern int NSLGetLeaseExpSec(ref int expirySecs, ref int epochSecs);

        [DllImport("RalvevexFilechck.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern int NSLGetLeaseExpDate(out IntPtr expiryDateTime);
        
        [DllImport("RalvevexFilechck.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern int NSLGetMaintExpSec(ref int expirySecs, ref int epochSecs);

        [DllImport("RalvevexFilechck.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern int NSLGetMaintExpDate(out IntPtr expiryDateTime);

        [DllImport("RalvevexFilechck.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern int NSLHelloWorld();
        
        /// <summary>
        /// NSLTestInternetConnection calls this with both timeouts set to 0.
        /// </summary>
        [DllImport("RalvevexFilechck.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern int NSLTestConnection2(uint connTimeOut, uint transTimeOut);

        /// <summary>
        /// Uses a 64-bit value for the epoch timestamp, unlike the 32-bit integers used by the
        /// Exp*Sec imports.
        /// </summary>
        [DllImport("RalvevexFilechck.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern int NSLGetTimeStamp(ref Int64 epochSecs);

        //NSA
        [DllImport("RalvevexFilechck.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern int NSAHelloWorld();

        [DllImport("RalvevexFilechck.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern int NSLReturnLicense(byte[] licenseCode, ref int licenseStatus);

        [DllImport("RalvevexFilechck.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern int NSLGetUDFValue(byte[] fieldname, out IntPtr fieldValue);

        /// <summary>
        /// isVM is passed by reference and vmType comes back as a native string that NSLGetVMInfo
        /// copies and frees.
        /// </summary>
        [DllImport("RalvevexFilechck.dll",CallingConvention  = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern int NSLGetVMInfo(ref uint isVM, out IntPtr vmType);

        [DllImport("RalvevexFilechck.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern int NSLPutUDFValue(byte[] fieldname, byte[] fieldValue);

        [DllImport("RalvevexFilechck.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern int NSLImportCertificate(byte[] licenseNumber, ref int licenseStatus, byte[] certificate);

        [DllImport("RalvevexFilechck.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern int NSLGetActivationCertReq(byte[] licenseNumber, byte[] regInfo, out IntPtr certificate);

        [DllImport("RalvevexFilechck.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern int NSLGetDeactivationCertReq(byte[] licenseNumber, out IntPtr certificate);

        [DllImport("RalvevexFilechck.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern int NalpGetErrorMsg(int errorNumber, out IntPtr errorMessage);

        [DllImport("RalvevexFilechck.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern int NSLGetVersion(out IntPtr version);
        
        //NSA
        [DllImport("RalvevexFilechck.dll",CallingConvention  = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern int NSAGetVersion(out IntPtr version);
        
        /// <summary>
        /// Releases buffers returned by the NSL-prefixed and Nalp-prefixed imports in this class.
        /// NSA-prefixed buffers go to NSAFree in most wrappers.
        /// </summary>
        [DllImport("RalvevexFilechck.dll",CallingConvention  = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern int NSLFree(IntPtr myVar);
        
        /// <summary>
        /// Despite the IntPtr types, GetLicenseInfo reads both out values as integer codes rather
        /// than as addresses of strings.
        /// </summary>
        [DllImport("RalvevexFilechck.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern int NSLGetLicenseInfo(out IntPtr licenseType, out IntPtr actType);

        [DllImport("RalvevexFilechck.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern int NSLGetNumbAvailProc(ref int maxProc, ref int availProc);

        [DllImport("RalvevexFilechck.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern int NSLCheckoutFeature(byte[] featureName, ref int featureStat, byte[] licenseNo);

        [DllImport("RalvevexFilechck.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern int NSLReturnFeature(byte[] featureName, byte[] licenseNo);

        [DllImport("RalvevexFilechck.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern int NSLGetFeatureStatus(byte[] featureName, ref int featureStatus);

        [DllImport("RalvevexFilechck.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern int NSLGetCounter(byte[] counterName, ref ulong count);

        [DllImport("RalvevexFilechck.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern int NSLIncrementUsage(byte[] counterName, ref ulong count);

        /// <summary>
        /// The pool and token imports pair an unsigned count with a status integer returned by
        /// reference. The FEATSTATUS and POOLSTATUS enums list the numeric status values.
        /// </summary>
        [DllImport("RalvevexFilechck.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern int NSLCheckoutPool(byte[] poolName, uint numToCheckOut, ref int poolStatus, byte[] licenseNo);

        [DllImport("RalvevexFilechck.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern int NSLReturnPool(byte[] poolName, uint numToCheckIn, byte[] licenseNo);

        [DllImport("RalvevexFilechck.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern int NSLGetPoolStatus(byte[] poolName, ref uint numCheckedOut, ref int poolStatus);

        [DllImport("RalvevexFilechck.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern int NSLGetPoolInfo(byte[] poolName, ref uint poolMax, ref uint poolAmt, ref int poolStatus);

	    [DllImport("RalvevexFilechck.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
	    public static extern int NSAClose();
	
	    [DllImport("RalvevexFilechck.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
	    public static extern int NSALogin(byte[] username, byte[] nsaClientData, ref uint txnID);

	    [DllImport("RalvevexFilechck.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
	    public static extern int NSALogout(byte[] username, byte[] nsaClientData, ref uint txnID);
	
	    [DllImport("RalvevexFilechck.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
	    public static extern int NSAFeatureStart(byte[] username, byte[] featureCode, byte[] nsaClientData, ref uint txnID);
	
	    [DllImport("RalvevexFilechck.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
	    public static extern int NSAFeatureStop(byte[] username, byte[] featureCode, byte[] nsaClientData, ref uint txnID);
	
	    [DllImport("RalvevexFilechck.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
	    public static extern int NSAException(byte[] username, byte[] exceptionCode, byte[] description, byte[] nsaClientData, ref uint txnID);
	
	    [DllImport("RalvevexFilechck.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
	    public static extern int NSASysInfo(byte[] username, byte[] appLanguage, byte[] version, byte[] edition, byte[] build, byte[] licenseStatus, byte[] nsaClientData, ref uint txnId);
	
	    [DllImport("RalvevexFilechck.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
	    public static extern int NSAAppStart(byte[] username, byte[] nsaClientData, ref uint txnID);
	
	    [DllImport("RalvevexFilechck.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
	    public static extern int NSAAppStop(byte[] username, byte[] nsaClientData, ref uint txnID);
	
	    [DllImport("RalvevexFilechck.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
	    public static extern int NSLValidateLibrary(int customerID, int productID);	
	
	    [DllImport("RalvevexFilechck.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
	    public static extern int NSAValidateLibrary(int customerID, int productID);
	
	    [DllImport("RalvevexFilechck.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
	    public static extern int NSAGetPrivacy();
	
	    [DllImport("RalvevexFilechck.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
	    public static extern int NSASetPrivacy(short privSetting);
	
	    [DllImport("RalvevexFilechck.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
	    public static extern int NSASendCache(byte[] username, ref uint txnID);
	
	    [DllImport("RalvevexFilechck.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
	    public static extern int NSAGetStats(out IntPtr returnStats);
	
	    [DllImport("RalvevexFilechck.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
	    public static extern int NSATestConnection();
	
	    [DllImport("RalvevexFilechck.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
	    public static extern int NSAGetHostName(out IntPtr hostname);

	    /// <summary>
	    /// Used by Stats, NSAGetHostName and NSAGetLibVersion to release strings that NSA-prefixed
	    /// calls allocate.
	    /// </summary>
	    [DllImport("RalvevexFilechck.dll",CallingConvention  = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
	    public static extern int NSAFree(IntPtr myVar);
	
	    [DllImport("RalvevexFilechck.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
	    public static extern int NSLCheckoutTokens(byte[] tokenName, uint tokenAmt, ref int tokenStatus, byte[] licenseNo);

	    [DllImport("RalvevexFilechck.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
	    public static extern int NSLConsumeTokens(byte[] tokenName, uint tokenAmt, byte[] licenseNo);

	    [DllImport("RalvevexFilechck.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
	    public static extern int NSLGetTokenInfo(byte[] tokenName, ref uint tokenMax, ref uint tokenAmt, ref int tokenStatus);

        /// <summary>
        /// rpcVarNames and rpcVarVals are addresses of pointer arrays that end with a zero pointer.
        /// The managed overload of the same name builds and pins those arrays.
        /// </summary>
        [DllImport("RalvevexFilechck.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern int NSLRemoteCallV(byte[] rpcName, out IntPtr ReturnVal, IntPtr rpcVarNames, IntPtr rpcVarVals);
        /// <summary>
        /// Maps a numeric license-type code to display text. For example, GetLicenseInfo might
        /// report 5, which maps to "Subscription (node-locked)".
        /// </summary>
        public static string GetLicenseType(uint code)
        {
            // Starts empty, so any code without a case, including 1 and anything above 18, returns
            // an empty string rather than null.
            string value = "";
            switch (code)
            {
                case 0:
                    value = "Unknown";
                    break;
                case 2:
                    value = "Trial";
                    break;
                case 3:
                    value = "Permanent (node-locked)";
                    break;
                case 4:
                    value = "Permanent (concurrent)";
                    break;
                case 5:
                    value = "Subscription (node-locked)";
                    break;
                case 6:
                    value = "Subscription (concurrent)";
                    break;
                case 7:
                    value = "Network License";
                    break;
                case 8:
                    value = "Subscription Network License";
                    break;
                case 9:
                    value = "Network License LTCO";
                    break;
                case 10:
                    value = "Network License (OEM)";
                    break;
                case 11:
                    value = "Account based";
                    break;
                case 12:
                    value = "Subscription (Account based)";
                    break;
                case 13:
                    value = "Concurrent (Account based)";
                    break;
                case 14:
                    value = "Subscription Concurrent (Account based)";
                    break;
                case 15:
                    value = "LTCO";
                    break;
                case 16:
                    value = "Concurrent LTCO";
                    break;
                case 17:
                    value = "Account based LTCO";
                    break;
                case 18:
                    value = "Account based Concurrent LTCO";
                    break;
                // Unmatched codes leave value as the empty string set above.
                default:
                    break;
            }
            return value;
        }
        /// <summary>
        /// Maps activation-type codes 0 to 4 to labels. Any other code yields an empty string.
        /// </summary>
        public static string GetActivationType(uint code)
        {
            string value = "";
            switch (code)
            {
                case 0:
                    value = "Unknown";
                    break;
                case 1:
                    value = "Online";
                    break;
                case 2:
                    value = "Offline";
                    break;
                case 3:
                    value = "Daemon";
                    break;
                case 4:
                    value = "Reserved";
                    break;
                default:
                    break;
            }
            return value;
        }

        /// <summary>
        /// Opens the native library and returns its code. badImage is set only when the load raises
        /// BadImageFormatException, which usually means the DLL's architecture does not match the
        /// process. In that case the method returns 0, so callers must check the flag as well as
        /// the result. Other load exceptions, such as a missing DLL, are not caught here.
        /// </summary>
        public int Init(ref bool badImage)
        {
            NalpLibConfiguration config = new NalpLibConfiguration();
            int result = 0;
            // A new Random is created on each call, so repeated Init calls draw fresh security
            // values.
            Random random = new Random();
            // The upper bound of Next is exclusive, so securityValue falls in the range 1 to 499.
            uint securityValue = (uint)random.Next(1, 500);
            // If any of X, Y or Z is 0, the offset keeps its previous value, which is 0 on a fresh
            // instance. Wrapper results then pass through unchanged.
            if (config.X != 0u && config.Y != 0u && config.Z != 0u)
            {
                _securityOffset = AppUtils.CalculateSecurityOffSet(securityValue, config.X, config.Y, config.Z);
            }
            // The path is AppData plus a fixed folder plus App.AppCode with "Ralvevex" appended
            // directly. For example, a code of "AB" yields a last segment of "ABRalvevex", with no
            // separator between the two parts.
            _workDir = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\Welroza\\" + App.AppCode + "Ralvevex";
            // The collection initializer calls Add for each entry, so a repeated key would throw
            // ArgumentException. LogDir and WorkDir both receive the same path. Null daemon
            // settings are replaced with empty strings so every key has a value.
            Dictionary<string, string> parameters = new Dictionary<string, string>
            {
                { "LogLevel", "4" },
                { "OfflineMode", "0" },
                { "LogDir", _workDir },
                { "LogQLen", "300" },
                { "CacheQLen", "25" },
                { "SoapThreadsMin", "10" },
                { "SoapThreadsMax", "10" },
                { "ProxyIP", "" },
                { "ProxyPort", "" },
                { "ProxyUsername", "" },
                { "ProxyPassword", "" },
                { "NSAEnabled", "1" },
                { "NSLEnabled", "1" },
                { "SecurityValue", securityValue.ToString() },
                { "WorkDir", _workDir },
                { "Encrypt", "0" },
                { "DaemonIP", config.DaemonIP ?? string.Empty },
                { "DaemonPort", config.DaemonPort ?? string.Empty },
                { "DaemonUser", config.DaemonUser ?? string.Empty },
                { "DaemonPass", config.DaemonPass ?? string.Empty }
            };
            // Serializes the dictionary through AppUtils under the given root tag name, and the
            // result is converted to bytes for the native call.
            string xmlParams = AppUtils.ConstructXMLVariableTag(parameters, "SHAFERXMLParams");
            byte[] xmlBytes = AppUtils.StringToBytes(xmlParams);
            // Only the library open is guarded, because BadImageFormatException is raised when the
            // DLL is first bound, which happens on this first call into it.
            try
            {
                result = NalpLibOpen(xmlBytes);
                // A negative open result is returned as is, without subtracting the offset, and
                // validation is skipped.
                if (result < 0)
                {
                    return result;
                }
            }
            catch (BadImageFormatException)
            {
                // result is still 0 here, because the exception fires before NalpLibOpen can
                // return a value.
                badImage = true;
                return result;
            }
            // This runs only after a non-negative open result, and its code is returned without
            // the offset adjustment.
            result = NSAValidateLibrary(config.CustomerID, config.ProductID);
            return result;
        }

        /// <summary>
        /// Runs three analytics calls in order: app start, system info, then sending the cache. It
        /// stops at the first nonzero code. For example, if NSAAppStart returns
        /// RetVal.RV_APPSTART_ALREADY_SENT (-1152), the system info is never sent. None of these
        /// results are offset-adjusted.
        /// </summary>
        public int ApplicationStart(string username, string appLanguage, string version, string edition, string build, string licenseStatus)
        {
            int result = 0;
            uint txnID = 0u;
            string clientData = "";
            byte[] clientDataBytes = AppUtils.StringToBytes(clientData);
            byte[] usernameBytes = AppUtils.StringToBytes(username);
            // An empty username becomes a null pointer rather than an empty buffer. clientData is
            // always empty here, so the client data argument is always null. The transaction ID
            // goes into the field so ApplicationEnd can reuse it.
            result = NSAAppStart(username == "" ? null : usernameBytes, clientData == "" ? null : clientDataBytes, ref _applicationTxnID);
            if (result != 0)
            {
                return result;
            }
            byte[] appLanguageBytes = AppUtils.StringToBytes(appLanguage);
            byte[] versionBytes = AppUtils.StringToBytes(version);
            byte[] buildBytes = AppUtils.StringToBytes(build);
            byte[] editionBytes = AppUtils.StringToBytes(edition);
            byte[] licenseStatusBytes = AppUtils.StringToBytes(licenseStatus);
            // Uses a separate local transaction ID, so the app-start ID in _applicationTxnID is
            // left untouched. Each empty string argument becomes null.
            result = NSASysInfo(username == "" ? null : usernameBytes, appLanguage == "" ? null : appLanguageBytes, version == "" ? null : versionBytes, edition == "" ? null : editionBytes, build == "" ? null : buildBytes, licenseStatus == "" ? null : licenseStatusBytes, clientData == "" ? null : clientDataBytes, ref txnID);
            if (result != 0)
            {
                return result;
            }
            // Reuses the system-info transaction ID. Unlike the earlier calls, the username bytes
            // are passed even when the username is empty.
            result = NSASendCache(usernameBytes, ref txnID);
            return result;
        }

        public int GetPrivacy()
        {
            return NSAGetPrivacy();
        }

        public int SetPrivacy(PrivacyValues privacy)
        {
            return NSASetPrivacy((short)privacy);
        }

        /// <summary>
        /// Sends the cache, stops the application session using the ID from ApplicationStart, and
        /// closes the library only if the stop returned 0. A nonzero stop leaves the library open.
        /// </summary>
        public int ApplicationEnd(string username)
        {
            int result = 0;
            uint txnID = 0u;
            string clientData = "";
            byte[] clientDataBytes = AppUtils.StringToBytes(clientData);
            byte[] usernameBytes = AppUtils.StringToBytes(username);
            // Uses a fresh local transaction ID of 0, not the app-start ID.
            result = NSASendCache(usernameBytes, ref txnID);
            // The cache is sent before the stop, so the session is still open while cached data
            // goes out.
            result = NSAAppStop(username == "" ? null : usernameBytes, clientData == "" ? null : clientDataBytes, ref _applicationTxnID);
            if (result != 0)
            {
                return result;
            }
            // Closing comes last because the NSA calls above go through the open library.
            result = NalpLibClose();
            return result;
        }

        /// <summary>
        /// Closes the library without sending the cache or stopping the analytics session, so
        /// _applicationTxnID is not used here.
        /// </summary>
        public int ApplicationEndNSL()
        {
            int result = 0;
            result = NalpLibClose();
            return result;
        }

        /// <summary>
        /// The login transaction ID comes back through ref, and the caller passes it to LogUserOff
        /// later. An empty username is sent as null.
        /// </summary>
        public int LogUserOn(string username, ref uint txnID)
        {
            int result = 0;
            string clientData = "";
            byte[] clientDataBytes = AppUtils.StringToBytes(clientData);
            byte[] usernameBytes = AppUtils.StringToBytes(username);
            result = NSALogin(username == "" ? null : usernameBytes, clientData == "" ? null : clientDataBytes, ref txnID);
            return result;
        }

        /// <summary>
        /// txnID is taken by value, so any change the native logout makes to it stays in the local
        /// copy.
        /// </summary>
        public int LogUserOff(string username, uint txnID)
        {
            int result = 0;
            string clientData = "";
            byte[] clientDataBytes = AppUtils.StringToBytes(clientData);
            byte[] usernameBytes = AppUtils.StringToBytes(username);
            result = NSALogout(username == "" ? null : usernameBytes, clientData == "" ? null : clientDataBytes, ref txnID);
            return result;
        }

        /// <summary>
        /// Unlike login, the username and feature code are always sent as buffers, even when empty.
        /// The transaction ID is returned through ref for use with FeatureEnd.
        /// </summary>
        public int FeatureStart(string username, string featureCode, ref uint txnID)
        {
            int result = 0;
            string clientData = "";
            byte[] clientDataBytes = AppUtils.StringToBytes(clientData);
            byte[] usernameBytes = AppUtils.StringToBytes(username);
            byte[] featureCodeBytes = AppUtils.StringToBytes(featureCode);
            result = NSAFeatureStart(usernameBytes, featureCodeBytes, clientData == "" ? null : clientDataBytes, ref txnID);
            return result;
        }

        /// <summary>
        /// Ends a feature session using the ID returned by FeatureStart. The by-value parameter
        /// means the native update to txnID is not seen by the caller.
        /// </summary>
        public int FeatureEnd(string username, string featureCode, uint txnID)
        {
            int result = 0;
            string clientData = "";
            byte[] clientDataBytes = AppUtils.StringToBytes(clientData);
            byte[] usernameBytes = AppUtils.StringToBytes(username);
            byte[] featureCodeBytes = AppUtils.StringToBytes(featureCode);
            result = NSAFeatureStop(usernameBytes, featureCodeBytes, clientData == "" ? null : clientDataBytes, ref txnID);
            return result;
        }

        /// <summary>
        /// Reports an application exception with its own transaction ID starting at 0. The ID the
        /// native call writes back is discarded, and the code is returned unadjusted.
        /// </summary>
        public int Exception(string username, string exceptionCode, string description)
        {
            int result = 0;
            uint txnID = 0u;
            string clientData = "";
            byte[] clientDataBytes = AppUtils.StringToBytes(clientData);
            byte[] usernameBytes = AppUtils.StringToBytes(username);
            byte[] exceptionCodeBytes = AppUtils.StringToBytes(exceptionCode);
            byte[] descriptionBytes = AppUtils.StringToBytes(description);
            result = NSAException(usernameBytes, exceptionCodeBytes, descriptionBytes, clientData == "" ? null : clientDataBytes, ref txnID);
            return result;
        }

        /// <summary>
        /// Returns the native statistics text. Marshal.PtrToStringAnsi returns null for a zero
        /// pointer, so stats can be null when the library supplies no buffer.
        /// </summary>
        public int Stats(out string stats)
        {
            int result = 0;
            IntPtr statsPtr = IntPtr.Zero;
            result = NSAGetStats(out statsPtr);
            // The text is copied into a managed string before the native buffer is freed on the
            // next line; swapping the two lines would read released memory.
            stats = Marshal.PtrToStringAnsi(statsPtr);
            NSAFree(statsPtr);
            return result;
        }

        /// <summary>
        /// Reports license and activation type codes that GetLicenseType and GetActivationType can
        /// turn into text. Nothing is freed here, because the out values are used as numbers rather
        /// than as pointers.
        /// </summary>
        public int GetLicenseInfo(ref uint licenseType, ref uint activationType)
        {
            IntPtr licenseTypePtr = IntPtr.Zero;
            IntPtr activationTypePtr = IntPtr.Zero;
            int result = 0;
            result = NSLGetLicenseInfo(out licenseTypePtr, out activationTypePtr);
            // ToInt32 truncates the pointer-sized value to 32 bits, and Convert.ToUInt32 throws
            // OverflowException if that integer is negative.
            licenseType = Convert.ToUInt32(licenseTypePtr.ToInt32());
            activationType = Convert.ToUInt32(activationTypePtr.ToInt32());
            // The offset is subtracted only from the return code; the two type codes pass through
            // unchanged.
            result -= (int)_securityOffset;
            return result;
        }

        /// <summary>
        /// Looks up a file path for the given extension. The offset is applied to the code, and the
        /// path string is copied before its buffer is freed.
        /// </summary>
        public int GetFilePath(string extension, ref string path)
        {
            int result = 0;
            IntPtr pathPtr = IntPtr.Zero;
            byte[] extensionBytes = AppUtils.StringToBytes(extension);
            result = NalpGetFilepath(extensionBytes, out pathPtr);
            // Subtracting before reading the pointer has no effect on the path; only the
            // copy-then-free order of the next two lines matters.
            result -= (int)_securityOffset;
            path = Marshal.PtrToStringAnsi(pathPtr);
            NSLFree(pathPtr);
            return result;
        }

        public int NSLGetHostName(ref string hostName)
        {
            int result = 0;
            IntPtr hostNamePtr = IntPtr.Zero;
            result = NSLGetHostName(out hostNamePtr);
            result -= (int)_securityOffset;
            hostName = Marshal.PtrToStringAnsi(hostNamePtr);
            NSLFree(hostNamePtr);
            return result;
        }

        public int NSLGetVMInfo(ref uint isVM, ref string vmType)
        {
            int result = 0;
            IntPtr vmTypePtr = IntPtr.Zero;
            result = NSLGetVMInfo(ref isVM, out vmTypePtr);
            result -= (int)_securityOffset;
            vmType = Marshal.PtrToStringAnsi(vmTypePtr);
            NSLFree(vmTypePtr);
            return result;
        }

        /// <summary>
        /// The code is offset-adjusted like the NSL wrappers, but the buffer is released with
        /// NSAFree because it came from an NSA-prefixed call.
        /// </summary>
        public int NSAGetHostName(ref string hostName)
        {
            int result = 0;
            IntPtr hostNamePtr = IntPtr.Zero;
            result = NSAGetHostName(out hostNamePtr);
            result -= (int)_securityOffset;
            hostName = Marshal.PtrToStringAnsi(hostNamePtr);
            NSAFree(hostNamePtr);
            return result;
        }

        public int NSLGetComputerID(out string computerID)
        {
            int result = 0;
            IntPtr computerIDPtr = IntPtr.Zero;
            result = NSLGetComputerID(out computerIDPtr);
            result -= (int)_securityOffset;
            computerID = Marshal.PtrToStringAnsi(computerIDPtr);
            NSLFree(computerIDPtr);
            return result;
        }

        /// <summary>
        /// Unlike NSLGetComputerID, this returns the native code without subtracting the offset.
        /// </summary>
        public int NSAGetComputerID(out string computerID)
        {
            int result = 0;
            IntPtr computerIDPtr = IntPtr.Zero;
            result = NSAGetComputerID(out computerIDPtr);
            computerID = Marshal.PtrToStringAnsi(computerIDPtr);
            NSLFree(computerIDPtr);
            return result;
        }

        /// <summary>
        /// The status is written straight into the caller's variable through the out parameter.
        /// Only the return code is adjusted by the offset.
        /// </summary>
        public int GetLicenseStatus(ref int licenseStatus)
        {
            int result = 0;
            result = NSLGetLicenseStatus(out licenseStatus);
            result -= (int)_securityOffset;
            return result;
        }

        /// <summary>
        /// Requests a license for the given code. An empty license code is sent as null, while
        /// registration data is always sent as a buffer. The status written back by the library is
        /// kept in a local variable and dropped.
        /// </summary>
        public int GetLicense(string licenseCode, string registrationData)
        {
            int result = 0;
            int licenseStatus = 0;
            byte[] licenseCodeBytes = AppUtils.StringToBytes(licenseCode);
            byte[] registrationDataBytes = AppUtils.StringToBytes(registrationData);
            result = NSLGetLicense(licenseCode == "" ? null : licenseCodeBytes, ref licenseStatus, registrationDataBytes);
            result -= (int)_securityOffset;
            return result;
        }

        /// <summary>
        /// Returns a license to the server. The license code is always sent as a buffer, and the
        /// status the library writes back is discarded.
        /// </summary>
        public int ReturnLicense(string licenseCode)
        {
            int result = 0;
            int licenseStatus = 0;
            byte[] licenseCodeBytes = AppUtils.StringToBytes(licenseCode);
            result = NSLReturnLicense(licenseCodeBytes, ref licenseStatus);
            result -= (int)_securityOffset;
            return result;
        }

        /// <summary>
        /// featureStatus is filled by reference with a value from the FEATSTATUS range of -5 to 1.
        /// Only the return code is offset-adjusted.
        /// </summary>
        public int GetFeatureStatus(string featureName, ref int featureStatus)
        {
            int result = 0;
            byte[] featureNameBytes = AppUtils.StringToBytes(featureName);
            result = NSLGetFeatureStatus(featureNameBytes, ref featureStatus);
            result -= (int)_securityOffset;
            return result;
        }

        /// <summary>
        /// Each Exp*Sec wrapper follows this shape: the caller receives the expiry seconds, a local
        /// variable absorbs the epoch seconds, and the code is offset-adjusted.
        /// </summary>
        public int GetTrialExpirySecs(ref int seconds)
        {
            int result = 0;
            int epochSecs = 0;
            result = NSLGetTrialExpSec(ref seconds, ref epochSecs);
            result -= (int)_securityOffset;
            return result;
        }

        /// <summary>
        /// Each Exp*Date wrapper follows this shape: it receives a native string, adjusts the code,
        /// copies the text and then frees the buffer with NSLFree.
        /// </summary>
        public int GetTrialExpiryDate(ref string trialExpiryDate)
        {
            int result = 0;
            IntPtr datePtr = IntPtr.Zero;
            result = NSLGetTrialExpDate(out datePtr);
            result -= (int)_securityOffset;
            trialExpiryDate = Marshal.PtrToStringAnsi(datePtr);
            NSLFree(datePtr);
            return result;
        }

        public int GetSubscriptionExpirySecs(ref int seconds)
        {
            int result = 0;
            int epochSecs = 0;
            result = NSLGetSubExpSec(ref seconds, ref epochSecs);
            result -= (int)_securityOffset;
            return result;
        }

        public int GetSubscriptionExpiryDate(ref string subscriptionExpiryDate)
        {
            int result = 0;
            IntPtr datePtr = IntPtr.Zero;
            result = NSLGetSubExpDate(out datePtr);
            result -= (int)_securityOffset;
            subscriptionExpiryDate = Marshal.PtrToStringAnsi(datePtr);
            NSLFree(datePtr);
            return result;
        }

        public int GetLeaseExpirySecs(ref int seconds)
        {
            int result = 0;
            int epochSecs = 0;
            result = NSLGetLeaseExpSec(ref seconds, ref epochSecs);
            result -= (int)_securityOffset;
            return result;
        }

        public int GetLeaseExpiryDate(ref string leaseExpiryDate)
        {
            int result = 0;
            IntPtr datePtr = IntPtr.Zero;
            result = NSLGetLeaseExpDate(out datePtr);
            result -= (int)_securityOffset;
            leaseExpiryDate = Marshal.PtrToStringAnsi(datePtr);
            NSLFree(datePtr);
            return result;
        }

        public int GetMaintenanceExpirySecs(ref int seconds)
        {
            int result = 0;
            int epochSecs = 0;
            result = NSLGetMaintExpSec(ref seconds, ref epochSecs);
            result -= (int)_securityOffset;
            return result;
        }

        public int GetMaintenanceExpiryDate(ref string maintenanceExpiryDate)
        {
            int result = 0;
            IntPtr datePtr = IntPtr.Zero;
            result = NSLGetMaintExpDate(out datePtr);
            result -= (int)_securityOffset;
            maintenanceExpiryDate = Marshal.PtrToStringAnsi(datePtr);
            NSLFree(datePtr);
            return result;
        }

        /// <summary>
        /// The timestamp is written directly through ref into the caller's 64-bit value.
        /// </summary>
        public int GetTimeStamp(ref long timestamp)
        {
            int result = 0;
            result = NSLGetTimeStamp(ref timestamp);
            result -= (int)_securityOffset;
            return result;
        }

        /// <summary>
        /// Reads a named field value from the library through NSLGetUDFValue, copying the text
        /// before its buffer is freed.
        /// </summary>
        public int GetAAFieldValue(string fieldname, ref string fieldValue)
        {
            int result = 0;
            IntPtr fieldValuePtr = IntPtr.Zero;
            byte[] fieldnameBytes = AppUtils.StringToBytes(fieldname);
            result = NSLGetUDFValue(fieldnameBytes, out fieldValuePtr);
            result -= (int)_securityOffset;
            fieldValue = Marshal.PtrToStringAnsi(fieldValuePtr);
            NSLFree(fieldValuePtr);
            return result;
        }

        /// <summary>
        /// Passes 0 for both the connection and transaction timeouts, and adjusts the result by the
        /// offset like other NSL calls.
        /// </summary>
        public int NSLTestInternetConnection()
        {
            int result = 0;
            result = NSLTestConnection2(0u, 0u);
            result -= (int)_securityOffset;
            return result;
        }

        /// <summary>
        /// Although this is an NSA call, its result is offset-adjusted, unlike the other NSA
        /// session wrappers.
        /// </summary>
        public int NSATestInternetConnection()
        {
            int result = 0;
            result = NSATestConnection();
            result -= (int)_securityOffset;
            return result;
        }

        /// <summary>
        /// Both counts are written back through ref by the native call.
        /// </summary>
        public int GetNumbAvailProc(ref int maximum, ref int available)
        {
            int result = 0;
            result = NSLGetNumbAvailProc(ref maximum, ref available);
            result -= (int)_securityOffset;
            return result;
        }

        /// <summary>
        /// The parameter order differs from the import: the managed signature takes the license
        /// code first, while NSLReturnFeature takes the feature name first.
        /// </summary>
        public int CheckinFloatingFeature(string licenseCode, string featureName)
        {
            int result = 0;
            byte[] licenseCodeBytes = AppUtils.StringToBytes(licenseCode);
            byte[] featureNameBytes = AppUtils.StringToBytes(featureName);
            result = NSLReturnFeature(featureNameBytes, licenseCodeBytes);
            result -= (int)_securityOffset;
            return result;
        }

        /// <summary>
        /// featureStatus receives a FEATSTATUS value. As with check-in, the arguments are reordered
        /// so the feature name comes first in the native call.
        /// </summary>
        public int CheckoutFloatingFeature(string licenseCode, string featureName, ref int featureStatus)
        {
            int result = 0;
            byte[] licenseCodeBytes = AppUtils.StringToBytes(licenseCode);
            byte[] featureNameBytes = AppUtils.StringToBytes(featureName);
            result = NSLCheckoutFeature(featureNameBytes, ref featureStatus, licenseCodeBytes);
            result -= (int)_securityOffset;
            return result;
        }

        /// <summary>
        /// Produces deactivation request text for the license code. The text is copied before
        /// NSLFree releases the native buffer.
        /// </summary>
        public int GetDeactivationCert(string licenseCode, ref string certificate)
        {
            int result = 0;
            IntPtr certificatePtr = IntPtr.Zero;
            byte[] licenseCodeBytes = AppUtils.StringToBytes(licenseCode);
            result = NSLGetDeactivationCertReq(licenseCodeBytes, out certificatePtr);
            result -= (int)_securityOffset;
            certificate = Marshal.PtrToStringAnsi(certificatePtr);
            NSLFree(certificatePtr);
            return result;
        }

        /// <summary>
        /// The registration data is sent as a buffer even when empty, and the request text is
        /// copied before the native buffer is released.
        /// </summary>
        public int GetActivationCert(string licenseCode, ref string certificate, string regdata)
        {
            int result = 0;
            IntPtr certificatePtr = IntPtr.Zero;
            byte[] licenseCodeBytes = AppUtils.StringToBytes(licenseCode);
            byte[] regdataBytes = AppUtils.StringToBytes(regdata);
            result = NSLGetActivationCertReq(licenseCodeBytes, regdataBytes, out certificatePtr);
            result -= (int)_securityOffset;
            certificate = Marshal.PtrToStringAnsi(certificatePtr);
            NSLFree(certificatePtr);
            return result;
        }

        /// <summary>
        /// Static, so no offset is applied. The library's text for an error code is copied, then
        /// freed with NSLFree.
        /// </summary>
        public static int GetErrorMessage(int errorCode, ref string errorMessage)
        {
            int result = 0;
            IntPtr messagePtr = IntPtr.Zero;
            result = NalpGetErrorMsg(errorCode, out messagePtr);
            errorMessage = Marshal.PtrToStringAnsi(messagePtr);
            NSLFree(messagePtr);
            return result;
        }

        /// <summary>
        /// Static and not offset-adjusted, so it can be called before Init. Whether the library
        /// answers at that point depends on the native side.
        /// </summary>
        public static int NSLGetLibVersion(ref string version)
        {
            int result = 0;
            IntPtr versionPtr = IntPtr.Zero;
            result = NSLGetVersion(out versionPtr);
            version = Marshal.PtrToStringAnsi(versionPtr);
            NSLFree(versionPtr);
            return result;
        }

        /// <summary>
        /// Frees with NSAFree, matching the NSA-prefixed call that produced the string.
        /// </summary>
        public static int NSAGetLibVersion(ref string version)
        {
            int result = 0;
            IntPtr versionPtr = IntPtr.Zero;
            result = NSAGetVersion(out versionPtr);
            version = Marshal.PtrToStringAnsi(versionPtr);
            NSAFree(versionPtr);
            return result;
        }

        /// <summary>
        /// Imports a certificate for the license. An empty license code is sent as null. The status
        /// the library writes back is held in a local variable and not returned.
        /// </summary>
        public int ImportActivationCert(string licenseCode, string certificate)
        {
            int result = 0;
            int licenseStatus = 0;
            IntPtr certificatePtr = IntPtr.Zero;
            byte[] licenseCodeBytes = AppUtils.StringToBytes(licenseCode);
            byte[] certificateBytes = AppUtils.StringToBytes(certificate);
            result = NSLImportCertificate(licenseCode == "" ? null : licenseCodeBytes, ref licenseStatus, certificateBytes);
            result -= (int)_securityOffset;
            certificate = Marshal.PtrToStringAnsi(certificatePtr);
            NSLFree(certificatePtr);
            return result;
        }

        /// <summary>
        /// Returns numToCheckIn elements of the named pool under the license code.
        /// </summary>
        public int CheckinElements(string poolname, uint numToCheckIn, string licenseCode)
        {
            int result = 0;
            byte[] licenseCodeBytes = AppUtils.StringToBytes(licenseCode);
            byte[] poolnameBytes = AppUtils.StringToBytes(poolname);
            result = NSLReturnPool(poolnameBytes, numToCheckIn, licenseCodeBytes);
            result -= (int)_securityOffset;
            return result;
        }

        /// <summary>
        /// status receives a POOLSTATUS value through ref. The count is unsigned, so negative
        /// counts cannot be passed.
        /// </summary>
        public int CheckoutElements(string poolname, uint numToCheckOut, ref int status, string licenseCode)
        {
            int result = 0;
            byte[] licenseCodeBytes = AppUtils.StringToBytes(licenseCode);
            byte[] poolnameBytes = AppUtils.StringToBytes(poolname);
            result = NSLCheckoutPool(poolnameBytes, numToCheckOut, ref status, licenseCodeBytes);
            result -= (int)_securityOffset;
            return result;
        }

        /// <summary>
        /// numCheckedOut and status are both written back by the native call.
        /// </summary>
        public int GetPoolStatus(string poolname, ref uint numCheckedOut, ref int status)
        {
            int result = 0;
            byte[] poolnameBytes = AppUtils.StringToBytes(poolname);
            result = NSLGetPoolStatus(poolnameBytes, ref numCheckedOut, ref status);
            result -= (int)_securityOffset;
            return result;
        }

        /// <summary>
        /// Fills the pool maximum, current amount and status through ref parameters.
        /// </summary>
        public int GetPoolInfo(string poolname, ref uint poolMax, ref uint poolAmt, ref int poolStatus)
        {
            int result = 0;
            byte[] poolnameBytes = AppUtils.StringToBytes(poolname);
            result = NSLGetPoolInfo(poolnameBytes, ref poolMax, ref poolAmt, ref poolStatus);
            result -= (int)_securityOffset;
            return result;
        }

        /// <summary>
        /// An empty license code is sent as null here, whereas the pool wrappers always send a
        /// buffer.
        /// </summary>
        public int CheckoutTokens(string tokenName, uint numToCheckOut, ref int status, string licenseCode)
        {
            int result = 0;
            byte[] licenseCodeBytes = AppUtils.StringToBytes(licenseCode);
            byte[] tokenNameBytes = AppUtils.StringToBytes(tokenName);
            result = NSLCheckoutTokens(tokenNameBytes, numToCheckOut, ref status, licenseCode == "" ? null : licenseCodeBytes);
            result -= (int)_securityOffset;
            return result;
        }

        /// <summary>
        /// status is accepted for symmetry with CheckoutTokens but is never passed to or set by the
        /// native call.
        /// </summary>
        public int ConsumeTokens(string tokenName, uint numToCheckOut, ref int status, string licenseCode)
        {
            int result = 0;
            byte[] licenseCodeBytes = AppUtils.StringToBytes(licenseCode);
            byte[] tokenNameBytes = AppUtils.StringToBytes(tokenName);
            result = NSLConsumeTokens(tokenNameBytes, numToCheckOut, licenseCode == "" ? null : licenseCodeBytes);
            result -= (int)_securityOffset;
            return result;
        }

        /// <summary>
        /// Reports the token maximum, current amount and status through the ref parameters.
        /// </summary>
        public int GetTokenInfo(string tokenName, ref uint tokenMax, ref uint tokenAmt, ref int tokenStatus)
        {
            int result = 0;
            byte[] tokenNameBytes = AppUtils.StringToBytes(tokenName);
            result = NSLGetTokenInfo(tokenNameBytes, ref tokenMax, ref tokenAmt, ref tokenStatus);
            result -= (int)_securityOffset;
            return result;
        }

        /// <summary>
        /// Only the username buffer is freed. inData and outData are passed out as raw native
        /// pointers, and what happens to them is left to the caller.
        /// </summary>
        public int GetCredentials(out int lastReturn, out string username, out IntPtr inData, out IntPtr outData)
        {
            int result = 0;
            IntPtr usernamePtr = IntPtr.Zero;
            result = NSLGetCredentials(out lastReturn, out usernamePtr, out inData, out outData);
            result -= (int)_securityOffset;
            username = Marshal.PtrToStringAnsi(usernamePtr);
            NSLFree(usernamePtr);
            return result;
        }

        /// <summary>
        /// The lambda defers byte conversion until StdCall invokes it. No callback or extra data is
        /// supplied, so the library receives null, 0 and a zero pointer.
        /// </summary>
        public int SetCredentials(string username, string password)
        {
            return StdCall(() => NSLSetCredentials(AppUtils.StringToBytes(username), AppUtils.StringToBytes(password), null, 0, IntPtr.Zero));
        }

        /// <summary>
        /// Uses the method group directly, since NSLClearCredentials already matches
        /// Func&lt;int&gt;.
        /// </summary>
        public int ClearCredentials()
        {
            return StdCall(NSLClearCredentials);
        }

        /// <summary>
        /// The result can equal RetVal.RV_CHECK_CREDENTIALS (-70) only after the offset is
        /// subtracted, because comparisons here use the adjusted value.
        /// </summary>
        public int CheckCredentials()
        {
            return StdCall(NSLCheckCredentials);
        }

        /// <summary>
        /// Applies the shared offset step to any parameterless native call. Wrappers with out or
        /// ref arguments do the same subtraction inline instead.
        /// </summary>
        private int StdCall(Func<int> func)
        {
            int result = 0;
            result = func();
            result -= (int)_securityOffset;
            return result;
        }

        /// <summary>
        /// Marshals two string arrays into zero-terminated arrays of UTF-8 C-string pointers, makes
        /// the remote call, then releases everything it allocated. The native return pointer is
        /// received but not converted into rpcReturn.
        /// </summary>
        public int NSLRemoteCallV(string functionName, string[] varNames, string[] varVals, ref string[] rpcReturn)
        {
            int result = 0;
            byte[] functionNameBytes = AppUtils.StringToBytes(functionName);
            IntPtr returnPtr = IntPtr.Zero;

            // The extra slot holds the terminating zero pointer. For example, two names give an
            // array of three entries: two string pointers followed by IntPtr.Zero.
            IntPtr[] namePtrs = new IntPtr[varNames.Length + 1];
            for (int i = 0; i < varNames.Length; i++)
            {
                // The explicit NUL makes each buffer a C string. For example, "ab" becomes 3
                // bytes: 'a', 'b' and 0. Characters outside ASCII take more than one byte each in
                // UTF-8.
                byte[] nameBytes = Encoding.UTF8.GetBytes(varNames[i] + "\0");
                IntPtr namePtr = Marshal.AllocHGlobal(nameBytes.Length);
                Marshal.Copy(nameBytes, 0, namePtr, nameBytes.Length);
                namePtrs[i] = namePtr;
            }
            // Terminates the list so the native side can find its end without a separate count
            // argument.
            namePtrs[varNames.Length] = IntPtr.Zero;

            // The values array is sized from varVals alone, so it gets its own terminator even if
            // its length differs from varNames.
            IntPtr[] valuePtrs = new IntPtr[varVals.Length + 1];
            for (int i = 0; i < varVals.Length; i++)
            {
                byte[] valueBytes = Encoding.UTF8.GetBytes(varVals[i] + "\0");
                IntPtr valuePtr = Marshal.AllocHGlobal(valueBytes.Length);
                Marshal.Copy(valueBytes, 0, valuePtr, valueBytes.Length);
                valuePtrs[i] = valuePtr;
            }
            valuePtrs[varVals.Length] = IntPtr.Zero;

            // Pinning stops the garbage collector from moving the managed pointer arrays, so the
            // addresses passed to native code stay valid for the duration of the call.
            GCHandle namesHandle = GCHandle.Alloc(namePtrs, GCHandleType.Pinned);
            IntPtr namesAddress = namesHandle.AddrOfPinnedObject();
            GCHandle valuesHandle = GCHandle.Alloc(valuePtrs, GCHandleType.Pinned);
            IntPtr valuesAddress = valuesHandle.AddrOfPinnedObject();

            // Calls the external overload, which is chosen over this one by its byte[] and IntPtr
            // argument types.
            result = NSLRemoteCallV(functionNameBytes, out returnPtr, namesAddress, valuesAddress);
            result -= (int)_securityOffset;

            // The handles are freed only after the call returns. Freeing them earlier would let
            // the arrays move while native code still read them.
            namesHandle.Free();
            valuesHandle.Free();
            // Each AllocHGlobal buffer is released exactly once; the terminator slots are skipped
            // because they were never allocated.
            for (int i = 0; i < varNames.Length; i++)
            {
                Marshal.FreeHGlobal(namePtrs[i]);
            }
            for (int i = 0; i < varVals.Length; i++)
            {
                Marshal.FreeHGlobal(valuePtrs[i]);
            }
            return result;
        }

        /// <summary>
        /// Returns null until Init has run.
        /// </summary>
        public string WorkDir
        {
            get { return _workDir; }
        }

        /// <summary>
        /// The status codes that NSLCheckoutFeature and NSLGetFeatureStatus write back: 1 means
        /// authorized, 0 means unset, and negative values are failure states.
        /// </summary>
        public enum FEATSTATUS
        {
            FEATSTATUS_EXPIRED = -5,
            FEATSTATUS_UNAUTH = -4,
            FEATSTATUS_DENIED = -3,
            FEATSTATUS_UNKNOWN = -2,
            FEATSTATUS_ERROR = -1,
            FEATSTATUS_UNSET = 0,
            FEATSTATUS_AUTH = 1
        }

        /// <summary>
        /// Uses the same numbers as FEATSTATUS, but these apply to the pool calls.
        /// </summary>
        public enum POOLSTATUS
        {
            POOLSTATUS_EXPIRED = -5,
            POOLSTATUS_UNAUTH = -4,
            POOLSTATUS_DENIED = -3,
            POOLSTATUS_UNKNOWN = -2,
            POOLSTATUS_ERROR = -1,
            POOLSTATUS_UNSET = 0,
            POOLSTATUS_AUTH = 1
        }

        /// <summary>
        /// RV_OK is 0, so success checks compare against 0 after any offset has been subtracted.
        /// </summary>
        public enum RetVal
        {
            RV_NSL_USER_AUTHENTICATION_FAILED = -1181,
            RV_NSL_USER_NOT_AUTHORIZED = -1180,
            RV_APPSTART_ALREADY_SENT = -1152,
            RV_PRIVACY_OFF = -1151,
            /// <summary>
            /// Takes its value from LicenseStatus.PROD_RALVEVEX_CREDCHECK, so it equals -70.
            /// </summary>
            RV_CHECK_CREDENTIALS = (int)LicenseStatus.PROD_RALVEVEX_CREDCHECK,
            RV_OK = 0
        }

        /// <summary>
        /// Gives names to 0 and 1 for integer flags such as isVM.
        /// </summary>
        public enum Status
        {
            FALSE = 0,
            TRUE = 1
        }

        /// <summary>
        /// The underlying type is short, so the cast in SetPrivacy passes the value through to
        /// NSASetPrivacy without loss.
        /// </summary>
        public enum PrivacyValues : short
        {
            OFF = 0,
            ON = 1,
            NOT_SET = 2,
            UNINITIALISED = 3
        }
        
        /// <summary>
        /// The server status codes.
        /// </summary>
        public enum LicenseStatus
        {
            /// <summary>
            /// Values are declared in no numeric order, which does not affect them because each
            /// member has an explicit number. The Description attributes give display text that can
            /// be read through reflection.
            /// </summary>
            [System.ComponentModel.Description("Undefined")]
            NSL_UNDEFINED = -1000,

            [System.ComponentModel.Description("Maintenance expired")]
            PROD_MAINT_EXPIRED = 6,

            /// <summary>
            /// The LTCO group uses the 51 to 55 range and leaves 52 unassigned.
            /// </summary>
            [System.ComponentModel.Description("Normal LTCO")]
            PROD_LTCO_AUTHORIZED = 51,

            [System.ComponentModel.Description("Online concurrency LTCO")]
            PROD_LTCO_CONCURRENT = 53,

            [System.ComponentModel.Description("NetworkMaster")]
            PROD_LTCO_ACCOUNT = 54,

            [System.ComponentModel.Description("ABL concurrent LTCO")]
            PROD_LTCO_ACCOUNT_CONCURRENT = 55,

            [System.ComponentModel.Description("NetworkMaster")]
            PROD_NETWORK_MASTER = 16,

            [System.ComponentModel.Description("ActivatedNetworkLTCO")]
            PROD_NETWORK_LTCO = 15,

            [System.ComponentModel.Description("ActivatedNetwork")]
            PROD_NETWORK = 14,

            [System.ComponentModel.Description("ActivatedABL")]
            PROD_ABL = 4,

            [System.ComponentModel.Description("ActivatedABLConcurrent")]
            PROD_ABL_CONCURRENT = 5,

            [System.ComponentModel.Description("ActivatedConcurrent")]
            PROD_CONCURRENT = 3,

            [System.ComponentModel.Description("InTrial")]
            PROD_INTRIAL = 2,

            [System.ComponentModel.Description("Authorized")]
            PROD_AUTHORIZED = 1,

            [System.ComponentModel.Description("Undetermined")]
            PROD_UNDETERMINED = 0,

            [System.ComponentModel.Description("Product has expired")]
            PROD_PRODEXPIRED = -1,

            [System.ComponentModel.Description("Backtime Counter Tripped")]
            PROD_BTCOUNTER = -2,

            [System.ComponentModel.Description("Feature not Authorised")]
            PROD_FAETURESWICHEDOFF = -3,

            [System.ComponentModel.Description("Feature/Product not Found")]
            PROD_PRODFEATNOTFOUND = -4,

            [System.ComponentModel.Description("License doesn't verify")]
            PROD_LICENSE_DOESNT_VERIFY = -5,

            [System.ComponentModel.Description("Returned license to server")]
            PROD_RETURNED_LICENSE = -6,

            [System.ComponentModel.Description("Date set back too far")]
            PROD_DATE_SET_BACK_TOO_FAR = -7,

            [System.ComponentModel.Description("Product in Invalid State")]
            PROD_INVALID_STATE = -8,

            [System.ComponentModel.Description("License is a activation receipt")]
            PROD_OFFLINELIC_RECEIPT = -9,

            [System.ComponentModel.Description("No Available Licenses")]
            PROD_NO_LICENSES = -50,

            [System.ComponentModel.Description("Daemon Failed to Verify")]
            PROD_DAEMON_VERIFY_FAILURE = -51,

            [System.ComponentModel.Description("Daemon System ID Failure")]
            PROD_DAEMON_SYSTEMID_FAILURE = -52,

            [System.ComponentModel.Description("Daemon didn't find metadata")]
            PROD_DAEMON_MISSING_META = -53,

            [System.ComponentModel.Description("Ralvevex marked Simon invalid")]
            PROD_RALVEVEX_INVALID = -60,

            [System.ComponentModel.Description("ABL cached credentials need validattion")]
            PROD_RALVEVEX_CREDCHECK = -70,

            //Server error
            [System.ComponentModel.Description("Error start")]
            PROD_SERVER_ERROR_START = 100,

            /// <summary>
            /// The server-side statuses from -110 to -117 sit below the daemon (-50 to -53) and
            /// client (-1 to -9) ranges.
            /// </summary>
            [System.ComponentModel.Description("Product is InActive")]
            PROD_PRODINACTIVE = -110,

            [System.ComponentModel.Description("Invalid Trial Period")]
            PROD_INVALIDTRIAL = -111,

            [System.ComponentModel.Description("ComputerID has already been activated")]
            PROD_COMPUTERIDALREADYACTIVE = -112,

            [System.ComponentModel.Description("Trial Expired")]
            PROD_EXPIRED = -113,

            [System.ComponentModel.Description("LicenseCode is inactive")]
            PROD_LCINACTIVE = -114,

            [System.ComponentModel.Description("Number of Allowed Activations Exceeded")]
            PROD_NOT_AUTHORIZED = -115,

            [System.ComponentModel.Description("Subscription Expired")]
            PROD_SUBSCRIPTION_EXPIRED = -116,

            [System.ComponentModel.Description("Duplicate Device ID")]
            PROD_DUPLICATE_DEVICE = -117,

            /// <summary>
            /// The network heartbeat statuses use -200 and -201, apart from the other negative
            /// ranges.
            /// </summary>
            [System.ComponentModel.Description("Too Many Heartbeats Missed (Network)")]
            PROD_MISSED_HEARTBEATS = -200,

            [System.ComponentModel.Description("Seat Revoked By Daemon")]
            PROD_SEAT_REVOKED = -201
        }
    }
}
