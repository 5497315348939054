using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.Linq;
using ESRI.ArcGIS.Client.Bing;
using ESRI.ArcGIS.Client.Bing.GeocodeService;
using ESRI.ArcGIS.Client.Bing.RouteService;
using ESRI.ArcGIS.Client.Geometry;

namespace BingExample
{
    /// <summary>
    /// mono BingExample.exe "address" ...: geocodes each address with the add-on's Geocoder, routes through the
    /// locations found with its Routing, and prints each location and the route's length and point count.
    /// </summary>
    static class Program
    {
        static void Main(string[] args)
        {
            // Invariant culture makes coordinates print with a '.' decimal separator on any
            // machine.
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            string key = ConfigurationManager.AppSettings["BingKey"];
            var geocoder = new Geocoder(key);
            var stops = new List<MapPoint>();
            foreach (string address in args)
            {
                GeocodeResult best = geocoder.Geocode(address).Results?.FirstOrDefault();
                if (best == null)
                {
                    Console.WriteLine("{0}: no match", address);
                    continue;
                }
                var location = best.Locations[0];
                Console.WriteLine("{0}: {1} at {2}, {3}", address, best.DisplayName, location.Latitude, location.Longitude);
                // MapPoint takes x as longitude and y as latitude, the reverse of the order the
                // location gives.
                stops.Add(new MapPoint(location.Longitude, location.Latitude, new SpatialReference(4326)));
            }
            // With only one match or none there is nothing to route, so the program stops here.
            if (stops.Count < 2)
            {
                Console.WriteLine("A route needs two locations.");
                return;
            }

            RouteResult route = new Routing(key).Route(stops).Result;
            // Only the first route is used. Its lines are joined into one path in order.
            var path = new PointCollection(route.Routes[0].RoutePath.Lines.SelectMany(line => line.Path)
                .Select(point => new MapPoint(point.Longitude, point.Latitude, new SpatialReference(4326))));
            var line = new Polyline { SpatialReference = new SpatialReference(4326) };
            line.Paths.Add(path);
            // Geodesic.Length gives meters for the WGS84 line.
            Console.WriteLine("Route: {0} points, {1:F0} m", path.Count, Geodesic.Length(line));
        }
    }
}
