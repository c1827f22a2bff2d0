// Stand-in for the phone itself: the one UI thread and its dispatcher, the app's launch, the
// user's input (tap, pick, back, dialog answers), the clock, and the background task host.
// stubs/Phone and the tests drive the app through it.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;
using System.Xml.Linq;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using Windows.ApplicationModel.Background;
using Windows.Devices.Geolocation;

namespace PhoneSdk
{
    /// <summary>
    /// A dialog that waits for the user: a button's index, or null for the back key.
    /// </summary>
    public sealed class PendingDialog
    {
        internal readonly Action<int?> Answer;

        internal PendingDialog(string caption, string message, string[] buttons, Action<int?> answer)
        {
            Caption = caption;
            Message = message;
            Buttons = buttons;
            Answer = answer;
        }

        public string Caption { get; private set; }
        public string Message { get; private set; }
        public string[] Buttons { get; private set; }
    }

    public static class PhoneHost
    {
        internal const string MANIFEST = "WMAppManifest.xml";
        private const string APP_ASSEMBLY = "SenseSettings";
        // Quiet time after which the UI thread counts as idle; work that comes back from worker
        // threads lands well within it.
        private const int IDLE_MS = 100;

        private static readonly UiContext _ui = new UiContext(true);
        // Background tasks run apart from the app, so their work goes on after the app has ended.
        private static readonly UiContext _tasks = new UiContext(false);
        private static readonly List<PendingDialog> _dialogs = new List<PendingDialog>();

        internal static PhoneApplicationFrame Frame;
        internal static readonly List<DispatcherTimer> Timers = new List<DispatcherTimer>();
        internal static readonly List<Geolocator> Geolocators = new List<Geolocator>();

        public static readonly List<string> Events = new List<string>();

        public static string InstallFolder { get; set; }
        public static string DataFolder { get; private set; }
        public static double Minutes { get; private set; }
        public static bool Terminated { get; private set; }
        public static bool InBackground { get; private set; }

        public static PhoneApplicationPage Page
        {
            get { return Frame == null ? null : Frame.Content as PhoneApplicationPage; }
        }

        public static PendingDialog Dialog
        {
            get { return _dialogs.LastOrDefault(); }
        }

        /// <summary>
        /// A fresh phone with the device state as it stands: the app keeps its data in
        /// dataFolder and is installed in the program's own folder.
        /// </summary>
        public static void Start(string dataFolder)
        {
            DataFolder = Path.GetFullPath(dataFolder);
            Directory.CreateDirectory(DataFolder);
            InstallFolder = AppContext.BaseDirectory;
            Events.Clear();
            _dialogs.Clear();
            Timers.Clear();
            Geolocators.Clear();
            BackgroundTaskRegistration.Registered.Clear();
            Minutes = 0;
            Terminated = false;
            InBackground = false;
            Frame = null;
            UiContext.Clear();
            SynchronizationContext.SetSynchronizationContext(_ui);
            // The phone's worker threads are at hand at once, as the app's background work expects.
            ThreadPool.SetMinThreads(Math.Max(Environment.ProcessorCount, 8), Math.Max(Environment.ProcessorCount, 8));
        }

        /// <summary>
        /// Opens the manifest's default task, as the start screen does.
        /// </summary>
        public static void Launch()
        {
            string page = XDocument.Load(Path.Combine(InstallFolder, MANIFEST)).Descendants("DefaultTask").First().Attribute("NavigationPage").Value;
            Directory.SetCurrentDirectory(InstallFolder);
            Post(() =>
            {
                Activator.CreateInstance(XamlLoader.ClassOf(new Uri("/" + APP_ASSEMBLY + ";component/App.xaml", UriKind.Relative)));
                PhoneApplicationService.Current.RaiseLaunching();
                Frame.Navigate(new Uri("/" + page, UriKind.Relative));
            });
            Pump();
        }

        public static void Post(Action action)
        {
            _ui.Post(state => action(), null);
        }

        private static void PostTask(Action action)
        {
            _tasks.Post(state => action(), null);
        }

        /// <summary>
        /// Runs the UI thread's work until it stays idle.
        /// </summary>
        public static void Pump()
        {
            SynchronizationContext.SetSynchronizationContext(_ui);
            do
            {
                KeyValuePair<UiContext, Action> next;
                while (UiContext.TryTake(out next))
                {
                    Execute(next.Key, next.Value);
                }
            }
            while (UiContext.WaitForWork(IDLE_MS));
        }

