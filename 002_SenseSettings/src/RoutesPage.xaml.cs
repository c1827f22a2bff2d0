/*
 * Shows the past day of recorded track points as a route on a map and follows the device's current
 * position. On navigation to the page a fresh map is placed in the panel, the track point monitor
 * is activated and queried, and the route line and turn dots are drawn. A geolocator is then
 * attached whose position events redraw the current-position marker and its accuracy circle on the
 * UI thread. Leaving the page clears the map, the dots layer and the panel, and detaches that
 * handler, so the fields carry state between the navigation handlers, the position handler and the
 * location button.
 */
using Lumia.Sense;
using Microsoft.Phone.Maps.Controls;
using Microsoft.Xna.Framework.GamerServices;
using SenseSettings.Resources;
using System;
using System.Device.Location;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using Windows.Devices.Geolocation;
using Shapes = System.Windows.Shapes;
using Navigation = System.Windows.Navigation;
using Point = System.Windows.Point;
using Collections = System.Collections;
using Maps = Microsoft.Phone.Maps.Controls;
using Devices = Windows.Devices.Geolocation;
using Threading = System.Threading;

namespace SenseSettings
{
    /// <summary>
    /// Displays the Activity -> Step Count -> Routes page.
    /// Shows data in the map
    /// </summary>
    public partial class RoutesPage
    {
        #region internals
        /// <summary>
        /// Width in degrees used both as the smallest route view and as the view width when
        /// centering on the current position.
        /// </summary>
        private const double MINIMUM_STARTUP_WIDTH = 0.01;
        /// <summary>
        /// Created once with the page and re-added to the map on every navigation; it holds one
        /// overlay per turn dot.
        /// </summary>
        private Maps.MapLayer _dotsLayer = new MapLayer();

        /// <summary>
        /// Obtained on the first navigation and reused afterwards.
        /// </summary>
        private TrackPointMonitor _trackPointMonitor;

        private Map _routeMap;
        private MapPolygon _accuracyRadius;
        /// <summary>
        /// Route points in track point order; stays null until track points are loaded.
        /// </summary>
        private GeoCoordinateCollection _coordinateCollection;
        private GeoCoordinate _myLocation;
        /// <summary>
        /// Position accuracy in kilometres, the unit the radius polygon math expects.
        /// </summary>
        private double _myAccuracy;
        /// <summary>
        /// Keeps the automatic centering on the current position to a single time.
        /// </summary>
        private bool _initialZoomDone = false;
        #endregion

        MapLayer _meLayer;
        Geolocator _geolocator;

        public RoutesPage()
        {
            InitializeComponent();
        }

        protected override void OnNavigatedFrom(Navigation.NavigationEventArgs e)
        {
            if (_routeMap != null)
            {
                _routeMap.MapElements.Clear();
                _routeMap.Layers.Clear();
                _dotsLayer.Clear();
            }
            // The position is followed only while the page is on show.
            if (_geolocator != null)
                _geolocator.PositionChanged -= PositionChanged;
            // Removing every child, the map included, makes the Contains check in OnNavigatedTo
            // fail next time, so a new map and new location buttons are built instead of stacking
            // on old ones.
            if (ContentPanel.Children != null)
                ContentPanel.Children.Clear();
        }

