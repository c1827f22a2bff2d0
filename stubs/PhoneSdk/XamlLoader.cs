// Stand-in for Silverlight's XAML reader behind Application.LoadComponent: reads the XAML that the
// app embeds, for the part of the language that the app's XAML uses.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Xml.Linq;

namespace PhoneSdk
{
    internal static class XamlLoader
    {
        private const string PRESENTATION = "http://schemas.microsoft.com/winfx/2006/xaml/presentation";
        private const string XAML = "http://schemas.microsoft.com/winfx/2006/xaml";
        private const string COMPONENT = ";component/";

        private static readonly string[] PRESENTATION_NAMESPACES =
        {
            "System.Windows", "System.Windows.Controls", "System.Windows.Documents", "System.Windows.Media",
            "System.Windows.Media.Animation", "System.Windows.Shapes"
        };

        // Stands for an attribute value that the property can't take; the attribute is skipped.
        private static readonly object UNCONVERTIBLE = new object();

        internal static void Load(object component, Uri resourceLocator)
        {
            Apply(component, Read(resourceLocator).Root, component);
        }

        internal static Type ClassOf(Uri resourceLocator)
        {
            string name = Read(resourceLocator).Root.Attribute(XName.Get("Class", XAML)).Value;
            return AssemblyOf(resourceLocator).GetType(name, true);
        }

        // A page URI of the app, e.g. /MainPage.xaml?appStart=true.
        internal static Type PageClass(Uri page)
        {
            string path = page.OriginalString.Split('?')[0].TrimStart('/');
            return ClassOf(new Uri("/" + Application.Current.GetType().Assembly.GetName().Name + COMPONENT + path, UriKind.Relative));
        }

        // "/Assembly;component/Path.xaml" names an embedded resource of that assembly.
        private static Assembly AssemblyOf(Uri resourceLocator)
        {
            string text = resourceLocator.OriginalString;
            return Assembly.Load(text.Substring(1, text.IndexOf(COMPONENT) - 1));
        }

        private static XDocument Read(Uri resourceLocator)
        {
            string text = resourceLocator.OriginalString;
            string resource = text.Substring(text.IndexOf(COMPONENT) + COMPONENT.Length);
            using (var stream = AssemblyOf(resourceLocator).GetManifestResourceStream(resource))
            {
                if (stream == null)
                {
                    throw new IOException("No XAML resource " + text);
                }
                return XDocument.Load(stream);
            }
        }

        private static object Create(XElement element, object root)
        {
            var type = ResolveType(element.Name);
            if (type == null)
            {
                // An unknown element throws InvalidOperationException in this stub, whereas
                // Silverlight reports it as a XamlParseException.
                throw new InvalidOperationException("Unknown XAML element " + element.Name);
            }
            var created = Activator.CreateInstance(type);
            Apply(created, element, root);
            return created;
        }

        private static void Apply(object target, XElement element, object root)
        {
            foreach (var attribute in element.Attributes().Where(a => !a.IsNamespaceDeclaration))
            {
                if (attribute.Name.NamespaceName == XAML)
                {
                    if (attribute.Name.LocalName == "Name")
                    {
                        ((DependencyObject)target)._name = attribute.Value;
                    }
                    continue;
                }
                SetMember(target, attribute.Name, attribute.Value, root);
            }
            // This stub reads only child elements, so text between tags is ignored, unlike
            // Silverlight, which gives such text to the element's content property, as in
            // <TextBlock>Hi</TextBlock>.
            foreach (var child in element.Elements())
            {
                if (child.Name.LocalName.Contains('.'))
                {
                    SetPropertyElement(target, child, root);
                }
                else
                {
                    ((DependencyObject)target).AddChild(Create(child, root));
                }
            }
        }

        // Attached properties (Owner.Property) go through the owner's static setter; events are
        // wired to the root's method of that name; unknown members are skipped.
        private static void SetMember(object target, XName name, string text, object root)
        {
            string local = name.LocalName;
            int dot = local.IndexOf('.');
            if (dot > 0)
            {
                var owner = ResolveType(XName.Get(local.Substring(0, dot), name.NamespaceName.Length == 0 ? PRESENTATION : name.NamespaceName));
                var setter = owner == null ? null : owner.GetMethod("Set" + local.Substring(dot + 1), BindingFlags.Public | BindingFlags.Static);
                if (setter != null)
                {
                    setter.Invoke(null, new[] { target, Convert(text, setter.GetParameters()[1].ParameterType, root) });
                }
                return;
            }
            var type = target.GetType();
            var evt = type.GetEvent(local);
            if (evt != null)
            {
                var handler = root.GetType().GetMethod(text, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                evt.AddEventHandler(target, Delegate.CreateDelegate(evt.EventHandlerType, root, handler));
                return;
            }
            var property = type.GetProperties().FirstOrDefault(p => p.Name == local && p.CanWrite);
            if (property != null)
            {
                var value = Convert(text, property.PropertyType, root);
                // This stub silently skips a value the property can't take, whereas Silverlight
                // fails the load with a XamlParseException.
                if (value != UNCONVERTIBLE && (value == null || property.PropertyType.IsInstanceOfType(value) || Nullable.GetUnderlyingType(property.PropertyType) != null))
                {
                    property.SetValue(target, value);
                }
            }
        }

        // <Owner.Property>: items go into the property's dictionary or list, else become its value.
        private static void SetPropertyElement(object target, XElement element, object root)
        {
            string name = element.Name.LocalName.Substring(element.Name.LocalName.IndexOf('.') + 1);
            var property = target.GetType().GetProperties().FirstOrDefault(p => p.Name == name);
            if (property == null)
            {
                return;
            }
            var current = property.GetValue(target);
            foreach (var child in element.Elements())
            {
                var item = Create(child, root);
                if (current is ResourceDictionary)
                {
                    var key = child.Attribute(XName.Get("Key", XAML)) ?? child.Attribute(XName.Get("Name", XAML));
                    ((ResourceDictionary)current).Add(key.Value, item);
                }
                else if (current is IList)
                {
                    ((IList)current).Add(item);
                }
                else
                {
                    property.SetValue(target, item);
                }
            }
        }

        private static Type ResolveType(XName name)
        {
            if (name.NamespaceName == PRESENTATION)
            {
                return PRESENTATION_NAMESPACES.Select(ns => typeof(XamlLoader).Assembly.GetType(ns + "." + name.LocalName)).FirstOrDefault(t => t != null);
            }
            if (name.NamespaceName.StartsWith("clr-namespace:"))
            {
                string ns = name.NamespaceName.Substring("clr-namespace:".Length).Split(';')[0];
                return AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(ns + "." + name.LocalName)).FirstOrDefault(t => t != null);
            }
            return null;
        }