        private static void Execute(UiContext context, Action action)
        {
            // A terminated app runs nothing more.
            if (Terminated && context.ForApp)
            {
                return;
            }
            // Awaits inside come back to the same context.
            SynchronizationContext.SetSynchronizationContext(context);
            try
            {
                action();
            }
            catch (Exception ex)
            {
                Event("unhandled exception: " + ex.GetBaseException().Message);
                if (context.ForApp && Application.Current != null)
                {
                    Application.Current.RaiseUnhandledException(ex);
                }
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(_ui);
            }
        }

        public static void Event(string text)
        {
            Events.Add(text);
        }

        internal static void Terminate(string reason)
        {
            Terminated = true;
            _dialogs.Clear();
            Event(reason);
        }

        /// <summary>
        /// Launching a URI or another app sends this app to the background.
        /// </summary>
        internal static void SendToBackground()
        {
            Post(() =>
            {
                InBackground = true;
                Frame.LeaveForBackground();
                PhoneApplicationService.Current.RaiseDeactivated();
                Event("app in the background");
            });
        }

        internal static void ShowDialog(PendingDialog dialog)
        {
            if (!Terminated)
            {
                _dialogs.Add(dialog);
            }
        }

        /// <summary>
        /// Answers the open dialog with a button's index, or null for the back key.
        /// </summary>
        public static void Answer(int? button)
        {
            var dialog = Dialog;
            if (dialog != null)
            {
                _dialogs.Remove(dialog);
                Post(() => dialog.Answer(button));
                Pump();
            }
        }

        internal static void PressBackOnPage()
        {
            if (Page != null)
            {
                Page.InvokeBackKeyPress(new CancelEventArgs());
            }
        }

        /// <summary>
        /// The back key: it brings the app back from the background, closes an open dialog, else
        /// the page may cancel it, else it goes back or closes the app.
        /// </summary>
        public static void Back()
        {
            if (InBackground)
            {
                Post(() =>
                {
                    InBackground = false;
                    Event("app back from the background");
                    PhoneApplicationService.Current.RaiseActivated();
                    Frame.ReturnFromBackground();
                });
                Pump();
                return;
            }
            if (Dialog != null)
            {
                Answer(null);
                return;
            }
            Post(() =>
            {
                var e = new CancelEventArgs();
                Page.InvokeBackKeyPress(e);
                if (e.Cancel)
                {
                    Event("back key cancelled by the page");
                }
                else if (Frame.CanGoBack)
                {
                    Frame.GoBack();
                }
                else
                {
                    PhoneApplicationService.Current.RaiseClosing();
                    Terminate("app closed");
                }
            });
            Pump();
        }

        /// <summary>
        /// Elements of the page in order, each under its name, else its type and number.
        /// </summary>
        public static List<KeyValuePair<string, DependencyObject>> Labelled()
        {
            var labelled = new List<KeyValuePair<string, DependencyObject>>();
            var counts = new Dictionary<string, int>();
            foreach (var element in Elements(Page))
            {
                string label = element._name;
                if (string.IsNullOrEmpty(label))
                {
                    int count;
                    counts.TryGetValue(element.GetType().Name, out count);
                    counts[element.GetType().Name] = ++count;
                    label = element.GetType().Name + count;
                }
                labelled.Add(new KeyValuePair<string, DependencyObject>(label, element));
            }
            return labelled;
        }

        private static IEnumerable<DependencyObject> Elements(DependencyObject root)
        {
            if (root == null)
            {
                yield break;
            }
            yield return root;
            foreach (var child in root.LogicalChildren.OfType<DependencyObject>())
            {
                foreach (var element in Elements(child))
                {
                    yield return element;
                }
            }
        }

        // By name or label first, else by the text it shows.
        public static DependencyObject Find(string name)
        {
            var labelled = Labelled();
            var match = labelled.FirstOrDefault(l => l.Key == name).Value;
            return match ?? labelled.Select(l => l.Value).FirstOrDefault(e => (e is TextBlock || e is ButtonBase || e is Hyperlink) && IsShown(e) &&
                (e is Hyperlink ? TextOf(e).Trim('[', ']') : TextOf(e).Trim()) == name);
        }

