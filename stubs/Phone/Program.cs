// The start: a console program that plays the phone for the app. It loads a device file,
// launches the app and prints the page, then reads the user's commands (see README) and prints
// what changed.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Maps.Controls;
using PhoneSdk;

namespace Phone
{
    public static class Program
    {
        private static List<KeyValuePair<string, string>> _shown = new List<KeyValuePair<string, string>>();
        private static object _shownPage;
        private static PendingDialog _shownDialog;
        private static int _eventsShown;

        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: dotnet run --project stubs/Phone -- DEVICE.xml");
                return 2;
            }
            Device.Load(args[0]);
            // The app's data stay beside the device file, so a later run sees them.
            PhoneHost.Start(Path.GetFullPath(args[0]) + ".appdata");
            PhoneHost.Launch();
            Report(false);
            string line;
            // The phone goes on after the app has ended, until quit.
            while ((line = Console.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0)
                {
                    continue;
                }
                Console.WriteLine("> " + line);
                if (line == "quit")
                {
                    break;
                }
                string problem = PhoneHost.Dialog != null ? Answer(line) : Command(line);
                if (problem != null)
                {
                    Console.WriteLine("  " + problem);
                }
                Report(line == "show");
            }
            return 0;
        }

        private static string Command(string line)
        {
            string[] words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            string rest = line.Substring(words[0].Length).Trim();
            // The commands that need the app on show.
            string away = PhoneHost.Terminated ? "the app isn't open" : PhoneHost.InBackground ? "the app is in the background; back brings it back" : null;
            try
            {
                switch (words[0])
                {
                    case "show":
                        return away;
                    case "tap":
                        return away ?? PhoneHost.Tap(rest);
                    case "pick":
                        return away ?? PhoneHost.Pick(words[1], int.Parse(words[2]));
                    case "back":
                        if (PhoneHost.Terminated)
                        {
                            return away;
                        }
                        PhoneHost.Back();
                        return null;
                    case "location":
                        PhoneHost.SetLocation(words[1] == "on");
                        return null;
                    case "position":
                        if (away != null)
                        {
                            return away;
                        }
                        PhoneHost.SetPosition(Number(words[1]), Number(words[2]), Number(words[3]));
                        return null;
                    case "time":
                        PhoneHost.AdvanceTime(Number(words[1]));
                        return null;
                }
            }
            catch (Exception ex) when (ex is IndexOutOfRangeException || ex is FormatException)
            {
                return "bad arguments: " + line;
            }
            return "commands: show, tap NAME, pick NAME INDEX, back, location on|off, position LAT LON ACCURACY, time MINUTES, quit";
        }

        // A dialog takes a button's number or text, or back.
        private static string Answer(string line)
        {
            var buttons = PhoneHost.Dialog.Buttons;
            int index;
            if (!int.TryParse(line, out index))
            {
                index = Array.FindIndex(buttons, b => string.Equals(b, line, StringComparison.OrdinalIgnoreCase));
            }
            if (line == "back")
            {
                PhoneHost.Answer(null);
            }
            else if (index >= 0 && index < buttons.Length)
            {
                PhoneHost.Answer(index);
            }
            else
            {
                return "answer the dialog with a button's number or text, or back";
            }
            return null;
        }

        private static double Number(string text)
        {
            return double.Parse(text, CultureInfo.InvariantCulture);
        }

        private static void Report(bool full)
        {
            foreach (var text in PhoneHost.Events.Skip(_eventsShown))
            {
                Console.WriteLine("  * " + text);
            }
            _eventsShown = PhoneHost.Events.Count;
            if (PhoneHost.Terminated || PhoneHost.InBackground)
            {
                // The page is printed whole when it shows again.
                _shownPage = null;
                return;
            }
            var page = PhoneHost.Page;
            var lines = Snapshot();
            if (page != _shownPage || full)
            {
                Console.WriteLine("  page " + (page == null ? "(none)" : page.GetType().Name) + ":");
                foreach (var shown in lines)
                {
                    Console.WriteLine("    " + shown.Key + ": " + shown.Value);
                }
            }
            else
            {
                foreach (var shown in lines.Except(_shown))
                {
                    Console.WriteLine("    " + shown.Key + ": " + shown.Value);
                }
                foreach (var gone in _shown.Select(s => s.Key).Except(lines.Select(s => s.Key)))
                {
                    Console.WriteLine("    " + gone + ": (gone)");
                }
            }
            _shownPage = page;
            _shown = lines;
            var dialog = PhoneHost.Dialog;
            if (dialog != null && dialog != _shownDialog)
            {
                Console.WriteLine("  dialog \"" + dialog.Caption + "\":");
                Console.WriteLine("    " + dialog.Message.Replace("\n", "\n    "));
                Console.WriteLine("    buttons: " + string.Join("  ", dialog.Buttons.Select((b, i) => i + " " + b)) + "  (or back)");
            }
            _shownDialog = dialog;
        }

        private static List<KeyValuePair<string, string>> Snapshot()
        {
            var lines = new List<KeyValuePair<string, string>>();
            foreach (var labelled in PhoneHost.Labelled().Where(l => PhoneHost.IsShown(l.Value)))
            {
                var map = labelled.Value as Map;
                if (map != null)
                {
                    lines.AddRange(DescribeMap(map).Select(part => new KeyValuePair<string, string>(labelled.Key + "." + part.Key, part.Value)));
                    continue;
                }
                string description = Describe(labelled.Value);
                if (description != null)
                {
                    lines.Add(new KeyValuePair<string, string>(labelled.Key, description));
                }
            }
            return lines;
        }

        private static string Describe(DependencyObject element)
        {
            var control = element as Control;
            string state = control != null && !control.IsEnabled ? " (disabled)" : "";
            var toggle = element as ToggleSwitch;
            if (toggle != null)
            {
                return "switch \"" + PhoneHost.TextOf(toggle.Header) + "\" " + (toggle.IsChecked == true ? "on" : "off") + " \"" + PhoneHost.TextOf(toggle.Content) + "\"" + state;
            }
            var picker = element as ListPicker;
            if (picker != null)
            {
                return "picker \"" + PhoneHost.TextOf(picker.Header) + "\" = " + picker.SelectedIndex + " [" +
                    string.Join(", ", picker.Items.Select((item, i) => i + " " + PhoneHost.TextOf(item))) + "]" + state;
            }
            if (element is ButtonBase)
            {
                return "button \"" + PhoneHost.TextOf(element) + "\"" + state;
            }
            if (element is Hyperlink)
            {
                return "link \"" + PhoneHost.TextOf(element).Trim('[', ']') + "\"";
            }
            if (element is TextBlock || element is RichTextBox)
            {
                string text = PhoneHost.TextOf(element);
                return text.Length == 0 ? null : "text \"" + text.Replace("\n", "\\n") + "\"";
            }
            var shape = element as Shape;
            if (shape != null)
            {
                return (shape is Ellipse ? "circle" : "rectangle") + " width " + Round(shape.Width) + " fill " + shape.Fill + Dimmed(shape) + (shape.HasTap ? " (tappable)" : "");
            }
            var image = element as Image;
            if (image != null)
            {
                var bitmap = image.Source as BitmapSource;
                return "image of " + (bitmap == null ? 0 : bitmap.Length) + " bytes";
            }
            var panel = element as Panel;
            if (panel != null && (panel.Opacity != 1 || panel.HasTap))
            {
                return "panel" + Dimmed(panel) + (panel.HasTap ? " (tappable)" : "");
            }
            return null;
        }

        private static string Dimmed(UIElement element)
        {
            return element.Opacity != 1 ? " opacity " + Round(element.Opacity) : "";
        }

        // Each part of the map under its own key: view, route, circle, layer1...
        private static IEnumerable<KeyValuePair<string, string>> DescribeMap(Map map)
        {
            if (map.View != null)
            {
                yield return Part("view", "centred at " + Place(map.View.Center.Latitude, map.View.Center.Longitude) + ", " + Round(map.View.WidthInDegrees, 4) + " degrees wide");
            }
            foreach (var line in map.MapElements.OfType<MapPolyline>())
            {
                yield return Part("route", "line through " + string.Join(" ", line.Path.Select(p => Place(p.Latitude, p.Longitude))));
            }
            foreach (var circle in map.MapElements.OfType<MapPolygon>())
            {
                // The ring's last point repeats its first.
                var ring = circle.Path.Take(circle.Path.Count - 1).ToList();
                double latitude = ring.Average(p => p.Latitude);
                double longitude = ring.Average(p => p.Longitude);
                yield return Part("circle", "accuracy circle around " + Place(latitude, longitude) + ", radius " + Round(Metres(latitude, longitude, ring[0].Latitude, ring[0].Longitude)) + " m");
            }
            int number = 0;
            foreach (var layer in map.Layers)
            {
                yield return Part("layer" + ++number, (layer.Count + " marks " +
                    string.Join(" ", layer.Select(o => Place(o.GeoCoordinate.Latitude, o.GeoCoordinate.Longitude)).Distinct())).TrimEnd());
            }
        }

        private static KeyValuePair<string, string> Part(string key, string text)
        {
            return new KeyValuePair<string, string>(key, text);
        }

        private static string Place(double latitude, double longitude)
        {
            return "(" + Round(latitude, 5) + ", " + Round(longitude, 5) + ")";
        }

        private static double Metres(double latitude1, double longitude1, double latitude2, double longitude2)
        {
            double toRad = Math.PI / 180;
            double a = Math.Pow(Math.Sin((latitude2 - latitude1) * toRad / 2), 2) +
                Math.Cos(latitude1 * toRad) * Math.Cos(latitude2 * toRad) * Math.Pow(Math.Sin((longitude2 - longitude1) * toRad / 2), 2);
            return 6371000 * 2 * Math.Asin(Math.Sqrt(a));
        }

        private static string Round(double value, int digits = 1)
        {
            return Math.Round(value, digits).ToString(CultureInfo.InvariantCulture);
        }
    }
}
