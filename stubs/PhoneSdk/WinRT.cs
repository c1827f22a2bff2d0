// Stand-in for the phone's WinRT APIs (Windows.*) and the stream extensions that bridge them to
// .NET: app data on disk, background tasks run by the host, shell launches, location.
// Written from the app's calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using PhoneSdk;
using Windows.ApplicationModel.Background;
using Windows.Storage;
using Windows.Storage.Streams;

namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);
}

namespace Windows.Storage.Streams
{
    public interface IRandomAccessStream : IDisposable
    {
    }

    internal sealed class FileRandomAccessStream : IRandomAccessStream
    {
        internal readonly Stream Stream;

        internal FileRandomAccessStream(Stream stream)
        {
            Stream = stream;
        }

        public void Dispose()
        {
            Stream.Dispose();
        }
    }
}

namespace System.IO
{
    public static class WindowsRuntimeStorageExtensions
    {
        public static Task<Stream> OpenStreamForReadAsync(this IStorageFile windowsRuntimeFile)
        {
            return Task.FromResult<Stream>(File.OpenRead(windowsRuntimeFile.Path));
        }
    }

    public static class WindowsRuntimeStreamExtensions
    {
        public static Stream AsStream(this IRandomAccessStream windowsRuntimeStream)
        {
            return ((FileRandomAccessStream)windowsRuntimeStream).Stream;
        }
    }
}

namespace Windows.Storage
{
    public enum FileAccessMode
    {
        Read,
        ReadWrite
    }

    public enum NameCollisionOption
    {
        GenerateUniqueName,
        ReplaceExisting,
        FailIfExists
    }

    public interface IStorageFile
    {
        string Path { get; }
    }

    public sealed class StorageFile : IStorageFile
    {
        internal StorageFile(string path)
        {
            Path = path;
        }

        public string Path { get; private set; }

        public Task<IRandomAccessStream> OpenAsync(FileAccessMode accessMode)
        {
            // The access mode is ignored and the file always opens read-only, so writing through
            // the returned stream fails even for ReadWrite, unlike WinRT, which opens it for
            // writing.
            return Task.FromResult<IRandomAccessStream>(new FileRandomAccessStream(File.OpenRead(Path)));
        }
    }

    public sealed class StorageFolder
    {
        internal StorageFolder(string path)
        {
            Path = path;
        }

        public string Path { get; private set; }

        // Names may use the phone's backslashes.
        public Task<StorageFile> GetFileAsync(string name)
        {
            string path = global::System.IO.Path.Combine(Path, name.Replace('\\', global::System.IO.Path.DirectorySeparatorChar));
            if (!File.Exists(path))
            {
                // The exception is thrown when the method is called, before any task is returned,
                // whereas WinRT reports a missing file through the returned operation.
                throw new FileNotFoundException("File not found", name);
            }
            return Task.FromResult(new StorageFile(path));
        }
    }

    /// <summary>
    /// Settings values, written to the app's data folder on every change.
    /// </summary>
    public sealed class ApplicationDataContainerSettings
    {
        private readonly StoredValues _values;

        internal ApplicationDataContainerSettings(StoredValues values)
        {
            _values = values;
        }

        public object this[string key]
        {
            // A key that is not stored throws KeyNotFoundException in this stub, unlike WinRT
            // settings, where a missing key reads as null.
            get { return _values.Items[key]; }
            set
            {
                _values.Items[key] = value;
                _values.Save();
            }
        }

        public int Count
        {
            get { return _values.Items.Count; }
        }

        public bool ContainsKey(string key)
        {
            return _values.Items.ContainsKey(key);
        }

        public bool Remove(string key)
        {
            bool removed = _values.Items.Remove(key);
            _values.Save();
            return removed;
        }
    }

    public sealed class ApplicationDataContainer
    {
        internal ApplicationDataContainer(StoredValues values)
        {
            Values = new ApplicationDataContainerSettings(values);
        }