        protected override async void OnNavigatedTo(Navigation.NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            if (e.NavigationMode == Navigation.NavigationMode.New)
            { 
                // The page stays hidden while data loads and is shown again at the end of this
                // method.
                LayoutRoot.Visibility = Visibility.Collapsed;
            }

            if (!ContentPanel.Children.Contains(_routeMap))
            {
                _routeMap = new Maps.Map();
                ContentPanel.Children.Add(_routeMap);
            }
            else
            {
                // Reuses the panel's first child as the map.
                _routeMap = (Map)ContentPanel.Children[0];
            }

            Collections.Generic.IList<TrackPoint> trackPoints;
            try
            {
                if (_trackPointMonitor == null)
                { 
                    _trackPointMonitor = await TrackPointMonitor.GetDefaultAsync();
                }
                await _trackPointMonitor.ActivateAsync();  //Activate the tracking

                // Asks for the span of one day that ends now, that is, the last 24 hours.
                trackPoints = await _trackPointMonitor.GetTrackPointsAsync(DateTime.Now.AddDays(-1), TimeSpan.FromDays(1));
            }
            catch (Exception ex)
            {
                // On failure the method returns before LayoutRoot becomes visible again, so after
                // a New navigation the page stays collapsed; a message tells the user why.
                Logging.LogError("RoutesPage.OnNavigatedTo(): track points unavailable", ex);
                await MessageBoxExtensions.ShowMessageBoxAsync(AppResources.NLMotionDataRecentPlaces, AppResources.NLSensorCoreSDKWentWrongInfoText,
                    new string[] { AppResources.NwwpDisplaytouchsettingsCloseButton }, MessageBoxIcon.Error);
                return;
            }

            // Radius of the location button. The gray ring is 60 wide with margin 30, and the
            // green dot is 34 wide with margin 43, and 30 + (60 - 34) / 2 = 43 centres the dot
            // inside the ring.
            double myLocationButton = 30;
            // Add my location button
            Shapes.Ellipse border = new Shapes.Ellipse()
            {
                Fill = new SolidColorBrush(Colors.Gray),
                Opacity = 0.8,
                Width = 2 * myLocationButton,
                Height = 2 * myLocationButton,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(30), 
            };

            Shapes.Ellipse myLocation = new Shapes.Ellipse()
            {
                Fill = new SolidColorBrush(Colors.Green),
                Stroke = new SolidColorBrush(Colors.White),
                StrokeThickness = 3,
                Width = 2 * (myLocationButton - 13),
                Height = 2 * (myLocationButton - 13),
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(43)
            };

            // Both shapes share one handler so a tap on the ring or the dot behaves the same.
            border.Tap += ShowMyLocationButtonTapped;
            myLocation.Tap += ShowMyLocationButtonTapped;

            ContentPanel.Children.Add(border);
            ContentPanel.Children.Add(myLocation);

            if (trackPoints != null)
            {
                if (trackPoints.Count > 0)
                {
                    _coordinateCollection = new GeoCoordinateCollection();
                    foreach (var tp in trackPoints)
                    {
                        var point = new GeoCoordinate(tp.Position.Latitude, tp.Position.Longitude);
                        _coordinateCollection.Add(point);
                    }
                    var rectangle = LocationRectangle.CreateBoundingRectangle(_coordinateCollection);
                    // Pads a narrow route so the view is not zoomed in too far. For example,
                    // identical points give width 0, which becomes 0.01 degrees after 0.005 is
                    // taken off the west edge and added to the east edge.
                    if (rectangle.WidthInDegrees < MINIMUM_STARTUP_WIDTH)
                    {
                        rectangle.West -= 0.005;
                        rectangle.East += 0.005;
                    }
                    _routeMap.SetView(rectangle, MapAnimationKind.Parabolic);
                    // The polyline goes into MapElements, which the later Layers.Clear does not
                    // touch; the dots go into _dotsLayer, which keeps its overlays when detached
                    // and shows them again once re-added below.
                    DrawRoute();
                    DrawDotsEx();
                }
            }

            // Resets the layers so repeated navigation does not stack duplicates. The dots layer
            // is a field, emptied when the page is left.
            if (_routeMap.Layers.Count != 0)
            {
                _routeMap.Layers.Clear();
            }
            _routeMap.Layers.Add(_dotsLayer);
            _meLayer = new MapLayer();
            // The current-position layer is recreated on each navigation.
            _routeMap.Layers.Add(_meLayer);

            _geolocator = new Geolocator();
            // The position event fires after 1 metre of movement and at most every 5 milliseconds.
            _geolocator.MovementThreshold = 1;
            _geolocator.ReportInterval = 5;
            // Subscribed last, after _meLayer exists, because the handler draws into that layer.
            _geolocator.PositionChanged += PositionChanged;

            LayoutRoot.Visibility = Visibility.Visible;
        }


