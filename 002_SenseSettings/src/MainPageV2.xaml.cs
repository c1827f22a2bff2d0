/*
 * Drives a phone settings page that shows and changes what a sensing service collects: the
 * location group behind the places-visited switch, the active-tracks level, and a one-day activity
 * summary drawn as animated bars. The constructor reads the current group and active-tracks state
 * from App.SenseApi.SenseInterface. OnNavigatedTo then handles service updates and reboot prompts,
 * activates the activity monitor, and refreshes the UI through UpdateSettings. Switch toggles open
 * consent or turn-off dialogs whose buttons call confirm and cancel handlers, and each handler
 * writes the group state and ends by re-reading it through UpdateSettings. Activity history is
 * summed on a BackgroundWorker into an ActivityHandler whose methods are queued to the UI thread,
 * while background tasks are registered by name and skipped when one with that name already
 * exists.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Device.Location;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Navigation;
using System.Windows.Shapes;
using System.Windows.Threading;
using Lumia.Sense;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using MarketplaceUpdate;
using Microsoft.Xna.Framework.GamerServices;
using Nokia.DeviceToolkit.WinPRT;
using ScreenSizeSupport;
using SenseInternalPRT;
using SenseSettings.Resources;
using Windows.ApplicationModel;
using Windows.ApplicationModel.Background;
using Windows.Foundation.Diagnostics;
using Windows.Storage;
using Windows.System;

namespace SenseSettings
{
    public partial class MainPageV2 : PhoneApplicationPage
    {
        // Constructor
        public MainPageV2()
        {
            // InitializeComponent must run first so that the named controls used below exist.
            InitializeComponent();

            // Any failure in this block, including a missing service interface, hides the
            // places-visited switch and is logged; the Loaded handler below is still attached
            // afterwards.
            try
            {
                if (App.SenseApi.SenseInterface == null)
                {
                    throw(new Exception("Failed to initialize Sense RPC interface"));
                }

                UpdateZoomFactor();

                // rc starts non-zero so that a call which never runs reads as a failure.
                UInt32 rc = 1;

                // Active tracks

                rc = App.SenseApi.SenseInterface.GetActiveTracksState(out _enableActiveTracks);
                // The picker is made visible only when the service reported the state with rc 0;
                // index 1 is the enabled entry and 0 the basic one. On failure _enableActiveTracks
                // keeps its default false.
                if (rc == 0)
                {
                    ActiveTracksPicker.SelectedIndex = _enableActiveTracks ? 1 : 0;
                    ActiveTracksPanel.Visibility = Visibility.Visible;
                }

                // Location

                SensorGroupAccess placesVisited = SensorGroupAccess.ACCESS_NONE;

                App.SenseApi.SenseInterface.GetGroupState((byte)InternalSettingsGroups.LOCATION, out placesVisited);
                // Only ACCESS_ALL counts as on, so any partial access shows the switch off.
                bool dataCollectionEnabledUi = (placesVisited == SensorGroupAccess.ACCESS_ALL);

                PlacesVisitedSwitch.IsChecked = dataCollectionEnabledUi;

                ParseLocationDisabledLinkText();

                App.SenseApi.SenseInterface.GetGroupState((byte)InternalSettingsGroups.LOCATION, out placesVisited);
                // True is passed for the location-enabled flag because the system location setting
                // has not been read yet; UpdateSettings repeats this with the real value once the
                // page is navigated to.
                UpdateActiveTracksDetails(_enableActiveTracks, PlacesVisitedSwitch.IsChecked.Value, true);

                // Non-location

                SensorGroupAccess vitalSigns = SensorGroupAccess.ACCESS_NONE;

                rc = App.SenseApi.SenseInterface.GetGroupState((byte)InternalSettingsGroups.NONLOCATION, out vitalSigns);
                // The non-location group is raised to full access whenever it is found at anything
                // less, with no prompt to the user.
                if (vitalSigns != SensorGroupAccess.ACCESS_ALL)
                {
                    App.SenseApi.SenseInterface.SetGroupState((byte)InternalSettingsGroups.NONLOCATION, SensorGroupAccess.ACCESS_ALL);
                }
            }
            catch (Exception ee)
            {
                PlacesVisitedSwitch.Visibility = Visibility.Collapsed;
                Logging.LogError(ee.Message);
            }

            Loaded += MainPage_Loaded;
        }

        /// <summary>
        /// Builds the location-off hint as text, link, text by splitting the resource around its
        /// {0} marker. For "Turn on {0} first", Run1 gets "Turn on ", the link shows the link
        /// resource, and Run2 gets " first"; a string without the marker puts all of its text
        /// before the link and leaves Run2 empty. Click is attached here, and the constructor is
        /// the only caller in the shown code.
        /// </summary>
        private void ParseLocationDisabledLinkText()
        {
            var text = AppResources.NLMotionDataTurnOnLocation;

            var textBefore = String.Empty;
            var textAfter  = String.Empty;

            // The pattern escapes the opening brace so it matches the literal "{0}" marker rather
            // than being read as a regex quantifier.
            string[] match = Regex.Split(text, @"\{0}");

            if (match.Length > 0)
            {
                textBefore = match[0];
            }

            if (match.Length > 1)
            {
                textAfter = match[1];
            }

            LocationLinkLaunchRun1.Text = textBefore;

            // Inlines are cleared first so that the link holds only the resource text.
            LocationLinkLaunchLink.Inlines.Clear();
            LocationLinkLaunchLink.Inlines.Add(AppResources.NLMotionDataLocationLinkText);
            LocationLinkLaunchLink.Click += LocationLink_Tapped;

            LocationLinkLaunchRun2.Text = textAfter;
        }

        /// <summary>
        /// Applies the display's unnormalized scale factor to the header and body zoom containers,
        /// but only when it is above 1; at a scale of 1 or below they keep whatever factor they
        /// already had.
        /// </summary>
        private void UpdateZoomFactor()
        {
            var zoomFactor = DisplayInformationEx.Default.AbsoluteScaleFactorBeforeNormalizing;
            if (zoomFactor > 1)
            {
                // The containers are null-checked, so a layout without one of them just skips it.
                if (this.ZoomFactorHeader != null)
                {
                    this.ZoomFactorHeader.ZoomFactor = zoomFactor;
                }

                if (this.ZoomFactorBody != null)
                {
                    this.ZoomFactorBody.ZoomFactor = zoomFactor;
                }
            }
        }

        /// <summary>
        /// Re-reads the live location group state and the system location setting and redraws every
        /// location-dependent part of the page from them. It is the common last step after each
        /// toggle, dialog result and startup. With no service interface the group counts as
        /// ACCESS_NONE, so the page shows collection as off.
        /// </summary>
        private async Task UpdateSettings()
        {
            SensorGroupAccess access = SensorGroupAccess.ACCESS_NONE;
            
            if (App.SenseApi.SenseInterface != null)
            {
                App.SenseApi.SenseInterface.GetGroupState((byte)InternalSettingsGroups.LOCATION, out access);
            }

            var dataCollectionEnabledUi = (access == SensorGroupAccess.ACCESS_ALL);

            var settings = await SenseHelper.GetSettingsAsync();

            // Location
            var locationEnabled = settings.LocationEnabled;

            // The details panel needs both conditions: the group fully granted and system location
            // on. UpdateLocationDetails sets the same panel again with the same outcome.
            LocationDetailsPanel.Visibility = (dataCollectionEnabledUi && locationEnabled) ? Visibility.Visible : Visibility.Collapsed;

            // The picker's current index, not _enableActiveTracks, decides whether the detailed or
            // the basic wording is used.
            UpdateActiveTracksDetails(ActiveTracksPicker.SelectedIndex == (int)SettingsState.ActiveTrackToggle.ENABLED, dataCollectionEnabledUi, locationEnabled);
            UpdateLocationDetails(dataCollectionEnabledUi, locationEnabled);
           }

        /// <summary>
        /// Chooses one of four description strings: detailed or basic by activeTracksEnabled, then
        /// places-on or places-off by whether both location flags are true. For example, tracks
        /// enabled and collection on but system location off gives the detailed places-off text.
        /// </summary>
        private void UpdateActiveTracksDetails(bool activeTracksEnabled, bool locationCollectEnabled, bool locationEnabled)
        {
            if (activeTracksEnabled)
            {
                if (locationCollectEnabled && locationEnabled)
                {
                    ActiveTracksDescription.Text = AppResources.NLMotionDataListPickerDescriptionDetailedPlacesOn;
                }
                else
                {
                    ActiveTracksDescription.Text = AppResources.NLMotionDataListPickerDescriptionDetailedPlacesOff;
                }
            }
            else
            {
                if (locationCollectEnabled && locationEnabled)
                {
                    ActiveTracksDescription.Text = AppResources.NLMotionDataListPickerDescriptionBasicPlacesOn;
                }
                else
                {
                    ActiveTracksDescription.Text = AppResources.NLMotionDataListPickerDescriptionBasicPlacesOff;
                }
            }
        }

        /// <summary>
        /// Sets the switch and the surrounding text from two flags. With system location off, the
        /// switch is disabled and unchecked, the label is dimmed, the details panel is hidden and
        /// the link to location settings is shown. With it on, the link is hidden, and the switch,
        /// its on/off caption and the details panel follow locationCollectEnabled.
        /// </summary>
        private void UpdateLocationDetails(bool locationCollectEnabled, bool locationEnabled)
        {
            PlacesVisitedSwitch.IsEnabled = locationEnabled;
            // Setting IsChecked here can raise the switch's Checked or Unchecked handler. Those
            // handlers check the system location setting and the live group state before showing
            // any dialog.
            PlacesVisitedSwitch.IsChecked = locationCollectEnabled && locationEnabled;

            if (locationEnabled)
            {
                LocationText.Foreground = App.Current.Resources["PhoneSubtleBrush"] as System.Windows.Media.Brush;
                LocationLinkTextBox.Visibility = Visibility.Collapsed;

                if (locationCollectEnabled)
                {
                    PlacesVisitedSwitch.Content = AppResources.NLMotionDataToggleButtonOnText;

                    LocationDetailsPanel.Visibility = Visibility.Visible;
                }
                else
                {
                    PlacesVisitedSwitch.Content = AppResources.NLMotionDataToggleButtonOffText;

                    LocationDetailsPanel.Visibility = Visibility.Collapsed;
                }
            }
            else
            {
                LocationText.Foreground = App.Current.Resources["PhoneDisabledBrush"] as System.Windows.Media.Brush;
                LocationDetailsPanel.Visibility = Visibility.Collapsed;
                PlacesVisitedSwitch.Content = AppResources.NLMotionDataToggleButtonOffText;
                LocationLinkTextBox.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Runs when the switch turns on, whether by a tap or by code. Nothing happens unless
        /// system location is on and the group is not already fully granted. In that case, a user
        /// who has not yet accepted sees the consent dialog, and one who has accepted is enabled
        /// directly.
        /// </summary>
        private async void PlacesVisitedSwitch_Checked(object sender, RoutedEventArgs e)
        {
            
            var settings = await SenseHelper.GetSettingsAsync();

            var locationEnabled = settings.LocationEnabled;

            if (locationEnabled)
            {
                SensorGroupAccess access = SensorGroupAccess.ACCESS_NONE;
                if (App.SenseApi.SenseInterface != null)
                {
                    App.SenseApi.SenseInterface.GetGroupState((byte)InternalSettingsGroups.LOCATION, out access);
                }

                if (access != SensorGroupAccess.ACCESS_ALL)
                {
                    if (_dataCollectionAccepted == false)
                    {
                        ShowPlacesVisitedTurnOnPopup();
                    }
                    else
                    {
                        PlacesVisitedOnPopupConfirm_Click();
                    }
                }
            }
        }

        /// <summary>
        /// Builds and shows the consent dialog. The consent resource is split at {0} and then at
        /// {1}: for "Read {0} and {1}." the text before is "Read ", the middle run is " and ", and
        /// the text after is "."; the privacy and terms links fill the two marker positions.
        /// </summary>
        private void ShowPlacesVisitedTurnOnPopup()
        {
            var text = AppResources.NLMotionDataConsentInfoText;

            var textBefore = String.Empty;
            // textBefore is taken only when exactly one {0} splits the string into two parts.
            string[] match = Regex.Split(text, @"\{0}");
            if (match.Length == 2)
            {
                textBefore = match[0];
            }

            var linkText = String.Empty;
            var textAfter = String.Empty;
            // match[1] is read in every case, so the consent resource needs at least one {0}
            // marker. Without a {1}, everything after {0} becomes the middle run and the text
            // after stays empty.
            string[] match2 = Regex.Split(match[1], @"\{1}");
            if (match2.Length == 2)
            {
                linkText  = match2[0];
                textAfter = match2[1];
            }
            else
            {
                linkText = match2[0];
            }

            // Bits of Text
            var textBeforeRun = new Run();
            textBeforeRun.Text = textBefore;

            var linkTextRun = new Run();
            linkTextRun.Text = linkText;

            var textAfterRun = new Run();
            textAfterRun.Text = textAfter;

            // Privacy policy link
            var privacyPolicy1 = new Hyperlink();
            // Each link opens its fixed address in a new browser target.
            privacyPolicy1.NavigateUri = new Uri(LINK_PRIVACY_POLICY);
            privacyPolicy1.TargetName = "_blank";
            privacyPolicy1.Inlines.Add(AppResources.NLMotionDataPrivacyPolicyLinkText);

            // Service terms and conditions link
            var serviceTerms1 = new Hyperlink();
            serviceTerms1.NavigateUri = new Uri(LINK_SERVICE_TERMS);
            serviceTerms1.TargetName = "_blank";
            serviceTerms1.Inlines.Add(AppResources.NLMotionDataServiceTermsLinkText);

            // Merge everything
            var privacyText = new Paragraph();
            // Paragraph order is text before, privacy link, middle text, terms link, text after,
            // then two line breaks that set off the more-information paragraph added below.
            privacyText.Inlines.Add(textBeforeRun);
            privacyText.Inlines.Add(privacyPolicy1);
            privacyText.Inlines.Add(linkTextRun);
            privacyText.Inlines.Add(serviceTerms1);
            privacyText.Inlines.Add(textAfterRun);
            privacyText.Inlines.Add(new LineBreak());
            privacyText.Inlines.Add(new LineBreak());

            var richTextBox = new RichTextBox();
            richTextBox.FontSize = 20;
            richTextBox.FontFamily = new FontFamily("Seqoe UI");
            richTextBox.FontWeight = FontWeights.Normal;
            richTextBox.Margin = new Thickness(0, 52, 0, 0);
            richTextBox.Blocks.Add(privacyText);

            // More information
            var moreInformation = new Hyperlink();
            moreInformation.NavigateUri = new Uri(LINK_MOTION_DATA);
            moreInformation.TargetName = "_blank";
            moreInformation.Inlines.Add(AppResources.NLMotionDataMoreInformationLinkText);

            var moreInformationP = new Paragraph();
            moreInformationP.Inlines.Add(moreInformation);
            richTextBox.Blocks.Add(moreInformationP);

            // The stack shows the enabling-info text first, then the consent text with its links.
            var content = new StackPanel();
            content.Orientation = Orientation.Vertical;

            var infoText2 = new RichTextBox();
            infoText2.FontSize = 22.667;
            infoText2.FontFamily = new FontFamily("Seqoe UI");
            infoText2.FontWeight = FontWeights.Normal;
            // 26 - 3 gives a 23-pixel top margin.
            infoText2.Margin = new Thickness(0, 26-3, 0, 0);
            var infoText2Paragraph = new Paragraph();
            infoText2Paragraph.Inlines.Add(AppResources.NLMotionDataConsentEnablingMotionDataInfoText);
            infoText2.Blocks.Add(infoText2Paragraph);
            
            content.Children.Add(infoText2);
            content.Children.Add(richTextBox);

            var scroll = new ScrollViewer()
            {
                Content = content
            };

            // 500 + 30 + 20 caps the scroll area at 550 pixels, so longer consent text scrolls
            // inside the dialog.
            scroll.MaxHeight = 500 + 30f + 20;

            // Flow direction and language come from resources so that right-to-left languages lay
            // the dialog out in their own direction. Enum.Parse throws if the resource string is
            // not a FlowDirection name.
            var prompt = new CustomMessageBox()
            {
                Caption = AppResources.NLMotionDataConsentTitleText,
                Content = scroll,
                LeftButtonContent = AppResources.NLMotionDataAcceptButtonText,
                RightButtonContent = AppResources.NLMotionDataDeclineButtonText,
                FlowDirection = (FlowDirection)Enum.Parse(typeof(FlowDirection), AppResources.ResourceFlowDirection),
                Language = XmlLanguage.GetLanguage(AppResources.ResourceLanguage),
            };

            // Workaround for CustomMessageBox being unresponsive to back key
            // when it has hyperlinks. Hyperlinks by invoke tilt effect when
            // the back key is pressed, preventing dismissal of the CustomMessageBox.
            TiltEffect.SetIsTiltEnabled(privacyPolicy1, true);
            TiltEffect.SetIsTiltEnabled(serviceTerms1, true);

            // A dismissal without a button (Result None) is cancelled unless the back key started
            // it, so the dialog stays open until the user chooses. The flag is set in
            // OnBackKeyPress.
            prompt.Dismissing += (s2, e2) =>
                {
                    if (e2.Result == CustomMessageBoxResult.None && (!_backKeyPressed))
                    {
                        e2.Cancel = true;
                    }
                };

            // Accept enables collection. Decline and the back key both take the cancel path, which
            // unchecks the switch and resyncs the page.
            prompt.Dismissed += (s1, e1) =>
                {
                    switch(e1.Result)
                    {
                        case CustomMessageBoxResult.LeftButton:
                            PlacesVisitedOnPopupConfirm_Click();
                            break;

                        case CustomMessageBoxResult.RightButton:
                            PlacesVisitedOnPopupCancel_Click();
                            break;

                        // Back key
                        case CustomMessageBoxResult.None:
                            PlacesVisitedOnPopupCancel_Click();
                            break;
                    }
                };
            prompt.Show();
        }

        protected override void OnBackKeyPress(CancelEventArgs e)
        {
            // Set before the base call, which dismisses an open CustomMessageBox, so its
            // Dismissing handlers allow back-key dismissal. It is cleared again in OnNavigatingFrom.
            _backKeyPressed = true;
            base.OnBackKeyPress(e);
        }

        /// <summary>
        /// Shows the turn-off confirmation with the same dismissal rule as the consent dialog: only
        /// a button or the back key can close it. OK removes access and deletes stored location
        /// data, while Cancel or Back restores the switch.
        /// </summary>
        private void ShowPlacesVisitedTurnOffPopup()
        {
            var prompt = new CustomMessageBox()
            {
                Caption = AppResources.NLMotionDataTurnOffDialogTitleText,

                Message = AppResources.NLMotionDataClearMotionDataDialogText,
                LeftButtonContent = AppResources.NLMotionDataOkButtonText,
                RightButtonContent = AppResources.NLMotionDataCancelButtonText,
                FlowDirection = (FlowDirection)Enum.Parse(typeof(FlowDirection), AppResources.ResourceFlowDirection),
                Language = XmlLanguage.GetLanguage(AppResources.ResourceLanguage),
                FontSize = 18,
                FontFamily = new FontFamily("Seqoe UI"),
                FontWeight = FontWeights.Normal,
            };

            prompt.Dismissing += (s2, e2) =>
                {
                    if (e2.Result == CustomMessageBoxResult.None && (!_backKeyPressed))
                    {
                        e2.Cancel = true;
                    }
                };

            prompt.Dismissed += (s1, e1) =>
                {
                    switch(e1.Result)
                    {
                        case CustomMessageBoxResult.LeftButton:
                            PlacesVisitedOffPopupConfirm_Click();
                            break;

                        case CustomMessageBoxResult.RightButton:
                            PlacesVisitedOffPopupCancel_Click();
                            break;

                        // Back key
                        case CustomMessageBoxResult.None:
                            PlacesVisitedOffPopupCancel_Click();
                            break;
                    }
                };
            prompt.Show();
        }

        /// <summary>
        /// Runs when the switch turns off, by a tap or by code. The confirmation opens only when
        /// system location is on and the group still has some access. With system location off, the
        /// switch was unchecked by UpdateLocationDetails and nothing is asked.
        /// </summary>
        private async void PlacesVisitedSwitch_Unchecked(object sender, RoutedEventArgs e)
        {
         
                var settings = await SenseHelper.GetSettingsAsync();

                var locationEnabled = settings.LocationEnabled;


            if (locationEnabled)
            {
                SensorGroupAccess access = SensorGroupAccess.ACCESS_NONE;
                if (App.SenseApi.SenseInterface != null)
                {
                    App.SenseApi.SenseInterface.GetGroupState((byte)InternalSettingsGroups.LOCATION, out access);
                }

                if (access != SensorGroupAccess.ACCESS_NONE)
                {
                    ShowPlacesVisitedTurnOffPopup();
                }
            }
        }

        /// <summary>
        /// Grants full access to the location group. On rc 0 it records consent in
        /// IsolatedStorageSettings and in _dataCollectionAccepted so later turn-ons skip the
        /// dialog, then checks the switch and sets the tile to the on string. With no service
        /// interface rc stays 1 and only the failure is logged. UpdateSettings always runs last, so
        /// after a failure the switch is put back to the service's real state.
        /// </summary>
        private async void PlacesVisitedOnPopupConfirm_Click()
        {
            UInt32 rc = 1;

            if (App.SenseApi.SenseInterface != null)
            {
                rc = App.SenseApi.SenseInterface.SetGroupState((byte)InternalSettingsGroups.LOCATION, SensorGroupAccess.ACCESS_ALL);
            }
			
            if (rc == 0)
            {
                IsolatedStorageSettings settings = IsolatedStorageSettings.ApplicationSettings;
                // Add throws for a key that already exists, so the key is added the first time and
                // overwritten afterwards.
                if (!settings.Contains("DataCollectionAccepted"))
                {
                    settings.Add("DataCollectionAccepted", true);
                }
                else
                {
                    settings["DataCollectionAccepted"] = true;
                }

                // Save settings in case the application crashes.
                try {
                    settings.Save();
                }
                catch(Exception e) {
                    // A failed save is only logged; the in-memory flag below is still set, so
                    // consent holds for the rest of this session.
                    Logging.LogError("Unable to save DataCollectionAccepted setting, ex: " + e);
                    App.AnalyticsUserLog("Unable to save DataCollectionAccepted setting, ex: " + e);
                }

                _dataCollectionAccepted = true;

                // Setting IsChecked raises Checked again, but the group now reads ACCESS_ALL
                // there, so no second dialog opens.
                PlacesVisitedSwitch.IsChecked = true;

                UpdateAppTile(AppResources.AppTileStringOn);

                Logging.LogInfo("Location data enabled");
                App.AnalyticsUserLog("Location data enabled");
            }
            else
            {
                Logging.LogError("Enable location data failed");
                App.AnalyticsUserLog("Enabled location data failed");
            }

            await UpdateSettings();
        }

        /// <summary>
        /// Decline path: it unchecks the switch, then resyncs from the service, where the group was
        /// never changed.
        /// </summary>
        private async void PlacesVisitedOnPopupCancel_Click()
        {
            PlacesVisitedSwitch.IsChecked = false;

            await UpdateSettings();

            Logging.LogInfo("Location data collection declined");
            App.AnalyticsUserLog("Motion data collection declined");
        }

        /// <summary>
        /// Sets the location group to ACCESS_NONE, then clears its stored data and sets the tile to
        /// off even when the state change failed. UpdateSettings then redraws the page from
        /// whatever state the service reports.
        /// </summary>
        private async void PlacesVisitedOffPopupConfirm_Click()
        {
            UInt32 rc = 1;

            if (App.SenseApi.SenseInterface != null)
            {
                rc = App.SenseApi.SenseInterface.SetGroupState((byte)InternalSettingsGroups.LOCATION, SensorGroupAccess.ACCESS_NONE);
            }

            if (rc == 0)
            {
                Logging.LogInfo("Location data disabled");
                App.AnalyticsUserLog("Location data disabled");
            }
            else
            {
                Logging.LogError("Disable location data failed");
                App.AnalyticsUserLog("Disable location data failed");
            }

            DeleteLocationData();

            PlacesVisitedSwitch.IsChecked = false;

            UpdateAppTile(AppResources.AppTileStringOff);

            await UpdateSettings();
        }

        /// <summary>
        /// Puts the given title on the first active tile, which is the app's primary tile. When no
        /// tile is found, it creates one that points to /MainPage.xaml with the same title.
        /// </summary>
        private static void UpdateAppTile(string title)
        {
            ShellTile tile = ShellTile.ActiveTiles.FirstOrDefault();

            StandardTileData data = new StandardTileData()
            {
                Title = title
            };

            if (tile != null)
            {
                Logging.LogInfo("App.UpdateAppTileText(): Existing tile data found, updating text.");
                tile.Update(data);
            }
            else
            {
                /*
                 * If no tiles are found, an attempt to pin the app is made.
                 * This is because the places visited switch can only be enabled/disabled in the app so there are one tile.
                 */

                Logging.LogInfo("App.UpdateAppTileText(): Existing tile data not found, creating new tile.");
                ShellTile.Create(new Uri("/MainPage.xaml"), data);
                
            }
        }

        /// <summary>
        /// ClearGroupData returns 0 on success. With no interface the delete counts as failed, and
        /// only the log entries differ.
        /// </summary>
        private void DeleteLocationData()
        {
            Boolean deleteSuccessful = false;

            if (App.SenseApi.SenseInterface != null)
            {
                deleteSuccessful = (App.SenseApi.SenseInterface.ClearGroupData((byte)InternalSettingsGroups.LOCATION) == 0);
            }

            if (deleteSuccessful == true)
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

        /// <summary>
        /// Restores the switch after a cancelled turn-off. The group was not changed, so
        /// UpdateSettings reports the same state.
        /// </summary>
        private async void PlacesVisitedOffPopupCancel_Click()
        {
            PlacesVisitedSwitch.IsChecked = true;

            await UpdateSettings();

            Logging.LogInfo("Motion data clearing cancelled");
            App.AnalyticsUserLog("Motion data clearing cancelled");
        }

        /// <summary>
        /// Follows one of two paths. Returning to this page from elsewhere in the app only
        /// refreshes the installed apps count. Any other arrival, such as a fresh launch, runs
        /// startup: service update handling and a possible reboot, activity monitor activation,
        /// consent and settings reload, a tile refresh and a background activity recount.
        /// </summary>
        protected override async void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);

            // A navigation of mode New, or one not started by this app, takes the startup path
            // below.
            if (e.NavigationMode != NavigationMode.New && e.IsNavigationInitiator)
            {
               var apps        = App.GetSenseApps(false);
                // The app count replaces the {0} marker; for example, three apps fill in "3".
                AppsNum.Text = AppResources.NLMotionDataAppsInstalled.Replace("{0}", apps.Count.ToString());
            }
            else
            {
                MarketplaceUpdateStatus marketplaceUpdateStatus = await HandleServiceMarketplaceUpdate();

                // After a processed service update, the new service version is stored in local
                // settings under SENSE_SERVICE_VERSION, and the task named FUE_TASK_NAME is
                // registered to repeat every FUE_TIMEOUT minutes. With no update, that task is
                // removed.
                if (marketplaceUpdateStatus.IsUpdated)
                {
                    var settings = ApplicationData.Current.LocalSettings;

                    SenseInternalPRT.APIVersion ver;
                    uint rc = App.SenseApi.SenseInterface.GetAPIVersion(out ver);
                    if (rc == 0)
                    {
                        settings.Values[SENSE_SERVICE_VERSION] = ver.ServiceVersion;

                        await RegisterTimedBackgroundTask(FUE_TIMEOUT, FUE_TASK_NAME, FUE_ENTRY_POINT);
                    }
                }
                else {
                    UnregisterBackgroundTask(FUE_TASK_NAME);
                }

                // Stops here when a reboot has been started, so nothing below touches the service.
                if (marketplaceUpdateStatus.IsRestartRequired)
                {
                    return;
                }

                try
                {
                    // When the first available update carries a newer version than the running
                    // service, a reboot is needed; the prompt either reboots or ends the app, so
                    // the page stops here. Exceptions in this check are logged, and startup
                    // continues.
                    var version      = App.GetServiceVersionFromService();
                    var serviceUpdates = ServiceUpdater.GetAvailableServiceUpdates(null);
                    if (serviceUpdates.Count > 0)
                    {
                        var serviceVersion = ServiceUpdater.GetCurrentServiceVersion(serviceUpdates[0]);
                        if (serviceVersion > version)
                        {
                            await ShowRebootPrompt();
                            return;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logging.LogError("MainPageV2.OnNavigatedTo(): retrieving Sense service version failed", ex);
                }

                try
                {
                    // The monitor is created once and kept on App, so later arrivals only activate
                    // it again.
                    if (SenseSettings.App.AppActivityMonitor == null)
                    {
                        SenseSettings.App.AppActivityMonitor = await ActivityMonitor.GetDefaultAsync();
                    }

                    await SenseSettings.App.AppActivityMonitor.ActivateAsync();
                }
                catch (Exception ee)
                {
                    // If the monitor cannot start, the whole content panel is hidden through the
                    // dispatcher and startup stops, leaving consent and settings unloaded.
                    Deployment.Current.Dispatcher.BeginInvoke(() => ContentPanel.Visibility = Visibility.Collapsed);
                    Logging.LogInfo("Failed to initialize ActivityMonitor: " + ee.ToString());
                    App.AnalyticsUserLog("Failed to initialize ActivityMonitor: " + ee.ToString());
                    return;
                }

                // Consent stored by an earlier accept is loaded so that turning the switch on can
                // skip the dialog.
                if (IsolatedStorageSettings.ApplicationSettings.Contains("DataCollectionAccepted"))
                {
                    _dataCollectionAccepted = (bool)IsolatedStorageSettings.ApplicationSettings["DataCollectionAccepted"];
                }

                await UpdateSettings();

                // IsChecked is nullable, so the tile follows the switch only when it has a value.
                if (this.PlacesVisitedSwitch.IsChecked != null)
                    UpdateAppTile(this.PlacesVisitedSwitch.IsChecked.Value ? AppResources.AppTileStringOn : AppResources.AppTileStringOff);

                // The recount runs on a worker thread, and its results return to the UI thread
                // through the dispatcher.
                BackgroundWorker worker = new BackgroundWorker();
                worker.DoWork += UpdateActivities_DoWork;
                worker.RunWorkerAsync();
                App.CurrentScreen = "MainPage";
            }
        }

        /// <summary>
        /// Sums the last 24 hours of activity into an ActivityHandler and queues the icon and
        /// apps-list updates on the UI thread. Car time is counted only when the supported API set
        /// is 3 or more. Bike time is counted only in that case and with active tracks enabled as
        /// well.
        /// </summary>
        private async void UpdateActivities_DoWork(object sender, DoWorkEventArgs e)
        {
            ActivityHandler activityHandler = new ActivityHandler();
            activityHandler.page = this;

            activityHandler.carSupported = false;
            activityHandler.bikeSupported = false;

            UInt32 rc = await SenseHelper.GetSupportedApiSetAsync();

            if (rc >= 3)
            {
                activityHandler.carSupported = true;

                if (_enableActiveTracks)
                {
                    activityHandler.bikeSupported = true;
                }
            }

            activityHandler.walking = TimeSpan.Zero;
            activityHandler.running = TimeSpan.Zero;
            activityHandler.bike    = TimeSpan.Zero;
            activityHandler.car     = TimeSpan.Zero;

            IList<ActivityMonitorReading> readings = null;
            try
            {
                // A failed history read leaves readings null, and the handler then draws the
                // no-data state.
                readings = await SenseSettings.App.AppActivityMonitor.GetActivityHistoryAsync(DateTime.Now.AddDays(-1), TimeSpan.FromDays(1));
            }
            catch (Exception ee)
            {
                // silently ignore the failure
                SenseHelper.GetSenseError(ee.HResult);
            }

            if ((readings != null) && (readings.Count > 0))
            {
                // Readings are walked newest to oldest, and each one lasts from its timestamp
                // until the next reading, or until now for the newest. For readings at 10:00
                // walking and 11:00 running, read at 12:00, running gets 1 h and walking gets 1 h.
                DateTime last = System.DateTime.Now;

                // i-- > 0 visits the indexes from Count-1 down to 0.
                for (int i = readings.Count; i-- > 0; )
                {
                    var r = readings[i];

                    // Other modes, and bike or car when unsupported, add nothing but still move
                    // last back, so their time is dropped rather than given to a neighbour.
                    if (r.Mode == Activity.Walking)
                    {
                        activityHandler.walking += last - r.Timestamp;
                    }
                    else if (r.Mode == Activity.Running)
                    {
                        activityHandler.running += last - r.Timestamp;
                    }
                    else if ((activityHandler.bikeSupported) && (r.Mode == Activity.Biking))
                    {
                        activityHandler.bike += last - r.Timestamp;
                    }
                    else if ((activityHandler.carSupported) && (r.Mode == Activity.InVehicle))
                    {
                        activityHandler.car += last - r.Timestamp;
                    }

                    last = r.Timestamp.DateTime;
                }
            }

            // Both updates touch page controls, so they are posted to the UI thread rather than
            // called from the worker.
            Deployment.Current.Dispatcher.BeginInvoke(new Action(activityHandler.UpdateActivityIcons));

            // apps is assigned before UpdateAppsList is posted, so that method sees the list when
            // it runs.
            activityHandler.apps = App.GetSenseApps(true);

            Deployment.Current.Dispatcher.BeginInvoke(new Action(activityHandler.UpdateAppsList));
        }

        /// <summary>
        /// Creates a 16-pixel-high bar at startWidth and adds a 0.2 s width animation from 0 to
        /// barWidth to the storyboard. Each new animation begins when the previous child ends, so
        /// bars grow one after another, at 0, 0.2, 0.4 and 0.6 s for four bars.
        /// </summary>
        Rectangle MakeActivityAnimation(string name, double barWidth, double startWidth, Storyboard myStoryboard, Brush color)
        {
            Rectangle rect = new Rectangle();
            Canvas.SetLeft(rect, startWidth);
            rect.Name = name;
            rect.Height = 16f;
            rect.Fill = color;

            DoubleAnimation barAnimationWidth = new DoubleAnimation();
            barAnimationWidth.From = 0;
            barAnimationWidth.To = barWidth;
            barAnimationWidth.Duration = new Duration(TimeSpan.FromSeconds(0.2));

            if (myStoryboard.Children.Count > 0)
            {
                barAnimationWidth.BeginTime = myStoryboard.Children[myStoryboard.Children.Count - 1].BeginTime + myStoryboard.Children[myStoryboard.Children.Count - 1].Duration.TimeSpan;
            }

            myStoryboard.Children.Add(barAnimationWidth);
            // The animation finds its rectangle by name, so each bar in one refresh gets a
            // distinct name.
            Storyboard.SetTargetName(barAnimationWidth, rect.Name);
            Storyboard.SetTargetProperty(barAnimationWidth, new PropertyPath(Rectangle.WidthProperty));

            return rect;
        }

        /// <summary>
        /// Runs pending service updates, logging any exception, in which case IsUpdated keeps its
        /// initial value. The reboot prompt is shown only after an update, and IsRestartRequired is
        /// true only when the user chose to reboot.
        /// </summary>
        private async Task<MarketplaceUpdateStatus> HandleServiceMarketplaceUpdate()
        {
            MarketplaceUpdateStatus result = new MarketplaceUpdateStatus();

            try
            {
                result.IsUpdated = ServiceUpdater.ProcessServiceUpdates(null);
            }
            catch (Exception ex)
            {
                Logging.LogInfo("HandleServiceMarketplaceUpdates(): Failed to process accessories service update: " + ex.ToString());
                App.AnalyticsUserLog("HandleServiceMarketplaceUpdates(): Failed to process accessories service update: " + ex.ToString());
            }

            if (result.IsUpdated == true)
            {
                result.IsRestartRequired = await ShowRebootPrompt();
            }

            return result;
        }
        
        /// <summary>
        /// Clearing the flag on leave means later dialogs again refuse dismissal without a button
        /// until the back key is pressed.
        /// </summary>
        protected override void OnNavigatingFrom(NavigatingCancelEventArgs e)
        {
            base.OnNavigatingFrom(e);

            _backKeyPressed = false;
        }

        /// <summary>
        /// Shows the restart dialog and does not read which button was chosen. _showingDialog is
        /// set true before the loop test, so the body runs once.
        /// </summary>
        async void ShowRebootManuallyPrompt()
        {
            do
            {
                _showingDialog = true;

                    await MessageBoxExtensions.ShowMessageBoxAsync(
                        AppResources.NwwpDisplaytouchsettingsRestartTitle,
                        AppResources.NLSensorCoreSDKRestartInfoText,
                        new string[] { AppResources.NwwpDisplaytouchsettingRestartButton, AppResources.NwwpDisplaytouchsettingLaterButton },
                        MessageBoxIcon.Alert);
            } while (!_showingDialog);
        }

        /// <summary>
        /// Asks to restart after a service update. Button 0 reboots through the device toolkit,
        /// moves to the reboot page and returns true; any other choice terminates the app. If the
        /// toolkit cannot be created or the dialog fails, the error is logged and false is
        /// returned, so startup carries on.
        /// </summary>
        async Task<bool> ShowRebootPrompt()
        {
            bool rebooting = false;

            try 
            {
                using (var dtc = new DeviceToolkitClient())
                {
                    int? result;
                    // _showingDialog is true at the loop test, so the dialog is shown once.
                    do
                    {
                         _showingDialog = true;

                        result = await MessageBoxExtensions.ShowMessageBoxAsync(
                            AppResources.NwwpMotionDatasRestartTitle,
                            AppResources.NLMotionDataSDKRestartInfoText,
                            new string[] { AppResources.NwwpMotionDataRestartButton, AppResources.NwwpMotionDataLaterButton },
                            MessageBoxIcon.Alert);
                    } while (!_showingDialog);

                    if (result.HasValue && result.Value == 0)
                    {
                        dtc.SystemReboot();
                        rebooting = true;
                        NavigationService.Navigate(new Uri("/RebootPage.xaml", UriKind.Relative));
                    }
                    else
                    {
                        Application.Current.Terminate();
                    }
                }
            
            }
            // Would be unexpected, but you never know if a device w/o these drivers leaks out to the wp8.1 market
            catch (Exception e)
            {
                Logging.LogInfo("MainPageV2.ShowRebootPrompt(): failed to instantiate device toolkit: " + e.ToString());
                App.AnalyticsUserLog("MainPageV2.ShowRebootPrompt(): failed to instantiate device toolkit: " + e.ToString());
            }
            
            return rebooting;
        }

        /// <summary>
        /// Opens the system location settings page through its settings URI scheme.
        /// </summary>
        async void LocationLink_Tapped(object sender, RoutedEventArgs e)
        {
            await Launcher.LaunchUriAsync(new Uri("ms-settings-location:"));
            Logging.LogInfo("Apps page link clicked");
            App.AnalyticsUserLog("Apps page link clicked");
        }

        /// <summary>
        /// Registration waits for Loaded and repeats on each load, but existing tasks are found by
        /// name and not registered twice.
        /// </summary>
        async void MainPage_Loaded(object sender, RoutedEventArgs e)
        {
            await RegisterBackgroundTasks();
        }

        internal static string SENSE_API_STATE_CHANGED_TRIGGER_NAME = SenseTrigger.SenseApiStateChanged;
        internal static string SENSE_API_STATE_CHANGED_ENTRY_POINT = "SenseSettingsBackgroundTask.LocationSettingsTask";
        internal static string SENSE_API_STATE_CHANGED_TASK_NAME   = "SenseApiStateTask";

        /// <summary>
        /// TimeTrigger freshness is given in minutes, and 1440 minutes is 24 hours.
        /// </summary>
        internal static uint SERVICE_UPDATER_TIMEOUT = 1440;
        internal static string SERVICE_UPDATER_TASK_NAME = "ServiceUpdaterTask";
        internal static string SERVICE_UPDATER_ENTRY_POINT = "SenseSettingsBackgroundTask.ServiceUpdaterTask";

        /// <summary>
        /// Registers the state-change trigger task, then the timed task. The await is evaluated
        /// before &amp;&amp;, so the timed task is tried even when the first failed; the result is
        /// true only when both are registered or already present.
        /// </summary>
        public static async Task<bool> RegisterBackgroundTasks() {
            bool registered = await RegisterBackgroundTask(SENSE_API_STATE_CHANGED_TRIGGER_NAME, SENSE_API_STATE_CHANGED_TASK_NAME, SENSE_API_STATE_CHANGED_ENTRY_POINT);
            // The service updater checks the bundled update list once a day.
            return await RegisterTimedBackgroundTask(SERVICE_UPDATER_TIMEOUT, SERVICE_UPDATER_TASK_NAME, SERVICE_UPDATER_ENTRY_POINT) && registered;
        }

        /// <summary>
        /// Registers a task fired by a manufacturer notification trigger named triggerName, unless
        /// a task named taskName already exists. Returns true when the task was found or
        /// registered, and false when an exception came before either. An exception after the name
        /// was found still returns true.
        /// </summary>
        static async Task<bool> RegisterBackgroundTask(String triggerName, String taskName, String taskEntryPoint)
        {
            bool registered = false;

            try
            {
                foreach (var cur in BackgroundTaskRegistration.AllTasks)
                {
                    if (cur.Value.Name == taskName)
                    {
                        registered = true;
                        break;
                    }
                }

                if (registered)
                {
                    /*
                     * It turned out that without 'updating the access' for each registration, all new ones are silently failing.
                     */
                    BackgroundExecutionManager.RemoveAccess();
                }

                // Access is requested on every call, after RemoveAccess when the task exists, and
                // the returned status is not checked.
                BackgroundAccessStatus backgroundAccessStatus = await BackgroundExecutionManager.RequestAccessAsync();

                if (registered == false)
                {
                    var builder = new BackgroundTaskBuilder();
                    // false makes the trigger fire repeatedly rather than once.
                    var trigger = new Windows.ApplicationModel.Background.DeviceManufacturerNotificationTrigger(triggerName, false);
                    BackgroundExecutionManager.GetAccessStatus();
                    builder.SetTrigger(trigger);
                    builder.TaskEntryPoint = taskEntryPoint;
                    builder.Name = taskName;
                    builder.Register();
                    registered = true;
                }
            }
            catch (Exception ee)
            {
                Logging.LogError("Failed to register trigger " + triggerName + ", error:" + ee.ToString());
                App.AnalyticsUserLog("Failed to register trigger " + triggerName + ", error:" + ee.ToString());
            }

            return registered;
        }

        /// <summary>
        /// 240 minutes is a four-hour freshness interval for the timed task.
        /// </summary>
        internal static uint FUE_TIMEOUT = 240;
        internal static string FUE_TASK_NAME = "FueTask";
        internal static string FUE_ENTRY_POINT = "SenseSettingsBackgroundTask.SenseUpdateCheckTask";

        /// <summary>
        /// Uses the same find, reset-access and register steps as RegisterBackgroundTask, but with
        /// a repeating TimeTrigger of freshnessTime minutes in place of a notification trigger.
        /// </summary>
        static async Task<bool> RegisterTimedBackgroundTask(uint freshnessTime, String taskName, String taskEntryPoint)
        {
            bool registered = false;

            try
            {
                foreach (var cur in BackgroundTaskRegistration.AllTasks)
                {
                    if (cur.Value.Name == taskName)
                    {
                        registered = true;
                        break;
                    }
                }

                if (registered)
                {
                    /*
                     * It turned out that without 'updating the access' for each registration, all new ones are silently failing.
                     */
                    BackgroundExecutionManager.RemoveAccess();
                }

                BackgroundAccessStatus backgroundAccessStatus = await BackgroundExecutionManager.RequestAccessAsync();

                if (registered == false)
                {
                    var builder = new BackgroundTaskBuilder();
                    var trigger = new TimeTrigger(freshnessTime, false);
                    BackgroundExecutionManager.GetAccessStatus();
                    builder.SetTrigger(trigger);
                    builder.TaskEntryPoint = taskEntryPoint;
                    builder.Name = taskName;

                    // The UserPresent condition holds the task back until someone is using the
                    // device.
                    var userPresentCondition = new SystemCondition(SystemConditionType.UserPresent);
                    builder.AddCondition(userPresentCondition);

                    builder.Register();

                    registered = true;
                }
            }
            catch (Exception ee)
            {
                Logging.LogError("Failed to register TimeTrigger, error:" + ee.ToString());
                App.AnalyticsUserLog("Failed to register TimeTrigger, error:" + ee.ToString());
            }

            return registered;
        }

        /// <summary>
        /// Unregisters every task with that name; false lets a running instance finish instead of
        /// cancelling it.
        /// </summary>
        static void UnregisterBackgroundTask(String taskName)
        {
            foreach (var cur in BackgroundTaskRegistration.AllTasks)
            {
                if (cur.Value.Name == taskName)
                {
                    cur.Value.Unregister(false);
                }
            }
        }

        private void MapButton_Click(object sender, RoutedEventArgs e)
        {
            NavigationService.Navigate(new Uri("/RoutesPage.xaml", UriKind.Relative));
            Logging.LogInfo("Recent places page link clicked");
            App.AnalyticsUserLog("Recent places page link clicked");
        }

        private void AppsButton_Click(object sender, RoutedEventArgs e)
        {
            NavigationService.Navigate(new Uri("/AppsPage.xaml", UriKind.Relative));
            Logging.LogInfo("Apps page link clicked");
            App.AnalyticsUserLog("Apps page link clicked");
        }

        /// <summary>
        /// The icon animation starts only after all the bar animations have finished; this handler
        /// is attached in UpdateActivityIcons.
        /// </summary>
        private void ActivitybarStoryboard_Completed(object sender, EventArgs e)
        {
            ActivityiconStoryboard.Begin();
        }

        /// <summary>
        /// Applies a new active-tracks choice. Nothing happens when the index already matches
        /// _enableActiveTracks, which covers the constructor setting the picker from the stored
        /// state. Otherwise the page text is refreshed and the recount restarted before the service
        /// is told, and the recount reads _enableActiveTracks to decide bike support.
        /// </summary>
        async void ActiveTracksPicker_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (ActiveTracksPicker != null)
            {
                int selection = ActiveTracksPicker.SelectedIndex;
                bool state = (selection == (int)SettingsState.ActiveTrackToggle.ENABLED);

                if (_enableActiveTracks != state)
                {
                    _enableActiveTracks = state;
                    await UpdateSettings();

                    BackgroundWorker worker = new BackgroundWorker();
                    worker.DoWork += UpdateActivities_DoWork;
                    worker.RunWorkerAsync();

                    UInt32 rc = 1;

                    if (App.SenseApi.SenseInterface != null)
                    {
                        // With no interface rc stays 1 and the failure is logged, yet the page
                        // already shows the new choice.
                        rc = App.SenseApi.SenseInterface.SetActiveTracksState(_enableActiveTracks);
                    }

                    if (rc == 0)
                    {
                        Logging.LogInfo("Active tracks set to: " + _enableActiveTracks);
                        App.AnalyticsUserLog("Active tracks set to: " + _enableActiveTracks);
                    }
                    else
                    {
                        Logging.LogError("Failed to set active tracks to: " + _enableActiveTracks + ", rc: " + rc);
                        App.AnalyticsUserLog("Failed to set active tracks to: " + _enableActiveTracks + ", rc: " + rc);
                    }
                }
            }
        }

        //////////////////////////////////////////////////////////////////////
        // Constants
        //////////////////////////////////////////////////////////////////////

        // Settings groups
        internal const int GROUP_NONLOCATION = 0;
        internal const int GROUP_LOCATION    = 1;

        internal const  string SETTINGS_CONTAINER_NAME = "SettingsContainer";
        internal const  string SENSE_SERVICE_STATUS    = "SenseServiceStatus";
        /// <summary>
        /// This is the LocalSettings key under which OnNavigatedTo stores the service version after
        /// an update.
        /// </summary>
        internal const  string SENSE_SERVICE_VERSION   = "SenseServiceVersion";

        // External web links
        internal const string LINK_PRIVACY_POLICY = "http://www.microsoft.com/mobile/privacypolicy";
        internal const string LINK_SERVICE_TERMS  = "http://www.microsoft.com/mobile/serviceterms";
        internal const string LINK_MOTION_DATA    = "http://www.microsoft.com/mobile/motion-data";

        // Other
        static Boolean _showingDialog = false;

        /************************************************************************
         * Persistent state
         */
        Boolean _backKeyPressed;
        /// <summary>
        /// Loaded from isolated storage in OnNavigatedTo and set after consent. When true, turning
        /// the switch on skips the consent dialog.
        /// </summary>
        Boolean _dataCollectionAccepted;

        /// <summary>
        /// Read from the service in the constructor, changed only by the picker handler, and read
        /// by the activity recount for bike support.
        /// </summary>
        Boolean _enableActiveTracks;

        /// <summary>
        /// Carries one recount from the worker thread to the UI thread. DoWork fills the flags,
        /// durations and apps, then the two public methods run on the dispatcher and draw from them
        /// through page.
        /// </summary>
        class ActivityHandler
        {
            public bool carSupported = false;
            public bool bikeSupported = false;

            public TimeSpan walking = TimeSpan.Zero;
            public TimeSpan running = TimeSpan.Zero;
            public TimeSpan bike = TimeSpan.Zero;
            public TimeSpan car = TimeSpan.Zero;

            public IList<Package> apps = null;

            public MainPageV2 page;

            /// <summary>
            /// Redraws the activity bar and icons. Each duration gets its share of a line that is
            /// the canvas width minus 8, sized by its share of the total; each nonzero share is at
            /// least 2 pixels wide and placed after the previous one. For a 400-pixel line with 30
            /// min walking and 90 min running, walking gets 100 and running 300, starting at 100.
            /// With no time at all, every icon is dimmed to 0.3 and one full-width bar is drawn.
            /// </summary>
            public void UpdateActivityIcons()
            {
                // Stop any running animations
                page.ActivityiconStoryboard.Stop();
                // Stopping and clearing first drops the animations of the previous refresh, whose
                // rectangles are replaced below.
                page.ActivitybarStoryboard.Stop();
                page.ActivitybarStoryboard.Children.Clear();

                TimeSpan tot = walking + running;
                // When the bicycle is shown, the car icon moves one column right and its
                // animations start 200 ms later.
                if (bikeSupported)
                {
                    tot += bike;
                    page.BicycleIcon.Visibility = System.Windows.Visibility.Visible;
                    Grid.SetColumn(page.CarIcon, 3);
                    page.CarAnimationX.BeginTime = TimeSpan.FromMilliseconds(600);
                    page.CarAnimationY.BeginTime = TimeSpan.FromMilliseconds(600);
                }
                else
                {
                    page.BicycleIcon.Visibility = System.Windows.Visibility.Collapsed;
                    Grid.SetColumn(page.CarIcon, 2);
                    page.CarAnimationX.BeginTime = TimeSpan.FromMilliseconds(400);
                    page.CarAnimationY.BeginTime = TimeSpan.FromMilliseconds(400);
                }
                if (carSupported)
                {
                    page.CarIcon.Visibility = System.Windows.Visibility.Visible;
                    tot += car;
                }
                else
                {
                    page.CarIcon.Visibility = System.Windows.Visibility.Collapsed;
                }

                Brush disabled = page.Resources["PhoneForegroundBrush"] as Brush;
                double disabledOpacity = 0.3;

                double lineWidth = page.ActivityCanvas.ActualWidth - 8;

                if (tot.TotalSeconds > 0f)
                {
                    page.ActivityCanvas.Children.Clear();

                    // Walking
                    double barWidth = (walking.TotalSeconds / tot.TotalSeconds) * lineWidth;

                    // A zero duration draws no bar and leaves barWidth at 0, so the next bar
                    // starts where this one would have begun.
                    if (walking.Ticks == 0)
                    {
                        page.WalkingIcon.Opacity = 1;
                        page.WalkingRect.Fill = page.Resources["WalkBrush"] as Brush;
                    }
                    else
                    {
                        // The 2-pixel minimum keeps very short activities visible on the line.
                        if (barWidth < 2)
                            barWidth = 2;

                        page.WalkingIcon.Opacity = 1;
                        page.WalkingRect.Fill = page.Resources["WalkBrush"] as Brush;

                        Rectangle walkingBar = page.MakeActivityAnimation("walkingRect", barWidth, 0, page.ActivitybarStoryboard, page.Resources["WalkBrush"] as Brush);
                        page.ActivityCanvas.Children.Add(walkingBar);
                    }

                    double startWidth = barWidth;

                    // Running
                    barWidth = (running.TotalSeconds / tot.TotalSeconds) * lineWidth;

                    if (running.Ticks == 0)
                    {
                        page.RunningIcon.Opacity = 1;
                        page.RunningRect.Fill = page.Resources["RunBrush"] as Brush;
                    }
                    else
                    {
                        if (barWidth < 2)
                            barWidth = 2;

                        page.RunningIcon.Opacity = 1;
                        page.RunningRect.Fill = page.Resources["RunBrush"] as Brush;

                        Rectangle runningBar = page.MakeActivityAnimation("runningRect", barWidth, startWidth, page.ActivitybarStoryboard, page.Resources["RunBrush"] as Brush);
                        page.ActivityCanvas.Children.Add(runningBar);
                    }

                    startWidth += barWidth;

                    // bike
                    barWidth = 0;
                    // barWidth is reset so that an unsupported bike adds nothing to startWidth.
                    if (bikeSupported)
                    {
                        barWidth = (bike.TotalSeconds / tot.TotalSeconds) * lineWidth;

                        if (bike.Ticks == 0)
                        {
                            page.BicycleIcon.Opacity = 1;
                            page.BicycleRect.Fill = page.Resources["BikeBrush"] as Brush;
                        }
                        else
                        {
                            if (barWidth < 2)
                                barWidth = 2;

                            page.BicycleIcon.Opacity = 1;
                            page.BicycleRect.Fill = page.Resources["BikeBrush"] as Brush;

                            Rectangle bikeBar = page.MakeActivityAnimation("bicycleRect", barWidth, startWidth, page.ActivitybarStoryboard, page.Resources["BikeBrush"] as Brush);
                            page.ActivityCanvas.Children.Add(bikeBar);
                        }

                        startWidth += barWidth;
                    }

                    // Car
                    if (carSupported)
                    {
                        barWidth = (car.TotalSeconds / tot.TotalSeconds) * lineWidth;

                        if (car.Ticks == 0)
                        {
                            page.CarIcon.Opacity = 1;
                            page.CarRect.Fill = page.Resources["CarBrush"] as Brush;
                        }
                        else
                        {
                            if (barWidth < 2)
                                barWidth = 2;

                            page.CarIcon.Opacity = 1;
                            page.CarRect.Fill = page.Resources["CarBrush"] as Brush;

                            Rectangle carBar = page.MakeActivityAnimation("carRect", barWidth, startWidth, page.ActivitybarStoryboard, page.Resources["CarBrush"] as Brush);
                            page.ActivityCanvas.Children.Add(carBar);
                        }
                    }
                }
                else
                {
                    page.WalkingIcon.Opacity = disabledOpacity;
                    page.WalkingRect.Fill = disabled;

                    page.RunningIcon.Opacity = disabledOpacity;
                    page.RunningRect.Fill = disabled;

                    page.BicycleIcon.Opacity = disabledOpacity;
                    page.BicycleRect.Fill = disabled;

                    page.CarIcon.Opacity = disabledOpacity;
                    page.CarRect.Fill = disabled;

                    // The no-data bar spans the whole line and is animated like a normal bar, then
                    // dimmed to the same opacity as the icons.
                    double barWidth = lineWidth;

                    var nodataBar = page.MakeActivityAnimation("nodataRect", barWidth, 0, page.ActivitybarStoryboard, disabled);

                    nodataBar.Opacity = disabledOpacity;
                    page.ActivityCanvas.Children.Clear();
                    page.ActivityCanvas.Children.Add(nodataBar);
                }

                // Removed first, so that every refresh leaves one Completed handler and the icon
                // storyboard is begun once.
                page.ActivitybarStoryboard.Completed -= page.ActivitybarStoryboard_Completed;
                page.ActivitybarStoryboard.Completed += page.ActivitybarStoryboard_Completed;

                page.ActivitybarStoryboard.Begin();
            }

            public void UpdateAppsList()
            {
                // The count fills the {0} marker of the resource, as on the return path in
                // OnNavigatedTo.
                page.AppsNum.Text = AppResources.NLMotionDataAppsInstalled.Replace("{0}", apps.Count.ToString());
                // Removed first, so that every refresh leaves one handler and a tap opens the
                // apps page once.
                page.AppsPanel.Tap -= page.AppsButton_Click;
                page.AppsPanel.Tap += page.AppsButton_Click;
            }
        }
    }
}
