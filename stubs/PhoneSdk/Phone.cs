// Stand-in for the phone's own UI libraries (Microsoft.Phone.*, the toolkit, maps, XNA's Guide,
// System.Device.Location, IsolatedStorageSettings, ScreenSizeSupport): plain behaviour, no rendering.
// Written from the app's calls.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Device.Location;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Navigation;
using PhoneSdk;

namespace Microsoft.Phone.Controls
{
    public class PhoneApplicationPage : Page
    {
        public NavigationService NavigationService { get; internal set; }

        protected virtual void OnNavigatedTo(NavigationEventArgs e)
        {
        }

        protected virtual void OnNavigatedFrom(NavigationEventArgs e)
        {
        }

        protected virtual void OnNavigatingFrom(NavigatingCancelEventArgs e)
        {
        }

        protected virtual void OnBackKeyPress(CancelEventArgs e)
        {
        }

        internal void InvokeNavigatedTo(NavigationEventArgs e)
        {
            OnNavigatedTo(e);
        }

        internal void InvokeNavigatedFrom(NavigationEventArgs e)
        {
            OnNavigatedFrom(e);
        }

        internal void InvokeNavigatingFrom(NavigatingCancelEventArgs e)
        {
            OnNavigatingFrom(e);
        }

        internal void InvokeBackKeyPress(CancelEventArgs e)
        {
            OnBackKeyPress(e);
        }
    }

    /// <summary>
    /// Holds the page on show and the back stack. Navigation runs later on the UI thread, as on
    /// the phone, and the page class comes from the x:Class of the page's XAML.
    /// </summary>
    public class PhoneApplicationFrame : ContentControl
    {
        private readonly List<KeyValuePair<Uri, PhoneApplicationPage>> _backStack = new List<KeyValuePair<Uri, PhoneApplicationPage>>();
        private Uri _source;

        public PhoneApplicationFrame()
        {
            if (PhoneHost.Frame == null)
            {
                PhoneHost.Frame = this;
            }
        }

        public UriMapperBase UriMapper { get; set; }

        public event EventHandler<NavigationEventArgs> Navigated;
        public event EventHandler<NavigationFailedEventArgs> NavigationFailed;

        public bool CanGoBack
        {
            get { return _backStack.Count > 0; }
        }

        public bool Navigate(Uri source)
        {
            PhoneHost.Post(() => NavigateNow(source));
            return true;
        }

        public void GoBack()
        {
            PhoneHost.Post(GoBackNow);
        }

        public JournalEntry RemoveBackEntry()
        {
            if (_backStack.Count == 0)
            {
                return null;
            }
            var entry = _backStack[_backStack.Count - 1];
            _backStack.RemoveAt(_backStack.Count - 1);
            return new JournalEntry(entry.Key);
        }

        private void NavigateNow(Uri source)
        {
            var old = Content as PhoneApplicationPage;
            if (!LeavePage(old, source, NavigationMode.New))
            {
                return;
            }
            PhoneApplicationPage page;
            try
            {
                Uri mapped = UriMapper != null ? UriMapper.MapUri(source) : source;
                page = (PhoneApplicationPage)Activator.CreateInstance(XamlLoader.PageClass(mapped));
            }
            catch (Exception ex)
            {
                var error = ex.InnerException ?? ex;
                PhoneHost.Event("navigation failed: " + source + ": " + error.Message);
                if (NavigationFailed != null)
                {
                    NavigationFailed(this, new NavigationFailedEventArgs(source, error));
                }
                return;
            }
            if (old != null)
            {
                _backStack.Add(new KeyValuePair<Uri, PhoneApplicationPage>(_source, old));
            }
            Show(page, source, NavigationMode.New, old);
        }

        private void GoBackNow()
        {
            var old = Content as PhoneApplicationPage;
            var entry = _backStack[_backStack.Count - 1];
            if (!LeavePage(old, entry.Key, NavigationMode.Back))
            {
                return;
            }
            _backStack.RemoveAt(_backStack.Count - 1);
            Show(entry.Value, entry.Key, NavigationMode.Back, old);
        }

        private static bool LeavePage(PhoneApplicationPage old, Uri target, NavigationMode mode)
        {
            if (old == null)
            {
                return true;
            }
            var leaving = new NavigatingCancelEventArgs(target, mode);
            old.InvokeNavigatingFrom(leaving);
            return !leaving.Cancel;
        }

        // Only the launch itself is not started from inside the app.
        private void Show(PhoneApplicationPage page, Uri source, NavigationMode mode, PhoneApplicationPage old)
        {
            var e = new NavigationEventArgs(page, source, mode, old != null);
            _source = source;
            Content = page;
            page.NavigationService = new NavigationService(this);
            if (Navigated != null)
            {
                Navigated(this, e);
            }
            if (old != null)
            {
                old.InvokeNavigatedFrom(e);
            }
            page.InvokeNavigatedTo(e);
            PhoneHost.Post(page.RaiseLoaded);
        }

