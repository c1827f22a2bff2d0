// Stand-in for the device's own components (the Sense service and its SDK, the service updater,
// the device toolkit, analytics): each reads and changes the one device state in Device.
// Written from the app's calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using PhoneSdk;
using SenseInternalPRT;
using Windows.ApplicationModel.Background;
using Windows.Devices.Geolocation;

namespace PhoneSdk
{
    /// <summary>
    /// The device's event log, which both logging components write to.
    /// </summary>
    public abstract class DeviceLogWriter
    {
        public void LogInfo(string message)
        {
            Device.Log.Add("info: " + message);
        }

        public void LogWarning(string message)
        {
            Device.Log.Add("warning: " + message);
        }

        public void LogError(string message)
        {
            Device.Log.Add("error: " + message);
        }
    }
}

namespace Lumia.Sense
{
    public enum Activity
    {
        Unknown,
        Idle,
        Moving,
        Stationary,
        Walking,
        Running,
        Biking,
        InVehicle
    }

    public enum SenseError
    {
        GeneralFailure
    }

    public sealed class MotionDataSettings
    {
        public bool LocationEnabled { get; internal set; }
        public bool PlacesVisited { get; internal set; }
    }

    public sealed class ActivityMonitorReading
    {
        public Activity Mode { get; internal set; }
        public DateTimeOffset Timestamp { get; internal set; }
    }

    public sealed class TrackPoint
    {
        public BasicGeoposition Position { get; internal set; }
        public DateTimeOffset Timestamp { get; internal set; }
    }

    public static class SenseTrigger
    {
        public static string SenseApiStateChanged
        {
            get { return "SenseApiStateChanged"; }
        }
    }

    public static class SenseHelper
    {
        // Places visited is on when the location group has full access.
        public static Task<MotionDataSettings> GetSettingsAsync()
        {
            return Task.FromResult(new MotionDataSettings
            {
                LocationEnabled = Device.LocationEnabled,
                PlacesVisited = Device.GroupAccess[(byte)InternalSettingsGroups.LOCATION] == SensorGroupAccess.ACCESS_ALL
            });
        }

        public static Task<uint> GetSupportedApiSetAsync()
        {
            return Task.FromResult(Device.SupportedApiSet);
        }

        /// <summary>
        /// Gives GeneralFailure for every HRESULT, because the argument is ignored. The Sense SDK
        /// instead maps each HRESULT to its own SenseError.
        /// </summary>
        public static SenseError GetSenseError(int hresult)
        {
            return SenseError.GeneralFailure;
        }
    }

    public sealed class ActivityMonitor
    {
        public static Task<ActivityMonitor> GetDefaultAsync()
        {
            // Fails only when the device file names ActivityMonitor, and then throws an
            // InvalidOperationException. The real monitor fails according to the device's sensor
            // and Motion data settings.
            Device.Check("ActivityMonitor");
            return Task.FromResult(new ActivityMonitor());
        }

        /// <summary>
        /// Activating and deactivating do nothing in this stub, so GetActivityHistoryAsync returns
        /// the device file's readings whether or not the monitor was deactivated. In the SDK, these
        /// calls turn the monitor's use of the sensor off and on again.
        /// </summary>
        public Task ActivateAsync()
        {
            return Task.CompletedTask;
        }

        public Task DeactivateAsync()
        {
            return Task.CompletedTask;
        }

        public Task<IList<ActivityMonitorReading>> GetActivityHistoryAsync(DateTimeOffset startTime, TimeSpan duration)
        {
            IList<ActivityMonitorReading> readings = Device.Readings
                .Where(r => r.Timestamp >= startTime && r.Timestamp <= startTime + duration)
                .OrderBy(r => r.Timestamp).ToList();
            return Task.FromResult(readings);
        }
    }

    public sealed class TrackPointMonitor
    {
        public static Task<TrackPointMonitor> GetDefaultAsync()
        {
            // Like ActivityMonitor, this fails only when the device file names TrackPointMonitor,
            // not because location or Places visited is off on the device.
            Device.Check("TrackPointMonitor");
            return Task.FromResult(new TrackPointMonitor());
        }

        /// <summary>
        /// Empty in this stub, so the track points are readable without activating the monitor.
        /// </summary>
        public Task ActivateAsync()
        {
            return Task.CompletedTask;
        }

        public Task<IList<TrackPoint>> GetTrackPointsAsync(DateTimeOffset startTime, TimeSpan duration)
        {
            IList<TrackPoint> points = Device.TrackPoints
                .Where(p => p.Timestamp >= startTime && p.Timestamp <= startTime + duration)
                .OrderBy(p => p.Timestamp).ToList();
            return Task.FromResult(points);
        }
    }
}

namespace SenseInternalPRT
{
    public enum SensorGroupAccess
    {
        ACCESS_NONE,
        ACCESS_ALL
    }

    public enum InternalSettingsGroups : byte
    {
        NONLOCATION = 0,
        LOCATION = 1
    }

    public struct APIVersion
    {
        public uint RPCVersion;
        public string ServiceVersion;
    }

