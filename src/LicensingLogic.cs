/*
 * Wraps two licensing backends, a Ralvevex instance and a Passive instance, behind one class, and
 * routes most calls to the Passive one when Config.LicenseMode names Passive mode. The constructor
 * loads the configuration, runs the backend's Init and then RefreshLicenseStatus, so a usable
 * object already holds a cached status. Most backend calls return an int where a negative value is
 * an error, and those go to ShowError, which either throws or shows a message box. State that must
 * survive restarts is kept in three small files: the license code, registration XML, and
 * user-protected credentials. NewLicense arms a flag that ShouldShowRegPopup later consumes, and
 * Dispose sends the application-end call.
 */
using System;
using System.IO;
using System.Windows;
using System.Linq;
using System.Xml;
using System.Text;
using System.Security.Cryptography;
using Newtonsoft.Json;

namespace DorteBex
{
    public class LicensingLogic : IDisposable
    {
        /// <summary>
        /// The three names are relative paths, so File calls resolve them against the process's
        /// current directory. The license file holds the raw license code, the reg file holds XML,
        /// and the authentication file holds Base64 text of user-protected JSON.
        /// </summary>
        private static string authenticationFileName = "Authentication.xml";
        private static string licenseFileName = "License.xml";
        private static string regFileName = "RegFile.xml";

        /// <summary>
        /// Set only by RefreshLicenseStatus, and only when the status it ends with is non-zero.
        /// Until the first such refresh it holds the enum's default value, and a later zero result
        /// leaves the previous value in place.
        /// </summary>
        private Ralvevex.LicenseStatus _licenseStatus;
        private Ralvevex _ralvevexLogic;
        private Passive _passiveLogic;
        /// <summary>
        /// Armed by NewLicense and read by ShowOverdraftInfo; only ShouldShowRegPopup clears it.
        /// </summary>
        private bool _newLicense = false;

        /// <summary>
        /// Both backends are always constructed, whatever the mode. Config must be assigned before
        /// Initialize, because Initialize reads PassiveMode, which reads Config.LicenseMode. Any
        /// exception thrown by Initialize or RefreshLicenseStatus escapes the constructor, so no
        /// object is returned when the license cannot be loaded.
        /// </summary>
        public LicensingLogic()
        {
            _ralvevexLogic = new Ralvevex();
            _passiveLogic = new Passive();
            Config = new NalpLibConfiguration();
            Initialize();
            RefreshLicenseStatus();
        }

        /// <summary>
        /// Runs Init on the backend that PassiveMode selects, and the backend reports a platform
        /// mismatch through the badImage ref flag. RemoveFiles calls this method again after
        /// closing the Passive backend, so it must stay safe to repeat.
        /// </summary>
        private void Initialize()
        {
            var badImage = false;
            var ralvevexError = PassiveMode
                ? _passiveLogic.Init(ref badImage)
                : _ralvevexLogic.Init(ref badImage);

            // Error Check: The customer should already have a valid license file at install time.
            if (ralvevexError < 0)
            {
                // This one error code is thrown directly with a fixed message, not looked up
                // through GetErrorMessage. Any other negative code throws through ShowError with
                // exitApplication set.
                if (ralvevexError == -1122)
                    throw new Exception("Library validation failed");
                ShowError(ralvevexError, true);
            }
            else
            {
                // badImage is checked only when Init did not fail, so a negative error code takes
                // precedence over a platform mismatch.
                CheckBuildPlatform(badImage);
            }
        }

        internal void NewLicense()
        {
            _newLicense = true;
        }

        /// <summary>
        /// Returns true only after NewLicense, and only when all three values parse as integers, so
        /// a missing or non-numeric field yields false. "Overdraft" is read from this instance, but
        /// the two $ fields are read through App.Licensing. Example: 10 activations allowed,
        /// overdraft 3 and current 8 gives 8 &gt; 7, which is true; with current 7 the result is
        /// false.
        /// </summary>
        internal bool ShowOverdraftInfo()
        {
            var show = false;
            if (_newLicense)
            {
                var overdraft = 0;
                if (Int32.TryParse(GetAgility("Overdraft"), out overdraft))
                {
                    var currentActivation = 0;
                    var activationAllowed = 0;
                    if (Int32.TryParse(App.Licensing.GetAgility("$ActivationsAllowed"), out activationAllowed))
                    {
                        if (Int32.TryParse(App.Licensing.GetAgility("$CurrentActivations"), out currentActivation))
                        {
                            show = currentActivation > activationAllowed - overdraft;
                        }
                    }
                }
            }
            return show;
        }

        /// <summary>
        /// Expects MinMaxVersion as two integers joined by "-", and AppUtils.GetVersion() must also
        /// parse as an integer. Example: "100-200" with current version 250 returns true; with 150
        /// it returns false. Empty pieces are dropped by the split, and anything other than exactly
        /// two pieces, or any failed parse, returns false.
        /// </summary>
        internal bool ShowVersionInfo()
        {
            var show = false;

            var minMaxVersion = GetAgility("MinMaxVersion");
            if (!string.IsNullOrWhiteSpace(minMaxVersion))
            {
                var vals = minMaxVersion.Split(new string[] { "-" }, StringSplitOptions.RemoveEmptyEntries);
                if (vals.Length == 2)
                {
                    int minVersion, maxVersion, currentVersion;
                    if (Int32.TryParse(vals[0], out minVersion) && Int32.TryParse(vals[1], out maxVersion) && Int32.TryParse(AppUtils.GetVersion(), out currentVersion))
                    {
                        return minVersion > currentVersion || currentVersion > maxVersion;
                    }
                }
            }
            return show;
        }