        // The app goes to the background: its page is left for another app.
        internal void LeaveForBackground()
        {
            ((PhoneApplicationPage)Content).InvokeNavigatedFrom(new NavigationEventArgs(null, new Uri("app://external/"), NavigationMode.New, false));
        }

        // Back from the background: the page is navigated to again, not by the app.
        internal void ReturnFromBackground()
        {
            var page = (PhoneApplicationPage)Content;
            var e = new NavigationEventArgs(page, _source, NavigationMode.Back, false);
            if (Navigated != null)
            {
                Navigated(this, e);
            }
            page.InvokeNavigatedTo(e);
        }
    }

    /// <summary>
    /// No transitions play here, unlike the toolkit's TransitionFrame, which animates the change
    /// from one page to the next.
    /// </summary>
    public class TransitionFrame : PhoneApplicationFrame
    {
    }

    public class ToggleSwitch : ContentControl
    {
        private bool? _isChecked = false;

        public object Header { get; set; }

        public bool? IsChecked
        {
            get { return _isChecked; }
            set
            {
                if (_isChecked == value)
                {
                    return;
                }
                _isChecked = value;
                // A null value raises Unchecked here, while the toolkit's ToggleSwitch raises
                // Indeterminate for null.
                var handler = value == true ? Checked : Unchecked;
                if (handler != null)
                {
                    handler(this, new RoutedEventArgs());
                }
            }
        }

        public event EventHandler<RoutedEventArgs> Checked;
        public event EventHandler<RoutedEventArgs> Unchecked;
    }

    public class ListPickerItem : ContentControl
    {
    }

    public class ListPicker : ItemsControl
    {
        private int _selectedIndex = -1;

        public object Header { get; set; }

        public int SelectedIndex
        {
            get { return _selectedIndex; }
            set
            {
                if (_selectedIndex == value)
                {
                    return;
                }
                _selectedIndex = value;
                if (SelectionChanged != null)
                {
                    SelectionChanged(this, new SelectionChangedEventArgs());
                }
            }
        }

        public event SelectionChangedEventHandler SelectionChanged;

        // The picker always shows an item once it has some.
        internal override void AddChild(object child)
        {
            base.AddChild(child);
            if (_selectedIndex < 0)
            {
                _selectedIndex = 0;
            }
        }
    }

    public enum CustomMessageBoxResult
    {
        LeftButton,
        RightButton,
        None
    }

    public class DismissingEventArgs : CancelEventArgs
    {
        public DismissingEventArgs(CustomMessageBoxResult result)
        {
            Result = result;
        }

        public CustomMessageBoxResult Result { get; private set; }
    }

    public class DismissedEventArgs : EventArgs
    {
        public DismissedEventArgs(CustomMessageBoxResult result)
        {
            Result = result;
        }

        public CustomMessageBoxResult Result { get; private set; }
    }

    /// <summary>
    /// Asks the host's user for a button or the back key; the back key reaches the page first,
    /// as on the phone.
    /// </summary>
    public class CustomMessageBox : ContentControl
    {
        public string Caption { get; set; }
        public string Message { get; set; }
        public object LeftButtonContent { get; set; }
        public object RightButtonContent { get; set; }

        public event EventHandler<DismissingEventArgs> Dismissing;
        public event EventHandler<DismissedEventArgs> Dismissed;

        public void Show()
        {
            var buttons = new[] { LeftButtonContent, RightButtonContent }.Where(b => b != null).Select(PhoneHost.TextOf).ToArray();
            PhoneHost.ShowDialog(new PendingDialog(Caption, Message ?? PhoneHost.TextOf(Content), buttons, Answer));
        }

        private void Answer(int? button)
        {
            if (button == null)
            {
                PhoneHost.PressBackOnPage();
            }
            var result = button == 0 ? CustomMessageBoxResult.LeftButton : button == 1 ? CustomMessageBoxResult.RightButton : CustomMessageBoxResult.None;
            var dismissing = new DismissingEventArgs(result);
            if (Dismissing != null)
            {
                Dismissing(this, dismissing);
            }
            if (dismissing.Cancel)
            {
                Show();
                return;
            }
            if (Dismissed != null)
            {
                Dismissed(this, new DismissedEventArgs(result));
            }
        }
    }

    public static class TiltEffect
    {
        private static readonly List<Type> _tiltableItems = new List<Type>();

        public static IList<Type> TiltableItems
        {
            get { return _tiltableItems; }
        }

        /// <summary>
        /// The value is dropped and nothing is set on the element, unlike the toolkit, which stores
        /// it in the IsTiltEnabled attached property so that the element tilts when pressed.
        /// </summary>
        public static void SetIsTiltEnabled(DependencyObject source, bool value)
        {
        }
    }
}