        private static object Convert(string text, Type type, object root)
        {
            if (text.StartsWith("{StaticResource "))
            {
                // This stub searches only the root's own Resources (the Application's when the
                // root is the app, else the root element's), whereas Silverlight also searches the
                // enclosing elements and then the application's resources.
                return Resources(root)[text.Substring("{StaticResource ".Length).TrimEnd('}').Trim()];
            }
            if (text.StartsWith("{Binding "))
            {
                return Bind(text.Substring("{Binding ".Length, text.Length - "{Binding ".Length - 1), root);
            }
            type = Nullable.GetUnderlyingType(type) ?? type;
            if (type == typeof(string) || type == typeof(object))
            {
                return text;
            }
            if (type.IsEnum)
            {
                return Enum.Parse(type, text, true);
            }
            if (type == typeof(TimeSpan) || type == typeof(Duration))
            {
                var time = TimeSpan.Parse(text, CultureInfo.InvariantCulture);
                return type == typeof(TimeSpan) ? (object)time : new Duration(time);
            }
            if (type == typeof(Thickness))
            {
                var n = text.Split(',').Select(s => double.Parse(s, CultureInfo.InvariantCulture)).ToArray();
                return n.Length == 1 ? new Thickness(n[0]) : n.Length == 2 ? new Thickness(n[0], n[1], n[0], n[1]) : new Thickness(n[0], n[1], n[2], n[3]);
            }
            if (type == typeof(Brush) || type == typeof(Color))
            {
                var color = ParseColor(text);
                return type == typeof(Color) ? (object)color : new SolidColorBrush(color);
            }
            if (type.IsPrimitive)
            {
                return System.Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
            }
            var constructor = type.GetConstructor(new[] { typeof(string) }) ?? type.GetConstructor(new[] { typeof(object) });
            return constructor != null ? constructor.Invoke(new object[] { text }) : UNCONVERTIBLE;
        }

        private static ResourceDictionary Resources(object root)
        {
            var application = root as Application;
            return application != null ? application.Resources : ((FrameworkElement)root).Resources;
        }

        // "#AARRGGBB", "#RRGGBB" or a name from Colors.
        private static Color ParseColor(string text)
        {
            if (!text.StartsWith("#"))
            {
                return (Color)typeof(Colors).GetProperty(text).GetValue(null);
            }
            uint argb = uint.Parse(text.Substring(1), NumberStyles.HexNumber);
            if (text.Length == 7)
            {
                argb |= 0xFF000000;
            }
            return Color.FromArgb((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb);
        }

        // Path=A.B, Source={StaticResource Key}: the value is read once.
        private static object Bind(string body, object root)
        {
            string path = null;
            object source = null;
            foreach (var part in SplitTopLevel(body))
            {
                int equals = part.IndexOf('=');
                string key = equals < 0 ? "Path" : part.Substring(0, equals).Trim();
                string value = part.Substring(equals + 1).Trim();
                if (key == "Path")
                {
                    path = value;
                }
                else if (key == "Source")
                {
                    source = Convert(value, typeof(object), root);
                }
            }
            if (source == null || path == null)
            {
                return UNCONVERTIBLE;
            }
            foreach (var step in path.Split('.'))
            {
                source = source.GetType().GetProperty(step).GetValue(source);
            }
            return source;
        }

        private static IEnumerable<string> SplitTopLevel(string text)
        {
            int depth = 0;
            int start = 0;
            for (int i = 0; i < text.Length; i++)
            {
                depth += text[i] == '{' ? 1 : text[i] == '}' ? -1 : 0;
                if (text[i] == ',' && depth == 0)
                {
                    yield return text.Substring(start, i - start);
                    start = i + 1;
                }
            }
            yield return text.Substring(start);
        }
    }
}
