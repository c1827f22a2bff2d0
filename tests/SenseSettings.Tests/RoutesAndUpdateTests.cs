/*
 * Exercises the app end to end through PhoneHost and Device, covering the recent places map, the
 * restart prompt after a service update, and the switch and clear button of the older main page.
 * Each scenario first calls TestPhone.Start to reset the shared static device. It then sets Device
 * fields, launches, taps controls, answers dialogs with a button index and asserts on the shown
 * page, controls, registry and stored settings.
 */
using System;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Windows.Controls;
using Lumia.Sense;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Maps.Controls;
using PhoneSdk;
using SenseInternalPRT;
using SenseSettings.Resources;
using Windows.ApplicationModel.Background;
using Windows.Devices.Geolocation;
using Xunit;

namespace SenseSettings.Tests
{
    public class RoutesAndUpdateTests
    {
        /// <summary>
        /// Gives the point added as the n-th (from 0) a timestamp of n - 60 minutes from now, so
        /// four points land at -60, -59, -58 and -57 minutes, oldest first in insertion order.
        /// </summary>
        private static void AddTrackPoint(double latitude, double longitude)
        {
            Device.TrackPoints.Add(new TrackPoint
            {
                Position = new BasicGeoposition { Latitude = latitude, Longitude = longitude },
                Timestamp = DateTimeOffset.Now.AddMinutes(Device.TrackPoints.Count - 60)
            });
        }

        // Recent places opens from MainPageV2 once places visited is on.
        private static Map OpenRecentPlaces()
        {
            // Location access must be set before Launch, since the page only offers recent places
            // when that access is granted.
            Device.GroupAccess[TestPhone.LOCATION] = SensorGroupAccess.ACCESS_ALL;
            PhoneHost.Launch();
            PhoneHost.Tap("recent places");
            Assert.IsType<RoutesPage>(PhoneHost.Page);
            return TestPhone.Find<Map>("Map1");
        }

        [Fact]
        public void RecentPlaces_RouteWithDotsAtStartTurnsAndEndAndMyPosition()
        {
            TestPhone.Start();
            AddTrackPoint(60.1699, 24.9384);
            AddTrackPoint(60.1720, 24.9410);
            AddTrackPoint(60.1741, 24.9436);
            AddTrackPoint(60.1741, 24.9500);
            var map = OpenRecentPlaces();
            // The polyline keeps all four points, but only three dots are expected. The second
            // point adds 0.0021 latitude and 0.0026 longitude, exactly like the third, so it lies
            // on a straight stretch and is not a turn.
            Assert.Equal(4, Assert.Single(map.MapElements.OfType<MapPolyline>()).Path.Count);
            Assert.Equal(new[] { 24.9384, 24.9436, 24.95 }, map.Layers[0].Select(dot => dot.GeoCoordinate.Longitude));
            var routeView = map.View;
            // The expected centre 24.9442 is the midpoint of 24.9384 and 24.95, and the expected
            // width 0.0116 is their difference.
            Assert.Equal(24.9442, routeView.Center.Longitude, 6);
            Assert.Equal(0.0116, routeView.WidthInDegrees, 6);

            // After two updates there is still one polygon and two items in the second layer, so
            // each update replaces the previous position marks instead of adding to them.
            PhoneHost.SetPosition(60.17, 24.95, 50);
            PhoneHost.SetPosition(60.171, 24.951, 20);
            Assert.Single(map.MapElements.OfType<MapPolygon>());
            Assert.Equal(2, map.Layers[1].Count);
            // While a route is shown, position updates must not move the view.
            Assert.Same(routeView, map.View);

            // Tapping the position mark centres on the latest fix, 60.171, at a fixed width of
            // 0.01.
            PhoneHost.Tap("Ellipse1");
            Assert.Equal(60.171, map.View.Center.Latitude, 6);
            Assert.Equal(0.01, map.View.WidthInDegrees, 6);

            // Once the page is left it no longer follows the position.
            PhoneHost.Back();
            // An update after Back must leave the map without elements.
            PhoneHost.SetPosition(60.18, 24.96, 10);
            Assert.Empty(map.MapElements);
        }

