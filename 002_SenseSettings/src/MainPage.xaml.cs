/*
 * Runs a phone settings page where the user turns motion data logging on or off and clears logged
 * data, through an RPC interface to a sensing service. Each navigation to the page first processes
 * pending service updates. It then registers or removes a recurring background update-check task,
 * and may ask for a restart and stop there. Otherwise it copies the service's logging state into a
 * toggle switch. The switch handlers re-read the service state before opening consent or
 * confirmation dialogs, and enable and disable outcomes end in UpdateSettings. Consent and a cache
 * flag are kept in isolated storage, and a one-minute timer governs the Clear button while logging
 * is on.
 */
using Microsoft.Phone.Controls;
using SenseInternalPRT;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using SenseSettings.Resources;
using System.IO.IsolatedStorage;
using Windows.Storage;
using System.Diagnostics;
using ScreenSizeSupport;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Controls.Primitives;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.ComponentModel;
using Windows.ApplicationModel.Background;
using Nokia.Analytics;
using Microsoft.Xna.Framework.GamerServices;
using MarketplaceUpdate;
using Nokia.DeviceToolkit.WinPRT;

namespace SenseSettings
{
    public class MainPage : PhoneApplicationPage
    {
        /// <summary>
        /// Name under which the recurring update-check background task is registered and looked up;
        /// UnregisterBackgroundTask removes every registration carrying this name.
        /// </summary>
        internal static string FUE_TASK_NAME = "FueTask";
        /// <summary>
        /// Entry point class activated when the background task's trigger fires; registered
        /// together with FUE_TASK_NAME.
        /// </summary>
        internal static string FUE_ENTRY_POINT = "SenseSettingsBackgroundTask.SenseUpdateCheckTask";
        /// <summary>
        /// Passed as the freshness time of a TimeTrigger, which counts in minutes, so 240 requests
        /// a run about every four hours.
        /// </summary>
        internal static uint FUE_TIMEOUT = 240;

        /// <summary>
        /// Key in the app's local settings where the running service's version is stored after a
        /// marketplace update was processed.
        /// </summary>
        internal const string SENSE_SERVICE_VERSION = "SenseServiceVersion";

        /* link to Privacy Policy webpage */
        private const string LINK_PRIVACY_POLICY = "http://www.mobile-info.example/privacypolicy";

        /* link to Service Terms webpage */
        private const string LINK_SERVICE_TERMS = "http://www.mobile-info.example/serviceterms";

        /* link to motion data explanation page */
        private const string LINK_MOTION_DATA = "http://www.mobile-info.example/motion-data";

        /// <summary>
        /// Null when RPC initialization failed; every user checks for null and then treats logging
        /// as off or the command as failed.
        /// </summary>
        private SenseInternalPRT.SenseInterface _senseAPI;

        /* backKeyPressed should be true when the user pressed the Back-button */
        private bool _backKeyPressed;

        /* dataCollectionAccepted should be true when the user has accepted the use of Sense data */
        private bool _dataCollectionAccepted;

        /* Timer for blocking motion data clear for one minute *\
        \* unless user turns it off and Sense stops logging    */
        private DispatcherTimer _dispatcherTimer;

        private static bool _showingDialog = false;

        public MainPage()
        {
            InitializeComponent();
 
            try
            {
                // InitializeRPC returns 0 on success; any other value discards the interface and
                // throws, so the catch below hides the switch.
                _senseAPI = new SenseInterface();
                uint ret = _senseAPI.InitializeRPC();

                if (ret != 0)
                {
                    _senseAPI = null;
                    throw new Exception("Failed to initialize Sense RPC interface");
                }

                // Reached only after a successful RPC start, so a throw from here on also lands in
                // the catch but leaves _senseAPI set.
                UpdateZoomFactor();

                /* Initialize timer */
                _dispatcherTimer = new DispatcherTimer();
                // The tick handler ends the Clear-button block; the interval itself is set in
                // ClearButton_Click.
                _dispatcherTimer.Tick += dispatcherTimer_Tick;
            }
            catch (Exception ex)
            {
                /* Make sure we won't proceed if any component is not found */
                SenseSwitch.Visibility = System.Windows.Visibility.Collapsed;

                // The exception is not rethrown: the page still loads, just without the switch.
                Logging.LogError(ex.Message);
            }
        }

