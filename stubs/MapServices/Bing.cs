// Stand-in map services: Bing Maps' SOAP 1.1 geocode and route services, also when reached as the
// process's web proxy. Geocode matches the addresses file (confidence High from a score of 90, Medium from
// 80, else Low) at the minimum confidence asked; reverse geocode gives the nearest address; a route's path
// lines join the waypoints in order.
using System;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace MapServices
{
    public sealed partial class Server
    {
        static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
        static readonly XNamespace Common = "http://dev.virtualearth.net/webservices/v1/common";
        static readonly string[] Confidences = { "High", "Medium", "Low" };

        static string Confidence(double score)
        {
            return score >= 90 ? "High" : score >= 80 ? "Medium" : "Low";
        }

        static XElement Location(double[] lonLat)
        {
            return new XElement(Common + "Location",
                new XElement(Common + "Latitude", lonLat[1].ToString("R", CultureInfo.InvariantCulture)),
                new XElement(Common + "Longitude", lonLat[0].ToString("R", CultureInfo.InvariantCulture)));
        }

        Reply Bing(Request r)
        {
            // Credentials in the request are never read, so any key or none is accepted, unlike
            // Bing Maps, which rejects a request without a valid key.
            XElement operation = XDocument.Parse(r.Body).Root.Element(Soap + "Body").Elements().First();
            XNamespace contracts = operation.Name.Namespace, service = contracts.NamespaceName.Replace("/contracts", "");
            Func<string, string> value = name => operation.Descendants().Where(e => e.Name.LocalName == name).Select(e => e.Value).FirstOrDefault();
            XElement result;
            if (operation.Name.LocalName == "CalculateRoute")
            {
                var stops = operation.Descendants(Common + "Location").ToList();
                var lines = stops.Skip(1).Select((stop, i) => new XElement(service + "Line", new XElement(service + "Path", stops[i], stop)));
                result = new XElement(service + "Result", new XElement(service + "Routes", new XElement(service + "Route",
                    value("RoutePathType") == "Points" ? new XElement(service + "RoutePath", new XElement(service + "Lines", lines)) : null)));
            }
            else
            {
                var places = operation.Name.LocalName == "Geocode"
                    ? Matches(value("Query")).Where(m => Array.IndexOf(Confidences, Confidence(m.Value)) <= Array.IndexOf(Confidences, value("MinimumConfidence") ?? "Low"))
                        .Select(m => new { Name = m.Key.Key, LonLat = m.Key.Value, Confidence = Confidence(m.Value) })
                    : addresses.OrderBy(a => Meters(a.Value, new[] { Number(value("Longitude")), Number(value("Latitude")) }))
                        .Select(a => new { Name = a.Key, LonLat = a.Value, Confidence = "High" }).Take(1);
                result = new XElement(service + "Results", places.Select(place => new XElement(Common + "GeocodeResult",
                    new XElement(Common + "Confidence", place.Confidence),
                    new XElement(Common + "DisplayName", place.Name),
                    new XElement(Common + "Locations", Location(place.LonLat)),
                    new XElement(Common + "MatchCodes", new XElement(Common + "MatchCode", "Good")))));
            }
            var envelope = new XElement(Soap + "Envelope", new XElement(Soap + "Body",
                new XElement(contracts + (operation.Name.LocalName + "Response"), new XElement(contracts + (operation.Name.LocalName + "Result"), result))));
            return new Reply { ContentType = "text/xml; charset=utf-8", Body = envelope.ToString(SaveOptions.DisableFormatting) };
        }
    }
}