        /// <summary>
        /// Reports true at most once per NewLicense, and only when Config.ForceReg is set. The flag
        /// is cleared whether or not the popup is due, so later calls to this method and to
        /// ShowOverdraftInfo return false.
        /// </summary>
        internal bool ShouldShowRegPopup()
        {
            var show = _newLicense && Config.ForceReg;
            _newLicense = false;
            return show;
        }

        /// <summary>
        /// Reads the privacy setting first, and a negative result throws. NOT_SET and UNINITIALISED
        /// lead to a Yes/No prompt before the start event is sent. The "Trial" or "Activated" label
        /// comes from the cached LicenseStatus, so it reflects the last RefreshLicenseStatus and
        /// not a fresh query.
        /// </summary>
        public void ApplicationStart()
        {
            var ralvevexError = _ralvevexLogic.GetPrivacy();
            if (ralvevexError < 0)
            {
                // CSharp: The customer should already have a valid license file at install time.
                ShowError(ralvevexError, true);
            }
            else if ((Ralvevex.PrivacyValues)ralvevexError == Ralvevex.PrivacyValues.NOT_SET
                || (Ralvevex.PrivacyValues)ralvevexError == Ralvevex.PrivacyValues.UNINITIALISED)
            {
                //not currently participating in the product improvement program
                var msgResult = MessageBox.Show("You are not currently participating in our product improvement program, participate in the direction of future versions of our products by clicking Yes, below", "Privacy", System.Windows.MessageBoxButton.YesNo);
                // The answer picks one of two privacy values to store. A failing SetPrivacy throws
                // through ShowError.
                if (msgResult == System.Windows.MessageBoxResult.Yes)
                    ralvevexError = _ralvevexLogic.SetPrivacy(Ralvevex.PrivacyValues.OFF);
                else
                    ralvevexError = _ralvevexLogic.SetPrivacy(Ralvevex.PrivacyValues.ON);
                if (ralvevexError < 0)
                    ShowError(ralvevexError, true);
            }

            //CSharp: Send application start with Activated or Trial status, to the license server if using Online activation.
            //Gets sent to Server only if on Online Mode and if OK to send, else is stored locally for sending on the next start and if there is no other activity.
            ralvevexError = _ralvevexLogic.ApplicationStart(GetUsername(), AppUtils.GetLanguage(), AppUtils.GetVersion(), AppUtils.GetEdition(), AppUtils.GetBuild(), LicenseStatus == Ralvevex.LicenseStatus.PROD_INTRIAL ? "Trial" : "Activated");
            // RV_PRIVACY_OFF and RV_APPSTART_ALREADY_SENT are negative but are tolerated here.
            // Every other negative code throws.
            if (ralvevexError < 0 && ralvevexError != (int)Ralvevex.RetVal.RV_PRIVACY_OFF && ralvevexError != (int)Ralvevex.RetVal.RV_APPSTART_ALREADY_SENT)
            {
                //CSharp: The customer should already have a valid license file at install time.
                ShowError(ralvevexError, true);
            }
        }

        /// <summary>
        /// Throws only when badImage is set. The message names the running platform and its
        /// opposite: "x86" maps to "x64", and any other value, including "x64", maps to "x86".
        /// </summary>
        private void CheckBuildPlatform(bool badImage)
        {
            if (badImage)
            {
                var config = AppUtils.GetBuildPlatform();
                var otherConfig = config == "x86" ? "x64" : "x86";
                var errMsg = $"Failure.  You seem to be running this application in {config} mode but your downloaded DLL (RalvevexFileChck.dll) has been configured for {otherConfig}.  Please re-download your DLL for {config} or change your application target platform to {otherConfig}.";
                throw new Exception(errMsg);
            }
        }

        /// <summary>
        /// Looks up the text for the code through the static Ralvevex.GetErrorMessage. With
        /// exitApplication true it throws an Exception carrying that text, and ending the process
        /// is left to whoever catches it. With false it shows a message box and returns, so the
        /// caller carries on past the error.
        /// </summary>
        public static void ShowError(int ralvevexError, bool exitApplication)
        {
            string errorMessage = string.Empty;
            Ralvevex.GetErrorMessage(ralvevexError, ref errorMessage);
            if (exitApplication)
            {
                throw new Exception(errorMessage);
            }
            MessageBox.Show(errorMessage);
        }

        /// <summary>
        /// Get the license and activation types returned from a license then convert to text using the Ralvevex class
        /// </summary>
        public void GetLicenseInfo(ref string licensetype, ref string activationtype)
        {
            // Only RV_OK fills the two ref strings. Any other code, including a positive one,
            // throws, which is stricter than the "< 0" checks used elsewhere.
            uint licType = 0, actType = 0;
            int ralvevexError = _ralvevexLogic.GetLicenseInfo(ref licType, ref actType);
            if (ralvevexError == (int)Ralvevex.RetVal.RV_OK)
            {
                licensetype = Ralvevex.GetLicenseType(licType);
                activationtype = Ralvevex.GetActivationType(actType);
            }
            else
                ShowError(ralvevexError, true);
        }



