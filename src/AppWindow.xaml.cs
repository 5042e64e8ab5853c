/*
 * Code-behind for a license status window that shows what the licensing layer in `App.Licensing`
 * reports and lets the user act on it. On load it checks the license and either hands over to the
 * registration window or fills the status fields, and then fills the bound collections from
 * semicolon-separated app settings. Passive mode loads only a subset, and LAN daemon mode turns
 * off some controls. The expiry, lease and maintenance countdowns live in nullable second
 * counters, which a one-second `DispatcherTimer` decrements and formats. Refresh, save and
 * long-term-checkout work runs on a `BackgroundWorker`, so every UI write goes through
 * `RunInUiThread`.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Configuration;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Xml;
using Newtonsoft.Json.Linq;
using static DorteBex.Ralvevex;

namespace DorteBex
{
    public partial class AppWindow : Window
    {
        /// <summary>
        /// Maps the element names found under `clientinfo` in the registration XML to the main
        /// form's text boxes. It is built in `WindowLoaded`, so `ReadRegistrationData` can only run
        /// after that point.
        /// </summary>
        private Dictionary<string, TextBox> _fields;
        /// <summary>
        /// Same element-name keys as `_fields`, but pointing at the edit popup's text boxes, so one
        /// reader can fill either form.
        /// </summary>
        private Dictionary<string, TextBox> _popupFields;
        /// <summary>
        /// Seconds left until trial or subscription expiry. `Tick` decrements it once a second, and
        /// null means no countdown is shown.
        /// </summary>
        private double? _expiresIn;
        /// <summary>
        /// Seconds left on the lease, counted down by `Tick`. `SetExpiryDate` resets it to null
        /// first, so passive mode leaves it empty.
        /// </summary>
        private double? _leaseIn;
        /// <summary>
        /// Seconds left on maintenance. Besides driving the countdown, it is passed to `WinSparkle`
        /// on every tick and on a manual update check.
        /// </summary>
        private double? _maintenenceIn;
        private const string NA = "N/A";

        public ObservableCollection<Message> Messages { get; set; } = new ObservableCollection<Message>();
        public FeatureExpirationInfo ExpirationInfo { get; set; }
        public ObservableCollection<Feature> FloatingFeatures { get; set; } = new ObservableCollection<Feature>();
        public ObservableCollection<ElementPool> ElementsPool { get; set; } = new ObservableCollection<ElementPool>();
        public ObservableCollection<ConsumptionToken> ConsumptionTokens { get; set; } = new ObservableCollection<ConsumptionToken>();
        public ObservableCollection<Feature> Features { get; set; } = new ObservableCollection<Feature>();
        public ObservableCollection<Agility> Agilities { get; set; } = new ObservableCollection<Agility>();
        /// <summary>
        /// Fires on the dispatcher thread. `ShowLicenseStatus` stops it while the countdown values
        /// are replaced and starts it again afterwards.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer _timer = new System.Windows.Threading.DispatcherTimer();
        /// <summary>
        /// Backing value for `LtcoDays`. It is also overwritten by `LtcoDays_TextChanged` whenever
        /// the text box is edited.
        /// </summary>
        private int _ltcoValue = 0;
        public AppWindow()
        {
            InitializeComponent();
            // One-second interval, because `Tick` subtracts exactly one from each counter per
            // call.
            _timer.Interval = TimeSpan.FromSeconds(1);
            _timer.Tick += Tick;
            // The window is its own binding source, so the XAML can bind directly to the public
            // collections and `ExpirationInfo`.
            DataContext = this;
            AppName.Text = App.AppName;
            AppDesc.Text = App.AppDesc;
        }

        private void WindowLoaded(object sender, RoutedEventArgs e)
        {
            // Passing false uses the status the licensing layer already holds instead of
            // refreshing it. If there is no trial and no acquired license, this opens the
            // registration window and closes this one.
            CheckLicense(false);
            _fields = new Dictionary<string, TextBox> { { "company", tbCompanyName }, { "firstname", tbFirstname }, { "lastname", tbLastName }, { "telephone", tbTelephone }, { "email", tbEmail } };
            _popupFields = new Dictionary<string, TextBox> { { "company", tbCompanyNamePopup }, { "firstname", tbFirstnamePopup }, { "lastname", tbLastNamePopup }, { "telephone", tbTelephonePopup }, { "email", tbEmailPopup } };
            SetTabs();
            ShowVersionInfo();

            // Passive mode loads only features, agilities and activation counts. It returns before
            // messages, pools, tokens, floating features, registration data, `ApplicationStart`
            // and `WinSparkle` setup.
            if (App.Licensing.PassiveMode)
            {
                LoadFeatureExpiration();
                LoadFeatures();
                LoadAgilities();
                SetActivationsFromAgilityField();
                SetComputerName();
                return;
            }

            // `LoadFeatureExpiration` must come before `LoadFeatures` and `LoadFloatingFeatures`,
            // because both read `ExpirationInfo`.
            LoadFeatureExpiration();
            LoadMessages();
            LoadFeatures();
            LoadAgilities();
            LoadElementPool();
            LoadConsumptionToken();
            LoadFloatingFeatures();
            SetComputerName();
            SetActivationsFromAgilityField();
            // Needs `_fields`, which was built above.
            ReadRegistrationData(_fields);
            App.Licensing.ApplicationStart();
            ShowOverdraftInfo();
            ShowRegPopupIfNeeded();
            WinSparkle.Init();
        }

        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Only the left button starts a drag, because `DragMove` must be called while that
            // button is down.
            if (e.ChangedButton == MouseButton.Left)
                DragMove();
        }

        private void Window_Close(object sender, MouseButtonEventArgs e)
        {
            Application.Current.Shutdown();
        }

        private void ShowRegPopupIfNeeded()
        {
            if(App.Licensing.ShouldShowRegPopup())
            {
                popRegistrationData.IsOpen = true;
            }
        }

        private void ShowVersionInfo()
        {
            // When the license does not cover this version, an overlay is shown. Once the message
            // is dismissed with OK, the license is returned, which goes through `CheckLicense`
            // again.
            if (App.Licensing.ShowVersionInfo())
            {
                versionOpacity.Visibility = Visibility.Visible;
                var result = MessageBox.Show("Your license does not permit you to run Version " + AppUtils.GetVersion() + " of the Elevate application. Please switch to a version you are permitted to run or purchase an upgraded license from your Elevate sales representative.");
                if(result == MessageBoxResult.OK)
                {
                    // Reuses the button handler with null arguments, so it returns the license
                    // online and rechecks status exactly as a click would.
                    ReturnLicense(null, null);
                }
            }
        }

        private void ShowOverdraftInfo()
        {
            if(App.Licensing.ShowOverdraftInfo())
            {
                MessageBox.Show("Note that you are using an overdraft license. Please contact your Elevate account manager to ensure you have enough paid licenses.");
            }
        }
 
        private void SetTabs()
        {
            // Passive mode disables `tabCT`, `tabEP`, `tabFF` and `tabRD`. LAN daemon mode is
            // checked only when passive mode is off, and it disables `tabCT` alone.
            if (App.Licensing.PassiveMode)
            {
                tabCT.IsEnabled = false;
                tabEP.IsEnabled = false;
                tabFF.IsEnabled = false;
                tabRD.IsEnabled = false;
            }

            else if (App.Licensing.LanDeamonMode)
            {
                tabCT.IsEnabled = false;
            }
        }

        /// <summary>
        /// Decides between leaving for the registration window and filling in status. It is safe to
        /// call from a worker thread because UI access inside goes through `RunInUiThread`.
        /// </summary>
        private void CheckLicense(bool refresh = true)
        {
            if (refresh)
            {
                App.Licensing.RefreshLicenseStatus();
            }
            // A trial always counts as usable. Any other status needs `LicenseAcquired` to be
            // true.
            if(App.Licensing.LicenseStatus != LicenseStatus.PROD_INTRIAL && !App.Licensing.LicenseAcquired)
            {
                // Marshalled because `RefreshLicense`, `SaveRegistrationData` and `LtcoCheckout`
                // call this from a `BackgroundWorker`.
                RunInUiThread(() => OpenMainWindow());
            } 
            else
            {
                ShowLicenseStatus(App.Licensing.LicenseStatus);
            }            
        }

        /// <summary>
        /// Opens the registration window before closing this one. `RegisterNow` uses it as well.
        /// </summary>
        private void OpenMainWindow()
        {
            new RegistrationWindow().Show();
            Close();
        }
        private void SetComputerId()
        {
            // The id is fetched on the calling thread, and only the text box assignment is
            // marshalled.
            var computerId = App.Licensing.GetComputerId();
            RunInUiThread(() => tbComputerId.Text = computerId);
        }

        private void SetLicenseStatus()
        {
            RunInUiThread(() => tbLicenseStatus.Text = App.Licensing.LicenseStatus.ToString());
        }

        private void SetLicenseCode(LicenseStatus licenseStatus)
        {
            // A trial shows a fixed label instead of asking the licensing layer for a code.
            string code = licenseStatus == LicenseStatus.PROD_INTRIAL ? "Trial License" : App.Licensing.GetLicenseCode();
            RunInUiThread(() => tbLicenseCode.Text = code);
        }

        private void SetExpiryDate()
        {
            // Cleared first so that a passive license, or any path that returns early, leaves no
            // stale lease countdown.
            _leaseIn = null;

            if (App.Licensing.PassiveMode)
            {
                RunInUiThread(() =>
                {
                    // These `NA` texts last only until the next tick, which blanks
                    // `tbLeaseExpiredIn` because `_leaseIn` is null.
                    tbLease.Text = NA;
                    tbLeaseExpiredIn.Text = NA;
                });
                return;
            }

            var enddate = App.Licensing.GetLeaseExpiryDate();
            var secs = App.Licensing.GetLeaseExpirySecs();
            RunInUiThread(() => tbLease.Text = enddate);
            // Set after the date text is queued, and picked up by the next `Tick`.
            _leaseIn = secs;
        }

        private void ReturnLicense(object sender, RoutedEventArgs e)
        {
            App.Licensing.ReturnLicense();
            CheckLicense(true);
        }

        private void ReturnPassiveLicense(object sender, RoutedEventArgs e)
        {
            // A passive license has no online return; it is undone by removing its files, after
            // which the refreshed check normally sends the user to registration.
            App.Licensing.RemoveFiles();
            CheckLicense(true);
        }

        private void ReturnLicenseOffline(object sender, RoutedEventArgs e)
        {
            // Offline return: the certificate text goes to the clipboard for the user to take
            // elsewhere, and then status is refreshed.
            var deactivationCert = App.Licensing.GetDeactivationCert();
            System.Windows.Clipboard.SetText(deactivationCert);
            System.Windows.MessageBox.Show("Deactivation certificate has been copied to clipboard");
            CheckLicense(true);
        }

        /// <summary>
        /// Returns the license type so `ShowLicenseStatus` can choose between a subscription and a
        /// perpetual expiry.
        /// </summary>
        private string SetLicenseInfo()
        {
            var licenseType = string.Empty;
            var activationType = string.Empty;
            if (App.Licensing.PassiveMode)
            {
                // Passive licenses are not queried and are reported as "Perpetual" and "Passive".
                // This also sends `ShowLicenseStatus` down its perpetual branch.
                licenseType = "Perpetual";
                activationType = "Passive";
            }
            else
            {
                // The licensing layer fills both strings through `ref`. They start as empty
                // strings so that unchanged values display as blank.
                App.Licensing.GetLicenseInfo(ref licenseType, ref activationType);
            }
            RunInUiThread(() =>
            {
                tbLicenseType.Text = licenseType;
                tbActivationType.Text = activationType;
            });

            return licenseType;
        }

        private void SetActivationsFromAgilityField()
        {
            RunInUiThread(() =>
            {
                // Reads two agility values whose names start with `$`. These are separate from the
                // processor counts shown by `SetActivations`.
                tbCurrentActivations.Text = App.Licensing.GetAgility("$CurrentActivations");
                tbActivationsAllowed.Text = App.Licensing.GetAgility("$ActivationsAllowed");
            });
        }

        private void SetActivations()
        {
            // The maximum and available numbers are copied into locals before the UI lambda runs.
            var procs = App.Licensing.GetNumbAvailProc();
            int MaxActivations = procs.Max;
            int AvailActivations = procs.Available;
            RunInUiThread(() =>
            {
                tbAvActivations.Text = AvailActivations.ToString();
                tbMaxActivations.Text = MaxActivations.ToString();
            });
        }

        private void RefreshLicense(object sender, RoutedEventArgs e)
        {
            // The whole refresh runs off the UI thread while `Loader` is shown. Each load step
            // marshals its own UI updates.
            var worker = new BackgroundWorker();
            worker.DoWork += (workSender, workE) =>
            {
                // Called with the default refresh of true, so the status is re-queried before the
                // collections reload.
                CheckLicense();
                LoadFeatureExpiration();
                LoadMessages();
                LoadAgilities();
                LoadFeatures();
                // Floating features are updated in place, not reloaded, because
                // `LoadFloatingFeatures` appends without clearing and would duplicate entries.
                RefreshFloatingFeatures();
                LoadElementPool();
                LoadConsumptionToken();
            };

            worker.RunWorkerCompleted += (completeSender, completeE) =>
            {
                // Runs on the UI thread once `DoWork` finishes or throws, so the loader is always
                // hidden.
                Loader.Visibility = Visibility.Collapsed;
            };

            Loader.Visibility = Visibility.Visible;
            worker.RunWorkerAsync();
            
        }

        private void SetMaintenanceExpiryDate()
        {
            _maintenenceIn = null;
            if (App.Licensing.PassiveMode)
            {
                RunInUiThread(() =>
                {
                    tbMaintenenceExpiryDateIn.Text = NA;
                    tbMaintenenceExpiryDate.Text = NA;
                });
            }
            else
            {
                var med = App.Licensing.GetMaintenanceExpiryDate();
                // A null date means no maintenance: the text becomes "None" and no countdown runs.
                // Passive mode shows `NA` instead.
                if(med != null)
                {
                    RunInUiThread(() => tbMaintenenceExpiryDate.Text = med);
                    _maintenenceIn = App.Licensing.GetMaintenanceExpirySecs();
                } else
                {
                    RunInUiThread(() => tbMaintenenceExpiryDate.Text = "None");
                    _maintenenceIn = null;
                }
            }
        }
        /// <summary>
        /// Fills every status field and then sets button visibility and the expiry countdown. The
        /// order of the visibility rules matters, because later rules override earlier ones.
        /// </summary>
        private void ShowLicenseStatus(LicenseStatus licenseStatus)
        {
            // Stopped while the `_expiresIn`, `_leaseIn` and `_maintenenceIn` values below are
            // reassigned, and started again at the end.
            _timer.Stop();
            SetComputerId();
            SetLicenseStatus();
            SetActivations();
            SetExpiryDate();
            SetMaintenanceExpiryDate();
            SetLicenseCode(licenseStatus);
            SetActivationsFromAgilityField();
            // Taken from `SetLicenseInfo`, which reports "Perpetual" in passive mode.
            var licenseType = SetLicenseInfo();

               

            RunInUiThread(() =>
            {
                // Defaults: online and offline return plus LTCO are visible. LAN daemon mode then
                // hides LTCO, and passive mode shows only the passive return button.
                btnReturnPassiveLicense.Visibility = Visibility.Hidden;
                btnRegisterNow.Visibility = Visibility.Hidden;
                btnReturnLicenseOffline.Visibility = Visibility.Visible;
                btnReturnLicense.Visibility = Visibility.Visible;
                btnLtco.Visibility = Visibility.Visible;

                if (App.Licensing.LanDeamonMode)
                {
                    btnLtco.Visibility = Visibility.Hidden;
                }

                if (App.Licensing.PassiveMode)
                {
                    btnReturnPassiveLicense.Visibility = Visibility.Visible;
                    btnLtco.Visibility = Visibility.Hidden;
                    btnReturnLicense.Visibility = Visibility.Hidden;
                    btnReturnLicenseOffline.Visibility = Visibility.Hidden;
                }
            });

            // The trial check comes after the general rules and overrides them: only Register Now
            // stays visible, beside the passive return button if passive mode is also on.
            if (licenseStatus == LicenseStatus.PROD_INTRIAL)
            {
                RunInUiThread(() => tbExpires.Text = App.Licensing.GetTrialExpiryDate());
                _expiresIn = App.Licensing.GetTrialExpirySecs();
                _timer.Start();
                RunInUiThread(() =>
                {
                    btnRegisterNow.Visibility = Visibility.Visible;
                    btnReturnLicenseOffline.Visibility = Visibility.Hidden;
                    btnReturnLicense.Visibility = Visibility.Hidden;
                    btnLtco.Visibility = Visibility.Hidden;
                });
            }
            else
            {
                // The check is a substring match on the reported type, so any type containing
                // "Subscription" counts down to the subscription expiry.
                if (licenseType.Contains("Subscription"))
                {
                    RunInUiThread(() => tbExpires.Text = App.Licensing.GetSubscriptionExpiryDate());
                    _expiresIn = App.Licensing.GetSubscriptionExpirySecs();
                }
                else
                {
                    RunInUiThread(() => tbExpires.Text = "Perpetual");
                    // The next tick overwrites this `NA` with null because `_expiresIn` is null,
                    // so the field ends up blank.
                    RunInUiThread(() => tbExpiresIn.Text = NA);
                    _expiresIn = null;
                }
            }
            _timer.Start();
        }

        /// <summary>
        /// Each non-null counter loses one second and is reformatted. For example, `_expiresIn` at
        /// 90 becomes 89 and is shown through `AppUtils.ExpiresIn`. A null counter clears its text
        /// box.
        /// </summary>
        private void Tick(object sender, EventArgs e)
        {
            if (_expiresIn.HasValue)
            {
                _expiresIn = _expiresIn - 1;
                tbExpiresIn.Text = AppUtils.ExpiresIn((double)_expiresIn);
            }
            else {
                tbExpiresIn.Text = null;
            }
            if (_leaseIn.HasValue)
            {
                _leaseIn = _leaseIn - 1;
                tbLeaseExpiredIn.Text = AppUtils.ExpiresIn((double)_leaseIn);
            }
            else
            {
                tbLeaseExpiredIn.Text = null;
            }
            if (_maintenenceIn.HasValue)
            {
                _maintenenceIn = _maintenenceIn - 1;
                // Passes the current maintenance seconds to `WinSparkle` on every tick, including
                // null when there is no maintenance.
                WinSparkle.Setup(_maintenenceIn);
                tbMaintenenceExpiryDateIn.Text = AppUtils.ExpiresIn((double)_maintenenceIn);
            }
            else
            {
                tbMaintenenceExpiryDateIn.Text = null;
            }
        }

        //Registration Data
        private void EditRegistrationData(object sender, RoutedEventArgs e)
        {
            OpenRegistrationDataPopup();
        }

        private void OpenRegistrationDataPopup()
        {
            // The popup is filled with the stored data each time it opens, so earlier unsaved
            // edits are discarded.
            ReadRegistrationData(_popupFields);
            popRegistrationData.IsOpen = true;
        }

        private void CloseRegistrationDataPopup(object sender, RoutedEventArgs e)
        {
            popRegistrationData.IsOpen = false;
        }

        private void SaveRegistrationData(object sender, RoutedEventArgs e)
        {
            XmlDocument registrationFile = new XmlDocument();
            // The form is read from the popup's text boxes here on the UI thread, because WPF
            // controls cannot be read from the worker thread below.
            var form = new RegistrationForm();
            form.CompanyName = tbCompanyNamePopup.Text;
            form.Email = tbEmailPopup.Text;
            form.FirstName = tbFirstnamePopup.Text;
            form.LastName = tbLastNamePopup.Text;
            form.Telephone = tbTelephonePopup.Text;

            var worker = new BackgroundWorker();
            worker.DoWork += (workSender, workE) =>
            {
                registrationFile = App.Licensing.CreateRegistrationFile(form);
                // The file is written to a relative path, which resolves against the process's
                // current directory.
                registrationFile.Save("RegFile.xml");
                CheckLicense(true);
            };

            worker.RunWorkerCompleted += (completeSender, completeE) =>
            {
                // Runs on the UI thread after the save, so the main form shows whatever the
                // licensing layer now returns.
                ReadRegistrationData(_fields);
                MessageBox.Show("Registration data saved successful.");
                Loader.Visibility = Visibility.Collapsed;
            };
            popRegistrationData.IsOpen = false;

            Loader.Visibility = Visibility.Visible;
            worker.RunWorkerAsync();
        }

        private bool ReadRegistrationData(Dictionary<string, TextBox> fieldsList)
        {
            bool result = false;
            XmlDocument registrationFile = new XmlDocument();
            var data = App.Licensing.GetRegData();

            // With no registration data, nothing is changed and the method returns false.
            if (data == string.Empty)
            {
                return false;
            }

            registrationFile.LoadXml(data);

            XmlNodeList clientInfoList = registrationFile.GetElementsByTagName("clientinfo");
            // The boxes are filled only when there is exactly one `clientinfo` element. With none,
            // or with several, the method returns false and leaves the boxes as they are.
            if (clientInfoList.Count == 1)
            {
                result = true;
                var clientInfo = clientInfoList[0];
                foreach(XmlNode item in clientInfo.ChildNodes)
                {
                    // Child elements whose names are not keys in the map are skipped. A key with
                    // no matching element keeps its current text.
                    if(fieldsList.ContainsKey(item.Name))
                    {
                        fieldsList[item.Name].Text = AppUtils.GetNodeValue(item);
                    }
                }
            }

            return result;
        }

        private void LoadFeatureExpiration()
        {
            var value = App.Licensing.GetAgility("FeatureExpirations");
            // Rebuilt on every load. `LoadFeatures`, `LoadFloatingFeatures` and
            // `RefreshFloatingFeatures` look up expiration dates through this object.
            ExpirationInfo = new FeatureExpirationInfo(value);
        }
        //Messages
        private void LoadMessages()
        {
            var data = App.Licensing.GetAgility("Messages");
            // The messages are parsed on the calling thread, and only the swap of collection
            // contents is marshalled.
            var newMessages = new ObservableCollection<Message>(new MessagesInfo(data).CurrentMessages);
            RunInUiThread(() => {
                // Cleared and refilled instead of replaced, so the bound `ObservableCollection`
                // instance stays the same.
                Messages.Clear();

                foreach (var message in newMessages)
                {
                    Messages.Add(message);
                }

                CollectionViewSource.GetDefaultView(Messages).Refresh();
            });
        }

        private void LoadAgilities()
        {
            RunInUiThread(() => {
                Agilities.Clear();
                var agilities = ConfigurationManager.AppSettings["agilities"];
                // The setting is a semicolon list, and empty entries are dropped. For example,
                // "A;B;;C" yields A, B and C.
                foreach (var agility in agilities.Split(new[] { ";" }, StringSplitOptions.RemoveEmptyEntries))
                {
                    Agilities.Add(new Agility { Name = agility, Value = App.Licensing.GetAgility(agility) });
                }

            });
        }

        private void LoadFeatures()
        {
            RunInUiThread(() => {
                Features.Clear();
                var features = ConfigurationManager.AppSettings["features"];
                foreach (var feature in features.Split(new[] { ";" }, StringSplitOptions.RemoveEmptyEntries))
                {
                    // Each feature gets its current value plus an expiration looked up in
                    // `ExpirationInfo`, which must already be loaded.
                    Features.Add(new Feature { Name = feature, Value = App.Licensing.GetFeature(feature), Expiration = ExpirationInfo.GetFeatureExpirationDate(feature) });
                }

                CollectionViewSource.GetDefaultView(Features).Refresh();
            });
            
        }

        private void LoadFloatingFeatures()
        {
            RunInUiThread(() => {
                var floatingFeatures = ConfigurationManager.AppSettings["floatingFeature"];
                // Appends to `FloatingFeatures` without clearing, so it is called only from
                // `WindowLoaded`. Later refreshes go through `RefreshFloatingFeatures`.
                foreach (var feature in floatingFeatures.Split(new[] { ";" }, StringSplitOptions.RemoveEmptyEntries))
                {
                    FloatingFeatures.Add(new Feature { Name = feature, Expiration = ExpirationInfo.GetFloatingFeatureExpirationDate(feature) });
                }

                CollectionViewSource.GetDefaultView(FloatingFeatures).Refresh();
            });

        }

        private void RefreshFloatingFeatures()
        {
            RunInUiThread(() => {
                foreach (var floatingFeature in FloatingFeatures)
                {
                    floatingFeature.Expiration = ExpirationInfo.GetFloatingFeatureExpirationDate(floatingFeature.Name);
                }

                CollectionViewSource.GetDefaultView(FloatingFeatures).Refresh();
            });

        }

        private void LoadElementPool()
        {
            RunInUiThread(() => {
                var newElements = ConfigurationManager.AppSettings["elementPool"];
                var listNewElements = newElements.Split(new[] { ";" }, StringSplitOptions.RemoveEmptyEntries);
                for (int i = 0; i < listNewElements.Length; i++)
                {
                    var element = listNewElements[i];
                    // An existing entry with the same name is updated in place through `Copy`, and
                    // new names are added. Objects already bound to the UI stay in place.
                    if (ElementsPool.Where(x => x.Name == element).Any())
                    {
                        ElementsPool.Where(x => x.Name == element).First().Copy(App.Licensing.GetPoolInfo(element));
                    }
                    else
                    {
                        ElementsPool.Add(App.Licensing.GetPoolInfo(element));
                    }
                }

                CollectionViewSource.GetDefaultView(ElementsPool).Refresh();
            });

        }

        private void LoadConsumptionToken()
        {
            RunInUiThread(() =>
            {
                var newElements = ConfigurationManager.AppSettings["consumptionToken"];
                var listNewElements = newElements.Split(new[] { ";" }, StringSplitOptions.RemoveEmptyEntries);
                for (int i = 0; i < listNewElements.Length; i++)
                {
                    var element = listNewElements[i];
                    // Same update-or-add by name as the element pool, so repeated reloads do not
                    // duplicate tokens.
                    if (ConsumptionTokens.Where(x => x.Name == element).Any())
                    {
                        ConsumptionTokens.Where(x => x.Name == element).First().Copy(App.Licensing.GetTokenInfo(element));
                    }
                    else
                    {
                        ConsumptionTokens.Add(App.Licensing.GetTokenInfo(element));
                    }
                }

                CollectionViewSource.GetDefaultView(ConsumptionTokens).Refresh();
            });

        }

        private void RegisterNow(object sender, RoutedEventArgs e)
        {
            OpenMainWindow();
        }
        //Floating Features
        private void CheckoutFloatingFeature(object sender, RoutedEventArgs e)
        {
            FloatingFeatureAction(true, App.Licensing.CheckoutFloatingFeature);
        }

        private void CheckInFloatingFeature(object sender, RoutedEventArgs e)
        {
            FloatingFeatureAction(false, App.Licensing.CheckinFloatingFeature);
        }

        /// <summary>
        /// `value` is the checked-out state stored on the local feature, true for checkout and
        /// false for checkin. It is stored only when the licensing call succeeds.
        /// </summary>
        private void FloatingFeatureAction(bool value, Func<string, bool> func)
        {
            // The cast assumes the combo box's selected value is a `Feature`.
            var name = ((Feature)cbFloatingFeatureName.SelectedValue).Name;
            var result = func(name);
            if (result)
            {
                var feature = FloatingFeatures.Where(x => x.Name == name).FirstOrDefault();
                feature.Value = value;
            }

            CollectionViewSource.GetDefaultView(FloatingFeatures).Refresh();
            lblFloatingFeatureValue.Content = "Status: " + (result ? "OK" : "Error");
        }



        //Element Pool
        private void CheckoutPoolElement(object sender, RoutedEventArgs e)
        {
            PoolElement(App.Licensing.CheckoutPoolElement);
        }

        private void CheckInPoolElement(object sender, RoutedEventArgs e)
        {
            PoolElement(App.Licensing.CheckinPoolElement);
        }

        private void PoolElement(Func<string, uint, bool> action)
        {
            uint value = 0;
            // `uint.TryParse` rejects negative or non-numeric text such as "-1" or "abc". Those
            // inputs show a message and make no licensing call.
            if (uint.TryParse(tbElementPoolValue.Text, out value))
            {
                var result = action(((ElementPool)cbElementPoolName.SelectedValue).Name, value);
                lblElementPoolStatus.Content = "Status: " + (result ? "OK" : "Error");
                // Reloaded after the call whether it succeeded or not, so counts reflect what the
                // licensing layer now reports.
                LoadElementPool();
            }
            else
            {
                MessageBox.Show("Invalid element pool value");
            }
        }

        //Consumption Tokens
        private void CheckoutConsumptionToken(object sender, RoutedEventArgs e)
        {
            ConsumptionToken(App.Licensing.CheckoutTokens, false);
        }

        private void ConsumeConsumptionToken(object sender, RoutedEventArgs e)
        {
            ConsumptionToken(App.Licensing.ConsumeTokens, true);
        }

        private void ConsumptionToken(Func<string, uint, bool> action, bool consume)
        {
            uint value = 0;
            if (uint.TryParse(tbConsumptionTokenValue.Text, out value))
            {
                var name = ((ConsumptionToken)cbConsumptionTokenName.SelectedValue).Name;
                var result = action(name, value);
                lblConsumptionTokenStatus.Content = "Status: " + (result ? "OK" : "Error");
                if(consume)
                {
                    // `Single` requires exactly one token with this name and throws otherwise. The
                    // requested amount is added to `Consumed` before `LoadConsumptionToken` copies
                    // fresh data.
                    ConsumptionTokens.Where(x => x.Name == name).Single().Consumed += value;
                }
                LoadConsumptionToken();
            }
            else
            {
                MessageBox.Show("Invalid element pool value");
            }
        }

        private void LtcoCheckout(object sender, RoutedEventArgs e)
        {
            var success = false;
            var worker = new BackgroundWorker();
            worker.DoWork += (workSender, workE) =>
            {
                // The checkout end is given in UTC, `LtcoDays` from now. For example, 30 days
                // means UTC now plus 30 days.
                var time = DateTime.UtcNow;
                // `success` is captured by both lambdas: it is written on the worker thread and
                // read in `RunWorkerCompleted` on the UI thread.
                success = App.Licensing.LTCO(time.AddDays(LtcoDays));
                if(success)
                {
                    CheckLicense(true);
                }
            };

            worker.RunWorkerCompleted += (completeSender, completeE) =>
            {
                if(success)
                {

                    MessageBox.Show("LTCO successful");
                }
                Loader.Visibility = Visibility.Collapsed;
            };
            popLtcoCheckout.IsOpen = false;

            Loader.Visibility = Visibility.Visible;
            worker.RunWorkerAsync();
        }

        private void ShowLtcoPopup(object sender, RoutedEventArgs e)
        {
            popLtcoCheckout.IsOpen = true;
        }

        private void CloseLtcoCheckoutPopup(object sender, RoutedEventArgs e)
        {
            popLtcoCheckout.IsOpen = false;
        }

        private void LtcoDaysUp_Click(object sender, RoutedEventArgs e)
        {
            LtcoDays++;
        }

        private void LtcoDaysDown_Click(object sender, RoutedEventArgs e)
        {
            LtcoDays--;
        }

        private void LtcoDays_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The check returns early when the box has not been assigned yet, as can happen while
            // `InitializeComponent` is setting initial text.
            if (tbLtcoDays == null)
                return;

            // On a failed parse, `TryParse` sets `_ltcoValue` to 0, so invalid text is replaced
            // with "0".
            if (!int.TryParse(tbLtcoDays.Text, out _ltcoValue))
                tbLtcoDays.Text = _ltcoValue.ToString();
        }

        public int LtcoDays
        {
            get
            {
                return _ltcoValue;
            }
            set
            {
                _ltcoValue = value;
                // Writing the box fires `LtcoDays_TextChanged`, which parses the same number back
                // into `_ltcoValue`.
                tbLtcoDays.Text = value.ToString();
            }
        }

        private void FeatureSelected(object sender, SelectionChangedEventArgs e)
        {
            if (e.AddedItems.Count == 0)
                return;

            // Only the first newly selected item is used. Deselection alone, with no added items,
            // does nothing.
            var selectedFeature = (Feature)e.AddedItems[0];
            uint slot = 0;
            // Starts the feature and ends it right away, using the slot that `FeatureStart`
            // returned through `ref`.
            App.Licensing.FeatureStart(selectedFeature.Name, ref slot);
            App.Licensing.FeatureEnd(selectedFeature.Name, slot);
        }

        private void SetComputerName()
        {
            tbHostName.Text = Environment.MachineName;
        }

        private void RunInUiThread(Action job)
        {
            // `Dispatcher.Invoke` blocks until the job has run on the UI thread. When the caller
            // is already on that thread, the job runs directly.
            Application.Current.Dispatcher.Invoke(job);
        }

        private void CheckForUpdates(object sender, RoutedEventArgs e)
        {
            // A manual check passes the current maintenance countdown, which is null when there is
            // no maintenance.
            WinSparkle.Update(_maintenenceIn);
        }
    }
}
