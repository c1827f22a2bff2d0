using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Navigation;
using System.Xml;
using System.Xml.Linq;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Info;
using Microsoft.Phone.Shell;
using Lumia.Sense;
using Nokia.Analytics;
using SenseInternalPRT;
using SenseSettings.Resources;

namespace SenseSettings
{
    public partial class App : Application
    {
        public static SenseApi SenseApi = new SenseApi();
        public static ActivityMonitor AppActivityMonitor = null;

        public static PhoneApplicationFrame RootFrame { get; private set; }
        public static AnalyticsHandleAsyncProxy AnalyticsProxy { get; private set; }

        public static string CurrentScreen { get; set; }

        private static Task _getAppsTask = null;
        private static IList<Windows.ApplicationModel.Package> SenseApps { get; set; }
        public static IList<Windows.ApplicationModel.Package> GetSenseApps(bool forceRefresh)
        {
            // Waits for any earlier build to finish before the list is read or replaced. This
            // blocks the calling thread. A failed build was already reported to its own caller.
            if (_getAppsTask != null && !_getAppsTask.IsFaulted)
                _getAppsTask.Wait();

            // The package scan runs only on the first call or when a refresh is asked for. Other
            // calls get the cached list.
            if (forceRefresh || SenseApps == null)
            {
                _getAppsTask = Task.Run(() =>
                {
                    // The list is replaced before anything is checked. After the first call
                    // SenseApps is never null, and it is empty when the service is unavailable or
                    // its list is rejected.
                    SenseApps = new List<Windows.ApplicationModel.Package>();

                    if (SenseApi.SenseInterface != null)
                    {
                        string senseApps = SenseApi.SenseInterface.GetSenseApps();
                        // The list from the service is taken to be whole entries of 37 characters:
                        // a 36-character id plus a ';' separator. For example, two apps give 74
                        // characters. Any other length leaves SenseApps empty.
                        if (!string.IsNullOrEmpty(senseApps) && (senseApps.Length % 37) == 0)
                        {
                            IEnumerable<Windows.ApplicationModel.Package> packages = Windows.Phone.Management.Deployment.InstallationManager.FindPackages();
                            Dictionary<string, Windows.ApplicationModel.Package> packageDict = new Dictionary<string, Windows.ApplicationModel.Package>();
                            foreach (Windows.ApplicationModel.Package package in packages)
                            {
                                // The key is the 36 characters after the first character of
                                // ProductId, uppercased. This matches the width of an entry in the
                                // service list, and uppercasing both sides makes the match ignore
                                // case.
                                string id = package.Id.ProductId.ToUpper().Substring(1, 36);
                                if (!string.IsNullOrEmpty(id))
                                    packageDict.Add(id, package);
                            }

                            string[] ids = senseApps.Split(';');
                            foreach (string i in ids)
                            {
                                string id = i.ToUpper();
                                // Splitting on ';' gives an empty last item when the list ends
                                // with ';'. Ids with no installed package are skipped as well, so
                                // only installed apps are returned.
                                if (!string.IsNullOrEmpty(id) && packageDict.ContainsKey(id))
                                    SenseApps.Add(packageDict[id]);
                            }
                        }
                    }
                });

                // Blocks until the list is built, so the caller always gets the finished result.
                _getAppsTask.Wait();
            }

            return SenseApps;
        }

        public static void AnalyticsUserLog(string eventId)
        {
            // Handle is set only once the asynchronous construction has completed. Events logged
            // before then are dropped.
            if (AnalyticsProxy.Handle != null)
            {
                AnalyticsProxy.Handle.Logging.LogUserActivity(CurrentScreen, eventId);
            }
        }
        public static void AnalyticsDomainLog(string eventId)
        {
            AnalyticsDomainLog(eventId, null);
        }
        public static void AnalyticsDomainLog(string eventId, AnalyticsCustomParameters customParameters)
        {
            if (AnalyticsProxy.Handle != null)
            {
                if (customParameters != null)
                    AnalyticsProxy.Handle.Logging.LogDomainActivity(CurrentScreen, eventId, customParameters);
                else
                    AnalyticsProxy.Handle.Logging.LogDomainActivity(CurrentScreen, eventId);
            }
        }