    /// <summary>
    /// The service's RPC interface. Every call returns 0 on success and 1 when the device file
    /// names it as failing.
    /// </summary>
    public sealed class SenseInterface
    {
        private const uint OK = 0;
        private const uint FAILED = 1;

        public uint InitializeRPC()
        {
            return Device.Fails("InitializeRPC") ? FAILED : OK;
        }

        public uint DeinitializeRPC()
        {
            return OK;
        }

        public uint GetAPIVersion(out APIVersion version)
        {
            version = new APIVersion { RPCVersion = Device.RpcVersion, ServiceVersion = Device.ServiceVersion };
            return Device.Fails("GetAPIVersion") ? FAILED : OK;
        }

        public uint GetAPIState(out bool enabled)
        {
            enabled = Device.ApiState;
            return Device.Fails("GetAPIState") ? FAILED : OK;
        }

        public uint SetAPIState(bool enabled)
        {
            if (Device.Fails("SetAPIState"))
            {
                return FAILED;
            }
            if (Device.ApiState != enabled)
            {
                Device.ApiState = enabled;
                Device.SenseStateChanged();
            }
            return OK;
        }

        public uint GetActiveTracksState(out bool enabled)
        {
            enabled = Device.ActiveTracks;
            return Device.Fails("GetActiveTracksState") ? FAILED : OK;
        }

        public uint SetActiveTracksState(bool enabled)
        {
            if (Device.Fails("SetActiveTracksState"))
            {
                return FAILED;
            }
            Device.ActiveTracks = enabled;
            return OK;
        }

        public uint GetGroupState(byte group, out SensorGroupAccess access)
        {
            access = Device.GroupAccess[group];
            return Device.Fails("GetGroupState") ? FAILED : OK;
        }

        public uint SetGroupState(byte group, SensorGroupAccess access)
        {
            if (Device.Fails("SetGroupState"))
            {
                return FAILED;
            }
            if (Device.GroupAccess[group] != access)
            {
                Device.GroupAccess[group] = access;
                Device.SenseStateChanged();
            }
            return OK;
        }

        // The location group's data are the track points.
        public uint ClearGroupData(byte group)
        {
            if (Device.Fails("ClearGroupData"))
            {
                return FAILED;
            }
            if (group == (byte)InternalSettingsGroups.LOCATION)
            {
                Device.TrackPoints.Clear();
            }
            else
            {
                Device.Readings.Clear();
            }
            return OK;
        }

        public uint ClearMotionData()
        {
            if (Device.Fails("ClearMotionData"))
            {
                return FAILED;
            }
            Device.Readings.Clear();
            Device.TrackPoints.Clear();
            return OK;
        }

        public string GetSenseApps()
        {
            return Device.SenseApps;
        }
    }
}

namespace SenseSettingsPRT
{
    public sealed class CETWLogging : DeviceLogWriter
    {
        private static readonly CETWLogging _instance = new CETWLogging();

        public static CETWLogging Instance()
        {
            return _instance;
        }
    }
}

namespace ServiceUpdaterComponent
{
    public sealed class EtwLogging : DeviceLogWriter
    {
        private static readonly EtwLogging _instance = new EtwLogging();

        public static EtwLogging Instance()
        {
            return _instance;
        }
    }

    public static class ToastSender
    {
        public static void SendToast(Guid appId, string navigationUri, string text1, string text2)
        {
            Device.Toasts.Add(new KeyValuePair<string, string>(text1, navigationUri));
            PhoneHost.Event("toast: " + text1 + " -> " + navigationUri);
        }
    }

    public static class TileUpdater
    {
        // The tile shows the text elements of the tile XML.
        public static void UpdateTile(string tileId, string tileXml)
        {
            Device.SetTile(string.Concat(XDocument.Parse(tileXml).Descendants("text").Select(t => t.Value)), tileXml);
        }
    }

    public static class ServiceUpdaterUtils
    {
        private const int ERROR_NOT_FOUND = 1168;

        public static string GetRegistryString(string path, string name)
        {
            string value;
            return Device.Registry.TryGetValue(Device.RegistryKey(path, name), out value) ? value : "";
        }

        public static int GetRegistryValue(string path, string name)
        {
            int value;
            return int.TryParse(GetRegistryString(path, name), out value) ? value : 0;
        }

        public static int GetOSVersion(ref int major, ref int minor)
        {
            if (Device.Os == null)
            {
                return ERROR_NOT_FOUND;
            }
            major = Device.Os.Major;
            minor = Device.Os.Minor;
            return 0;
        }

        public static int GetAKVersion(ref int ak)
        {
            if (Device.Ak == null)
            {
                return ERROR_NOT_FOUND;
            }
            ak = Device.Ak.Value;
            return 0;
        }
    }

    public static class OfflineUpdater
    {
        public static void checkForOEMUpdates(BackgroundTaskDeferral deferral, string arguments)
        {
            Device.OemUpdateChecks++;
            PhoneHost.Event("OEM update check started");
        }
    }
}