        /* Adjust UI in 3.5-inch high resolution phones */
        private void UpdateZoomFactor()
        {
            // Raw scale factor before normalizing; only values above 1.0 change the zoom, and both
            // boxes are null-checked because they come from a XAML name lookup.
            double zoomFactor = DisplayInformationEx.Default.AbsoluteScaleFactorBeforeNormalizing;
            if (zoomFactor > 1.0)
            {
                if (ZoomFactorHeader != null)
                {
                    ZoomFactorHeader.ZoomFactor = zoomFactor;
                }

                if (ZoomFactorBody != null)
                {
                    ZoomFactorBody.ZoomFactor = zoomFactor;
                }
            }
        }

        protected override async void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);


            // When ProcessServiceUpdates reports an installed update, the restart prompt has
            // already run inside this await: the device is rebooting or the app was terminated on
            // any other answer.
            var marketplaceUpdateStatus = await HandleServiceMarketplaceUpdate();

            // The service version and the recurring check task are recorded only after an update;
            // a visit without an update removes the task again.
            if (marketplaceUpdateStatus.IsUpdated)
            {
                var localSettings = ApplicationData.Current.LocalSettings;
                APIVersion apiVersion;
                uint retVal;
                // Uses the app-wide interface rather than _senseAPI, so this step does not depend
                // on the page's own RPC initialization; a nonzero result skips both the version
                // save and task registration.
                retVal = App.SenseApi.SenseInterface.GetAPIVersion(out apiVersion);
                if (retVal == 0)
                {
                    localSettings.Values[SENSE_SERVICE_VERSION] = apiVersion.ServiceVersion;
                    // The bool result of the registration is not used.
                    await RegisterTimedBackgroundTask(FUE_TIMEOUT, FUE_TASK_NAME, FUE_ENTRY_POINT);
                }
            }
            else
            {
                //no update needed
                UnregisterBackgroundTask(FUE_TASK_NAME);
            }
            // IsRestartRequired is true only when the reboot was started, which also navigated to
            // RebootPage, so the rest of this page setup must not run.
            if (marketplaceUpdateStatus.IsRestartRequired)
            {
                return;
            }

            try
            {
                // Compares the running service version with the first available update package;
                // when the package is newer the restart prompt is shown and setup stops. A throw
                // here is only logged and setup continues.
                Version currentSenseVersion = App.GetServiceVersionFromService();
                var serviceUpdate = ServiceUpdater.GetAvailableServiceUpdates(null);
                if (serviceUpdate.Count > 0)
                {
                    Version fwVersion = ServiceUpdater.GetCurrentServiceVersion(serviceUpdate[0]);

                    if (fwVersion > currentSenseVersion)
                    {
                        await ShowRebootPrompt();
                        return;
                    }
                }


            }
            catch (Exception exp)
            {
                Logging.LogError("MainPage.OnNavigatedTo(): retrieving Sense service version failed", exp);
            }

            // Stays false when _senseAPI is null, so the switch then shows off.
            bool apiState = false;

            if (_senseAPI != null)
            {
                _senseAPI.GetAPIState(out apiState);
            }

            // If this raises Checked or Unchecked, those handlers re-read the same service state,
            // find it already matches the switch, and open no dialog.
            SenseSwitch.IsChecked = apiState;

            // Consent written by AllowPopupConfirm_Click; without the key the field keeps its
            // value, false on a fresh page, so switching on will show the consent dialog.
            if (IsolatedStorageSettings.ApplicationSettings.Contains("DataCollectionAccepted"))
            {
                _dataCollectionAccepted = (bool)IsolatedStorageSettings.ApplicationSettings["DataCollectionAccepted"];
            }