        public ApplicationDataContainerSettings Values { get; private set; }
    }

    public sealed class ApplicationData
    {
        private static ApplicationData _current;
        private readonly string _folder;

        private ApplicationData()
        {
            _folder = PhoneHost.DataFolder;
            LocalSettings = new ApplicationDataContainer(new StoredValues("LocalSettings.xml"));
            string local = global::System.IO.Path.Combine(_folder, "LocalFolder");
            Directory.CreateDirectory(local);
            LocalFolder = new StorageFolder(local);
        }

        public static ApplicationData Current
        {
            get
            {
                if (_current == null || _current._folder != PhoneHost.DataFolder)
                {
                    _current = new ApplicationData();
                }
                return _current;
            }
        }

        public ApplicationDataContainer LocalSettings { get; private set; }
        public StorageFolder LocalFolder { get; private set; }
    }
}

namespace Windows.ApplicationModel
{
    public sealed class PackageId
    {
        public string ProductId { get; internal set; }
        public string Name { get; internal set; }
    }

    /// <summary>
    /// An installed app: the device file lists them; Current is this app, installed in the
    /// host's install folder.
    /// </summary>
    public sealed class Package
    {
        internal string LogoPath;

        internal Package()
        {
            Id = new PackageId();
        }

        public static Package Current
        {
            // Each read builds a new Package whose Id has no Name or ProductId set, unlike the
            // platform's Package.Current, whose Id carries the app's identity.
            get { return new Package { InstalledLocation = new StorageFolder(PhoneHost.InstallFolder) }; }
        }

        public PackageId Id { get; private set; }
        public StorageFolder InstalledLocation { get; private set; }

        // The token names the logo file that the shared storage hands out.
        public string GetThumbnailToken()
        {
            return LogoPath;
        }

        public void Launch(string parameters)
        {
            PhoneHost.Event("app launched: " + Id.Name);
            PhoneHost.SendToBackground();
        }
    }
}

namespace Windows.ApplicationModel.Store
{
    public static class CurrentApp
    {
        // The ProductID of the installed manifest.
        public static Guid AppId
        {
            get
            {
                string manifest = Path.Combine(PhoneHost.InstallFolder, PhoneHost.MANIFEST);
                if (!File.Exists(manifest))
                {
                    return Guid.Empty;
                }
                return Guid.Parse(XDocument.Load(manifest).Descendants("App").First().Attribute("ProductID").Value);
            }
        }
    }
}

namespace Windows.Phone.Management.Deployment
{
    public static class InstallationManager
    {
        public static IEnumerable<Windows.ApplicationModel.Package> FindPackages()
        {
            return Device.Packages.ToList();
        }
    }
}

namespace Windows.Phone.Storage.SharedAccess
{
    public static class SharedStorageAccessManager
    {
        public static string GetSharedFileName(string fileToken)
        {
            return Path.GetFileName(fileToken);
        }

        public static Task<StorageFile> CopySharedFileAsync(StorageFolder destinationFolder, string desiredName, NameCollisionOption option, string fileToken)
        {
            string target = Path.Combine(destinationFolder.Path, desiredName);
            // Only ReplaceExisting overwrites; GenerateUniqueName behaves like FailIfExists, so
            // File.Copy throws on an existing name, while WinRT would pick a new unique name.
            File.Copy(fileToken, target, option == NameCollisionOption.ReplaceExisting);
            return Task.FromResult(new StorageFile(target));
        }
    }
}

namespace Windows.System
{
    public static class Launcher
    {
        public static Task<bool> LaunchUriAsync(Uri uri)
        {
            PhoneHost.Event("uri launched: " + uri);
            PhoneHost.SendToBackground();
            // The launch always reports success.
            return Task.FromResult(true);
        }
    }
}

namespace Windows.Devices.Geolocation
{
    public struct BasicGeoposition
    {
        public double Latitude;
        public double Longitude;
    }