        /**
         * Draws the dots used to direction the route
         */
        private void DrawDotsEx()
        {
            // Puts a dot at the start, at every point where the direction turns by more than 30
            // degrees, and at the end.
            if (_coordinateCollection != null && _coordinateCollection.Count > 0)
            {
                GeoCoordinate last = null;
                double heading = double.NaN;
                double lastHeading = double.NaN;
                foreach (var c in _coordinateCollection)
                {
                    if (last != null)
                    {
                        // Heading of the segment that ends at c, in degrees; the turn test
                        // compares it with the previous segment's heading.
                        heading = GetHeading(last, c).ToDegree();
                        if (!double.IsNaN(lastHeading))
                        {
                            double deltaHeading = heading - lastHeading;
                            // Wraps the difference into the range -180 to 180 so that a change
                            // across the ±180 line is measured the short way. For example, 170
                            // followed by -170 gives -340, which becomes 20, so no dot is drawn.
                            deltaHeading += deltaHeading > 180 ? -360 : (deltaHeading < -180 ? 360 : 0);
                            if (Math.Abs(deltaHeading) > 30)
                            {
                                // The dot marks the vertex shared by the two segments, the point
                                // before c.
                                DrawDot(_dotsLayer, last);
                            }
                        }
                        lastHeading = heading;
                    }
                    else
                    {
                        DrawDot(_dotsLayer, c);
                    }
                    last = c;
                }
                // With a single point the first dot already sits at the last coordinate, so no
                // second dot is drawn.
                if (_coordinateCollection.Count > 1)
                {
                    DrawDot(_dotsLayer, _coordinateCollection.Last());
                }
            }
        }

        /**
         * Calculates the heading from a:to
         */
        public static double GetHeading(GeoCoordinate startPoint, GeoCoordinate endPoint)
        {
            // Latitude and longitude differences are treated as flat offsets, and Atan2(dLat,
            // dLon) returns radians from the east axis, counterclockwise, between -π and π. Due
            // north gives π/2, that is 90 degrees. Turn detection uses only differences between
            // headings.
            double x = endPoint.Latitude - startPoint.Latitude;
            double y = endPoint.Longitude - startPoint.Longitude;
            double heading = Math.Atan2(x, y);
            return heading;
        }


        /**
         * Draws a small dot in the route
         * @param layer to be drawn at
         * @param dotCoord location to be drawn at
         */
        private static void DrawDot(MapLayer layer, GeoCoordinate dotCoord)
        {
            double size = 6.0;
            MapOverlay dotOverlay = new MapOverlay
            {
                GeoCoordinate = dotCoord,
                Content = new Shapes.Ellipse
                {
                    Fill = new SolidColorBrush(Colors.Black),
                    Stroke = new SolidColorBrush(Colors.White),
                    StrokeThickness = 1.4,
                    Width = 2 * size,
                    Height = 2 * size
                },
                PositionOrigin = new Point(0.5, 0.5),
            };
            // The dot is 12 wide and centred on the coordinate through PositionOrigin 0.5, 0.5.
            layer.Add(dotOverlay);
        }

        /**
         * Draws the route between coordinates
         */
        private void DrawRoute()
        {
            if (_coordinateCollection != null &&_coordinateCollection.Count > 0)
            {
                var polyline = new MapPolyline
                {
                    StrokeColor = Color.FromArgb(200, 102, 164, 205),
                    StrokeThickness = 5.2,
                    Path = _coordinateCollection
                };
                // The collection is used directly as the polyline path.
                _routeMap.MapElements.Add(polyline);
            }
        }

        /**
         * Button press event where router returns to "safe zone"
         */
        private void ShowMyLocationButtonTapped(object sender, System.Windows.Input.GestureEventArgs e)
        {
            // Does nothing until a first position event has arrived.
            if (_myLocation != null)
            {
                // A box 0.01 degrees wide and 0 high, centred on the last known position.
                LocationRectangle mylocation = new LocationRectangle(_myLocation, MINIMUM_STARTUP_WIDTH, 0);
                _routeMap.SetView(mylocation, MapAnimationKind.Parabolic);
            }
        }