            UpdateSettings();
            App.CurrentScreen = "MainPage";
        }

        /// <summary>
        /// Returns true only when a new registration was made. If a task with the name already
        /// exists, background access is revoked and requested again but nothing is registered, and
        /// the result is false. A new task uses a recurring TimeTrigger and runs only while the
        /// user is present. Any exception is swallowed and reported as false.
        /// </summary>
        private static async Task<bool> RegisterTimedBackgroundTask(uint freshnessTime, string taskName, string taskEntryPoint)
        {
            bool retVal = false;
            try
            {
                bool found = false;
                foreach (var entry in BackgroundTaskRegistration.AllTasks)
                {
                    if (entry.Value.Name == taskName)
                    {
                        found = true;
                        break;
                    }
                }

                if (found)
                {
                    BackgroundExecutionManager.RemoveAccess();
                }

                // Background access has to be requested before Register on this platform; the
                // returned status is not checked.
                BackgroundAccessStatus accessStatus =
                    await BackgroundExecutionManager.RequestAccessAsync();

                if (!found)
                {
                    var builder = new BackgroundTaskBuilder();
                    // The false argument makes the trigger recurring rather than one-shot.
                    IBackgroundTrigger delayTimerTrigger = new TimeTrigger(freshnessTime, false);
                    BackgroundAccessStatus status = BackgroundExecutionManager.GetAccessStatus();
                    builder.SetTrigger(delayTimerTrigger);
                    builder.TaskEntryPoint = taskEntryPoint;
                    builder.Name = taskName;

                    var condition = new SystemCondition(SystemConditionType.UserPresent);
                    builder.AddCondition(condition);

                    builder.Register();

                    retVal = true;
                }
            }
            catch (Exception) { }
            return retVal;
        }

        /// <summary>
        /// Visits all registrations so duplicates with the same name are all removed; no match does
        /// nothing. Passing false lets an already running instance finish.
        /// </summary>
        private static void UnregisterBackgroundTask(string taskName)
        {
            foreach (var item in BackgroundTaskRegistration.AllTasks)
            {
                if (item.Value.Name == taskName)
                {
                    item.Value.Unregister(false);
                }
            }
        }

        /* Updates Settings containing info and switch state *\
        \* according to current availability of motion data   */
        private void UpdateSettings()
        {
            // Reads the service state itself rather than trusting the switch, so the texts reflect
            // the service even right after the switch was set the other way.
            bool apiState = false;

            if (_senseAPI != null)
            {
                _senseAPI.GetAPIState(out apiState);
            }

            /* Update UI texts according to current switch state */
            if (apiState)
            {
                IntroText.Text = AppResources.NLSenseSDKMotionDataOnInfoText;
                SenseSwitch.Content = AppResources.NLSenseSDKToggleButtonOnText;
            }
            else
            {
                IntroText.Text = AppResources.NLSenseSDKMotionDataOffInfoText;
                SenseSwitch.Content = AppResources.NLSenseSDKToggleButtonOffText;
            }

            // Enabled on every call, so any UpdateSettings re-enables Clear even during the
            // one-minute block set up in ClearPopupConfirm_Click.
            ClearBtn.IsEnabled = true;

            Logging.LogInfo("Motion data switch updated to " + apiState);
        }

        /* Sense switch was changed from Off to On */
        private void SenseSwitch_Checked(object sender, RoutedEventArgs e)
        {
            // Acts only while the service is still off: without stored consent the consent dialog
            // opens, otherwise logging is enabled directly. If the service is already on, as after
            // a programmatic check, only Clear is enabled.
            bool apiState = false;

            if (_senseAPI != null)
            {
                _senseAPI.GetAPIState(out apiState);
            }

            ClearBtn.IsEnabled = true;

            if (!apiState)
            {
                if (!_dataCollectionAccepted)
                {
                    ShowAllowMotionDataPopup();
                }
                else
                {
                    AllowPopupConfirm_Click();
                }
            }
        }

        /* Shows a dialog asking user to enable motion data logging */
        private void ShowAllowMotionDataPopup()
        {
            // The consent text carries {0} where the privacy link goes and {1} where the terms
            // link goes; the pieces around them become separate runs.
            string infoText = AppResources.NLSenseSDKConsentInfoText;
            string[] splitedString = null;

            // String in format: This application collects sensor data as described in the {0} and {1}. Do you agree?
            splitedString = Regex.Split(infoText, @"\{0}");
            string paragraphAText = string.Empty;
            // Example: "A {0} B {1} C" splits into "A " and " B {1} C", giving paragraphAText "A
            // "; if {0} appears more than once the length is not 2 and the lead text stays empty.
            if (splitedString.Length == 2)
            {
                paragraphAText = splitedString[0];
            }

            string paragraphBText = string.Empty;
            string paragraphCText = string.Empty;
            // Continuing the example, " B {1} C" splits into " B " and " C". Without {1} the whole
            // remainder becomes paragraphBText and paragraphCText stays empty, while the terms
            // link is still placed after it.
            string[] splitedStringLinks = Regex.Split(splitedString[1], @"\{1}");
            if (splitedStringLinks.Length == 2)
            {
                // String in format: This application collects sensor data as a part of <Privacy Policy reference > and
                // <Service Terms reference > which supplements them. Do you agree?
                paragraphBText = splitedStringLinks[0];
                paragraphCText = splitedStringLinks[1];

            }
            else
            {
                // String in format: This application collects sensor data as described in the
                // <Privacy Policy reference > and <Service Terms reference > which supplements them. Do you agree?
                paragraphBText = splitedStringLinks[0];
            }
            // Paragraph that wraps the two texts that have a web links in between
            Paragraph paragraphA = new Paragraph();

            // Paragraph for the text before privacy policy reference 
            Run runA = new Run();
            runA.Text = paragraphAText;

            // Paragraph for the text after privacy policy reference
            Run runB = new Run();
            runB.Text = paragraphBText;

            // Paragraph for the text after the service terms      
            Run runC = new Run();
            runC.Text = paragraphCText;

            // Privacy policy link
            Hyperlink hyperlink = new Hyperlink();
            hyperlink.NavigateUri = new Uri(LINK_PRIVACY_POLICY);
            hyperlink.TargetName = "_blank";
            hyperlink.Inlines.Add(AppResources.NLSenseSDKPrivacyPolicyLinkText);

            // Service terms link
            Hyperlink hyperlink2 = new Hyperlink();
            hyperlink2.NavigateUri = new Uri(LINK_SERVICE_TERMS);
            hyperlink2.TargetName = "_blank";
            hyperlink2.Inlines.Add(AppResources.NLSenseSDKServiceTermsLinkText);

            // Paragraph
            paragraphA.Inlines.Add(runA);
            paragraphA.Inlines.Add(hyperlink);
            paragraphA.Inlines.Add(runB);
            paragraphA.Inlines.Add(hyperlink2);
            paragraphA.Inlines.Add(runC);
            paragraphA.Inlines.Add(new LineBreak());
            paragraphA.Inlines.Add(new LineBreak());

            // RichTextBox that contains the complete text (for example for scrolling and text wrap)
            var popupText = new RichTextBox();
            popupText.FontSize = 20;
            popupText.FontFamily = new FontFamily("Seqoe UI");
            popupText.FontWeight = FontWeights.Normal;
            popupText.Margin = new Thickness(0, 52, 0, 0);
            popupText.Blocks.Add(paragraphA);

            // More information about motion data logging on the next line
            Hyperlink hyperlink3 = new Hyperlink();

            hyperlink3.NavigateUri = new Uri(LINK_MOTION_DATA);
            hyperlink3.TargetName = "_blank";
            hyperlink3.Inlines.Add(AppResources.NLSenseSDKMoreInformationLinkText);

            Paragraph paragraphD = new Paragraph();

            paragraphD.Inlines.Add(hyperlink3);

            popupText.Blocks.Add(paragraphD);

            // Header text for popup
            var popupHeader = new StackPanel();
            popupHeader.Orientation = System.Windows.Controls.Orientation.Vertical;
            var popupHeaderText = new RichTextBox();
            popupHeaderText.FontSize = 22.667;
            popupHeaderText.FontFamily = new FontFamily("Seqoe UI");
            popupHeaderText.FontWeight = FontWeights.Normal;

            popupHeaderText.Margin = new Thickness(0, 23, 0, 0);
            Paragraph paragraphH = new Paragraph();
            paragraphH.Inlines.Add(AppResources.NLSenseSDKConsentEnablingMotionDataInfoText);
            popupHeaderText.Blocks.Add(paragraphH);
            popupHeader.Children.Add(popupHeaderText);
            popupHeader.Children.Add(popupText);

            // Caps the dialog content height at 550 so a taller header and text scroll inside the
            // message box.
            ScrollViewer popupContent = new ScrollViewer
            {
                Content = popupHeader,
                MaxHeight = 550
            };
            CustomMessageBox messageBox = new CustomMessageBox
            {
                Caption = AppResources.NLSenseSDKConsentTitleText,
                Content = popupContent,
                LeftButtonContent = AppResources.NLSenseSDKAcceptButtonText,
                RightButtonContent = AppResources.NLSenseSDKDeclineButtonText,
            };

            // Set RTL support and font style
            messageBox.FlowDirection = (FlowDirection)Enum.Parse(typeof(FlowDirection), AppResources.ResourceFlowDirection);
            // Flow direction and language both come from resource strings, so the dialog follows
            // the resource culture, including right-to-left layouts.
            messageBox.Language = System.Windows.Markup.XmlLanguage.GetLanguage(AppResources.ResourceLanguage);

            TiltEffect.SetIsTiltEnabled(hyperlink, true);
            TiltEffect.SetIsTiltEnabled(hyperlink2, true);

            // A dismissal with no button result is cancelled unless Back was pressed, so only the
            // two buttons or the Back key can close this dialog.
            messageBox.Dismissing += (s2, e2) =>
            {
                if (e2.Result == CustomMessageBoxResult.None && !_backKeyPressed)
                {
                    e2.Cancel = true;
                }
            };

            // Decline and Back both end in AllowPopupCancel_Click, which leaves logging off and
            // turns the switch back off.
            messageBox.Dismissed += (s1, e1) =>
            {
                switch (e1.Result)
                {
                    case CustomMessageBoxResult.LeftButton:
                        AllowPopupConfirm_Click();
                        break;
                    case CustomMessageBoxResult.RightButton:
                        AllowPopupCancel_Click();
                        break;
                    case CustomMessageBoxResult.None:
                        AllowPopupCancel_Click();
                        break;
                    default:
                        break;
                }
            };

            messageBox.Show();
        }

        /* To avoid weird accidents, data collection will not be turned off unless      *\
        \* back key was also pressed. This is in place to avoid cases when touching the *\
        \* screen would be interpreted as a "No" -option when accidentally touching the *\
        \* screen by the ear during call. If background key was not pressed the dialog  *\
        \* will simply stay open with no effect on user's selection.                    */
        protected override void OnBackKeyPress(CancelEventArgs e)
        {
            // Set before the base call, which dismisses an open CustomMessageBox, and stays set
            // until the page is left. Any dialog dismissed by Back during this visit may close.
            _backKeyPressed = true;
            base.OnBackKeyPress(e);
        }
        /* Shows a dialog asking user's confirmation for turning off motion data logging */
        private void ShowMotionDataOffPopup()
        {
            // Confirms turning logging off; OK disables it, while Cancel and Back both put the
            // switch back on.
            CustomMessageBox messageBox = new CustomMessageBox
            {
                Caption = AppResources.NLSenseSDKTurnOffDialogTitleText,
                Message = AppResources.NLSenseSDKTurnOffDialogInfoText,
                LeftButtonContent = AppResources.NLSenseSDKOkButtonText,
                RightButtonContent = AppResources.NLSenseSDKCancelButtonText
            };

            // Set RTL support and font
            messageBox.FlowDirection = (FlowDirection)Enum.Parse(typeof(FlowDirection), AppResources.ResourceFlowDirection);
            messageBox.Language = System.Windows.Markup.XmlLanguage.GetLanguage(AppResources.ResourceLanguage);
            messageBox.FontSize = 18;
            messageBox.FontFamily = new FontFamily("Seqoe UI");
            messageBox.FontWeight = FontWeights.Normal;

            // Same rule as the consent dialog: non-button dismissals are blocked unless Back was
            // pressed.
            messageBox.Dismissing += (s2, e2) =>
            {
                if (e2.Result == CustomMessageBoxResult.None && !_backKeyPressed)
                {
                    e2.Cancel = true;
                }
            };

            messageBox.Dismissed += (s1, e1) =>
            {
                switch (e1.Result)
                {
                    case CustomMessageBoxResult.LeftButton:
                        TurnOffPopupConfirm_Click();
                        break;
                    case CustomMessageBoxResult.RightButton:
                        TurnOffPopupCancel_Click();
                        break;
                    case CustomMessageBoxResult.None:
                        TurnOffPopupCancel_Click();
                        break;
                    default:
                        break;
                }
            };

            messageBox.Show();
        }

        /* Shows a dialog asking user's confirmation for clearing motion data logging */
        public void ShowClearMotionDataPopup()
        {
            // Confirms deleting logged data; only OK deletes, and Cancel and Back leave the data
            // and button state alone.
            CustomMessageBox messageBox = new CustomMessageBox
            {
                Caption = AppResources.NLSenseSDKClearMotionDataDialogTitleText,
                Message = AppResources.NLSenseSDKClearMotionDataDialogText,
                LeftButtonContent = AppResources.NLSenseSDKOkButtonText,
                RightButtonContent = AppResources.NLSenseSDKCancelButtonText
            };

            // Set RTL support and font
            messageBox.FlowDirection = (FlowDirection)Enum.Parse(typeof(FlowDirection), AppResources.ResourceFlowDirection);
            messageBox.Language = System.Windows.Markup.XmlLanguage.GetLanguage(AppResources.ResourceLanguage);
            messageBox.FontSize = 18;
            messageBox.FontFamily = new FontFamily("Seqoe UI");
            messageBox.FontWeight = FontWeights.Normal;

            messageBox.Dismissing += (s2, e2) =>
            {
                if (e2.Result == CustomMessageBoxResult.None && !_backKeyPressed)
                {
                    e2.Cancel = true;
                }
            };

            messageBox.Dismissed += (s1, e1) =>
            {
                switch (e1.Result)
                {
                    case CustomMessageBoxResult.LeftButton:
                        ClearPopupConfirm_Click();
                        break;
                    case CustomMessageBoxResult.RightButton:
                        ClearPopupCancel_Click();
                        break;
                    // Back does nothing here, so a timer started in ClearButton_Click still
                    // re-enables Clear on its tick.
                    case CustomMessageBoxResult.None:
                        break;
                    default:
                        break;
                }
            };

            messageBox.Show();
        }

        /* Sense switch was changed from On to Off */
        private void SenseSwitch_Unchecked(object sender, RoutedEventArgs e)
        {
            // Asks for confirmation only while the service is still logging; when the switch is
            // turned off to match an already disabled service, nothing happens.
            bool apiState = false;

            if (_senseAPI != null)
            {
                _senseAPI.GetAPIState(out apiState);
            }

            if (apiState)
            {
                ShowMotionDataOffPopup();
            }
        }

        /* User accepted Motion data logging */
        private void AllowPopupConfirm_Click()
        {
            bool commandSuccess = false;

            if (_senseAPI != null)
            {
                // SetAPIState returns 0 on success; consent is stored and the switch turned on
                // only after logging was actually enabled.
                commandSuccess = (_senseAPI.SetAPIState(true) == 0);
            }

            if (commandSuccess)
            {
                var appSettings = IsolatedStorageSettings.ApplicationSettings;

                /* Store user consent to IsolatedStorage */
                if (!appSettings.Contains("DataCollectionAccepted"))
                {
                    // Add for a first-time key, indexer afterwards; both leave the value true.
                    appSettings.Add("DataCollectionAccepted", true);
                }
                else
                {
                    appSettings["DataCollectionAccepted"] = true;
                }
                try
                {
                    appSettings.Save();
                }
                catch (Exception ex)
                {
                    // A failed save is only logged; the field below is still set, so this page
                    // instance will not ask for consent again.
                    Logging.LogError("Unable to save DataCollectionAccepted setting, ex: " + ex.ToString());
                    App.AnalyticsUserLog("Unable to save DataCollectionAccepted setting, ex: " + ex.ToString());
                }

                _dataCollectionAccepted = true;

                /* Turn On Sense switch */
                SenseSwitch.IsChecked = true;
                // Setting the switch on here raises no second prompt because the Checked handler
                // now finds logging enabled.
                Logging.LogInfo("Motion data enabled");
                App.AnalyticsUserLog("Motion data enabled");
            }
            else
            {
                // On failure the switch is left as is; UpdateSettings below still shows the off
                // texts read from the service.
                Logging.LogError("Enable motion data failed");
                App.AnalyticsUserLog("Enabled motion data failed");
            }

            /* Update the status text in the UI */
            UpdateSettings();
        }

        /* User cancelled motion data logging */
        private void AllowPopupCancel_Click()
        {
            /* Turn Off Sense switch */
            SenseSwitch.IsChecked = false;

            /* Update the status text in the UI */
            UpdateSettings();

            Logging.LogInfo("Motion data collection declined");
            App.AnalyticsUserLog("Motion data collection declined");
        }

        /* User confirmed turning off motion data logging */
        private void TurnOffPopupConfirm_Click()
        {
            bool commandSuccess = false;

            if (_senseAPI != null)
            {
                // SetAPIState(false) returns 0 on success; the switch is turned off whatever the
                // result, and UpdateSettings then shows texts from the actual service state.
                commandSuccess = (_senseAPI.SetAPIState(false) == 0);
            }

            if (commandSuccess)
            {
                Logging.LogInfo("Motion data disabled");
                App.AnalyticsUserLog("Motion data disabled");
            }
            else
            {
                Logging.LogError("Disable motion data failed");
                App.AnalyticsUserLog("Disable motion data failed");
            }

            /* turn Off Sense switch */
            SenseSwitch.IsChecked = false;

            /* Update the status text in the UI */
            UpdateSettings();
        }

        /* Calls sense API for deleting motion data  */
        private void DeleteMotionData()
        {
            // ClearMotionData returns 0 on success; the outcome is only logged and not reported to
            // the caller.
            bool commandSuccess = false;

            if (_senseAPI != null)
            {
                commandSuccess = _senseAPI.ClearMotionData() == 0;
            }

            if (commandSuccess)
            {
                Logging.LogInfo("Motion data deleted");
                App.AnalyticsUserLog("Motion data cleared");
            }
            else
            {
                Logging.LogError("Motion data delete failed");
                App.AnalyticsUserLog("Motion data delete failed");
            }
        }

        /* User cancelled turning off motion data logging */
        private void TurnOffPopupCancel_Click()
        {
            /* turn On Sense switch */
            SenseSwitch.IsChecked = true;

            /* Update the status text in the UI */
            UpdateSettings();

            Logging.LogInfo("Motion data clearing cancelled");
        }

        /// <summary>
        /// UI elements looked up by name in InitializeComponent; they stay null until it runs.
        /// </summary>
        internal Grid LayoutRoot;
        internal ZoomBox ZoomFactorHeader;
        internal StackPanel TitlePanel;
        internal Grid ContentPanel;
        internal ZoomBox ZoomFactorBody;
        internal TextBlock IntroText;
        internal ToggleSwitch SenseSwitch;
        internal StackPanel ClearPanel;
        internal Button ClearBtn;

        /// <summary>
        /// Set on the first InitializeComponent call so the XAML is loaded only once per instance.
        /// </summary>
        private bool _contentLoaded;

        private async Task<MarketplaceUpdateStatus> HandleServiceMarketplaceUpdate()
        {
            // A throw from ProcessServiceUpdates is swallowed and leaves IsUpdated as the new
            // status object was constructed, so no restart prompt follows.
            MarketplaceUpdateStatus retVal = new MarketplaceUpdateStatus();
            try
            {
                retVal.IsUpdated = ServiceUpdater.ProcessServiceUpdates(null);
            }
            catch (Exception) { }

            if (retVal.IsUpdated)
            {
                // IsRestartRequired becomes true only when the user chose to restart; the other
                // answer terminates the app inside ShowRebootPrompt.
                retVal.IsRestartRequired = await ShowRebootPrompt();
            }
            return retVal;
        }

        protected override void OnNavigatedFrom(NavigationEventArgs e)
        {
            base.OnNavigatedFrom(e);
            // Cleared on leaving the page, so a Back press during an earlier visit cannot let the
            // next visit's dialogs close from an outside tap.
            _backKeyPressed = false;
        }

        private void ClearButton_Click(object sender, RoutedEventArgs e)
        {
            // While logging is on, the 60-second timer starts before the dialog opens.
            // GetValueOrDefault treats an indeterminate switch as off.
            if (SenseSwitch.IsChecked.GetValueOrDefault() && (_dispatcherTimer != null))
            {
                _dispatcherTimer.Interval = TimeSpan.FromSeconds(60);
                _dispatcherTimer.Start();
            }

            ShowClearMotionDataPopup();
        }

        /// <summary>
        /// Stops the timer, so each start gives a single tick that re-enables Clear.
        /// </summary>
        void dispatcherTimer_Tick(object sender, EventArgs e)
        {
            /* blocking period is over, allow clearing again */
            _dispatcherTimer.Stop();

            ClearBtn.IsEnabled = true;
        }

        private void ClearPopupConfirm_Click()
        {
            // Clear stays disabled after deleting. With logging on the timer brings it back after
            // up to a minute. With logging off nothing re-enables it until UpdateSettings or the
            // Checked handler runs.
            ClearBtn.IsEnabled = false;

            DeleteMotionData();

            if (SenseSwitch.IsChecked.GetValueOrDefault())
            {
                /* restart timer */
                _dispatcherTimer.Start();
            }
            else
            {
                IsolatedStorageSettings appSettings = IsolatedStorageSettings.ApplicationSettings;
                // The indexer adds the key when absent and overwrites it otherwise; false records
                // that no cached data remains after clearing while logging is off.
                appSettings["CacheDataAvailable"] = false;

                try
                {
                    appSettings.Save();
                }
                catch (Exception ex)
                {
                    Logging.LogError("Unable to save CacheDataAvailable setting, ex: " + ex.ToString());
                    App.AnalyticsUserLog("Unable to save CacheDataAvailable setting, ex: " + ex.ToString());
                }
            }
        }

        private void ClearPopupCancel_Click()
        {

        }

        private async void ShowServiceUpdateFailedDialog()
        {
            do
            {
                _showingDialog = true;
                await MessageBoxExtensions.ShowMessageBoxAsync(AppResources.NwwpDisplaytouchsettingsServiceInstallFailedTitle,
                    AppResources.NLSensorCoreSDKWentWrongInfoText, new string[] { AppResources.NwwpDisplaytouchsettingsCloseButton },
                    MessageBoxIcon.Error);
            }
            while (!_showingDialog);
        }

        private async void ShowRebootManuallyPrompt()
        {
            do
            {
                _showingDialog = true;
                await MessageBoxExtensions.ShowMessageBoxAsync(AppResources.NwwpDisplaytouchsettingsRestartTitle,
                    AppResources.NLSensorCoreSDKRestartInfoText, new string[] { AppResources.NwwpDisplaytouchsettingRestartButton, AppResources.NwwpDisplaytouchsettingLaterButton },
                    MessageBoxIcon.Alert);
            }
            while (!_showingDialog);
        }

        /// <summary>
        /// Shows a Restart/Later box. Index 0 is the Restart button: it reboots through the device
        /// toolkit client, navigates to RebootPage and returns true. Any other answer, including
        /// null, terminates the app. Exceptions are swallowed and give false, and the client is
        /// disposed on both paths.
        /// </summary>
        private async Task<bool> ShowRebootPrompt()
        {
            bool rebootStarted = false;
            try
            {
                using (DeviceToolkitClient client = new DeviceToolkitClient())
                {
                    int? response = null;
                    do
                    {
                        _showingDialog = true;
                        response = await MessageBoxExtensions.ShowMessageBoxAsync(AppResources.NwwpDisplaytouchsettingsRestartTitle, AppResources.NLSensorCoreSDKRestartInfoText,
                            new string[] { AppResources.NwwpDisplaytouchsettingRestartButton, AppResources.NwwpDisplaytouchsettingLaterButton },
                            MessageBoxIcon.Alert);
                    }
                    while (!_showingDialog);
                    if ((response != null) && (response.Value == 0))
                    {
                        client.SystemReboot();
                        rebootStarted = true;

                        NavigationService.Navigate(new Uri("/RebootPage.xaml", UriKind.Relative));
                    }
                    else
                    {
                        Application.Current.Terminate();
                    }
                }
            }
            catch (Exception) { }
            return rebootStarted;
        }

        /// <summary>
        /// Opens the system location settings page through its ms-settings URI; the launch result
        /// is ignored.
        /// </summary>
        private async void OnLocationStatusTapped(object sender, System.Windows.Input.GestureEventArgs e)
        {
            await Windows.System.Launcher.LaunchUriAsync(new Uri("ms-settings-location:"));
        }

        /// <summary>
        /// Loads the page XAML once and fills the element fields by name; later calls return
        /// immediately.
        /// </summary>
        [DebuggerNonUserCode]
        public void InitializeComponent()
        {
            if (_contentLoaded)
            {
                return;
            }

            _contentLoaded = true;

            System.Windows.Application.LoadComponent(this, new System.Uri("/SenseSettings;component/MainPage.xaml", System.UriKind.Relative));
            this.LayoutRoot = ((System.Windows.Controls.Grid)(this.FindName("LayoutRoot")));
            this.ZoomFactorHeader = ((ScreenSizeSupport.ZoomBox)(this.FindName("ZoomFactorHeader")));
            this.TitlePanel = ((System.Windows.Controls.StackPanel)(this.FindName("TitlePanel")));
            this.ContentPanel = ((System.Windows.Controls.Grid)(this.FindName("ContentPanel")));
            this.ZoomFactorBody = ((ScreenSizeSupport.ZoomBox)(this.FindName("ZoomFactorBody")));
            this.IntroText = ((System.Windows.Controls.TextBlock)(this.FindName("IntroText")));
            this.SenseSwitch = ((Microsoft.Phone.Controls.ToggleSwitch)(this.FindName("SenseSwitch")));
            this.ClearPanel = ((System.Windows.Controls.StackPanel)(this.FindName("ClearPanel")));
            this.ClearBtn = ((System.Windows.Controls.Button)(this.FindName("ClearBtn")));
        }
    }
}