    public sealed class Geopoint
    {
        internal Geopoint(BasicGeoposition position)
        {
            Position = position;
        }

        public BasicGeoposition Position { get; private set; }
    }

    public sealed class Geocoordinate
    {
        internal Geocoordinate(Geopoint point, double accuracy)
        {
            Point = point;
            Accuracy = accuracy;
        }

        public Geopoint Point { get; private set; }
        public double Accuracy { get; private set; }
    }

    public sealed class Geoposition
    {
        internal Geoposition(Geocoordinate coordinate)
        {
            Coordinate = coordinate;
        }

        public Geocoordinate Coordinate { get; private set; }
    }

    public sealed class PositionChangedEventArgs
    {
        internal PositionChangedEventArgs(Geoposition position)
        {
            Position = position;
        }

        public Geoposition Position { get; private set; }
    }

    /// <summary>
    /// Reports the fixes that the host gives (the shell's position command).
    /// </summary>
    public sealed class Geolocator
    {
        private Windows.Foundation.TypedEventHandler<Geolocator, PositionChangedEventArgs> _positionChanged;

        /// <summary>
        /// MovementThreshold and ReportInterval are stored but never used, so every position the
        /// host reports reaches the handlers, unlike the platform Geolocator, which filters by
        /// them.
        /// </summary>
        public double MovementThreshold { get; set; }
        public uint ReportInterval { get; set; }

        public event Windows.Foundation.TypedEventHandler<Geolocator, PositionChangedEventArgs> PositionChanged
        {
            add
            {
                _positionChanged += value;
                if (!PhoneHost.Geolocators.Contains(this))
                {
                    PhoneHost.Geolocators.Add(this);
                }
            }
            remove
            {
                _positionChanged -= value;
            }
        }

        internal void Report(double latitude, double longitude, double accuracy)
        {
            var position = new BasicGeoposition { Latitude = latitude, Longitude = longitude };
            if (_positionChanged != null)
            {
                _positionChanged(this, new PositionChangedEventArgs(new Geoposition(new Geocoordinate(new Geopoint(position), accuracy))));
            }
        }
    }
}

namespace Windows.ApplicationModel.Background
{
    public interface IBackgroundTask
    {
        void Run(IBackgroundTaskInstance taskInstance);
    }

    public enum BackgroundTaskCancellationReason
    {
        Abort,
        Terminating
    }

    public delegate void BackgroundTaskCanceledEventHandler(IBackgroundTaskInstance sender, BackgroundTaskCancellationReason reason);

    public interface IBackgroundTaskInstance
    {
        event BackgroundTaskCanceledEventHandler Canceled;

        BackgroundTaskDeferral GetDeferral();
    }

    public sealed class BackgroundTaskDeferral
    {
        private readonly string _taskName;
        private bool _completed;

        internal BackgroundTaskDeferral(string taskName)
        {
            _taskName = taskName;
        }

        public void Complete()
        {
            if (!_completed)
            {
                _completed = true;
                PhoneHost.Event("task completed: " + _taskName);
            }
        }
    }

    internal sealed class BackgroundTaskInstance : IBackgroundTaskInstance
    {
        private readonly string _taskName;

        internal BackgroundTaskInstance(string taskName)
        {
            _taskName = taskName;
        }

        /// <summary>
        /// Nothing raises Canceled in this stub, so a task never hears of cancellation.
        /// </summary>
        public event BackgroundTaskCanceledEventHandler Canceled;

        public BackgroundTaskDeferral GetDeferral()
        {
            return new BackgroundTaskDeferral(_taskName);
        }
    }

    public interface IBackgroundTrigger
    {
    }

    public sealed class TimeTrigger : IBackgroundTrigger
    {
        public TimeTrigger(uint freshnessTime, bool oneShot)
        {
            FreshnessTime = freshnessTime;
            OneShot = oneShot;
        }

