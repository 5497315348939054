using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.Linq;
using ESRI.ArcGIS.Client.Geometry;
using ESRI.ArcGIS.Client.Projection;
using ESRI.ArcGIS.Client.Tasks;

namespace ClientExample
{
    /// <summary>
    /// mono ClientExample.exe "address" ...: geocodes each address with the library's Locator and prints its best
    /// candidate, then the locations in Web Mercator and the geodesic length of the path through them.
    /// </summary>
    static class Program
    {
        static void Main(string[] args)
        {
            // Invariant culture keeps the decimal separator a '.' in the printed coordinates.
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            var locator = new Locator(ConfigurationManager.AppSettings["GeocodeServiceUrl"]);
            var found = new List<MapPoint>();
            foreach (string address in args)
            {
                // Asking for WKID 4326 gives longitude and latitude, which FromGeographic
                // projects.
                var parameters = new AddressToLocationsParameters { OutSpatialReference = new SpatialReference(4326) };
                parameters.Address.Add("SingleLine", address);
                // The highest score wins. OrderByDescending is stable, so a tie keeps the
                // locator's order.
                AddressCandidate best = locator.AddressToLocations(parameters).OrderByDescending(c => c.Score).FirstOrDefault();
                if (best == null)
                {
                    Console.WriteLine("{0}: no match", address);
                    continue;
                }
                Console.WriteLine("{0}: {1} (score {2}) at {3}, {4}", address, best.Address, best.Score, best.Location.X, best.Location.Y);
                found.Add(best.Location);
            }

            var mercator = new WebMercator();
            foreach (MapPoint location in found)
            {
                var projected = (MapPoint)mercator.FromGeographic(location);
                Console.WriteLine("Web Mercator: {0:F1}, {1:F1}", projected.X, projected.Y);
            }
            var path = new Polyline { SpatialReference = new SpatialReference(4326) };
            // Unmatched addresses were skipped, so the path runs through the matches in argument
            // order.
            path.Paths.Add(new PointCollection(found));
            Console.WriteLine("Geodesic length of the path through {0} locations: {1:F0} m", found.Count, Geodesic.Length(path));
        }
    }
}