        /**
         * Event where the location changed, updates accuracy radius.
         */
        private void PositionChanged(Geolocator sender, PositionChangedEventArgs args)
        {
            _myLocation = new GeoCoordinate(args.Position.Coordinate.Point.Position.Latitude, args.Position.Coordinate.Point.Position.Longitude);
            // The accuracy in metres is turned into kilometres. For example, 50 m becomes 0.05.
            _myAccuracy = args.Position.Coordinate.Accuracy / 1000.0;

            // The position fields are set on the event's thread, and the map work is sent to the
            // UI thread through the dispatcher.
            Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                if (_routeMap != null)
                {
                    DrawRadius();

                    // Centres on the user only when there is no route to show, and only on the
                    // first position that arrives.
                    if (!_initialZoomDone && (_coordinateCollection == null || _coordinateCollection.Count == 0))
                    {
                        LocationRectangle mylocation = new LocationRectangle(_myLocation, MINIMUM_STARTUP_WIDTH, 0);
                        _routeMap.SetView(mylocation, MapAnimationKind.Parabolic);
                        _initialZoomDone = true;
                    }
                }
            });
        }

        private void DrawRadius()
        {
            //Update my location
            GeoCoordinate mylocation = new GeoCoordinate(_myLocation.Latitude, _myLocation.Longitude);
            var size = 14.0;
            var overlay = new MapOverlay()
            {
                GeoCoordinate = mylocation,
                Content = new Shapes.Ellipse()
                {
                    Fill = new SolidColorBrush(Colors.White),
                    Stroke = new SolidColorBrush(Colors.Black),
                    Width = 2.0 * size,
                    Height = 2.0 * size
                },
                PositionOrigin = new Point(0.5, 0.5),
            };
            //BlueDotOverlay1

            var overlay2 = new MapOverlay()
            {
                GeoCoordinate = mylocation,
                Content = new Shapes.Ellipse()
                {
                    Fill = new SolidColorBrush(Colors.Green),
                    StrokeThickness = 1,
                    Width = 2.0 * (size - 4),
                    Height = 2.0 * (size - 4)
                },
                PositionOrigin = new Point(0.5, 0.5),
            };
            //BlueDotOverlay2

            //Update accuracy radius
            MapPolygon poly = this.GetRadiusPolygon(mylocation, _myAccuracy);
            // Swaps the previous accuracy circle for the new one; on the first call
            // _accuracyRadius is null and nothing is removed.
            if (_routeMap.MapElements.Contains(_accuracyRadius))
            {
                _routeMap.MapElements.Remove(_accuracyRadius);
            }
            _accuracyRadius = poly;
            _routeMap.MapElements.Add(_accuracyRadius);

            //Update blue dot overlays
            _meLayer.Clear();
            // The layer was just emptied, so it holds only these two overlays, a white disc 28
            // wide with a green disc 20 wide added after it and drawn on top.
            _meLayer.Add(overlay);
            _meLayer.Add(overlay2);
        }

        private MapPolygon GetRadiusPolygon(GeoCoordinate coordinate, double accuracy)
        {
            // Calculates the points at a given distance around a center point defined by a latitude and longitude
            double R = 6371; // earth’s mean radius in km
            // For example, 0.05 km / 6371 km ≈ 7.85e-6 radians.
            double d = accuracy / R; // convert d to angular distance in radians
            double lat1 = coordinate.Latitude.ToRad(); // convert lat to rad
            double lon1 = coordinate.Longitude.ToRad(); // convert lon to rad

            var mapPolygon = new MapPolygon();
            mapPolygon.StrokeColor = Colors.DarkGray;
            mapPolygon.FillColor = Color.FromArgb(32, 10, 10, 10);
            mapPolygon.StrokeThickness = 2d;
            // Bearings 0, 4, …, 360 give 91 points, and the last one repeats the first, so the
            // ring closes.
            for (int i = 0; i <= 360; i = i + 4)
            {
                double brng = AngleExtensions.ToRad(i);
                // Spherical destination point: the point at angular distance d from the centre
                // along bearing brng, with the bearing measured clockwise from north.
                double destLat = Math.Asin(Math.Sin(lat1) * Math.Cos(d) + Math.Cos(lat1) * Math.Sin(d) * Math.Cos(brng));
                double destLon = lon1 + Math.Atan2(Math.Sin(brng) * Math.Sin(d) * Math.Cos(lat1), Math.Cos(d) - Math.Sin(lat1) * Math.Sin(destLat));
                mapPolygon.Path.Add(new GeoCoordinate(destLat.ToDegree(), destLon.ToDegree()));
            }
            return mapPolygon;
        }
    }

    /**
     * Utility class for calculating angles
     */
    public static class AngleExtensions
    {
        public static double ToRad(this double degree)
        {
            // For example, 180 degrees gives π.
            return degree * Math.PI / 180;
        }

        public static double ToDegree(this double rad)
        {
            // For example, π/2 gives 90 degrees.
            return rad * 180 / Math.PI;
        }
    }
}
