/*
 * These tests drive the SenseSettings app end to end on a simulated phone. Each test first resets
 * everything with TestPhone.Start and arranges the fake Device: service version, group access,
 * readings, packages and calls set to fail. It then calls PhoneHost.Launch and works the UI by
 * tapping, picking or answering dialogs, naming controls or their shown text. Assertions read back
 * what the app left behind: group access, tile title, track points, stored settings and the text
 * and visibility of named controls. Some tests call TestPhone.Start again partway through and
 * arrange a second session before launching again.
 */
using System;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Reflection;
using System.Windows.Controls;
using System.Windows.Shapes;
using Lumia.Sense;
using Microsoft.Phone.Controls;
using PhoneSdk;
using SenseInternalPRT;
using SenseSettings.Resources;
using Windows.ApplicationModel;
using Windows.ApplicationModel.Background;
using Xunit;

namespace SenseSettings.Tests
{
    public class AppTests
    {
        /// <summary>
        /// The service version picks the page: 1030 gives MainPageV2 and 1029 gives MainPage. When
        /// the version query itself fails, 1029 still gives MainPageV2, so a failed query lands on
        /// the newer page.
        /// </summary>
        [Theory]
        [InlineData(1030u, false, typeof(MainPageV2))]
        [InlineData(1029u, false, typeof(MainPage))]
        [InlineData(1029u, true, typeof(MainPageV2))]
        public void Launch_OpensTheMainPageForTheServiceVersion(uint rpcVersion, bool versionQueryFails, Type page)
        {
            TestPhone.Start();
            Device.RpcVersion = rpcVersion;
            if (versionQueryFails)
            {
                // Naming a call in Device.Failing makes that fake service call fail.
                Device.Failing.Add("GetAPIVersion");
            }
            PhoneHost.Launch();
            Assert.IsType(page, PhoneHost.Page);
            Assert.Contains("analytics: session started AppScreen", Device.Log);
        }

        [Fact]
        public void PlacesVisited_SwitchOnAsksConsentAndEnablesOnAccept()
        {
            TestPhone.Start();
            PhoneHost.Launch();
            Assert.Equal(SensorGroupAccess.ACCESS_ALL, Device.GroupAccess[TestPhone.NONLOCATION]);

            PhoneHost.Tap("PlacesVisitedSwitch");
            Assert.Equal(AppResources.NLMotionDataConsentTitleText, PhoneHost.Dialog.Caption);
            Assert.Contains("[" + AppResources.NLMotionDataPrivacyPolicyLinkText + "]", PhoneHost.Dialog.Message);
            // Answer(0) picks the dialog's first button, which accepts consent. The next checks
            // cover every effect of acceptance: location access, the stored consent flag, the tile
            // title, the "PlacesOn" description and the details panel.
            PhoneHost.Answer(0);
            Assert.Equal(SensorGroupAccess.ACCESS_ALL, Device.GroupAccess[TestPhone.LOCATION]);
            Assert.Equal(true, IsolatedStorageSettings.ApplicationSettings["DataCollectionAccepted"]);
            Assert.Equal(AppResources.AppTileStringOn, Device.TileTitle);
            Assert.Equal(AppResources.NLMotionDataListPickerDescriptionBasicPlacesOn, TestPhone.Find<TextBlock>("ActiveTracksDescription").Text);
            Assert.True(TestPhone.Shown("LocationDetailsPanel"));

            // Picking index 1 while places are on switches the description to the detailed
            // "PlacesOn" text.
            PhoneHost.Pick("ActiveTracksPicker", 1);
            Assert.Equal(AppResources.NLMotionDataListPickerDescriptionDetailedPlacesOn, TestPhone.Find<TextBlock>("ActiveTracksDescription").Text);
        }