        private const string APP_NAME = "Sense Settings";
        private const string APP_KEY = "YOUR_ANALYTICS_APP_KEY";
        public string GetAppVersion()
        {
            string appVersion = "2.0";
            // Reads the Version attribute of the App element in the package manifest. "2.0" is
            // kept only when no App element is found.
            XDocument appManifest = XDocument.Load("WMAppManifest.xml");
            if (appManifest != null)
            {
                XmlReader xmlReader = appManifest.CreateReader(ReaderOptions.None);
                xmlReader.ReadToDescendant("App");
                if (xmlReader.IsStartElement())
                {
                    appVersion = xmlReader.GetAttribute("Version");
                }
            }
            return appVersion;
        }

        public static Version GetServiceVersionFromService()
        {
            if (SenseApi != null && SenseApi.SenseInterface != null)
            {
                SenseInternalPRT.APIVersion v;
                SenseApi.SenseInterface.GetAPIVersion(out v);
                if (!string.IsNullOrWhiteSpace(v.ServiceVersion))
                {
                    string[] ver = Regex.Split(v.ServiceVersion, "\\.|\\,");
                    if (ver.Length == 4)
                        return new Version(ver[0] + "." + ver[1] + "." + ver[2] + "." + ver[3]);
                }
            }
            return new Version(1, 0, 0, 0);
        }

        public App()
        {
            // Global handler for uncaught exceptions. 
            UnhandledException += Application_UnhandledException;

            // Standard Silverlight initialization
            InitializeComponent();

            // Phone-specific initialization
            InitializePhoneApplication();

            // Language display initialization
            InitializeLanguage();

            // Show graphics profiling information while debugging.
            if (Debugger.IsAttached)
            {
                // Display the current frame rate counters.
                Current.Host.Settings.EnableFrameRateCounter = true;

                // Prevent the screen from turning off while under the debugger by disabling
                // the application's idle detection.
                // Caution:- Use this under debug mode only. Application that disables user idle detection will continue to run
                // and consume battery power when the user is not using the phone.
                PhoneApplicationService.Current.UserIdleDetectionMode = IdleDetectionMode.Disabled;
            }
        }

        private void Application_Launching(object sender, LaunchingEventArgs e)
        {
            CurrentScreen = "AppScreen";
            AnalyticsProxy = new AnalyticsHandleAsyncProxy();
            // Consent is set before Start, inside the callback, because Handle does not exist
            // until construction completes.
            AnalyticsProxy.HandleConstructionNotification += (args) =>
            {
                AnalyticsProxy.Handle.PrivacyInfo.ApplicationSpecificConsent = AnalyticsConsentStatus.Okay;
                AnalyticsProxy.Start(CurrentScreen, null);
            };
            AnalyticsHandle.BeginGetInstanceAsync(APP_KEY, APP_NAME, GetAppVersion(), AnalyticsProxy);
        }

        private void Application_Activated(object sender, ActivatedEventArgs e)
        {
            CurrentScreen = "AppScreen";
            // A preserved instance still holds its proxy and handle. Only a restart after the
            // process was ended builds a new one, and it uses Activate instead of Start.
            if (!e.IsApplicationInstancePreserved)
            {
                AnalyticsProxy = new AnalyticsHandleAsyncProxy();
                AnalyticsProxy.HandleConstructionNotification += (args) =>
                {
                    AnalyticsProxy.Handle.PrivacyInfo.ApplicationSpecificConsent = AnalyticsConsentStatus.Okay;
                    AnalyticsHandle.Activate(CurrentScreen);
                };
                AnalyticsHandle.BeginGetInstanceAsync(APP_KEY, APP_NAME, GetAppVersion(), AnalyticsProxy);
            }
        }

        private void Application_Deactivated(object sender, DeactivatedEventArgs e)
        {
            if (AppActivityMonitor != null)
            {
                AppActivityMonitor.DeactivateAsync();
            }

            // Deactivation is always reported under "AppScreen", whatever page was showing.
            CurrentScreen = "AppScreen";
            AnalyticsHandle.Deactivate(CurrentScreen);
        }

        private void Application_Closing(object sender, ClosingEventArgs e)
        {
            if (AppActivityMonitor != null)
            {
                AppActivityMonitor.DeactivateAsync();
            }

            CurrentScreen = "AppScreen";
            AnalyticsProxy.Stop(CurrentScreen);
        }

        private void RootFrame_NavigationFailed(object sender, NavigationFailedEventArgs e)
        {
            if (Debugger.IsAttached)
            {
                // A navigation has failed; break into the debugger
                Debugger.Break();
            }
        }

