// Stand-in for the device: the one device state that every stand-in reads and changes, loaded
// from the XML device file that the user writes (see README).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Lumia.Sense;
using SenseInternalPRT;
using Windows.ApplicationModel;
using Windows.Devices.Geolocation;

namespace PhoneSdk
{
    public static class Device
    {
        private const string SENSE_PLUGIN_PATH = "Software\\OEM\\Nokia\\NokiaSvcHost\\Plugins\\NsgExtA\\SenseService";

        // The Sense service
        public static uint RpcVersion;
        public static string ServiceVersion;
        public static bool ApiState;
        public static bool ActiveTracks;
        public static uint SupportedApiSet;
        public static Dictionary<byte, SensorGroupAccess> GroupAccess;
        public static string SenseApps;
        public static List<ActivityMonitorReading> Readings;
        public static List<TrackPoint> TrackPoints;

        // The rest of the phone
        public static bool LocationEnabled;
        public static List<Package> Packages;
        public static Dictionary<string, string> Registry;
        public static Version Os;
        public static int? Ak;
        public static double ScaleFactor;

        // Calls that fail, by name (e.g. GetActiveTracksState, ActivityMonitor, TrackPointMonitor).
        public static HashSet<string> Failing;

        // What the phone shows or did
        public static string TileTitle;
        public static string TileXml;
        public static List<KeyValuePair<string, string>> Toasts;
        public static bool RebootRequested;
        public static int OemUpdateChecks;
        public static List<string> Log;

        static Device()
        {
            Reset();
        }

        public static void Reset()
        {
            RpcVersion = 1030;
            ServiceVersion = "1.0.0.0";
            ApiState = true;
            ActiveTracks = false;
            SupportedApiSet = 3;
            GroupAccess = new Dictionary<byte, SensorGroupAccess>
            {
                { (byte)InternalSettingsGroups.NONLOCATION, SensorGroupAccess.ACCESS_NONE },
                { (byte)InternalSettingsGroups.LOCATION, SensorGroupAccess.ACCESS_NONE }
            };
            SenseApps = "";
            Readings = new List<ActivityMonitorReading>();
            TrackPoints = new List<TrackPoint>();
            LocationEnabled = true;
            Packages = new List<Package>();
            Registry = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            Os = null;
            Ak = null;
            ScaleFactor = 1;
            Failing = new HashSet<string>();
            TileTitle = null;
            TileXml = null;
            Toasts = new List<KeyValuePair<string, string>>();
            RebootRequested = false;
            OemUpdateChecks = 0;
            Log = new List<string>();
        }

        public static void Load(string deviceFile)
        {
            Parse(XDocument.Load(deviceFile), Path.GetDirectoryName(Path.GetFullPath(deviceFile)));
        }

        /// <summary>
        /// Reads a device file; times are minutes before now, and logo files are relative to
        /// baseFolder.
        /// </summary>
        public static void Parse(XDocument device, string baseFolder)
        {
            Reset();
            var root = device.Root;
            var sense = root.Element("Sense");
            if (sense != null)
            {
                RpcVersion = (uint?)sense.Attribute("rpcVersion") ?? RpcVersion;
                ServiceVersion = (string)sense.Attribute("serviceVersion") ?? ServiceVersion;
                ApiState = (bool?)sense.Attribute("apiState") ?? ApiState;
                ActiveTracks = (bool?)sense.Attribute("activeTracks") ?? ActiveTracks;
                SupportedApiSet = (uint?)sense.Attribute("supportedApiSet") ?? SupportedApiSet;
                ReadAccess(sense, "nonLocation", InternalSettingsGroups.NONLOCATION);
                ReadAccess(sense, "location", InternalSettingsGroups.LOCATION);
                SenseApps = (string)sense.Attribute("apps") ?? SenseApps;
            }
            LocationEnabled = (bool?)root.Elements("SystemLocation").Attributes("enabled").FirstOrDefault() ?? LocationEnabled;
            foreach (var fail in root.Elements("Fail"))
            {
                Failing.Add((string)fail.Attribute("call"));
            }
            foreach (var reading in root.Elements("Reading"))
            {
                Readings.Add(new ActivityMonitorReading
                {
                    Mode = (Activity)Enum.Parse(typeof(Activity), (string)reading.Attribute("mode"), true),
                    Timestamp = Ago(reading)
                });
            }
            foreach (var point in root.Elements("TrackPoint"))
            {
                TrackPoints.Add(new TrackPoint
                {
                    Position = new BasicGeoposition { Latitude = (double)point.Attribute("latitude"), Longitude = (double)point.Attribute("longitude") },
                    Timestamp = Ago(point)
                });
            }
            foreach (var package in root.Elements("Package"))
            {
                var installed = new Package();
                installed.Id.ProductId = (string)package.Attribute("productId");
                installed.Id.Name = (string)package.Attribute("name");
                var logo = (string)package.Attribute("logo");
                installed.LogoPath = logo == null ? null : Path.Combine(baseFolder, logo);
                Packages.Add(installed);
            }
            foreach (var value in root.Elements("Registry"))
            {
                Registry[RegistryKey((string)value.Attribute("path"), (string)value.Attribute("name"))] = (string)value.Attribute("value");
            }
            var os = (string)root.Elements("Os").Attributes("version").FirstOrDefault();
            Os = os == null ? null : Version.Parse(os.Contains('.') ? os : os + ".0");
            Ak = (int?)root.Elements("Ak").Attributes("version").FirstOrDefault();
            ScaleFactor = (double?)root.Elements("Screen").Attributes("scaleFactor").FirstOrDefault() ?? ScaleFactor;
        }

        private static void ReadAccess(XElement sense, string attribute, InternalSettingsGroups group)
        {
            var access = (string)sense.Attribute(attribute);
            if (access != null)
            {
                GroupAccess[(byte)group] = (SensorGroupAccess)Enum.Parse(typeof(SensorGroupAccess), access, true);
            }
        }

        private static DateTimeOffset Ago(XElement element)
        {
            return DateTimeOffset.Now.AddMinutes(-double.Parse((string)element.Attribute("minutesAgo"), CultureInfo.InvariantCulture));
        }

        public static bool Fails(string call)
        {
            return Failing.Contains(call);
        }

        internal static void Check(string call)
        {
            if (Fails(call))
            {
                throw new InvalidOperationException(call + " failed");
            }
        }

        internal static string RegistryKey(string path, string name)
        {
            return path.TrimEnd('\\') + "\\" + name;
        }

        public static void SetLocation(bool enabled)
        {
            if (LocationEnabled != enabled)
            {
                LocationEnabled = enabled;
                SenseStateChanged();
            }
        }

        // The service's state change fires the Sense trigger.
        internal static void SenseStateChanged()
        {
            PhoneHost.FireTrigger(SenseTrigger.SenseApiStateChanged);
        }

        internal static void SetTile(string title, string xml)
        {
            TileTitle = title;
            TileXml = xml;
            PhoneHost.Event("tile: " + title);
        }

        internal static void Reboot()
        {
            RebootRequested = true;
            PhoneHost.Event("device reboot requested");
        }

        // The requested reboot: the service then runs the version that was installed into the
        // registry.
        internal static void Boot()
        {
            string installed;
            if (Registry.TryGetValue(RegistryKey(SENSE_PLUGIN_PATH, "Version"), out installed))
            {
                ServiceVersion = installed;
            }
            RebootRequested = false;
        }
    }
}
