using System;
using System.IO;
using System.Windows;
using PhoneSdk;
using SenseInternalPRT;
using Windows.Storage;
using Xunit;

// The stand-in phone's state is static, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SenseSettings.Tests
{
    /// <summary>
    /// Starts the stand-in phone for a test: a fresh device with no service update pending and
    /// an empty app data folder.
    /// </summary>
    internal static class TestPhone
    {
        internal const string SENSE_PLUGIN = "Software\\OEM\\Nokia\\NokiaSvcHost\\Plugins\\NsgExtA\\SenseService";
        internal const byte LOCATION = (byte)InternalSettingsGroups.LOCATION;
        internal const byte NONLOCATION = (byte)InternalSettingsGroups.NONLOCATION;

        internal static void Start()
        {
            Device.Reset();
            // The bundled list's version is installed and running.
            Device.ServiceVersion = "1.1.0.0";
            Device.Registry[SENSE_PLUGIN + "\\Version"] = "1.1.0.0";
            // The app connects to the service once; each test has its own connection.
            App.SenseApi = new SenseApi();
            PhoneHost.Start(Path.Combine(Path.GetTempPath(), "SenseSettings.Tests", Guid.NewGuid().ToString("N")));
        }

        internal static T Find<T>(string name) where T : class
        {
            return PhoneHost.Find(name) as T;
        }

        internal static bool Shown(string name)
        {
            return PhoneHost.IsShown(PhoneHost.Find(name));
        }

        internal static ApplicationDataContainerSettings Settings
        {
            get { return ApplicationData.Current.LocalSettings.Values; }
        }
    }
}