        public uint FreshnessTime { get; private set; }
        public bool OneShot { get; private set; }
    }

    public sealed class DeviceManufacturerNotificationTrigger : IBackgroundTrigger
    {
        /// <summary>
        /// oneShot is ignored, so a manufacturer trigger keeps firing, unlike WinRT, where a
        /// one-shot trigger fires once.
        /// </summary>
        public DeviceManufacturerNotificationTrigger(string triggerQualifier, bool oneShot)
        {
            TriggerQualifier = triggerQualifier;
        }

        public string TriggerQualifier { get; private set; }
    }

    public interface IBackgroundCondition
    {
    }

    public enum SystemConditionType
    {
        Invalid,
        UserPresent,
        UserNotPresent
    }

    public sealed class SystemCondition : IBackgroundCondition
    {
        // The user counts as present.
        public SystemCondition(SystemConditionType conditionType)
        {
        }
    }

    public interface IBackgroundTaskRegistration
    {
        Guid TaskId { get; }
        string Name { get; }

        void Unregister(bool cancelTask);
    }

    /// <summary>
    /// A registered task; the host runs its entry point when its trigger fires.
    /// </summary>
    public sealed class BackgroundTaskRegistration : IBackgroundTaskRegistration
    {
        internal static readonly Dictionary<Guid, IBackgroundTaskRegistration> Registered = new Dictionary<Guid, IBackgroundTaskRegistration>();

        internal string EntryPoint;
        internal IBackgroundTrigger Trigger;
        internal double DueMinutes;

        internal BackgroundTaskRegistration()
        {
            TaskId = Guid.NewGuid();
        }

        // A copy, so that the caller may unregister while walking it.
        public static IReadOnlyDictionary<Guid, IBackgroundTaskRegistration> AllTasks
        {
            get { return new Dictionary<Guid, IBackgroundTaskRegistration>(Registered); }
        }

        public Guid TaskId { get; private set; }
        public string Name { get; internal set; }

        public void Unregister(bool cancelTask)
        {
            Registered.Remove(TaskId);
            PhoneHost.Event("task unregistered: " + Name);
        }
    }

    public sealed class BackgroundTaskBuilder
    {
        private IBackgroundTrigger _trigger;

        public string Name { get; set; }
        public string TaskEntryPoint { get; set; }

        public void SetTrigger(IBackgroundTrigger trigger)
        {
            _trigger = trigger;
        }

        public void AddCondition(IBackgroundCondition condition)
        {
        }

        public BackgroundTaskRegistration Register()
        {
            var registration = new BackgroundTaskRegistration { Name = Name, EntryPoint = TaskEntryPoint, Trigger = _trigger };
            var timeTrigger = _trigger as TimeTrigger;
            if (timeTrigger != null)
            {
                registration.DueMinutes = PhoneHost.Minutes + timeTrigger.FreshnessTime;
            }
            BackgroundTaskRegistration.Registered[registration.TaskId] = registration;
            PhoneHost.Event("task registered: " + Name + " (" + TaskEntryPoint + ")");
            return registration;
        }
    }

    public enum BackgroundAccessStatus
    {
        Unspecified,
        AllowedWithAlwaysOnRealTimeConnectivity,
        AllowedMayUseActiveRealTimeConnectivity,
        Denied
    }

    public static class BackgroundExecutionManager
    {
        private static BackgroundAccessStatus _status;

        public static Task<BackgroundAccessStatus> RequestAccessAsync()
        {
            // Access is always granted with this status; the platform may answer Denied.
            _status = BackgroundAccessStatus.AllowedMayUseActiveRealTimeConnectivity;
            return Task.FromResult(_status);
        }

        public static void RemoveAccess()
        {
            _status = BackgroundAccessStatus.Unspecified;
        }

        public static BackgroundAccessStatus GetAccessStatus()
        {
            return _status;
        }
    }
}