        [Fact]
        public void RecentPlaces_NarrowRouteIsWidenedNoRouteCentresOnceAndAFailingMonitorHidesThePage()
        {
            TestPhone.Start();
            AddTrackPoint(60.17, 24.95);
            AddTrackPoint(60.171, 24.9501);
            // The two points differ by only 0.0001 in longitude, and the expected width 0.0101 is
            // that span plus 0.01.
            Assert.Equal(0.0101, OpenRecentPlaces().View.WidthInDegrees, 6);

            // With no track points, the first fix centres the map at 60.2 and the second fix at
            // 60.3 leaves it there.
            TestPhone.Start();
            var map = OpenRecentPlaces();
            PhoneHost.SetPosition(60.2, 25.0, 30);
            PhoneHost.SetPosition(60.3, 25.1, 30);
            Assert.Equal(60.2, map.View.Center.Latitude, 6);

            TestPhone.Start();
            // A failing track point monitor must hide the whole layout and show the error dialog.
            Device.Failing.Add("TrackPointMonitor");
            OpenRecentPlaces();
            Assert.False(TestPhone.Shown("LayoutRoot"));
            Assert.Equal(AppResources.NLSensorCoreSDKWentWrongInfoText, PhoneHost.Dialog.Message);
        }

        [Fact]
        public void ServiceUpdate_RestartRequestsARebootAndShowsTheRebootPage()
        {
            TestPhone.Start();
            Device.ServiceVersion = "1.0.0.0";
            Device.Registry[TestPhone.SENSE_PLUGIN + "\\Version"] = "1.0.0.0";
            PhoneHost.Launch();
            Assert.Equal("1.1.0.0", Device.Registry[TestPhone.SENSE_PLUGIN + "\\Version"]);
            Assert.Equal(AppResources.NwwpMotionDatasRestartTitle, PhoneHost.Dialog.Caption);

            // Answer 0 chooses restart. The reboot page then stays shown after Back, the old
            // version is kept in settings, and FueTask is registered.
            PhoneHost.Answer(0);
            Assert.True(Device.RebootRequested);
            Assert.IsType<RebootPage>(PhoneHost.Page);
            PhoneHost.Back();
            Assert.IsType<RebootPage>(PhoneHost.Page);
            Assert.Equal("1.0.0.0", TestPhone.Settings["SenseServiceVersion"]);
            Assert.Contains(BackgroundTaskRegistration.Registered.Values.Cast<BackgroundTaskRegistration>(),
                t => t.Name == "FueTask" && t.EntryPoint == "SenseSettingsBackgroundTask.SenseUpdateCheckTask");

            // The restart happens when time moves on; the FUE task then sees the new version.
            PhoneHost.AdvanceTime(240);
            Assert.True(PhoneHost.Terminated);
            Assert.Equal("1.1.0.0", Device.ServiceVersion);
            Assert.True(TestPhone.Settings.ContainsKey("SenseServiceUpdateDate"));
        }

        [Fact]
        public void ServiceUpdate_LaterTerminatesAndANewerInstalledVersionAlsoPrompts()
        {
            TestPhone.Start();
            Device.Registry[TestPhone.SENSE_PLUGIN + "\\Version"] = "1.0.0.0";
            PhoneHost.Launch();
            // Answer 1 ends the app without a reboot.
            PhoneHost.Answer(1);
            Assert.True(PhoneHost.Terminated);
            Assert.False(Device.RebootRequested);

            TestPhone.Start();
            // Only the running version is older here, while the registry keeps 1.1.0.0. The prompt
            // still appears, but no "service update installed" event is logged.
            Device.ServiceVersion = "1.0.0.0";
            PhoneHost.Launch();
            Assert.DoesNotContain(PhoneHost.Events, e => e.StartsWith("service update installed"));
            Assert.Equal(AppResources.NwwpMotionDatasRestartTitle, PhoneHost.Dialog.Caption);
            Assert.Null(TestPhone.Find<TextBlock>("AppsNum").Text);

            // An unreachable service counts as the first version, so the prompt shows too.
            TestPhone.Start();
            Device.Failing.Add("InitializeRPC");
            // Start created its connection before the failure was listed, so a new one is made for
            // the failure to take effect.
            App.SenseApi = new SenseApi();
            PhoneHost.Launch();
            Assert.Equal(AppResources.NwwpMotionDatasRestartTitle, PhoneHost.Dialog.Caption);
        }