namespace MarketplaceUpdate
{
    public sealed class ServiceUpdate
    {
        public string GroupName { get; internal set; }
        public string ServiceName { get; internal set; }
        public Version ServiceVersion { get; internal set; }
    }

    /// <summary>
    /// Compares the update list bundled with the app with the versions in the device registry;
    /// installing writes the new version to the registry, and a reboot makes the service run it.
    /// </summary>
    public static class ServiceUpdater
    {
        internal const string PLUGINS_PATH = "Software\\OEM\\Nokia\\NokiaSvcHost\\Plugins\\";

        // No list given means the one bundled with the app.
        public static IList<ServiceUpdate> GetAvailableServiceUpdates(string updateList)
        {
            string path = updateList ?? Path.Combine(PhoneHost.InstallFolder, "Updates", "MarketplaceUpdates.xml");
            return XDocument.Load(path).Descendants("Service").Select(s => new ServiceUpdate
            {
                GroupName = (string)s.Attribute("Group"),
                ServiceName = (string)s.Attribute("Name"),
                ServiceVersion = new Version((string)s.Attribute("Version"))
            }).ToList();
        }

        public static Version GetCurrentServiceVersion(ServiceUpdate update)
        {
            string version = RegistryVersion(update);
            return string.IsNullOrEmpty(version) ? new Version(1, 0, 0, 0) : new Version(version);
        }

        public static bool ProcessServiceUpdates(string updateList)
        {
            bool installed = false;
            foreach (var update in GetAvailableServiceUpdates(updateList))
            {
                if (update.ServiceVersion > GetCurrentServiceVersion(update))
                {
                    Device.Registry[Device.RegistryKey(PLUGINS_PATH + update.GroupName + "\\" + update.ServiceName, "Version")] = update.ServiceVersion.ToString();
                    PhoneHost.Event("service update installed: " + update.ServiceName + " " + update.ServiceVersion);
                    installed = true;
                }
            }
            return installed;
        }

        private static string RegistryVersion(ServiceUpdate update)
        {
            string value;
            Device.Registry.TryGetValue(Device.RegistryKey(PLUGINS_PATH + update.GroupName + "\\" + update.ServiceName, "Version"), out value);
            return value;
        }
    }
}

namespace Nokia.DeviceToolkit.WinPRT
{
    public sealed class DeviceToolkitClient : IDisposable
    {
        public DeviceToolkitClient()
        {
            Device.Check("DeviceToolkit");
        }

        public void SystemReboot()
        {
            Device.Reboot();
        }

        public void Dispose()
        {
        }
    }
}

namespace Nokia.Analytics
{
    public enum AnalyticsConsentStatus
    {
        Unknown,
        Okay,
        Denied
    }

    public class AnalyticsCustomParameters
    {
    }

    public class AnalyticsPrivacyInfo
    {
        public AnalyticsConsentStatus ApplicationSpecificConsent { get; set; }
    }

    /// <summary>
    /// Writes the events to the device log.
    /// </summary>
    public class AnalyticsLogging
    {
        public void LogUserActivity(string screen, string eventId)
        {
            Device.Log.Add("analytics: user " + screen + ": " + eventId);
        }

        public void LogDomainActivity(string screen, string eventId)
        {
            Device.Log.Add("analytics: domain " + screen + ": " + eventId);
        }

        public void LogDomainActivity(string screen, string eventId, AnalyticsCustomParameters customParameters)
        {
            LogDomainActivity(screen, eventId);
        }
    }

    public class AnalyticsHandle
    {
        private AnalyticsHandle()
        {
            Logging = new AnalyticsLogging();
            PrivacyInfo = new AnalyticsPrivacyInfo();
        }

        public AnalyticsLogging Logging { get; private set; }
        public AnalyticsPrivacyInfo PrivacyInfo { get; private set; }

        // The handle is built later on the UI thread, and the proxy told then.
        public static void BeginGetInstanceAsync(string appKey, string appName, string appVersion, AnalyticsHandleAsyncProxy proxy)
        {
            PhoneHost.Post(() =>
            {
                proxy.Handle = new AnalyticsHandle();
                Device.Log.Add("analytics: handle for " + appName + " " + appVersion);
                proxy.RaiseHandleConstructed();
            });
        }

        public static void Activate(string screen)
        {
            Device.Log.Add("analytics: session activated " + screen);
        }

        public static void Deactivate(string screen)
        {
            Device.Log.Add("analytics: session deactivated " + screen);
        }
    }

    public class AnalyticsHandleAsyncProxy
    {
        public AnalyticsHandle Handle { get; internal set; }

        public event Action<AnalyticsHandleAsyncProxy> HandleConstructionNotification;

        internal void RaiseHandleConstructed()
        {
            if (HandleConstructionNotification != null)
            {
                HandleConstructionNotification(this);
            }
        }

        public void Start(string screen, AnalyticsCustomParameters customParameters)
        {
            Device.Log.Add("analytics: session started " + screen);
        }

        public void Stop(string screen)
        {
            Device.Log.Add("analytics: session stopped " + screen);
        }
    }
}