        private void Application_UnhandledException(object sender, ApplicationUnhandledExceptionEventArgs e)
        {
            if (Debugger.IsAttached)
            {
                // An unhandled exception has occurred; break into the debugger
                Debugger.Break();
            }
        }

        #region Phone application initialization

        private bool _phoneApplicationInitialized = false;

        private void InitializePhoneApplication()
        {
            if (_phoneApplicationInitialized)
                return;

            // TransitionFrame comes from the toolkit and gives pages their transitions. Each part
            // is set up only once.
            RootFrame = new TransitionFrame();
            RootFrame.Navigated += this.CompleteInitializePhoneApplication;
            RootFrame.NavigationFailed += RootFrame_NavigationFailed;
            RootFrame.Navigated += this.CheckForResetNavigation;
            RootFrame.UriMapper = new SenseUriMapper();
            _phoneApplicationInitialized = true;
        }

        private void CompleteInitializePhoneApplication(object sender, NavigationEventArgs e)
        {
            // RootVisual is set on the first navigation, so the splash screen stays until the
            // first page is ready.
            if (RootVisual != RootFrame)
                RootVisual = RootFrame;

            // Unsubscribes so this runs only once.
            RootFrame.Navigated -= CompleteInitializePhoneApplication;
        }

        private void CheckForResetNavigation(object sender, NavigationEventArgs e)
        {
            // After a reset navigation, the next navigation clears the back stack so Back does not
            // return to pages from before the reset.
            if (e.NavigationMode == NavigationMode.Reset)
                RootFrame.Navigated += ClearBackStackAfterReset;
        }

        private void ClearBackStackAfterReset(object sender, NavigationEventArgs e)
        {
            // Unregister the event so it doesn't get called again
            RootFrame.Navigated -= ClearBackStackAfterReset;

            // Only clear the stack for 'new' (forward) and 'refresh' navigations
            if (e.NavigationMode != NavigationMode.New && e.NavigationMode != NavigationMode.Refresh)
                return;

            // For UI consistency, clear the entire page stack
            while (RootFrame.RemoveBackEntry() != null)
            {
                // RemoveBackEntry returns null once the stack is empty, which ends the loop.
                ; // do nothing
            }
        }
        #endregion

        // Initialize the app's font and flow direction as defined in its localized resource strings.
        //
        // To ensure that the font of your application is aligned with its supported languages and that the
        // FlowDirection for each of those languages follows its traditional direction, 
        // ResourceLanguage and ResourceFlowDirection should be initialized in each resx file to match
        // these values with that file's culture. For example:
        //
        // AppResources.es-ES.resx:
        //    ResourceLanguage's value should be "es-ES"
        //    ResourceFlowDirection's value should be "LeftToRight"
        //
        // AppResources.ar-SA.resx:
        //     ResourceLanguage's value should be "ar-SA"
        //     ResourceFlowDirection's value should be "RightToLeft"
        //
        // For more info on localizing Windows Phone apps see http://go.microsoft.com/fwlink/?LinkId=262072.
        //
        private void InitializeLanguage()
        {
            try
            {
                // Set the font to match the display language defined by the
                // ResourceLanguage resource string for each supported language.
                //
                // Fall back to the font of the neutral language if the Display
                // language of the phone is not supported.
                //
                // If a compiler error is hit then ResourceLanguage is missing from
                // the resource file.
                RootFrame.Language = XmlLanguage.GetLanguage(AppResources.ResourceLanguage);

                // Set the FlowDirection of all elements under the root frame based
                // on the ResourceFlowDirection resource string for each
                // supported language.
                //
                // If a compiler error is hit then ResourceFlowDirection is missing from
                // the resource file.
                FlowDirection flow = (FlowDirection)Enum.Parse(typeof(FlowDirection), AppResources.ResourceFlowDirection);
                // Applies to every element under the root frame.
                RootFrame.FlowDirection = flow;
            }
            catch
            {
                // If an exception is caught here it is most likely due to either
                // ResourceLangauge not being correctly set to a supported language
                // code or ResourceFlowDirection is set to a value other than LeftToRight
                // or RightToLeft.

                if (Debugger.IsAttached)
                {
                    Debugger.Break();
                }

                // Rethrown so the app fails at startup instead of running with the wrong language
                // or flow direction.
                throw;
            }
        }
    }
}