        [Fact]
        public void PlacesVisited_DeclineOrBackLeavesItOffAndStoredConsentSkipsTheDialog()
        {
            TestPhone.Start();
            PhoneHost.Launch();
            var places = TestPhone.Find<ToggleSwitch>("PlacesVisitedSwitch");
            PhoneHost.Tap("PlacesVisitedSwitch");
            // Answer(1) is the decline button, and the switch falls back to off.
            PhoneHost.Answer(1);
            Assert.False(places.IsChecked.Value);
            PhoneHost.Tap("PlacesVisitedSwitch");
            // Back while the dialog is open dismisses it but stays on MainPageV2, and the switch
            // stays off.
            PhoneHost.Back();
            Assert.Null(PhoneHost.Dialog);
            Assert.False(places.IsChecked.Value);
            Assert.IsType<MainPageV2>(PhoneHost.Page);
            Assert.Equal(SensorGroupAccess.ACCESS_NONE, Device.GroupAccess[TestPhone.LOCATION]);

            TestPhone.Start();
            // The setting is stored before Launch, so the tap enables location at once with no
            // dialog.
            IsolatedStorageSettings.ApplicationSettings.Add("DataCollectionAccepted", true);
            PhoneHost.Launch();
            PhoneHost.Tap("PlacesVisitedSwitch");
            Assert.Null(PhoneHost.Dialog);
            Assert.Equal(SensorGroupAccess.ACCESS_ALL, Device.GroupAccess[TestPhone.LOCATION]);
        }

        [Fact]
        public void PlacesVisited_SwitchOffAsksToConfirmThenClearsLocationData()
        {
            TestPhone.Start();
            Device.GroupAccess[TestPhone.LOCATION] = SensorGroupAccess.ACCESS_ALL;
            // This one track point stands for stored location data; it survives a declined
            // turn-off and is gone after an accepted one.
            Device.TrackPoints.Add(new TrackPoint { Timestamp = DateTimeOffset.Now });
            PhoneHost.Launch();
            var places = TestPhone.Find<ToggleSwitch>("PlacesVisitedSwitch");

            PhoneHost.Tap("PlacesVisitedSwitch");
            Assert.Equal(AppResources.NLMotionDataTurnOffDialogTitleText, PhoneHost.Dialog.Caption);
            // In the turn-off dialog, index 1 keeps places on and index 0 confirms.
            PhoneHost.Answer(1);
            Assert.True(places.IsChecked.Value);
            Assert.Single(Device.TrackPoints);

            PhoneHost.Tap("PlacesVisitedSwitch");
            PhoneHost.Answer(0);
            Assert.False(places.IsChecked.Value);
            Assert.Equal(SensorGroupAccess.ACCESS_NONE, Device.GroupAccess[TestPhone.LOCATION]);
            Assert.Empty(Device.TrackPoints);
            Assert.Equal(AppResources.AppTileStringOff, Device.TileTitle);
        }

        [Fact]
        public void PlacesVisited_SystemLocationOffDisablesTheSwitchAndLinksToSettings()
        {
            TestPhone.Start();
            Device.GroupAccess[TestPhone.LOCATION] = SensorGroupAccess.ACCESS_ALL;
            Device.LocationEnabled = false;
            PhoneHost.Launch();
            var places = TestPhone.Find<ToggleSwitch>("PlacesVisitedSwitch");
            Assert.False(places.IsEnabled);
            Assert.False(places.IsChecked.Value);
            // The link is tapped by the text it shows; the app goes to the background meanwhile.
            Assert.Null(PhoneHost.Tap(AppResources.NLMotionDataLocationLinkText));
            Assert.Contains("uri launched: ms-settings-location:", PhoneHost.Events);
            Assert.True(PhoneHost.InBackground);

            // Coming back refreshes the page in full.
            PhoneHost.SetLocation(true);
            // SetLocation(true) runs before Back, so the refresh sees system location on. The
            // switch is then enabled and checked, because the location group access was set to
            // ACCESS_ALL before launch.
            PhoneHost.Back();
            Assert.True(places.IsEnabled);
            Assert.True(places.IsChecked.Value);
            Assert.False(TestPhone.Shown("LocationLinkTextBox"));
        }