namespace Microsoft.Phone.Shell
{
    public enum IdleDetectionMode
    {
        Enabled,
        Disabled
    }

    public class LaunchingEventArgs : EventArgs
    {
    }

    public class ClosingEventArgs : EventArgs
    {
    }

    public class DeactivatedEventArgs : EventArgs
    {
    }

    public class ActivatedEventArgs : EventArgs
    {
        public bool IsApplicationInstancePreserved { get; internal set; }
    }

    /// <summary>
    /// The app's lifetime object; the host raises its events.
    /// </summary>
    public class PhoneApplicationService
    {
        private static PhoneApplicationService _current;

        public PhoneApplicationService()
        {
            _current = this;
        }

        public static PhoneApplicationService Current
        {
            get { return _current; }
        }

        /// <summary>
        /// The value is only stored and nothing acts on it, while the phone stops locking its
        /// screen for an idle user when this is Disabled.
        /// </summary>
        public IdleDetectionMode UserIdleDetectionMode { get; set; }

        public event EventHandler<LaunchingEventArgs> Launching;
        public event EventHandler<ClosingEventArgs> Closing;
        public event EventHandler<ActivatedEventArgs> Activated;
        public event EventHandler<DeactivatedEventArgs> Deactivated;

        internal void RaiseLaunching()
        {
            if (Launching != null)
            {
                Launching(this, new LaunchingEventArgs());
            }
        }

        internal void RaiseClosing()
        {
            if (Closing != null)
            {
                Closing(this, new ClosingEventArgs());
            }
        }

        internal void RaiseDeactivated()
        {
            if (Deactivated != null)
            {
                Deactivated(this, new DeactivatedEventArgs());
            }
        }

        // A dormant app comes back with its instance.
        internal void RaiseActivated()
        {
            if (Activated != null)
            {
                // The flag is always true here, while the phone passes false for an app that was
                // tombstoned. App code that rebuilds its state for that case is therefore never
                // reached from this stub.
                Activated(this, new ActivatedEventArgs { IsApplicationInstancePreserved = true });
            }
        }
    }

    public abstract class ShellTileData
    {
        public string Title { get; set; }
    }

    public class StandardTileData : ShellTileData
    {
    }

    /// <summary>
    /// The app's primary tile, which is always on the start screen.
    /// </summary>
    public sealed class ShellTile
    {
        private static readonly ShellTile _primary = new ShellTile();

        /// <summary>
        /// Only the primary tile is listed here, while the phone also lists every secondary tile
        /// the app has pinned.
        /// </summary>
        public static IEnumerable<ShellTile> ActiveTiles
        {
            get { return new[] { _primary }; }
        }

        public void Update(ShellTileData data)
        {
            Device.SetTile(data.Title, null);
        }

        /// <summary>
        /// The navigation URI is ignored and the primary tile is updated. The phone instead pins a
        /// new secondary tile that opens that URI.
        /// </summary>
        public static void Create(Uri navigationUri, ShellTileData initialData)
        {
            _primary.Update(initialData);
        }
    }
}

namespace Microsoft.Phone.Maps.Controls
{
    public enum MapAnimationKind
    {
        None,
        Linear,
        Parabolic
    }

    public class GeoCoordinateCollection : Collection<GeoCoordinate>
    {
    }

    public abstract class MapElement : DependencyObject
    {
    }

    public sealed class MapPolyline : MapElement
    {
        public Color StrokeColor { get; set; }
        public double StrokeThickness { get; set; }
        public GeoCoordinateCollection Path { get; set; }
    }

    public sealed class MapPolygon : MapElement
    {
        public MapPolygon()
        {
            Path = new GeoCoordinateCollection();
        }

        public Color StrokeColor { get; set; }
        public Color FillColor { get; set; }
        public double StrokeThickness { get; set; }
        public GeoCoordinateCollection Path { get; set; }
    }

    public sealed class MapOverlay : DependencyObject
    {
        public GeoCoordinate GeoCoordinate { get; set; }
        public object Content { get; set; }
        public Point PositionOrigin { get; set; }
    }

    public sealed class MapLayer : Collection<MapOverlay>
    {
    }

    /// <summary>
    /// Keeps what is drawn on it and the view that was last set; nothing is rendered.
    /// </summary>
    public sealed class Map : Control
    {
        public Map()
        {
            MapElements = new Collection<MapElement>();
            Layers = new Collection<MapLayer>();
        }

        public Collection<MapElement> MapElements { get; private set; }
        public Collection<MapLayer> Layers { get; private set; }
        public LocationRectangle View { get; private set; }

