// Stand-in for the phone's Silverlight UI runtime (System.Windows.*): elements are plain property
// bags with the events the app uses; nothing is rendered. Written from the app's calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using PhoneSdk;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace System.Windows
{
    public class DependencyObject
    {
        // x:Name, also for objects that have no public Name.
        internal string _name;
        internal DependencyObject LogicalParent;

        internal virtual IEnumerable<object> LogicalChildren
        {
            get { return Enumerable.Empty<object>(); }
        }

        // Takes a XAML content child.
        internal virtual void AddChild(object child)
        {
            throw new InvalidOperationException(GetType().Name + " takes no content");
        }

        internal object FindNamed(string name)
        {
            if (_name == name)
            {
                return this;
            }
            foreach (var child in LogicalChildren.OfType<DependencyObject>())
            {
                var found = child.FindNamed(name);
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }

        internal DependencyObject Root
        {
            get { return LogicalParent == null ? this : LogicalParent.Root; }
        }
    }

    public sealed class DependencyProperty
    {
        internal DependencyProperty(string name)
        {
            Name = name;
        }

        internal string Name { get; private set; }
    }

    public sealed class PropertyPath
    {
        public PropertyPath(object parameter)
        {
            var property = parameter as DependencyProperty;
            Path = property != null ? property.Name : (string)parameter;
        }

        public string Path { get; private set; }
    }

    /// <summary>
    /// Keeps the items of a collection pointing at the element that holds them.
    /// </summary>
    public class ElementCollection<T> : Collection<T>
    {
        private readonly DependencyObject _owner;

        internal ElementCollection(DependencyObject owner)
        {
            _owner = owner;
        }

        protected override void InsertItem(int index, T item)
        {
            var element = item as DependencyObject;
            if (element != null)
            {
                element.LogicalParent = _owner;
            }
            base.InsertItem(index, item);
        }

        protected override void RemoveItem(int index)
        {
            var element = this[index] as DependencyObject;
            if (element != null && element.LogicalParent == _owner)
            {
                element.LogicalParent = null;
            }
            base.RemoveItem(index);
        }

        protected override void ClearItems()
        {
            while (Count > 0)
            {
                RemoveItem(Count - 1);
            }
        }
    }

    public enum Visibility
    {
        Visible,
        Collapsed
    }

    public enum FlowDirection
    {
        LeftToRight,
        RightToLeft
    }

    public enum HorizontalAlignment
    {
        Left,
        Center,
        Right,
        Stretch
    }

    public enum VerticalAlignment
    {
        Top,
        Center,
        Bottom,
        Stretch
    }

    public struct Thickness
    {
        public Thickness(double uniformLength)
            : this(uniformLength, uniformLength, uniformLength, uniformLength)
        {
        }

        public Thickness(double left, double top, double right, double bottom)
        {
            Left = left;
            Top = top;
            Right = right;
            Bottom = bottom;
        }

        public double Left { get; set; }
        public double Top { get; set; }
        public double Right { get; set; }
        public double Bottom { get; set; }
    }

    public struct Point
    {
        public Point(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double X { get; set; }
        public double Y { get; set; }
    }

    public struct FontWeight
    {
    }

    public static class FontWeights
    {
        public static FontWeight Normal
        {
            get { return new FontWeight(); }
        }
    }

    public class Style
    {
    }

    public class RoutedEventArgs : EventArgs
    {
    }

    public delegate void RoutedEventHandler(object sender, RoutedEventArgs e);

    public class ApplicationUnhandledExceptionEventArgs : EventArgs
    {
        public ApplicationUnhandledExceptionEventArgs(Exception exception)
        {
            ExceptionObject = exception;
        }

        public Exception ExceptionObject { get; private set; }
    }

    /// <summary>
    /// A key that is not here is looked up in the app's resources, then in the phone's theme.
    /// </summary>
    public class ResourceDictionary : IEnumerable
    {
        private readonly Dictionary<object, object> _items = new Dictionary<object, object>();
        internal DependencyObject Owner;
        internal bool IsTheme;

        public object this[object key]
        {
            get
            {
                object value;
                // Unlike Silverlight, whose indexer looks only in this dictionary and its merged
                // dictionaries, a miss here falls through to the app's resources and then to the
                // theme, and a key missing from the theme gives null.
                if (_items.TryGetValue(key, out value) || IsTheme)
                {
                    return value;
                }
                var app = Application.Current;
                if (app != null && app.Resources != this)
                {
                    return app.Resources[key];
                }
                return PhoneTheme.Resources[key];
            }
            set
            {
                Add(key, value);
            }
        }

        /// <summary>
        /// Silverlight's Add throws ArgumentException for a key that is already present; here the
        /// new value quietly replaces the old one, and the indexer's setter does the same.
        /// </summary>
        public void Add(object key, object value)
        {
            var element = value as DependencyObject;
            if (element != null && Owner != null)
            {
                element.LogicalParent = Owner;
            }
            _items[key] = value;
        }

        public bool Contains(object key)
        {
            return _items.ContainsKey(key);
        }

        internal IEnumerable<object> Values
        {
            get { return _items.Values; }
        }

        public IEnumerator GetEnumerator()
        {
            return _items.GetEnumerator();
        }
    }

    public class UIElement : DependencyObject
    {
        private Media.Transform _renderTransform;

        public UIElement()
        {
            Opacity = 1;
        }

        public Visibility Visibility { get; set; }
        public double Opacity { get; set; }

        public Media.Transform RenderTransform
        {
            get { return _renderTransform; }
            set
            {
                _renderTransform = value;
                if (value != null)
                {
                    value.LogicalParent = this;
                }
            }
        }

        public event EventHandler<Input.GestureEventArgs> Tap;

        internal bool HasTap
        {
            get { return Tap != null; }
        }

        // Tap bubbles from the element up to the page, as a routed event does.
        internal void RaiseTap(Input.GestureEventArgs e)
        {
            if (Tap != null)
            {
                Tap(this, e);
            }
            // The real GestureEventArgs has a Handled flag that stops the bubbling; this stub has
            // none, so every Tap handler from the element up to the root runs.
            var parent = LogicalParent as UIElement;
            if (parent != null)
            {
                parent.RaiseTap(e);
            }
        }

        internal override IEnumerable<object> LogicalChildren
        {
            get { return _renderTransform == null ? base.LogicalChildren : new object[] { _renderTransform }; }
        }
    }

    public class FrameworkElement : UIElement
    {
        public static readonly DependencyProperty WidthProperty = new DependencyProperty("Width");

        // The phone's portrait screen width, which the page fills.
        internal const double SCREEN_WIDTH = 480;

        private readonly ResourceDictionary _resources = new ResourceDictionary();

        public FrameworkElement()
        {
            Width = double.NaN;
            Height = double.NaN;
            MaxWidth = double.PositiveInfinity;
            MaxHeight = double.PositiveInfinity;
            _resources.Owner = this;
        }

        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        public double Width { get; set; }
        public double Height { get; set; }
        public double MaxWidth { get; set; }
        public double MaxHeight { get; set; }
        public Thickness Margin { get; set; }
        public HorizontalAlignment HorizontalAlignment { get; set; }
        public VerticalAlignment VerticalAlignment { get; set; }
        public object DataContext { get; set; }
        public Style Style { get; set; }
        public Markup.XmlLanguage Language { get; set; }
        public FlowDirection FlowDirection { get; set; }

        public ResourceDictionary Resources
        {
            get { return _resources; }
        }

        // The set width, else the parent's width less this element's margins.
        public double ActualWidth
        {
            get
            {
                if (!double.IsNaN(Width))
                {
                    return Width;
                }
                var parent = LogicalParent as FrameworkElement;
                return (parent != null ? parent.ActualWidth : SCREEN_WIDTH) - Margin.Left - Margin.Right;
            }
        }

        public event RoutedEventHandler Loaded;

        internal void RaiseLoaded()
        {
            if (Loaded != null)
            {
                Loaded(this, new RoutedEventArgs());
            }
        }

        public object FindName(string name)
        {
            return Root.FindNamed(name);
        }

        internal override IEnumerable<object> LogicalChildren
        {
            get { return base.LogicalChildren.Concat(_resources.Values); }
        }
    }

    public class Application
    {
        private static Application _current;

        public Application()
        {
            _current = this;
            Resources = new ResourceDictionary();
            ApplicationLifetimeObjects = new List<object>();
            Host = new Interop.SilverlightHost();
        }

        public static Application Current
        {
            get { return _current; }
        }

        public ResourceDictionary Resources { get; set; }
        public IList ApplicationLifetimeObjects { get; private set; }
        public UIElement RootVisual { get; set; }
        public Interop.SilverlightHost Host { get; private set; }

        public event EventHandler<ApplicationUnhandledExceptionEventArgs> UnhandledException;

        internal void RaiseUnhandledException(Exception exception)
        {
            if (UnhandledException != null)
            {
                UnhandledException(this, new ApplicationUnhandledExceptionEventArgs(exception));
            }
        }

        public static void LoadComponent(object component, Uri resourceLocator)
        {
            XamlLoader.Load(component, resourceLocator);
        }

        public void Terminate()
        {
            PhoneHost.Terminate("app terminated");
        }
    }

    public class Deployment
    {
        private static readonly Deployment _current = new Deployment();
        private readonly Threading.Dispatcher _dispatcher = new Threading.Dispatcher();

        public static Deployment Current
        {
            get { return _current; }
        }

        public Threading.Dispatcher Dispatcher
        {
            get { return _dispatcher; }
        }
    }
}

namespace System.Windows.Interop
{
    public class SilverlightHost
    {
        public SilverlightHost()
        {
            Settings = new Settings();
        }

        public Settings Settings { get; private set; }
    }

    public class Settings
    {
        public bool EnableFrameRateCounter { get; set; }
    }
}

namespace System.Windows.Threading
{
    public class Dispatcher
    {
        /// <summary>
        /// The real BeginInvoke returns a DispatcherOperation; this one returns nothing and only
        /// hands the action to the host's queue.
        /// </summary>
        public void BeginInvoke(Action action)
        {
            PhoneHost.Post(action);
        }
    }

    /// <summary>
    /// Ticks on the UI thread when the host's clock passes the interval.
    /// </summary>
    public class DispatcherTimer
    {
        internal double DueMinutes;

        public TimeSpan Interval { get; set; }
        public bool IsEnabled { get; private set; }

        public event EventHandler Tick;

        public void Start()
        {
            DueMinutes = PhoneHost.Minutes + Interval.TotalMinutes;
            IsEnabled = true;
            if (!PhoneHost.Timers.Contains(this))
            {
                PhoneHost.Timers.Add(this);
            }
        }

        public void Stop()
        {
            IsEnabled = false;
            PhoneHost.Timers.Remove(this);
        }

        internal void RaiseTick()
        {
            DueMinutes += Interval.TotalMinutes;
            if (Tick != null)
            {
                Tick(this, EventArgs.Empty);
            }
        }
    }
}

namespace System.Windows.Markup
{
    public class XmlLanguage
    {
        private XmlLanguage(string tag)
        {
            IetfLanguageTag = tag;
        }

        public string IetfLanguageTag { get; private set; }

        public static XmlLanguage GetLanguage(string ietfLanguageTag)
        {
            return new XmlLanguage(ietfLanguageTag);
        }
    }
}

namespace System.Windows.Input
{
    public class GestureEventArgs : RoutedEventArgs
    {
    }
}

namespace System.Windows.Navigation
{
    public enum NavigationMode
    {
        New,
        Back,
        Forward,
        Refresh,
        Reset
    }

    public abstract class UriMapperBase
    {
        public abstract Uri MapUri(Uri uri);
    }

    public class NavigationEventArgs : EventArgs
    {
        public NavigationEventArgs(object content, Uri uri, NavigationMode mode, bool isNavigationInitiator)
        {
            Content = content;
            Uri = uri;
            NavigationMode = mode;
            IsNavigationInitiator = isNavigationInitiator;
        }

        public object Content { get; private set; }
        public Uri Uri { get; private set; }
        public NavigationMode NavigationMode { get; private set; }
        public bool IsNavigationInitiator { get; private set; }
    }

    public class NavigatingCancelEventArgs : CancelEventArgs
    {
        public NavigatingCancelEventArgs(Uri uri, NavigationMode mode)
        {
            Uri = uri;
            NavigationMode = mode;
        }

        public Uri Uri { get; private set; }
        public NavigationMode NavigationMode { get; private set; }
    }

    public class NavigationFailedEventArgs : EventArgs
    {
        public NavigationFailedEventArgs(Uri uri, Exception exception)
        {
            Uri = uri;
            Exception = exception;
        }

        public Uri Uri { get; private set; }
        public Exception Exception { get; private set; }
    }

    public class JournalEntry
    {
        internal JournalEntry(Uri source)
        {
            Source = source;
        }

        public Uri Source { get; private set; }
    }

    public sealed class NavigationService
    {
        private readonly Microsoft.Phone.Controls.PhoneApplicationFrame _frame;

        internal NavigationService(Microsoft.Phone.Controls.PhoneApplicationFrame frame)
        {
            _frame = frame;
        }

        public bool Navigate(Uri source)
        {
            return _frame.Navigate(source);
        }
    }
}

namespace System.Windows.Controls
{
    public enum Orientation
    {
        Vertical,
        Horizontal
    }

    public class Control : FrameworkElement
    {
        public Control()
        {
            IsEnabled = true;
        }

        public bool IsEnabled { get; set; }
        public Brush Foreground { get; set; }
        public double FontSize { get; set; }
        public FontFamily FontFamily { get; set; }
        public FontWeight FontWeight { get; set; }
    }

    public class ContentControl : Control
    {
        private object _content;

        public object Content
        {
            get { return _content; }
            set
            {
                var old = _content as DependencyObject;
                if (old != null && old.LogicalParent == this)
                {
                    old.LogicalParent = null;
                }
                _content = value;
                var element = value as DependencyObject;
                if (element != null)
                {
                    element.LogicalParent = this;
                }
            }
        }

        internal override void AddChild(object child)
        {
            Content = child;
        }

        internal override IEnumerable<object> LogicalChildren
        {
            get { return _content == null ? base.LogicalChildren : base.LogicalChildren.Concat(new[] { _content }); }
        }
    }

    public class UserControl : ContentControl
    {
    }

    public class Page : UserControl
    {
    }

    public class ScrollViewer : ContentControl
    {
    }

    public abstract class ButtonBase : ContentControl
    {
        public event RoutedEventHandler Click;

        internal void RaiseClick()
        {
            if (Click != null)
            {
                Click(this, new RoutedEventArgs());
            }
        }
    }

    public class Button : ButtonBase
    {
    }

    public class HyperlinkButton : ButtonBase
    {
    }

    public class UIElementCollection : ElementCollection<UIElement>
    {
        internal UIElementCollection(DependencyObject owner)
            : base(owner)
        {
        }
    }

    public class Panel : FrameworkElement
    {
        public Panel()
        {
            Children = new UIElementCollection(this);
        }

        public UIElementCollection Children { get; private set; }
        public Brush Background { get; set; }

        internal override void AddChild(object child)
        {
            Children.Add((UIElement)child);
        }

        internal override IEnumerable<object> LogicalChildren
        {
            get { return base.LogicalChildren.Concat(Children); }
        }
    }

    public class RowDefinition : DependencyObject
    {
    }

    public class ColumnDefinition : DependencyObject
    {
    }

    public class Grid : Panel
    {
        public Grid()
        {
            RowDefinitions = new List<RowDefinition>();
            ColumnDefinitions = new List<ColumnDefinition>();
        }

        public List<RowDefinition> RowDefinitions { get; private set; }
        public List<ColumnDefinition> ColumnDefinitions { get; private set; }

        // Nothing is laid out, so the column is not kept.
        public static void SetColumn(UIElement element, int value)
        {
        }
    }

    public class StackPanel : Panel
    {
        public Orientation Orientation { get; set; }
    }

    public class Canvas : Panel
    {
        // Nothing is laid out, so the position is not kept.
        public static void SetLeft(UIElement element, double length)
        {
        }
    }

    public class TextBlock : FrameworkElement
    {
        public string Text { get; set; }
        public Brush Foreground { get; set; }
    }

    public class Image : FrameworkElement
    {
        public ImageSource Source { get; set; }
        public Stretch Stretch { get; set; }
    }

    public class RichTextBox : Control
    {
        public RichTextBox()
        {
            Blocks = new ElementCollection<Block>(this);
        }

        public ElementCollection<Block> Blocks { get; private set; }

        internal override void AddChild(object child)
        {
            Blocks.Add((Block)child);
        }

        internal override IEnumerable<object> LogicalChildren
        {
            get { return base.LogicalChildren.Concat(Blocks); }
        }
    }

    public class ItemsControl : Control
    {
        public ItemsControl()
        {
            Items = new ElementCollection<object>(this);
        }

        public ElementCollection<object> Items { get; private set; }

        internal override void AddChild(object child)
        {
            Items.Add(child);
        }

        internal override IEnumerable<object> LogicalChildren
        {
            get { return base.LogicalChildren.Concat(Items); }
        }
    }

    public class SelectionChangedEventArgs : RoutedEventArgs
    {
    }

    public delegate void SelectionChangedEventHandler(object sender, SelectionChangedEventArgs e);
}

namespace System.Windows.Documents
{
    public abstract class TextElement : DependencyObject
    {
        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }
    }

    public abstract class Inline : TextElement
    {
    }

    public abstract class Block : TextElement
    {
    }

    public class InlineCollection : ElementCollection<Inline>
    {
        internal InlineCollection(DependencyObject owner)
            : base(owner)
        {
        }

        public void Add(string text)
        {
            Add(new Run { Text = text });
        }
    }

    public sealed class Run : Inline
    {
        public string Text { get; set; }
    }

    public sealed class LineBreak : Inline
    {
    }

    public class Span : Inline
    {
        public Span()
        {
            Inlines = new InlineCollection(this);
        }

        public InlineCollection Inlines { get; private set; }

        internal override void AddChild(object child)
        {
            Inlines.Add((Inline)child);
        }

        internal override IEnumerable<object> LogicalChildren
        {
            get { return Inlines; }
        }
    }

    public sealed class Hyperlink : Span
    {
        public Uri NavigateUri { get; set; }
        public string TargetName { get; set; }

        public event RoutedEventHandler Click;

        internal void RaiseClick()
        {
            if (Click != null)
            {
                Click(this, new RoutedEventArgs());
            }
        }
    }

    public sealed class Paragraph : Block
    {
        public Paragraph()
        {
            Inlines = new InlineCollection(this);
        }

        public InlineCollection Inlines { get; private set; }

        internal override void AddChild(object child)
        {
            Inlines.Add((Inline)child);
        }

        internal override IEnumerable<object> LogicalChildren
        {
            get { return Inlines; }
        }
    }
}

namespace System.Windows.Media
{
    public struct Color
    {
        public byte A { get; set; }
        public byte R { get; set; }
        public byte G { get; set; }
        public byte B { get; set; }

        public static Color FromArgb(byte a, byte r, byte g, byte b)
        {
            return new Color { A = a, R = r, G = g, B = b };
        }

        public override string ToString()
        {
            return string.Format("#{0:X2}{1:X2}{2:X2}{3:X2}", A, R, G, B);
        }
    }

    public static class Colors
    {
        public static Color Black { get { return Color.FromArgb(255, 0, 0, 0); } }
        public static Color White { get { return Color.FromArgb(255, 255, 255, 255); } }
        public static Color Gray { get { return Color.FromArgb(255, 128, 128, 128); } }
        public static Color DarkGray { get { return Color.FromArgb(255, 169, 169, 169); } }
        public static Color Green { get { return Color.FromArgb(255, 0, 128, 0); } }
        public static Color Transparent { get { return Color.FromArgb(0, 255, 255, 255); } }
    }

    public abstract class Brush : DependencyObject
    {
    }

    public sealed class SolidColorBrush : Brush
    {
        public SolidColorBrush()
        {
        }

        public SolidColorBrush(Color color)
        {
            Color = color;
        }

        public Color Color { get; set; }

        public override string ToString()
        {
            return Color.ToString();
        }
    }

    public class FontFamily
    {
        /// <summary>
        /// The family name is dropped, unlike Silverlight's FontFamily, which keeps it as Source.
        /// </summary>
        public FontFamily(string familyName)
        {
        }
    }

    public enum Stretch
    {
        None,
        Fill,
        Uniform,
        UniformToFill
    }

    public abstract class Transform : DependencyObject
    {
    }

    public sealed class ScaleTransform : Transform
    {
        public ScaleTransform()
        {
            ScaleX = 1;
            ScaleY = 1;
        }

        public double ScaleX { get; set; }
        public double ScaleY { get; set; }
    }

    public abstract class ImageSource : DependencyObject
    {
    }
}

namespace System.Windows.Media.Imaging
{
    public abstract class BitmapSource : ImageSource
    {
        // Only the size of the picture is kept; nothing is decoded.
        internal long Length;

        public void SetSource(Stream streamSource)
        {
            using (var copy = new MemoryStream())
            {
                streamSource.CopyTo(copy);
                Length = copy.Length;
            }
        }
    }

    public sealed class BitmapImage : BitmapSource
    {
    }
}

namespace System.Windows.Media.Animation
{
    public struct Duration
    {
        public Duration(TimeSpan timeSpan)
            : this()
        {
            TimeSpan = timeSpan;
        }

        public TimeSpan TimeSpan { get; private set; }
    }

    public abstract class Timeline : DependencyObject
    {
        internal string TargetName;
        internal PropertyPath TargetProperty;

        public TimeSpan? BeginTime { get; set; }
        public Duration Duration { get; set; }
    }

    public sealed class DoubleAnimation : Timeline
    {
        public double? From { get; set; }
        public double? To { get; set; }
    }

    /// <summary>
    /// Begin applies each animation's end value to its target at once; there is no timing.
    /// </summary>
    public sealed class Storyboard : Timeline
    {
        public Storyboard()
        {
            Children = new ElementCollection<Timeline>(this);
        }

        public ElementCollection<Timeline> Children { get; private set; }

        public event EventHandler Completed;

        public static void SetTargetName(Timeline element, string name)
        {
            element.TargetName = name;
        }

        public static void SetTargetProperty(Timeline element, PropertyPath path)
        {
            element.TargetProperty = path;
        }

        public void Begin()
        {
            foreach (var animation in Children.OfType<DoubleAnimation>().ToList())
            {
                var target = Root.FindNamed(animation.TargetName);
                if (target != null && animation.To.HasValue)
                {
                    target.GetType().GetProperty(animation.TargetProperty.Path).SetValue(target, animation.To.Value);
                }
            }
            // Completed is raised before Begin returns; in Silverlight it is raised later, once
            // the timeline has run for its duration.
            if (Completed != null)
            {
                Completed(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Silverlight's Stop also puts the animated properties back to their values from before
        /// Begin; here it does nothing, so the end values that Begin applied stay in place.
        /// </summary>
        public void Stop()
        {
        }

        internal override void AddChild(object child)
        {
            Children.Add((Timeline)child);
        }

        internal override IEnumerable<object> LogicalChildren
        {
            get { return Children; }
        }
    }
}

namespace System.Windows.Shapes
{
    public abstract class Shape : FrameworkElement
    {
        public Brush Fill { get; set; }
        public Brush Stroke { get; set; }
        public double StrokeThickness { get; set; }
    }

    public sealed class Rectangle : Shape
    {
    }

    public sealed class Ellipse : Shape
    {
    }
}