        [Fact]
        public void ActivityTrackingMode_PickSetsTheStateAndItsDescription()
        {
            TestPhone.Start();
            PhoneHost.Launch();
            // Index 1 is detailed (ActiveTracks true) and index 0 is basic. The "PlacesOff"
            // descriptions show because places are never turned on in this test.
            PhoneHost.Pick("ActiveTracksPicker", 1);
            Assert.True(Device.ActiveTracks);
            Assert.Equal(AppResources.NLMotionDataListPickerDescriptionDetailedPlacesOff, TestPhone.Find<TextBlock>("ActiveTracksDescription").Text);
            PhoneHost.Pick("ActiveTracksPicker", 0);
            Assert.False(Device.ActiveTracks);
            Assert.Equal(AppResources.NLMotionDataListPickerDescriptionBasicPlacesOff, TestPhone.Find<TextBlock>("ActiveTracksDescription").Text);

            TestPhone.Start();
            // When GetActiveTracksState fails, the whole tracking panel is hidden.
            Device.Failing.Add("GetActiveTracksState");
            PhoneHost.Launch();
            Assert.False(TestPhone.Shown("ActiveTracksPanel"));
        }

        // 60 min walking, 30 running, 30 cycling, 60 driving, then idle; the line is 416 wide.
        [Theory]
        [InlineData(true, 3u, 138.67, 69.33, 69.33, 138.67)]
        [InlineData(false, 3u, 166.4, 83.2, 0, 166.4)]
        [InlineData(true, 2u, 277.33, 138.67, 0, 0)]
        public void ActivityBar_WidthsFollowTheTimeOfEachShownActivity(bool detailed, uint apiSet, double walking, double running, double cycling, double driving)
        {
            TestPhone.Start();
            Device.ActiveTracks = detailed;
            Device.SupportedApiSet = apiSet;
            // The readings fall at -300 (walking), -240 (idle), -180 (running), -150 (biking),
            // -120 (in vehicle) and -60 (idle) minutes. That gives walking 60, running 30, biking
            // 30 and driving 60 minutes of shown time; the idle hour in between is not counted.
            // With all four shown, 416×60/180 = 138.67 and 416×30/180 = 69.33. Without detailed
            // tracking cycling is left out: 416×60/150 = 166.4. With api set 2 only walking and
            // running count: 416×60/90 = 277.33.
            int minutes = 300;
            foreach (var mode in new[] { Activity.Walking, Activity.Idle, Activity.Running, Activity.Biking, Activity.InVehicle, Activity.Idle })
            {
                Device.Readings.Add(new ActivityMonitorReading { Mode = mode, Timestamp = DateTimeOffset.Now.AddMinutes(-minutes) });
                minutes -= mode == Activity.Running || mode == Activity.Biking ? 30 : 60;
            }
            PhoneHost.Launch();
            // A bar that isn't on the page counts as width 0. Rounding to two places matches the
            // expected values, since thirds of 416 don't terminate.
            var widths = new[] { "walkingRect", "runningRect", "bicycleRect", "carRect" }.Select(name => TestPhone.Find<Rectangle>(name)).Select(bar => bar == null ? 0 : bar.Width);
            Assert.Equal(new[] { walking, running, cycling, driving }, widths.Select(w => Math.Round(w, 2)));
        }

        [Fact]
        public void ActivityBar_NoReadingsGiveOneDimmedBar()
        {
            TestPhone.Start();
            PhoneHost.Launch();
            var bar = TestPhone.Find<Rectangle>("nodataRect");
            // With no readings, the single no-data bar spans the whole 416 width, and both bar and
            // icons are dimmed to 0.3.
            Assert.Equal(416, bar.Width);
            Assert.Equal(0.3, bar.Opacity);
            Assert.Equal(0.3, TestPhone.Find<StackPanel>("WalkingIcon").Opacity);
        }

        private static Package InstalledApp(string id, string name, string logo)
        {
            // The package's ProductId is wrapped in braces, while the SenseApps list below holds
            // bare GUIDs.
            var package = new Package { LogoPath = logo };
            package.Id.ProductId = "{" + id + "}";
            package.Id.Name = name;
            return package;
        }