        public static bool IsShown(DependencyObject element)
        {
            for (var current = element; current != null; current = current.LogicalParent)
            {
                var shown = current as UIElement;
                if (shown != null && shown.Visibility != Visibility.Visible)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Taps what the user names; returns why nothing happened, or null.
        /// </summary>
        public static string Tap(string name)
        {
            var target = Find(name);
            var control = target as Control;
            if (target == null)
            {
                return "no element " + name;
            }
            if (!IsShown(target))
            {
                return name + " is not shown";
            }
            if (control != null && !control.IsEnabled)
            {
                return name + " is disabled";
            }
            Post(() =>
            {
                var toggle = target as ToggleSwitch;
                if (toggle != null)
                {
                    toggle.IsChecked = toggle.IsChecked != true;
                }
                else if (target is ButtonBase)
                {
                    ((ButtonBase)target).RaiseClick();
                }
                else if (target is Hyperlink)
                {
                    ((Hyperlink)target).RaiseClick();
                }
                else
                {
                    // Text inside a text box taps the box.
                    var element = target;
                    while (!(element is UIElement))
                    {
                        element = element.LogicalParent;
                    }
                    ((UIElement)element).RaiseTap(new System.Windows.Input.GestureEventArgs());
                }
            });
            Pump();
            return null;
        }

        public static string Pick(string name, int index)
        {
            var picker = Find(name) as ListPicker;
            if (picker == null || !IsShown(picker) || index < 0 || index >= picker.Items.Count)
            {
                return "no item " + index + " in a shown picker " + name;
            }
            Post(() => picker.SelectedIndex = index);
            Pump();
            return null;
        }

        public static void SetLocation(bool enabled)
        {
            // The phone's setting, changed outside the app.
            PostTask(() => Device.SetLocation(enabled));
            Pump();
        }

        public static void SetPosition(double latitude, double longitude, double accuracy)
        {
            Post(() =>
            {
                foreach (var geolocator in Geolocators.ToList())
                {
                    geolocator.Report(latitude, longitude, accuracy);
                }
            });
            Pump();
        }

        /// <summary>
        /// Moves the clock on: a requested reboot happens first, then due timers tick and due
        /// timed tasks run.
        /// </summary>
        public static void AdvanceTime(double minutes)
        {
            if (Device.RebootRequested)
            {
                // The reboot closes the app; registered tasks stay.
                Terminate("phone restarted");
                Device.Boot();
            }
            Minutes += minutes;
            Post(() =>
            {
                foreach (var timer in Timers.ToList())
                {
                    while (timer.IsEnabled && timer.Interval > TimeSpan.Zero && timer.DueMinutes <= Minutes)
                    {
                        timer.RaiseTick();
                    }
                }
            });
            PostTask(() =>
            {
                foreach (BackgroundTaskRegistration registration in BackgroundTaskRegistration.Registered.Values.ToList())
                {
                    var trigger = registration.Trigger as TimeTrigger;
                    if (trigger != null && registration.DueMinutes <= Minutes)
                    {
                        registration.DueMinutes = Minutes + trigger.FreshnessTime;
                        if (trigger.OneShot)
                        {
                            BackgroundTaskRegistration.Registered.Remove(registration.TaskId);
                        }
                        StartTask(registration.Name, registration.EntryPoint);
                    }
                }
            });
            Pump();
        }

        internal static void FireTrigger(string qualifier)
        {
            foreach (BackgroundTaskRegistration registration in BackgroundTaskRegistration.Registered.Values.ToList())
            {
                var trigger = registration.Trigger as DeviceManufacturerNotificationTrigger;
                if (trigger != null && trigger.TriggerQualifier == qualifier)
                {
                    PostTask(() => StartTask(registration.Name, registration.EntryPoint));
                }
            }
        }

        /// <summary>
        /// Runs a task as the phone does: its entry point class found by full name, and a task
        /// instance with a deferral.
        /// </summary>
        public static void RunTask(string entryPoint)
        {
            PostTask(() => StartTask(entryPoint.Substring(entryPoint.LastIndexOf('.') + 1), entryPoint));
            Pump();
        }

        private static void StartTask(string name, string entryPoint)
        {
            Event("task run: " + name);
            Type type = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(entryPoint)).FirstOrDefault(t => t != null);
            if (type == null)
            {
                try
                {
                    type = Assembly.Load(entryPoint.Substring(0, entryPoint.LastIndexOf('.'))).GetType(entryPoint);
                }
                catch (IOException)
                {
                }
            }
            if (type == null)
            {
                Event("task failed: no class " + entryPoint);
                return;
            }
            var task = (IBackgroundTask)Activator.CreateInstance(type, true);
            task.Run(new BackgroundTaskInstance(name));
        }

        /// <summary>
        /// The text an element shows, links in brackets.
        /// </summary>
        public static string TextOf(object element)
        {
            if (element == null || element is string)
            {
                return (string)element ?? "";
            }
            if (element is TextBlock)
            {
                return ((TextBlock)element).Text ?? "";
            }
            if (element is Run)
            {
                return ((Run)element).Text ?? "";
            }
            if (element is LineBreak)
            {
                return "\n";
            }
            if (element is Hyperlink)
            {
                return "[" + string.Concat(((Hyperlink)element).Inlines.Select(TextOf)) + "]";
            }
            if (element is Paragraph)
            {
                return string.Concat(((Paragraph)element).Inlines.Select(TextOf));
            }
            if (element is RichTextBox)
            {
                return string.Join("\n", ((RichTextBox)element).Blocks.Select(TextOf));
            }
            if (element is ContentControl)
            {
                return TextOf(((ContentControl)element).Content);
            }
            if (element is Panel)
            {
                return string.Join("\n", ((Panel)element).Children.Select(TextOf).Where(t => t.Length > 0));
            }
            return "";
        }

        /// <summary>
        /// One of the two contexts that share the UI thread's queue: the app's, or the tasks'.
        /// </summary>
        private sealed class UiContext : SynchronizationContext
        {
            private static readonly ConcurrentQueue<KeyValuePair<UiContext, Action>> _queue = new ConcurrentQueue<KeyValuePair<UiContext, Action>>();
            private static readonly AutoResetEvent _posted = new AutoResetEvent(false);

            internal readonly bool ForApp;

            internal UiContext(bool forApp)
            {
                ForApp = forApp;
            }

            public override void Post(SendOrPostCallback callback, object state)
            {
                _queue.Enqueue(new KeyValuePair<UiContext, Action>(this, () => callback(state)));
                _posted.Set();
            }

            public override SynchronizationContext CreateCopy()
            {
                return this;
            }

            internal static bool TryTake(out KeyValuePair<UiContext, Action> work)
            {
                return _queue.TryDequeue(out work);
            }

            internal static bool WaitForWork(int milliseconds)
            {
                return _posted.WaitOne(milliseconds);
            }

            internal static void Clear()
            {
                KeyValuePair<UiContext, Action> work;
                while (_queue.TryDequeue(out work))
                {
                }
                _posted.Reset();
            }
        }
    }

