/*
 * These tests run the app's background tasks directly through PhoneHost.RunTask, naming each task
 * by its entry point, against the fake Device. They check the toasts, tile title, stored settings
 * and OEM update-check count left behind. The location and update-check tests run a task several
 * times in one session, so TestPhone.Settings carries state from run to run. The
 * ServiceUpdaterTask tests each build a MarketplaceUpdates.xml in a fresh install folder through
 * StartSenseDevice and vary one rule or device fact at a time.
 */
using System;
using System.IO;
using PhoneSdk;
using SenseInternalPRT;
using SenseSettings.Resources;
using Xunit;

namespace SenseSettings.Tests
{
    public class BackgroundTaskTests
    {
        private const string LOCATION_TASK = "SenseSettingsBackgroundTask.LocationSettingsTask";
        private const string UPDATE_CHECK_TASK = "SenseSettingsBackgroundTask.SenseUpdateCheckTask";
        private const string SERVICE_UPDATER_TASK = "SenseSettingsBackgroundTask.ServiceUpdaterTask";
        /// <summary>
        /// The trailing space lets a Version or other attribute be appended straight onto these
        /// Group, Name and ShowUpdateToast attributes.
        /// </summary>
        private const string SENSE_ENTRY = "Group='NsgExtA' Name='SenseService' ShowUpdateToast='true' ";

        [Fact]
        public void LocationSettingsTask_NotifiesOnlyWhenTheSettingChangesWhilePlacesAreOn()
        {
            TestPhone.Start();
            Device.GroupAccess[TestPhone.LOCATION] = SensorGroupAccess.ACCESS_ALL;

            PhoneHost.RunTask(LOCATION_TASK);
            // Two runs with location on and unchanged store true and raise no toast, so a toast
            // needs an actual change between runs.
            PhoneHost.RunTask(LOCATION_TASK);
            Assert.Equal(true, TestPhone.Settings["Location"]);
            Assert.Empty(Device.Toasts);

            Device.LocationEnabled = false;
            PhoneHost.RunTask(LOCATION_TASK);
            // A change while places are on gives exactly one toast: its key is the text and its
            // value the page URI the toast opens. The tile is also switched to its off title.
            var toast = Assert.Single(Device.Toasts);
            Assert.Equal(AppResources.LocationChangedToastText, toast.Key);
            Assert.Equal("/MainPage.xaml?appStart=true&ToastLaunch=1", toast.Value);
            Assert.Equal(AppResources.AppTileStringOff, Device.TileTitle);
            Assert.Equal(false, TestPhone.Settings["Location"]);
            Assert.Contains("task completed: LocationSettingsTask", PhoneHost.Events);

            // With places off a change is only stored.
            Device.GroupAccess[TestPhone.LOCATION] = SensorGroupAccess.ACCESS_NONE;
            Device.LocationEnabled = true;
            PhoneHost.RunTask(LOCATION_TASK);
            Assert.Single(Device.Toasts);
            Assert.Equal(true, TestPhone.Settings["Location"]);
        }

        [Fact]
        public void SenseUpdateCheckTask_StoresTheChangeDateThenShowsTheToastTwoDaysOn()
        {
            TestPhone.Start();
            TestPhone.Settings["SenseServiceVersion"] = "1.1.0.0";
            PhoneHost.RunTask(UPDATE_CHECK_TASK);
            Assert.False(TestPhone.Settings.ContainsKey("SenseServiceUpdateDate"));

            TestPhone.Settings["SenseServiceVersion"] = "1.0.0.0";
            PhoneHost.RunTask(UPDATE_CHECK_TASK);
            var saved = DateTime.FromFileTime(long.Parse((string)TestPhone.Settings["SenseServiceUpdateDate"]));
            Assert.InRange(saved, DateTime.Now.AddMinutes(-1), DateTime.Now);

            // A run right after recording the date, well inside two days, shows no toast.
            PhoneHost.RunTask(UPDATE_CHECK_TASK);
            Assert.Empty(Device.Toasts);

            // Backdating the date by two days and a minute passes the limit: the toast shows and
            // both keys are removed.
            TestPhone.Settings["SenseServiceUpdateDate"] = DateTime.Now.AddDays(-2).AddMinutes(-1).ToFileTime().ToString();
            PhoneHost.RunTask(UPDATE_CHECK_TASK);
            Assert.False(TestPhone.Settings.ContainsKey("SenseServiceUpdateDate"));
            Assert.False(TestPhone.Settings.ContainsKey("SenseServiceVersion"));
            Assert.Equal(AppResources.NLMotionDataLearnMoreLinkText, Assert.Single(Device.Toasts).Key);
        }

        // Sense enabled, its service installed at 1.1, OS 8.10, AK 14000; the install folder
        // holds only the test's update list.
        private static void StartSenseDevice(string serviceAttributes)
        {
            TestPhone.Start();
            Device.Registry["Software\\OEM\\Nokia\\sense\\Enabled"] = "1";
            Device.Registry[TestPhone.SENSE_PLUGIN + "\\Path"] = "SenseService.dll";
            Device.Os = new Version(8, 10);
            Device.Ak = 14000;
            // The install folder sits under DataFolder. Its XML wraps one Service element around
            // the given attributes, so a caller can close that element and open a second one.
            string folder = Path.Combine(PhoneHost.DataFolder, "install");
            Directory.CreateDirectory(Path.Combine(folder, "Updates"));
            File.WriteAllText(Path.Combine(folder, "Updates", "MarketplaceUpdates.xml"),
                "<MarketplaceUpdates><Service " + serviceAttributes + "/></MarketplaceUpdates>");
            PhoneHost.InstallFolder = folder;
        }