        [Fact]
        public void Apps_CountOpensTheListAndARowLaunchesItsApp()
        {
            TestPhone.Start();
            string logo = System.IO.Path.Combine(PhoneHost.DataFolder, "logo.png");
            System.IO.File.WriteAllBytes(logo, new byte[] { 1, 2, 3 });
            // The list is semicolon-terminated. Only entry A is installed, and its package id is
            // lowercase, so the count of 1 shows the match ignores case and braces. Package C is
            // installed but not listed, and B is listed but not installed.
            Device.SenseApps = "6F1A2B3C-0000-4000-8000-00000000000A;6F1A2B3C-0000-4000-8000-00000000000B;";
            Device.Packages.Add(InstalledApp("6f1a2b3c-0000-4000-8000-00000000000a", "Step Counter", logo));
            Device.Packages.Add(InstalledApp("6F1A2B3C-0000-4000-8000-00000000000C", "Not Listed", logo));
            PhoneHost.Launch();
            Assert.Equal(AppResources.NLMotionDataAppsInstalled.Replace("{0}", "1"), TestPhone.Find<TextBlock>("AppsNum").Text);

            // After a refresh one tap still opens the page once.
            PhoneHost.Pick("ActiveTracksPicker", 1);
            PhoneHost.Tap("AppsPanel");
            Assert.IsType<AppsPage>(PhoneHost.Page);
            // ContentPanel holds exactly one row, the Step Counter app, so the refresh before the
            // tap did not open the page twice.
            Assert.Single(TestPhone.Find<StackPanel>("ContentPanel").Children);
            Assert.Equal(AppResources.NLMotionDataAppsSubtitleText, TestPhone.Find<TextBlock>("AppsDetailText").Text);
            PhoneHost.Tap("Step Counter");
            Assert.Contains("app launched: Step Counter", PhoneHost.Events);
            // The first Back returns from the launched app to AppsPage, and the second returns to
            // the main page.
            PhoneHost.Back();
            Assert.IsType<AppsPage>(PhoneHost.Page);
            PhoneHost.Back();
            Assert.IsType<MainPageV2>(PhoneHost.Page);
        }

        [Fact]
        public void Apps_AListOfTheWrongLengthGivesNone()
        {
            TestPhone.Start();
            // The trailing "6F1A" is not a whole GUID. Even the valid first entry is then dropped,
            // so the count is 0 and the apps page shows the find-apps subtitle instead of rows.
            Device.SenseApps = "6F1A2B3C-0000-4000-8000-00000000000A;6F1A";
            Device.Packages.Add(InstalledApp("6F1A2B3C-0000-4000-8000-00000000000A", "Step Counter", null));
            PhoneHost.Launch();
            Assert.Equal(AppResources.NLMotionDataAppsInstalled.Replace("{0}", "0"), TestPhone.Find<TextBlock>("AppsNum").Text);
            PhoneHost.Tap("AppsPanel");
            Assert.Empty(TestPhone.Find<StackPanel>("ContentPanel").Children);
            Assert.Equal(AppResources.NLMotionDataAppsFindAppsSubtitleText, TestPhone.Find<TextBlock>("AppsDetailText").Text);
        }

        [Fact]
        public void Registration_TasksRunFromClassesThatExist()
        {
            TestPhone.Start();
            Device.GroupAccess[TestPhone.LOCATION] = SensorGroupAccess.ACCESS_ALL;
            PhoneHost.Launch();
            // Registered tasks are mapped from name to entry point, and each entry point must name
            // a type that exists in the background-task assembly.
            var tasks = BackgroundTaskRegistration.Registered.Values.Cast<BackgroundTaskRegistration>().ToDictionary(t => t.Name, t => t.EntryPoint);
            Assert.Equal("SenseSettingsBackgroundTask.LocationSettingsTask", tasks["SenseApiStateTask"]);
            Assert.Equal("SenseSettingsBackgroundTask.ServiceUpdaterTask", tasks["ServiceUpdaterTask"]);
            Assert.All(tasks.Values, entryPoint => Assert.NotNull(Assembly.Load("SenseSettingsBackgroundTask").GetType(entryPoint)));

            // Switching system location off runs SenseApiStateTask, which stores Location as
            // false.
            PhoneHost.SetLocation(false);
            Assert.Contains("task completed: SenseApiStateTask", PhoneHost.Events);
            Assert.Equal(false, TestPhone.Settings["Location"]);
        }
    }
}