        /// <summary>
        /// The animation kind is ignored and the view changes at once, while the real map animates
        /// to the new view as asked.
        /// </summary>
        public void SetView(LocationRectangle boundingRectangle, MapAnimationKind animationKind)
        {
            View = boundingRectangle;
        }
    }
}

namespace System.Device.Location
{
    public class GeoCoordinate
    {
        public GeoCoordinate(double latitude, double longitude)
        {
            Latitude = latitude;
            Longitude = longitude;
        }

        public double Latitude { get; set; }
        public double Longitude { get; set; }
    }

    public class LocationRectangle
    {
        public LocationRectangle(double north, double west, double south, double east)
        {
            North = north;
            West = west;
            South = south;
            East = east;
        }

        public LocationRectangle(GeoCoordinate center, double width, double height)
            : this(center.Latitude + height / 2, center.Longitude - width / 2, center.Latitude - height / 2, center.Longitude + width / 2)
        {
        }

        public double North { get; set; }
        public double West { get; set; }
        public double South { get; set; }
        public double East { get; set; }

        public double WidthInDegrees
        {
            get { return East - West; }
        }

        public GeoCoordinate Center
        {
            get { return new GeoCoordinate((North + South) / 2, (West + East) / 2); }
        }

        public static LocationRectangle CreateBoundingRectangle(IEnumerable<GeoCoordinate> locations)
        {
            return new LocationRectangle(locations.Max(l => l.Latitude), locations.Min(l => l.Longitude),
                locations.Min(l => l.Latitude), locations.Max(l => l.Longitude));
        }
    }
}

namespace System.IO.IsolatedStorage
{
    /// <summary>
    /// The app's settings, kept on disk in the app's data folder once saved.
    /// </summary>
    public sealed class IsolatedStorageSettings
    {
        private static IsolatedStorageSettings _applicationSettings;
        private readonly StoredValues _values;

        private IsolatedStorageSettings()
        {
            _values = new StoredValues("IsolatedStorageSettings.xml");
        }

        public static IsolatedStorageSettings ApplicationSettings
        {
            get
            {
                if (_applicationSettings == null || _applicationSettings._values.Folder != PhoneHost.DataFolder)
                {
                    _applicationSettings = new IsolatedStorageSettings();
                }
                return _applicationSettings;
            }
        }

        public object this[string key]
        {
            get { return _values.Items[key]; }
            set { _values.Items[key] = value; }
        }

        public bool Contains(string key)
        {
            return _values.Items.ContainsKey(key);
        }

        public void Add(string key, object value)
        {
            _values.Items.Add(key, value);
        }

        public void Save()
        {
            _values.Save();
        }
    }
}

namespace Microsoft.Xna.Framework.GamerServices
{
    public enum MessageBoxIcon
    {
        None,
        Error,
        Warning,
        Alert
    }

    /// <summary>
    /// The system message box: the host's user answers with a button or the back key (null).
    /// </summary>
    public static class Guide
    {
        private sealed class MessageBoxResult : IAsyncResult
        {
            private readonly ManualResetEvent _done = new ManualResetEvent(false);

            internal int? Button;

            public object AsyncState { get; internal set; }

            public WaitHandle AsyncWaitHandle
            {
                get { return _done; }
            }

            public bool CompletedSynchronously
            {
                get { return false; }
            }

            public bool IsCompleted
            {
                get { return _done.WaitOne(0); }
            }

            internal void Complete(int? button)
            {
                Button = button;
                _done.Set();
            }
        }

        /// <summary>
        /// The focusButton and icon arguments are ignored here, and the number of buttons is not
        /// checked. XNA on the phone accepts only one or two buttons and puts focus on the given
        /// one.
        /// </summary>
        public static IAsyncResult BeginShowMessageBox(string title, string text, IEnumerable<string> buttons, int focusButton, MessageBoxIcon icon, AsyncCallback callback, object state)
        {
            var result = new MessageBoxResult { AsyncState = state };
            PhoneHost.ShowDialog(new PendingDialog(title, text, buttons.ToArray(), button =>
            {
                result.Complete(button);
                if (callback != null)
                {
                    callback(result);
                }
            }));
            return result;
        }

        public static int? EndShowMessageBox(IAsyncResult result)
        {
            result.AsyncWaitHandle.WaitOne();
            return ((MessageBoxResult)result).Button;
        }
    }
}

namespace ScreenSizeSupport
{
    public class DisplayInformationEx
    {
        private static readonly DisplayInformationEx _default = new DisplayInformationEx();

        public static DisplayInformationEx Default
        {
            get { return _default; }
        }

        public double AbsoluteScaleFactorBeforeNormalizing
        {
            get { return Device.ScaleFactor; }
        }
    }

    public class ZoomBox : ContentControl
    {
        public ZoomBox()
        {
            ZoomFactor = 1;
        }

        public double ZoomFactor { get; set; }
    }
}