        /// <summary>
        /// Deletes every file in the top level of workDir and leaves subdirectories alone.
        /// Directory.GetFiles throws if the directory does not exist.
        /// </summary>
        internal void RemoveFiles(string workDir)
        {
            var files = Directory.GetFiles(workDir, "*.*", SearchOption.TopDirectoryOnly);
            files.ToList().ForEach(x => File.Delete(x));
        }

        /// <summary>
        /// Passive only. The backend is closed first so its files can be deleted, then the work
        /// directory is emptied. Init and the status refresh are run again so this object reflects
        /// the cleared state. In other modes the method throws NotImplementedException.
        /// </summary>
        internal void RemoveFiles()
        {
            if (PassiveMode)
            {
                _passiveLogic.PSLClose(true);
                RemoveFiles(_passiveLogic.WorkDir);
                Initialize();
                RefreshLicenseStatus();
            }
            else
            {
                throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Get the expiry date of the timed trial license, returns empty string if there is no timed trial
        /// </summary>
        public string GetTrialExpiryDate()
        {
            string trialExpiryDate = "";
            // A negative code throws, so a value returned from here always comes from a
            // non-negative call. That value is the initial empty string unless the call set it.
            int ralvevexError = _ralvevexLogic.GetTrialExpiryDate(ref trialExpiryDate);
            if (ralvevexError < 0)
            {
                ShowError(ralvevexError, true);
            }
            return trialExpiryDate;
        }

        /// <summary>
        /// Get the amount of seconds left of the timed trial license, returns zero if there is no timed trial
        /// </summary>
        public int GetTrialExpirySecs()
        {
            int trialExpirySecs = 0;
            // The same pattern as the date getter: a negative code throws, and otherwise the ref
            // value is returned, starting at zero.
            int ralvevexError = _ralvevexLogic.GetTrialExpirySecs(ref trialExpirySecs);
            if (ralvevexError < 0)
            {
                ShowError(ralvevexError, true);
            }
            return trialExpirySecs;
        }

        /// <summary>
        /// Get the expiry date of the timed subscription license, returns empty string if there is no timed subscription
        /// </summary>
        public string GetSubscriptionExpiryDate()
        {
            string subscriptionExpiryDate = "";
            // Same pattern as the trial getters, for the subscription expiry date.
            int ralvevexError = _ralvevexLogic.GetSubscriptionExpiryDate(ref subscriptionExpiryDate);
            if (ralvevexError < 0)
            {
                ShowError(ralvevexError, true);
            }
            return subscriptionExpiryDate;
        }

        /// <summary>
        /// Get the amount of seconds left of the timed subscription license, returns zero if there is no timed subscription
        /// </summary>
        public int GetSubscriptionExpirySecs()
        {
            int subscriptionExpirySecs = 0;
            // Same pattern as the trial getters, for the subscription seconds.
            int ralvevexError = _ralvevexLogic.GetSubscriptionExpirySecs(ref subscriptionExpirySecs);
            if (ralvevexError < 0)
            {
                ShowError(ralvevexError, true);
            }
            return subscriptionExpirySecs;
        }

        /// <summary>
        /// Sends the trimmed code along with the current registration XML. A failure only shows a
        /// message, so the trimmed code is still saved to the license file. The returned
        /// certificate is the initial empty string unless the call set it.
        /// </summary>
        public string GetActivationCert(string licenseCode)
        {
            licenseCode = licenseCode.Trim();
            string activationCode = string.Empty;
            string regData = GetRegData();
            var ralvevexError = _ralvevexLogic.GetActivationCert(licenseCode, ref activationCode, regData);
            if (ralvevexError < 0)
                ShowError(ralvevexError, false);

            //Save the License Code
            SaveLicenseCode(licenseCode);

            return activationCode;
        }

        public void ImportActivationCert(string activationCode)
        {
            // Reads the code that GetActivationCert saved. If the license file is missing, an
            // empty code is sent. Failures show a message and do not throw.
            var licenseCode = GetLicenseCode();
            var ralvevexError = _ralvevexLogic.ImportActivationCert(licenseCode, activationCode);
            if (ralvevexError < 0)
                ShowError(ralvevexError, false);
        }

        /// <summary>
        /// Gets license status and refreshes in case credentials need to be checked first
        /// </summary>
        private void GetLicenseStatus(ref int licenseStatus)
        {
            // Queries whichever backend PassiveMode selects, and a negative code throws. It is
            // called once or twice by RefreshLicenseStatus.
            var ralvevexError = PassiveMode
                ? _passiveLogic.GetLicenseStatus(ref licenseStatus)
                : _ralvevexLogic.GetLicenseStatus(ref licenseStatus);
            if (ralvevexError < 0)
            {
                ShowError(ralvevexError, true);
            }
        }

        /// <summary>
        /// Refreshes the license status according to if NSL has requested a user/password.
        /// </summary>
        public int RefreshLicenseStatus()
        {
            // Reads the status from the selected backend. If the backend asks for credentials and
            // stored ones can be read, they are replayed: SetCredentials with online activation,
            // then NSLCheckCredentials, then a second status read. The status may then be replaced
            // by a server fetch. Returns the raw int even when it is not cached.
            int licenseStatus = 0;
            var ralvevexError = 0;
            GetLicenseStatus(ref licenseStatus);

            // check if NSL is requesting for credentials
            if (licenseStatus == (int)(Ralvevex.RetVal.RV_CHECK_CREDENTIALS))
            {
                var auth = GetAuthentication();
                if (auth != null)
                {
                    // SetCredentials with onlineActivation true also calls GetLicenseFromServer
                    // and may rewrite the authentication file before the credentials are checked.
                    SetCredentials(auth.Username, auth.Password, true);
                    Ralvevex.NSLCheckCredentials();
                    GetLicenseStatus(ref licenseStatus);
                }
            }

            if (licenseStatus == (int)Ralvevex.LicenseStatus.NSL_UNDEFINED)
                ShowError(ralvevexError, true);

            // Only positive statuses are refreshed from the server, and only outside Passive mode,
            // when the connection test returns RV_OK and maintenance has not expired. The fetched
            // status replaces the local one.
            if (licenseStatus > 0)
            {
                if (PassiveMode == false
                && _ralvevexLogic.NSLTestInternetConnection() == (int)Ralvevex.RetVal.RV_OK)
                {
                    if (licenseStatus != (int)Ralvevex.LicenseStatus.PROD_MAINT_EXPIRED)
                    {
                        licenseStatus = GetLicenseFromServer();
                    }
                }
            }
            // Zero is the value GetLicenseFromServer returns when it could not read a status. It
            // leaves the cached status unchanged, while negative values are cached as they are.
            if (licenseStatus == 0)
                MessageBox.Show("Server can not be contacted");
            else
                _licenseStatus = (Ralvevex.LicenseStatus)licenseStatus;

            return licenseStatus;
        }

        /// <summary>
        /// CSharp: Return the license and remove app restriction from the user's computer
        /// </summary>
        public void ReturnLicense()
        {
            // The order matters. The reg file is removed first, and the license code is read
            // before CleanLicenseData deletes it, so the backend still receives the code. The
            // license and authentication files are deleted next, and the backend's credentials are
            // cleared last. The return code of ReturnLicense is not checked.
            CleanRegData();
            var licenseCode = GetLicenseCode();
            _ralvevexLogic.ReturnLicense(licenseCode);
            CleanLicenseData();
            ClearCredentials();
        }


        /// <summary>
        /// Get the deactivation certificate from the system, only if the
        /// license was passively activated
        /// </summary>
        public string GetDeactivationCert()
        {
            // Also deletes the reg file before reading the license code. A failure only shows a
            // message, and the certificate starts as an empty string.
            CleanRegData();
            var licenseCode = GetLicenseCode();
            var deactCert = "";
            var ralvevexError = _ralvevexLogic.GetDeactivationCert(licenseCode, ref deactCert);
            if (ralvevexError < 0)
                ShowError(ralvevexError, false);
            return deactCert;
        }

        /// <summary>
        /// A null licenseCode means the code is read from the license file and not saved. A
        /// non-null one is used and then written to the license file. SetCredentials passes the
        /// username here, so that username is what gets saved. Whitespace-only registration data is
        /// sent as null. If the connection test fails, a message is shown and 0 is returned.
        /// </summary>
        public int GetLicenseFromServer(string licenseCode=null)
        {
            string registrationData = GetRegData();
            bool refreshCode = licenseCode != null;
            licenseCode = refreshCode ? licenseCode : GetLicenseCode();
            licenseCode = licenseCode.Trim();
            int licenseStatus = 0;
            var ralvevexError = _ralvevexLogic.NSLTestInternetConnection();
            if (ralvevexError == (int)Ralvevex.RetVal.RV_OK)
            {
                if (!string.IsNullOrWhiteSpace(registrationData))
                {
                    //send optional registration data
                    ralvevexError = _ralvevexLogic.GetLicense(licenseCode, registrationData);
                }
                else
                {
                    ralvevexError = _ralvevexLogic.GetLicense(licenseCode, null);
                }
                // Two authentication failures get their own short messages. Other negative codes
                // show the library text, and in every case the status is read again afterwards.
                if(ralvevexError == (int)Ralvevex.RetVal.RV_NSL_USER_NOT_AUTHORIZED)
					MessageBox.Show("User not authorized");
				else if(ralvevexError == (int)Ralvevex.RetVal.RV_NSL_USER_AUTHENTICATION_FAILED)
					MessageBox.Show("Authentication Failed");
				else if (ralvevexError < 0)
                    ShowError(ralvevexError, false);
                

                //Refresh Inst License Info
                ralvevexError = _ralvevexLogic.GetLicenseStatus(ref licenseStatus);
                // The status is read from the Ralvevex backend directly, without the Passive
                // branch. If the read fails, licenseStatus stays 0.
                if (ralvevexError < 0)
                    ShowError(ralvevexError, false);

                //after getting license save the license code
                if (refreshCode)
                {
                    SaveLicenseCode(licenseCode);
                }
            }
            else
                ShowError(ralvevexError, false);
            return licenseStatus;
        }

        public void RunActivationCert(string licenseCode, string activationCode)
        {
            // Imports into the backend that PassiveMode selects. As in GetActivationCert, the
            // trimmed code is saved even after a failure message.
            licenseCode = licenseCode.Trim();
            //get the activation cert and run it to activate license
            var ralvevexError = PassiveMode 
                ? _passiveLogic.ImportActivationCert(licenseCode, activationCode)
                : _ralvevexLogic.ImportActivationCert(licenseCode, activationCode);
            if (ralvevexError < 0)
                ShowError(ralvevexError, false);

            //after getting license save the license code
            SaveLicenseCode(licenseCode);
        }

        /// <summary>
        /// Overwrites the whole file with the code as given, with no trimming or encoding applied
        /// here.
        /// </summary>
        private void SaveLicenseCode(string LicenseCode)
        {
            //After successful activation and getting license code save the license code in license file.
            System.IO.File.WriteAllText(licenseFileName, LicenseCode);
        }

        /// <summary>
        /// Serializes the credentials to JSON, encrypts the UTF-8 bytes with DPAPI for the current
        /// Windows user with no extra entropy, and stores the result as Base64. Only the same user
        /// account can decrypt it.
        /// </summary>
        private void SaveAuthentication(AuthData auth)
        {
            var authJson = JsonConvert.SerializeObject(auth);
            var protectedBytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(authJson), null, DataProtectionScope.CurrentUser);
            System.IO.File.WriteAllText(authenticationFileName, Convert.ToBase64String(protectedBytes));
        }

        /// <summary>
        /// A missing or empty file yields null. Text that starts with "{" after leading whitespace
        /// is deserialized as plain JSON. Anything else is Base64-decoded and decrypted for the
        /// current user, and a CryptographicException from that step yields null.
        /// </summary>
        private AuthData GetAuthentication()
        {
            string authText = "";
            if (System.IO.File.Exists(authenticationFileName))
            {
                authText = System.IO.File.ReadAllText(authenticationFileName);
            }

            if (authText.Length > 0 && !authText.TrimStart().StartsWith("{"))
            {
                try
                {
                    var plainBytes = ProtectedData.Unprotect(Convert.FromBase64String(authText.Trim()), null, DataProtectionScope.CurrentUser);
                    authText = Encoding.UTF8.GetString(plainBytes);
                }
                catch (CryptographicException)
                {
                    return null;
                }
            }

            var auth = authText.Length > 0 ? JsonConvert.DeserializeObject<AuthData>(authText) : null;
            return auth;
        }

        /// <summary>
        /// Returns the file content exactly as stored, without trimming, or "" when the file is
        /// absent. Callers trim it where they need to.
        /// </summary>
        public string GetLicenseCode()
        {
            string LicenseCode = "";
            //Get License code
            if (System.IO.File.Exists(licenseFileName))
            {
                LicenseCode = System.IO.File.ReadAllText(licenseFileName);
            }
            return LicenseCode;
        }

        /// <summary>
        /// Removes only "\r\n" pairs from the XML, so a lone "\n" is kept. Returns "" when the file
        /// is absent.
        /// </summary>
        public string GetRegData()
        {
            string regData = string.Empty;
            //Get reg data xml
            if (System.IO.File.Exists(regFileName))
            {
                regData = System.IO.File.ReadAllText(regFileName).Replace("\r\n", "");
            }
            return regData;
        }

        /// <summary>
        /// Empty reg data returns a form with every field null. LoadXml throws on malformed XML.
        /// Fields are filled only when exactly one clientinfo element exists, and only from its
        /// direct children whose names match one of the five cases; other children are ignored.
        /// </summary>
        private RegistrationForm ReadRegistrationData()
        {
            //Get reg data xml
            var reg = new RegistrationForm();
            XmlDocument doc = new XmlDocument();
            var regData = GetRegData();
            if(regData == string.Empty)
            {
                return reg;
            }
            doc.LoadXml(regData);
            var clientInfo = doc.GetElementsByTagName("clientinfo");
            if (clientInfo.Count == 1)
            {
                var parent = clientInfo[0];
                foreach (XmlNode node in parent.ChildNodes)
                {
                    switch (node.Name)
                    {
                        case "companyname":
                            reg.CompanyName = AppUtils.GetNodeValue(node);
                            break;
                        case "firstname":
                            reg.FirstName = AppUtils.GetNodeValue(node);
                            break;
                        case "lastname":
                            reg.LastName = AppUtils.GetNodeValue(node);
                            break;
                        case "telephone":
                            reg.Telephone = AppUtils.GetNodeValue(node);
                            break;
                        case "email":
                            reg.Email = AppUtils.GetNodeValue(node);
                            break;
                    }
                }
            }
            return reg;
        }

        public void RemoveFile(string fileName)
        {
            // Does nothing when the file does not exist, so the clean methods can be called
            // repeatedly.
            if(File.Exists(fileName))
            {
                File.Delete(fileName);
            }
        }

        public void CleanRegData()
        {
            RemoveFile(regFileName);
        }

        /// <summary>
        /// Removes the stored license code and credentials, but not the registration XML.
        /// </summary>
        public void CleanLicenseData()
        {
            RemoveFile(licenseFileName);
            RemoveFile(authenticationFileName);
        }

        /// <summary>
        /// Builds the XML in memory only; nothing is written to disk here. Children are appended
        /// under a single clientinfo root in the fixed order shown.
        /// </summary>
        public XmlDocument CreateRegistrationFile(RegistrationForm form)
        {
            var doc = new XmlDocument();
            var root = doc.CreateElement("clientinfo");

            doc.AppendChild(root);

            var firstName = doc.CreateElement("firstname");
            firstName.InnerText = form.FirstName;
            root.AppendChild(firstName);

            var lastName = doc.CreateElement("lastname");
            lastName.InnerText = form.LastName;
            root.AppendChild(lastName);

            var company = doc.CreateElement("company");
            company.InnerText = form.CompanyName;
            root.AppendChild(company);

            var email = doc.CreateElement("email");
            email.InnerText = form.Email;
            root.AppendChild(email);

            var telephone = doc.CreateElement("telephone");
            telephone.InnerText = form.Telephone;
            root.AppendChild(telephone);

            return doc;
        }

        /// <summary>
        /// The backend's return code is not checked. The feature counts as on only when the value
        /// comes back equal to Status.TRUE, and it starts at 0.
        /// </summary>
        public bool GetFeature(string name)
        {
            int value = 0;
            var ralvevexError = PassiveMode
                ? _passiveLogic.GetFeatureStatus(name, ref value)
                : _ralvevexLogic.GetFeatureStatus(name, ref value);

            return value == (int)Ralvevex.Status.TRUE;
        }

		/// <summary>
		/// The backend fills TxnId, and the same id and feature name must later go to FeatureEnd. A
		/// failure shows a message and returns false without throwing.
		/// </summary>
		public bool FeatureStart(string featureName, ref uint TxnId)
        {
            bool success = true;
            var ralvevexError = _ralvevexLogic.FeatureStart(GetUsername(), featureName, ref TxnId);
            if (ralvevexError < 0)
            {
                ShowError(ralvevexError, false);
                success = false;
            }
            return success;
        }

        /// <summary>
        /// Must call once you are done with a feature so that a transaction is completed properly
        /// </summary>
        public bool FeatureEnd(string featureName, uint TxnId)
        {
            bool success = true;
            //Must call once you are done with a feature so that a transaction is completed properly
            var ralvevexError = _ralvevexLogic.FeatureEnd(GetUsername(), featureName, TxnId);
            if (ralvevexError < 0)
            {
                ShowError(ralvevexError, false);
                success = false;
            }
            return success;
        }

        /// <summary>
        /// The return code is ignored, so an unset field and a failed call both give the initial
        /// empty string. ShowOverdraftInfo and ShowVersionInfo rely on that empty result to mean
        /// false.
        /// </summary>
        public string GetAgility(string name)
        {

            string value = string.Empty;
            var ralvevexError = PassiveMode
                ? _passiveLogic.GetAAFieldValue(name, ref value)
                : _ralvevexLogic.GetAAFieldValue(name, ref value);

            return value;
        }

        /// <summary>
        /// A non-OK result returns a pool holding only Name, with Value false and zero counts. On
        /// RV_OK the initializer sets Value, and Feature's Value setter then recomputes
        /// CalculatedValue with no expiration.
        /// </summary>
        public ElementPool GetPoolInfo(string name)
        {
            ElementPool elementPool = new ElementPool()
            {
                Name = name
            };
            uint valueMax = 0, valueAmt = 0;
            int value = 0;
            var returnValue = _ralvevexLogic.GetPoolInfo(name, ref valueMax, ref valueAmt, ref value);
            if (returnValue == (int)Ralvevex.RetVal.RV_OK)
            {
                elementPool = new ElementPool()
                {
                    Name = name,
                    Value = value == (int)Ralvevex.Status.TRUE,
                    ValueMax = valueMax,
                    ValueAmt = valueAmt,
                };
            }
            return elementPool;
        }

        public bool CheckinFloatingFeature(string name)
        {
            // The code is read from the license file on every call. A negative code shows a
            // message and yields false.
            var ralvevexError = _ralvevexLogic.CheckinFloatingFeature(GetLicenseCode(), name);
            var success = true;
            if (ralvevexError < 0)
            {
                ShowError(ralvevexError, false);
                success = false;
            }
            return success;
        }

        /// <summary>
        /// On the client machine, to get a Feature that is located on a floating server license
        /// </summary>
        public bool CheckoutFloatingFeature(string name)
        {
            int active = 0;
            var success = true;
            // The active flag the backend fills is discarded; success depends only on the sign of
            // the return code.
            var ralvevexError = _ralvevexLogic.CheckoutFloatingFeature(GetLicenseCode(), name, ref active);
            if (ralvevexError < 0)
            {
                ShowError(ralvevexError, false);
                success = false;
            }
            return success;
        }

        /// <summary>
        /// On the client machine, to release the Elements back so that another client can use it, on a floating server license
        /// </summary>
        public bool CheckinPoolElement(string name, uint value)
        {
            // Returns the given number of elements under the stored license code. Note that the
            // argument order differs from CheckinFloatingFeature.
            var ralvevexError = _ralvevexLogic.CheckinElements(name, value, GetLicenseCode());
            var success = true;
            if (ralvevexError < 0)
            {
                ShowError(ralvevexError, false);
                success = false;
            }
            return success;
        }

        /// <summary>
        /// On the client machine, to get elements that are located on a floating server license
        /// </summary>
        public bool CheckoutPoolElement(string name, uint value)
        {
            int active = 0;
            var success = true;
            // Same pattern as CheckinPoolElement, with the active flag discarded.
            var ralvevexError = _ralvevexLogic.CheckoutElements(name, value, ref active, GetLicenseCode());

            if (ralvevexError < 0)
            {
                ShowError(ralvevexError, false);
                success = false;
            }
            return success;
        }

        public bool ConsumeTokens(string name, uint value)
        {
            int active = 0;
            // Uses the same sign check as the pool methods. The active flag is not returned.
            var ralvevexError = _ralvevexLogic.ConsumeTokens(name, value, ref active, GetLicenseCode());
            var success = true;
            if (ralvevexError < 0)
            {
                ShowError(ralvevexError, false);
                success = false;
            }
            return success;
        }

        /// <summary>
        /// On the client machine, to get tokens that are located on a floating server license
        /// </summary>
        public bool CheckoutTokens(string name, uint value)
        {
            int active = 0;
            // Same shape as ConsumeTokens, but calls CheckoutTokens.
            var ralvevexError = _ralvevexLogic.CheckoutTokens(name, value, ref active, GetLicenseCode());
            var success = true;
            if (ralvevexError < 0)
            {
                ShowError(ralvevexError, false);
                success = false;
            }
            return success;
        }

        public ConsumptionToken GetTokenInfo(string name)
        {
            ConsumptionToken consumptionToken = new ConsumptionToken()
            {
                Name = name
            };
            uint valueMax = 0, valueAmt = 0;
            int value = 0;
            // Built like GetPoolInfo. Consumed is never set here, so it stays 0.
            var returnValue = _ralvevexLogic.GetTokenInfo(name, ref valueMax, ref valueAmt, ref value);
            if (returnValue == (int)Ralvevex.RetVal.RV_OK)
            {
                consumptionToken = new ConsumptionToken()
                {
                    Name = name,
                    Value = value == (int)Ralvevex.Status.TRUE,
                    ValueMax = valueMax,
                    ValueAmt = valueAmt
                };
            }
            return consumptionToken;
        }

        /// <summary>
        /// Call this to get the machine's host (computer) name
        /// </summary>
        public string GetHostName()
        {
            string hostname = string.Empty;
            // A failure shows a message, and the host name stays empty.
            var ralvevexError = _ralvevexLogic.NSLGetHostName(ref hostname);
            if (ralvevexError < 0)
                ShowError(ralvevexError, false);
            return hostname;
        }

        /// <summary>
        /// Send a server call to the server to retrieve a LTCO end date for the current license
        /// </summary>
        public bool LTCO(DateTime utcDate)
        {
            // The UTC date is converted with AppUtils.ToUnixTime and sent as a single string
            // argument named "rpcLTCOEndDate". The returned data array is filled but not used.
            // Only a return of exactly 0 counts as success, so a positive code gives false without
            // any message.
            var endDate = new string[] { AppUtils.ToUnixTime(utcDate).ToString() };
            string[] returnDataEndDate = new string[] { string.Empty };
            var ralvevexError = _ralvevexLogic.NSLRemoteCallV("LTCO", new string[] { "rpcLTCOEndDate" }, endDate, ref returnDataEndDate);
            if (ralvevexError < 0)
                ShowError(ralvevexError, false);
            return ralvevexError == 0;
        }

        /// <summary>
        /// Get the unique computer ID
        /// </summary>
        public string GetComputerId()
        {
            // Return codes from both backends are ignored; an empty string comes back if nothing
            // is written to value.
            string value = string.Empty;
            if (PassiveMode)
                _passiveLogic.PSLGetComputerID(out value);
            else
                _ralvevexLogic.NSLGetComputerID(out value);
            return value;
        }



        /// <summary>
        /// Get the expiry date of the maintenance reg, returns empty string if there is no maintenance reg
        /// </summary>
        public string GetMaintenanceExpiryDate()
        {
            string maintenanceExpiryDate = string.Empty;
            // Unlike the trial and subscription getters, the return code is not checked, so any
            // problem shows up only as the initial empty value.
            _ralvevexLogic.GetMaintenanceExpiryDate(ref maintenanceExpiryDate);
            return maintenanceExpiryDate;
        }

        /// <summary>
        /// Get the amount of seconds left of the maintenance reg, returns zero if there is no maintenance reg
        /// </summary>
        public int GetMaintenanceExpirySecs()
        {
            int maintenanceExpirySecs = 0;
            // Return code not checked; the result stays 0 unless the call sets it.
            _ralvevexLogic.GetMaintenanceExpirySecs(ref maintenanceExpirySecs);
            return maintenanceExpirySecs;
        }

        /// <summary>
        /// Get the expiry date of the lease, returns empty string if there is no lease
        /// </summary>
        public string GetLeaseExpiryDate()
        {
            string leaseExpiryDate = string.Empty;
            // Return code not checked; the result stays empty unless the call sets it.
            _ralvevexLogic.GetLeaseExpiryDate(ref leaseExpiryDate);
            return leaseExpiryDate;
        }

        /// <summary>
        /// Get the amount of seconds left of the lease, returns zero if there is no lease
        /// </summary>
        public int GetLeaseExpirySecs()
        {
            int leaseExpirySecs = 0;
            // Return code not checked; the result stays 0 unless the call sets it.
            _ralvevexLogic.GetLeaseExpirySecs(ref leaseExpirySecs);
            return leaseExpirySecs;
        }

        /// <summary>
        /// Max takes the first count and Available the second. Both stay 0 if the backend does not
        /// set them.
        /// </summary>
        public Processes GetNumbAvailProc()
        {
            var numbProc = 0;
            var numbAvailProc = 0;
            if (PassiveMode)
            {
                _passiveLogic.GetNumbAvailProc(ref numbProc, ref numbAvailProc);
            }
            else
            {
                _ralvevexLogic.GetNumbAvailProc(ref numbProc, ref numbAvailProc);
            }
            return new Processes
            {
                Max = numbProc,
                Available = numbAvailProc
            };
        }

        /// <summary>
        /// Both mode checks are exact, case-sensitive string comparisons against the enum names, so
        /// a configured value such as "passive" selects neither mode.
        /// </summary>
        public bool LanDeamonMode { get { return Config.LicenseMode == NalpLibConfiguration.LicenseModes.LanDaemon.ToString(); } }
        public bool PassiveMode { get { return Config.LicenseMode == NalpLibConfiguration.LicenseModes.Passive.ToString(); } }
        /// <summary>
        /// Relies on the cached status, so it changes only after RefreshLicenseStatus.
        /// </summary>
        public bool LicenseAcquired { get { return AppUtils.LicenseAcquired(LicenseStatus); } }

        private void ClearCredentials()
        {
            var ralvevexError = _ralvevexLogic.ClearCredentials();
            if (ralvevexError < 0)
                ShowError(ralvevexError, false);
        }
        /// <summary>
        /// Only the username is trimmed. With onlineActivation, the username is sent to
        /// GetLicenseFromServer as the license code, so it is also written to the license file.
        /// Credentials are stored for later replay only when the resulting status is PROD_ABL or
        /// PROD_ABL_CONCURRENT.
        /// </summary>
        public void SetCredentials(string username, string password, bool onlineActivation = true)
        {
            username = username.Trim();
            var ralvevexError = _ralvevexLogic.SetCredentials(username, password);
            if (ralvevexError < 0)
                ShowError(ralvevexError, false);

            if (onlineActivation)
            {
                var licenseStatus = (Ralvevex.LicenseStatus)GetLicenseFromServer(username);
                if (licenseStatus == Ralvevex.LicenseStatus.PROD_ABL
                 || licenseStatus == Ralvevex.LicenseStatus.PROD_ABL_CONCURRENT)
                {
                    SaveAuthentication(new AuthData
                    {
                        Password = password,
                        Username = username
                    });
                }
            }
        }

        /// <summary>
        /// Passive mode closes with PSLClose(false), whereas RemoveFiles uses true. Otherwise
        /// privacy is read again: only OFF sends ApplicationEnd with the username, and any other
        /// value, including a negative error, goes to ApplicationEndNSL.
        /// </summary>
        public void Dispose()
        {
            if (PassiveMode)
                _passiveLogic.PSLClose(false);
            else
            {
                //CSharp: Send application end with Activated or Trial status to the license server if using Online activation.
                //CSharp: Gets sent to Server only if on Online Mode and if OK to send. 
                if (_ralvevexLogic.GetPrivacy() == (int)Ralvevex.PrivacyValues.OFF)
                    _ralvevexLogic.ApplicationEnd(GetUsername());
                else
                    _ralvevexLogic.ApplicationEndNSL();
            }
        }

        /// <summary>
        /// Prefers the stored credentials' username. Without them, it uses first name and last name
        /// joined by a space and trimmed. Example: FirstName "A" with LastName null gives "A". A
        /// null or blank result, such as when both names are null, becomes the literal "Username".
        /// </summary>
        private string GetUsername()
        {
            var username = string.Empty;
            var auth = GetAuthentication();
            if (auth != null)
            {
                username = auth.Username;
            }
            else
            {
                var regForm = ReadRegistrationData();
                username = (regForm.FirstName + " " + regForm.LastName).Trim();
            }
            if (string.IsNullOrWhiteSpace(username))
                username = "Username";
            return username;
        }

        public void ActivationFailedMessage()
        {
            // Shows the description of the cached status, not a freshly queried one.
            System.Windows.MessageBox.Show("Activation failed Status: " + AppUtils.GetEnumDescription(LicenseStatus));
        }

        /// <summary>
        /// A cached value only; call RefreshLicenseStatus to update it.
        /// </summary>
        public Ralvevex.LicenseStatus LicenseStatus { get { return _licenseStatus; } }
        /// <summary>
        /// Assigned once in the constructor, before any backend call.
        /// </summary>
        public NalpLibConfiguration Config { get; }
    }
}