    /// <summary>
    /// Settings values kept in one XML file in the app's data folder.
    /// </summary>
    internal sealed class StoredValues
    {
        internal readonly string Folder;
        internal readonly Dictionary<string, object> Items = new Dictionary<string, object>();
        private readonly string _path;

        internal StoredValues(string fileName)
        {
            Folder = PhoneHost.DataFolder;
            _path = Path.Combine(Folder, fileName);
            if (File.Exists(_path))
            {
                foreach (var value in XDocument.Load(_path).Root.Elements("Value"))
                {
                    Items[(string)value.Attribute("key")] = Convert.ChangeType(value.Value, Type.GetType((string)value.Attribute("type")), CultureInfo.InvariantCulture);
                }
            }
        }

        internal void Save()
        {
            new XElement("Values", Items.Select(i => new XElement("Value",
                new XAttribute("key", i.Key),
                new XAttribute("type", i.Value.GetType().FullName),
                Convert.ToString(i.Value, CultureInfo.InvariantCulture)))).Save(_path);
        }
    }

    /// <summary>
    /// The phone's dark theme resources that the app's pages use.
    /// </summary>
    internal static class PhoneTheme
    {
        internal static readonly ResourceDictionary Resources = Create();

        private static ResourceDictionary Create()
        {
            var theme = new ResourceDictionary { IsTheme = true };
            theme.Add("PhoneForegroundBrush", new SolidColorBrush(Colors.White));
            theme.Add("PhoneSubtleBrush", new SolidColorBrush(Color.FromArgb(153, 255, 255, 255)));
            theme.Add("PhoneDisabledBrush", new SolidColorBrush(Color.FromArgb(102, 255, 255, 255)));
            // The accent brush is one fixed color here, while on the phone it follows the accent
            // the user picked.
            theme.Add("PhoneAccentBrush", new SolidColorBrush(Color.FromArgb(255, 27, 161, 226)));
            theme.Add("PhoneLightThemeVisibility", Visibility.Collapsed);
            theme.Add("PhoneFontFamilyNormal", new FontFamily("Segoe WP"));
            theme.Add("PhoneFontSizeNormal", 20.0);
            foreach (var style in new[] { "PhoneTextNormalStyle", "PhoneTextTitle1Style", "PhoneTextLargeStyle", "PhoneTextSubtleStyle", "PhoneTextSmallStyle" })
            {
                // These theme text styles are empty here, so text using them keeps default font,
                // size and color; the phone's own theme styles set these.
                theme.Add(style, new Style());
            }
            return theme;
        }
    }
}