        [Fact]
        public void ServiceUpdaterTask_StartsTheOemCheckOnlyForANewerVersion()
        {
            // An available 1.2 against the installed 1.1 starts one check, while an equal 1.1
            // starts none.
            StartSenseDevice(SENSE_ENTRY + "Version='1.2.0.0'");
            PhoneHost.RunTask(SERVICE_UPDATER_TASK);
            Assert.Equal(1, Device.OemUpdateChecks);

            StartSenseDevice(SENSE_ENTRY + "Version='1.1.0.0'");
            PhoneHost.RunTask(SERVICE_UPDATER_TASK);
            Assert.Equal(0, Device.OemUpdateChecks);
        }

        /// <summary>
        /// Bounds are inclusive: Min and Max of 1.1 match installed 1.1, and MaxOS 8.10 matches OS
        /// 8.10. A bare "3" or a non-numeric MinAK counts as no entry. A missing installed version
        /// still counts, but a missing OS or AK fails any rule on it.
        /// </summary>
        [Theory]
        [InlineData("Version='1.2.0.0' MinVersion='1.1.0.0' MaxVersion='1.1.0.0' MinOS='8.10.0.0' MaxOS='8.10.0.0' MinAK='14000' MaxAK='14000'", "", 1)]
        [InlineData("Version='1.2.0.0'", "no installed version", 1)]
        [InlineData("Version='1.2.0.0' ShowUpdateToast='false'", "", 0)]
        [InlineData("Version='3'", "", 0)]
        [InlineData("Version='1.2.0.0' MinAK='x'", "", 0)]
        [InlineData("Version='1.2.0.0' MinVersion='1.2.0.0'", "", 0)]
        [InlineData("Version='1.2.0.0' MaxVersion='1.0.0.0'", "", 0)]
        [InlineData("Version='1.2.0.0' MinOS='8.20'", "", 0)]
        [InlineData("Version='1.2.0.0' MaxOS='8.0'", "", 0)]
        [InlineData("Version='1.2.0.0' MaxOS='8.10'", "", 1)]
        [InlineData("Version='1.2.0.0' MinOS='8.0'", "no OS", 0)]
        [InlineData("Version='1.2.0.0' MinAK='15000'", "", 0)]
        [InlineData("Version='1.2.0.0' MaxAK='13000'", "", 0)]
        [InlineData("Version='1.2.0.0' MaxAK='15000'", "no AK", 0)]
        [InlineData("Version='1.2.0.0'", "Sense disabled", 0)]
        [InlineData("Version='1.2.0.0'", "service not on the device", 0)]
        [InlineData("Version='1.2.0.0'", "unreadable installed version", 0)]
        public void ServiceUpdaterTask_RulesDecideWhetherAnEntryCounts(string attributes, string device, int checks)
        {
            // Rows that set ShowUpdateToast themselves get Group and Name inserted before Version
            // instead of the whole SENSE_ENTRY prefix. This keeps the attribute from appearing
            // twice, which would make the XML unreadable.
            StartSenseDevice(attributes.Contains("ShowUpdateToast") ? attributes.Replace("Version='1.2.0.0'", "Group='NsgExtA' Name='SenseService' Version='1.2.0.0'") : SENSE_ENTRY + attributes);
            string version = TestPhone.SENSE_PLUGIN + "\\Version";
            switch (device)
            {
                case "no installed version": Device.Registry.Remove(version); break;
                case "no OS": Device.Os = null; break;
                case "no AK": Device.Ak = null; break;
                case "Sense disabled": Device.Registry["Software\\OEM\\Nokia\\sense\\Enabled"] = "0"; break;
                case "service not on the device": Device.Registry.Remove(TestPhone.SENSE_PLUGIN + "\\Path"); break;
                case "unreadable installed version": Device.Registry[version] = "1.x"; break;
            }
            PhoneHost.RunTask(SERVICE_UPDATER_TASK);
            Assert.Equal(checks, Device.OemUpdateChecks);
        }

        [Fact]
        public void ServiceUpdaterTask_AnEntryWithoutGroupFailsTheWholeList()
        {
            // This string closes the first Service element and opens a second one. The first lacks
            // Group, so parsing fails and even the valid second entry starts no check.
            StartSenseDevice("Name='SenseService' Version='1.2.0.0' ShowUpdateToast='true'/><Service " + SENSE_ENTRY + "Version='1.2.0.0'");
            PhoneHost.RunTask(SERVICE_UPDATER_TASK);
            Assert.Equal(0, Device.OemUpdateChecks);
            Assert.Contains("error: ParseAvailableServiceUpdates: Missing attribute(s)", Device.Log);
        }
    }
}