        [Fact]
        public void OlderMainPage_SwitchAsksConsentOnAndConfirmationOff()
        {
            TestPhone.Start();
            // According to the test names, RPC version 1029 selects the older main page.
            Device.RpcVersion = 1029;
            Device.ApiState = false;
            PhoneHost.Launch();
            var motionData = TestPhone.Find<ToggleSwitch>("SenseSwitch");
            Assert.False(motionData.IsChecked.Value);
            Assert.Equal(AppResources.NLSenseSDKMotionDataOffInfoText, TestPhone.Find<TextBlock>("IntroText").Text);

            // Answer 1 declines consent. The following tap and Back dismiss the dialog again, so
            // the switch and the API state stay off.
            PhoneHost.Tap("SenseSwitch");
            Assert.Equal(AppResources.NLSenseSDKConsentTitleText, PhoneHost.Dialog.Caption);
            PhoneHost.Answer(1);
            PhoneHost.Tap("SenseSwitch");
            PhoneHost.Back();
            Assert.False(motionData.IsChecked.Value);
            Assert.False(Device.ApiState);

            // Accepting consent turns the API on and stores DataCollectionAccepted.
            PhoneHost.Tap("SenseSwitch");
            PhoneHost.Answer(0);
            Assert.True(Device.ApiState);
            Assert.Equal(true, IsolatedStorageSettings.ApplicationSettings["DataCollectionAccepted"]);
            Assert.Equal(AppResources.NLSenseSDKToggleButtonOnText, motionData.Content);

            // Turning off asks for confirmation: answer 1 keeps the API on, and answer 0 turns it
            // off.
            PhoneHost.Tap("SenseSwitch");
            Assert.Equal(AppResources.NLSenseSDKTurnOffDialogTitleText, PhoneHost.Dialog.Caption);
            PhoneHost.Answer(1);
            Assert.True(Device.ApiState);
            PhoneHost.Tap("SenseSwitch");
            PhoneHost.Answer(0);
            Assert.False(Device.ApiState);
            Assert.False(motionData.IsChecked.Value);

            PhoneHost.Tap(AppResources.NLMotionDataLocationLinkText);
            Assert.Contains("uri launched: ms-settings-location:", PhoneHost.Events);
        }

        [Fact]
        public void OlderMainPage_ClearMotionDataBlocksAMinuteWhileCollecting()
        {
            TestPhone.Start();
            Device.RpcVersion = 1029;
            // One reading gives the clear action data to remove.
            Device.Readings.Add(new ActivityMonitorReading { Mode = Activity.Walking, Timestamp = DateTimeOffset.Now });
            PhoneHost.Launch();
            var clear = TestPhone.Find<Button>("ClearBtn");
            PhoneHost.Tap("ClearBtn");
            Assert.Equal(AppResources.NLSenseSDKClearMotionDataDialogTitleText, PhoneHost.Dialog.Caption);
            PhoneHost.Answer(0);
            Assert.Empty(Device.Readings);
            // Clearing disables the button. It is still disabled after the first half step of time
            // and enabled after the second.
            PhoneHost.AdvanceTime(0.5);
            Assert.False(clear.IsEnabled);
            PhoneHost.AdvanceTime(0.5);
            Assert.True(clear.IsEnabled);

            // A second clear after toggling the switch must record that no cached data remains.
            PhoneHost.Tap("SenseSwitch");
            PhoneHost.Answer(0);
            PhoneHost.Tap("ClearBtn");
            PhoneHost.Answer(0);
            Assert.Equal(false, IsolatedStorageSettings.ApplicationSettings["CacheDataAvailable"]);
        }
    }
}
