/*
 * Decides whether a newer build of any device service is on offer and, if so, passes the task's
 * deferral to OfflineUpdater.checkForOEMUpdates. Run loads Updates\MarketplaceUpdates.xml from the
 * package, and ParseServiceUpdates turns each Service element into a ServiceUpdate. The
 * synchronous CheckServiceUpdates then filters those entries against registry values, the OS
 * version and the AK value read through ServiceUpdaterUtils. An entry counts only if its toast
 * flag is set, the service is registered on the device, every configured limit is met and its
 * offered version is higher than the installed one. Any exception while loading, parsing or
 * checking makes the whole check report no update.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Windows.ApplicationModel;
using Windows.ApplicationModel.Background;
using Windows.Storage;
using ServiceUpdaterComponent;

namespace SenseSettingsBackgroundTask
{
    internal sealed class ServiceUpdaterTask : IBackgroundTask
    {
        private const string MARKETPLACE_UPDATES_FILE_NAME = "MarketplaceUpdates.xml";
        private const string TAG_MARKETPLACEUPDATES = "MarketplaceUpdates";
        private const string TAG_SERVICE = "Service";
        private const string ATTRIBUTE_PATH = "Path";

        private const string ATTRIBUTE_SHOW_UPDATE_TOAST = "ShowUpdateToast";
        private const string VALUE_TRUE = "true";
        private const string ATTRIBUTE_NAME = "Name";
        private const string ATTRIBUTE_GROUP = "Group";
        private const string ATTRIBUTE_VERSION = "Version";
        private const string ATTRIBUTE_DEFAULT_VERSION = "DefaultVersion";
        private const string ATTRIBUTE_MINAK = "MinAK";
        private const string ATTRIBUTE_MINVERSION = "MinVersion";
        private const string ATTRIBUTE_MAXVERSION = "MaxVersion";
        private const string ATTRIBUTE_MAXAK = "MaxAK";
        private const string ATTRIBUTE_MINOS = "MinOS";
        private const string ATTRIBUTE_MAXOS = "MaxOS";

        private const string OEM_DIRECTORY_PATH = "\\Data\\SharedData\\OEM\\Public\\";
        /// <summary>
        /// Root of the per-service registry keys; each service sits under its group and then its
        /// name below this path.
        /// </summary>
        private const string SERVICE_HOST_PLUGINS_PATH = "Software\\OEM\\Nokia\\NokiaSvcHost\\Plugins\\";
        private const string REGISTRY_VALUE_PLUGIN_PATH = "Path";
        private const string REGISTRY_VALUE_PLUGIN_VERSION = "Version";
        private const string UPDATES_DIRECTORY = "Updates";

        /// <summary>
        /// Registry key whose integer Enabled value must equal 1 before the Sense entry is
        /// considered at all.
        /// </summary>
        private const string REGISTRY_PATH_SENSE = "Software\\OEM\\Nokia\\sense\\";
        private const string REGISTRY_VALUE_SENSE_ENABLED = "Enabled";

        /// <summary>
        /// Group and name that identify the Sense entry; both are compared without regard to case.
        /// </summary>
        private const string SERVICE_GROUP_SENSE = "NsgExtA";
        private const string SERVICE_NAME_SENSE = "SenseService";

        public async void Run(IBackgroundTaskInstance taskInstance)
        {
            CancellationTokenSource cts = new CancellationTokenSource();

            taskInstance.Canceled +=
                delegate (IBackgroundTaskInstance sender, BackgroundTaskCancellationReason reason)
                {
                    cts.Cancel();
                };

            var deferral = taskInstance.GetDeferral();
            try
            {
                // OfflineUpdater is reached only when at least one offered version is newer than
                // the installed one. A thrown exception skips it, and the deferral is completed
                // afterwards either way.
                if (await CheckServiceUpdates())
                {
                    OfflineUpdater.checkForOEMUpdates(deferral, "");
                }
            }
            catch (Exception)
            {
            }

            deferral.Complete();
        }

        private async Task<bool> CheckServiceUpdates()
        {
            try
            {
                // The configuration is read from the app's install folder; a missing file throws
                // and makes the result false.
                StorageFile confFile = await Package.Current.InstalledLocation.GetFileAsync(
                    UPDATES_DIRECTORY + "\\" + MARKETPLACE_UPDATES_FILE_NAME);

                using (var confStream = await confFile.OpenStreamForReadAsync())
                {
                    // The stream stays open only while the document loads. Parse and check errors
                    // thrown by the synchronous overload are caught below too, so a single
                    // malformed entry or an unreadable installed version turns the result into
                    // false.
                    return CheckServiceUpdates(XDocument.Load(confStream));
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        private class ServiceUpdate
        {
            public ServiceUpdate()
            {
                ServiceName = "";
                GroupName = "";
                MinOs = new Version(0, 0, 0, 0);
                MaxOs = new Version(0, 0, 0, 0);
                MinAk = 0;
                MaxAk = 0;
                MinVersion = new Version(0, 0, 0, 0);
                MaxVersion = new Version(0, 0, 0, 0);
                DefaultVersion = new Version(1, 0, 0, 0);
                ServiceVersion = new Version(0, 0, 0, 0);
                ShowUpdateToast = false;
            }

            public Version ServiceVersion { get; set; }
            public string ServiceName { get; set; }
            public string GroupName { get; set; }
            public Version DefaultVersion { get; set; }

            public Version MinOs { get; set; }
            public Version MaxOs { get; set; }

            public Version MinVersion { get; set; }
            public Version MaxVersion { get; set; }

            public int MinAk { get; set; }
            public int MaxAk { get; set; }

            public bool ShowUpdateToast { get; set; }
        }

        /// <summary>
        /// Returns one entry per Service element, in document order. It throws if the root is
        /// wrong, an attribute cannot be parsed, or Name, Group or Version is blank, so no partial
        /// list is ever returned. Attributes that are left out keep the constructor defaults.
        /// </summary>
        private static IList<ServiceUpdate> ParseServiceUpdates(XDocument confXml)
        {
            LogInfo("ParseAvailableServiceUpdates: enter");
            // The name is compared with its namespace included, so a namespaced MarketplaceUpdates
            // root is rejected.
            if (!confXml.Root.Name.ToString().Equals(TAG_MARKETPLACEUPDATES))
            {
                LogError("ParseAvailableServiceUpdates: Invalid root element name");
                throw new Exception("Invalid root element name");
            }

            List<ServiceUpdate> serviceUpdates = new List<ServiceUpdate>();
            // Descendants matches Service elements at any depth, not only direct children of the
            // root.
            IEnumerable<XElement> serviceUpdateElements = confXml.Descendants(TAG_SERVICE);

            foreach (XElement serviceUpdateElement in serviceUpdateElements)
            {
                ServiceUpdate serviceUpdate = new ServiceUpdate();

                // Parse configuration elements
                string versionString = "";
                string showUpdateToast = "";
                try
                {
                    if (serviceUpdateElement.Attribute(ATTRIBUTE_NAME) != null)
                    {
                        serviceUpdate.ServiceName =
                            serviceUpdateElement.Attribute(ATTRIBUTE_NAME).Value;
                    }
                    if (serviceUpdateElement.Attribute(ATTRIBUTE_GROUP) != null)
                    {
                        serviceUpdate.GroupName =
                            serviceUpdateElement.Attribute(ATTRIBUTE_GROUP).Value;
                    }
                    if (serviceUpdateElement.Attribute(ATTRIBUTE_VERSION) != null)
                    {
                        versionString =
                            serviceUpdateElement.Attribute(ATTRIBUTE_VERSION).Value;
                    }
                    if (serviceUpdateElement.Attribute(ATTRIBUTE_MINVERSION) != null)
                    {
                        // Version(string) needs two to four dot-separated numbers, so "8.10" gives
                        // major 8 and minor 10 with build and revision undefined. A value such as
                        // "8" or "a.b" throws, and the throw is reported as a configuration
                        // failure.
                        serviceUpdate.MinVersion =
                            new Version(serviceUpdateElement.Attribute(ATTRIBUTE_MINVERSION).Value);
                    }
                    if (serviceUpdateElement.Attribute(ATTRIBUTE_MINAK) != null)
                    {
                        serviceUpdate.MinAk =
                            int.Parse(serviceUpdateElement.Attribute(ATTRIBUTE_MINAK).Value);
                    }
                    if (serviceUpdateElement.Attribute(ATTRIBUTE_MINOS) != null)
                    {
                        serviceUpdate.MinOs =
                            new Version(serviceUpdateElement.Attribute(ATTRIBUTE_MINOS).Value);
                    }
                    if (serviceUpdateElement.Attribute(ATTRIBUTE_MAXVERSION) != null)
                    {
                        serviceUpdate.MaxVersion =
                            new Version(serviceUpdateElement.Attribute(ATTRIBUTE_MAXVERSION).Value);
                    }
                    if (serviceUpdateElement.Attribute(ATTRIBUTE_MAXAK) != null)
                    {
                        serviceUpdate.MaxAk =
                            int.Parse(serviceUpdateElement.Attribute(ATTRIBUTE_MAXAK).Value);
                    }
                    if (serviceUpdateElement.Attribute(ATTRIBUTE_MAXOS) != null)
                    {
                        serviceUpdate.MaxOs =
                            new Version(serviceUpdateElement.Attribute(ATTRIBUTE_MAXOS).Value);
                    }
                    if (serviceUpdateElement.Attribute(ATTRIBUTE_DEFAULT_VERSION) != null)
                    {
                        serviceUpdate.DefaultVersion =
                            new Version(serviceUpdateElement.Attribute(ATTRIBUTE_DEFAULT_VERSION).Value);
                    }
                    if (serviceUpdateElement.Attribute(ATTRIBUTE_SHOW_UPDATE_TOAST) != null)
                    {
                        showUpdateToast =
                            serviceUpdateElement.Attribute(ATTRIBUTE_SHOW_UPDATE_TOAST).Value;
                    }
                }
                catch (Exception)
                {
                    LogError("ParseAvailableServiceUpdates: Failed to parse configuration");
                    throw new Exception("Failed to parse configuration");
                }

                // Check if all required configuration values are exited and they are non empty
                if (string.IsNullOrWhiteSpace(serviceUpdate.ServiceName) ||
                    string.IsNullOrWhiteSpace(serviceUpdate.GroupName) ||
                    string.IsNullOrWhiteSpace(versionString))
                {
                    LogError("ParseAvailableServiceUpdates: Missing attribute(s)");
                    throw new Exception("Missing attribute(s)");
                }

                LogInfo("ParseAvailableServiceUpdates: Service entry, group = " + serviceUpdate.GroupName + ", name = " +
                    serviceUpdate.ServiceName + ", version = " + versionString);

                try
                {
                    // Parsing happens only after the blank check, so a missing Version is logged
                    // as a missing attribute rather than a parse failure.
                    serviceUpdate.ServiceVersion = new Version(versionString);
                }
                catch (Exception)
                {
                    LogError("ParseAvailableServiceUpdates: Failed to parse configuration");
                    throw new Exception("Failed to parse configuration");
                }

                // The match ignores case, so "True" and "TRUE" both enable the toast; an absent
                // attribute leaves the empty string and yields false.
                serviceUpdate.ShowUpdateToast = showUpdateToast.ToLower().Equals(VALUE_TRUE.ToLower());

                serviceUpdates.Add(serviceUpdate);
            }

            return serviceUpdates;
        }

        /// <summary>
        /// Walks every entry without stopping at the first match, so the log records the outcome of
        /// each. The result is true if any entry passes all filters and offers a newer version.
        /// </summary>
        private bool CheckServiceUpdates(XDocument confXml)
        {
            LogInfo("CheckServiceUpdates: enter");
            bool updateAvailable = false;

            IList<ServiceUpdate> serviceUpdates = ParseServiceUpdates(confXml);

            foreach (ServiceUpdate serviceUpdate in serviceUpdates)
            {
                // Entries without the flag are ignored entirely, even when they offer a newer
                // version.
                if (!serviceUpdate.ShowUpdateToast)
                {
                    LogInfo("CheckServiceUpdates: No update toast enabled for this service, skipping");
                    continue;
                }

                if (serviceUpdate.GroupName.ToLower().Equals(SERVICE_GROUP_SENSE.ToLower()) &&
                    serviceUpdate.ServiceName.ToLower().Equals(SERVICE_NAME_SENSE.ToLower()))
                {
                    // This registry gate applies only to the Sense entry; every other service goes
                    // straight to the presence check.
                    int enabled = ServiceUpdaterUtils.GetRegistryValue(
                        REGISTRY_PATH_SENSE, REGISTRY_VALUE_SENSE_ENABLED);
                    if (enabled != 1)
                    {
                        LogInfo("CheckServiceUpdates: Sense service is not enabled on this device, skipping");
                        continue;
                    }
                }

                // Example: group NsgExtA and name SenseService give
                // Software\OEM\Nokia\NokiaSvcHost\Plugins\NsgExtA\SenseService. An empty Path
                // value under that key means the service is treated as not installed.
                string serviceRegistryPath = SERVICE_HOST_PLUGINS_PATH + serviceUpdate.GroupName + "\\" + serviceUpdate.ServiceName;
                string servicePath = ServiceUpdaterUtils.GetRegistryString(serviceRegistryPath,
                    REGISTRY_VALUE_PLUGIN_PATH);

                if (string.IsNullOrWhiteSpace(servicePath))
                {
                    LogInfo("CheckServiceUpdates: Service not present in device, skipping");
                    continue;
                }

                // Get version from registry or use a defaut value
                string versionString = ServiceUpdaterUtils.GetRegistryString(serviceRegistryPath,
                    REGISTRY_VALUE_PLUGIN_VERSION);
                Version installedServiceVersion;
                // An empty Version value falls back to DefaultVersion. A value that is present but
                // cannot be parsed aborts the whole check rather than skipping this entry.
                if (string.IsNullOrWhiteSpace(versionString))
                {
                    installedServiceVersion = serviceUpdate.DefaultVersion;
                }
                else
                {
                    try
                    {
                        installedServiceVersion = new Version(versionString);
                    }
                    catch (Exception)
                    {
                        LogError("CheckServiceUpdates: Failed to parse current service version");
                        throw new Exception("Failed to parse current service version");
                    }
                }
                LogInfo("CheckServiceUpdates: Current version = " + installedServiceVersion.ToString());

                // Check rule to see if device fullfills all the device requirements
                if (!serviceUpdate.MinVersion.Equals(new Version(0, 0, 0, 0)))
                {
                    if (installedServiceVersion < serviceUpdate.MinVersion)
                    {
                        LogInfo("CheckServiceUpdates: Min current service version doesn't match. Minimum = " +
                            serviceUpdate.MinVersion.ToString() + ", current = " + installedServiceVersion.ToString());
                        continue;
                    }
                }

                if (!serviceUpdate.MaxVersion.Equals(new Version(0, 0, 0, 0)))
                {
                    if (installedServiceVersion > serviceUpdate.MaxVersion)
                    {
                        LogInfo("CheckServiceUpdates: Max current service doesn't match. Maximum = " +
                            serviceUpdate.MaxVersion.ToString() + ", current = " + installedServiceVersion.ToString());
                        continue;
                    }
                }

                int majorOS = 0;
                int minorOS = 0;
                // The OS version is queried once per entry, and a failed query skips the entry
                // only when a MinOs or MaxOs limit is set.
                var error = ServiceUpdaterUtils.GetOSVersion(ref majorOS, ref minorOS);
                if (!serviceUpdate.MinOs.Equals(new Version(0, 0, 0, 0)))
                {
                    if (error != 0)
                    {
                        LogError("CheckServiceUpdates: Failed to query OS version, error = " + error);
                        continue;
                    }

                    // Build and revision are set to 0, which ranks above undefined parts. A device
                    // on 8.10 therefore meets a MinOs of "8.10", while a MinOs of "8.10.1"
                    // compares build 0 with 1 and is not met.
                    Version os = new Version(majorOS, minorOS, 0, 0);
                    if (os < serviceUpdate.MinOs)
                    {
                        LogInfo("CheckServiceUpdates: Min OS doesn't match. Minimum = " +
                            serviceUpdate.MinOs.ToString(2) + ", current = " + os.ToString(2));
                        continue;
                    }
                }

                if (!serviceUpdate.MaxOs.Equals(new Version(0, 0, 0, 0)))
                {
                    if (error != 0)
                    {
                        LogError("CheckServiceUpdates: Failed to query OS version, error = " + error);
                        continue;
                    }

                    // Build and revision stay undefined, so a device on the limit's own major and
                    // minor passes a two-part limit.
                    Version os = new Version(majorOS, minorOS);
                    if (os > serviceUpdate.MaxOs)
                    {
                        LogInfo("CheckServiceUpdates: Max OS doesn't match. Maximum = " +
                            serviceUpdate.MaxOs.ToString(2) + ", current = " + os.ToString(2));
                        continue;
                    }
                }

                int ak = 0;
                // As with the OS version, a failed AK query matters only when MinAk or MaxAk is
                // non-zero. Example: MinAk 3 with MaxAk 5 accepts an AK of 3, 4 or 5.
                error = ServiceUpdaterUtils.GetAKVersion(ref ak);
                if (serviceUpdate.MinAk != 0)
                {
                    if (error != 0)
                    {
                        LogError("CheckServiceUpdates: Failed to query AK version, error = " + error);
                        continue;
                    }

                    if (ak < serviceUpdate.MinAk)
                    {
                        LogInfo("CheckServiceUpdates: Min AK doesn't match. Minimum = " +
                            serviceUpdate.MinAk + ", current = " + ak);
                        continue;
                    }
                }

                if (serviceUpdate.MaxAk != 0)
                {
                    if (error != 0)
                    {
                        LogError("CheckServiceUpdates: Failed to query AK version, error = " + error);
                        continue;
                    }

                    if (ak > serviceUpdate.MaxAk)
                    {
                        LogInfo("CheckServiceUpdates: Max AK doesn't match. Maximum = " +
                            serviceUpdate.MaxAk + ", current = " + ak);
                        continue;
                    }
                }

                // Check if the offered service version is newer than the one installed
                if (serviceUpdate.ServiceVersion > installedServiceVersion)
                {
                    // The comparison is strictly greater, so an offered version equal to the
                    // installed one is not an update; one passing entry is enough for a true
                    // result.
                    updateAvailable = true;
                }
            }


            LogInfo("CheckServiceUpdates: Updates available: " + updateAvailable);

            return updateAvailable;
        }

        /// <summary>
        /// Thin static wrappers around the shared EtwLogging instance, so the static parser and the
        /// instance methods log the same way.
        /// </summary>
        internal static void LogInfo(string message)
        {
            EtwLogging.Instance().LogInfo(message);
        }

        internal static void LogWarning(string message)
        {
            EtwLogging.Instance().LogWarning(message);
        }

        internal static void LogError(string message)
        {
            EtwLogging.Instance().LogError(message);
        }
    }
}
