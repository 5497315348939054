using System;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using ESRI.ArcGIS.Client.Bing;
using ESRI.ArcGIS.Client.Bing.GeocodeService;
using ESRI.ArcGIS.Client.Bing.RouteService;
using ESRI.ArcGIS.Client.Geometry;
using Xunit;

namespace ESRI.ArcGIS.Mapping.Tests.Bing
{
    /// <summary>B1 geocode and reverse geocode, B2 route: the clients speak SOAP 1.1 to a local stand-in of the Bing
    /// services, at the endpoints the test assembly's configuration names.</summary>
    public class BingSoapTests
    {
        static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
        static readonly XNamespace Common = "http://dev.virtualearth.net/webservices/v1/common";
        static readonly (string Name, double Latitude, double Longitude, Confidence Confidence)[] Places =
        {
            ("Paris, France", 48.8566, 2.3522, Confidence.High),
            ("Paris, Texas", 33.6609, -95.5555, Confidence.Medium),
            ("Mogadishu, Somalia", 2.0469, 45.3182, Confidence.High),
        };

        /// <summary>The clients fall back to the service's own address (Mono's WCF cannot read their configured endpoints:
        /// resolving the configured contract scans every loaded assembly's types, and WPF's don't load): the process's
        /// web proxy setting points them at this machine, where the stand-in answers whatever host was asked for.</summary>
        static BingSoapTests()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            var listener = new HttpListener();
            listener.Prefixes.Add("http://*:" + port + "/");
            listener.Start();
            WebRequest.DefaultWebProxy = new WebProxy("127.0.0.1", port);
            new Thread(() => { while (true) Answer(listener.GetContext()); }) { IsBackground = true }.Start();
        }

        /// <summary>Answers each operation from its request, as the service would: matching places above the minimum
        /// confidence, the place nearest a location, and a route whose path lines join the waypoints in order.</summary>
        static void Answer(HttpListenerContext context)
        {
            XElement operation = XDocument.Load(context.Request.InputStream).Root.Element(Soap + "Body").Elements().First();
            XNamespace contracts = operation.Name.Namespace, service = contracts.NamespaceName.Replace("/contracts", "");
            Func<string, string> value = name => operation.Descendants().First(e => e.Name.LocalName == name).Value;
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
                    ? Places.Where(p => p.Name.StartsWith(value("Query"), StringComparison.OrdinalIgnoreCase) && p.Confidence <= (Confidence)Enum.Parse(typeof(Confidence), value("MinimumConfidence")))
                    : Places.OrderBy(p => Math.Pow(p.Latitude - double.Parse(value("Latitude"), CultureInfo.InvariantCulture), 2) + Math.Pow(p.Longitude - double.Parse(value("Longitude"), CultureInfo.InvariantCulture), 2)).Take(1);
                result = new XElement(service + "Results", places.Select(p => new XElement(Common + "GeocodeResult",
                    new XElement(Common + "DisplayName", p.Name),
                    new XElement(Common + "Locations", new XElement(Common + "Location", new XElement(Common + "Latitude", p.Latitude), new XElement(Common + "Longitude", p.Longitude))),
                    new XElement(Common + "MatchCodes", new XElement(Common + "MatchCode", "Good")))));
            }
            var envelope = new XElement(Soap + "Envelope", new XElement(Soap + "Body",
                new XElement(contracts + (operation.Name.LocalName + "Response"), new XElement(contracts + (operation.Name.LocalName + "Result"), result))));
            byte[] body = Encoding.UTF8.GetBytes(envelope.ToString(SaveOptions.DisableFormatting));
            context.Response.ContentType = "text/xml; charset=utf-8";
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }

        static async Task<T> Completed<T>(TaskCompletionSource<T> done)
        {
            Assert.Same(done.Task, await Task.WhenAny(done.Task, Task.Delay(10000)));
            return done.Task.Result;
        }

        [Fact]
        public async Task GeocodeFindsTheAddressAtTheMinimumConfidence()
        {
            var geocoder = new Geocoder("key");
            GeocodeResult paris = Assert.Single(geocoder.Geocode("paris").Results);
            Assert.Equal("Paris, France", paris.DisplayName);
            Assert.Equal(2.3522, paris.Locations[0].Longitude);
            Assert.Equal(MatchCode.Good, paris.MatchCodes[0]);

            geocoder.MinimumConfidence = Confidence.Medium;
            var done = new TaskCompletionSource<(object Sender, GeocodeCompletedEventArgs Args)>();
            geocoder.Geocode("paris", (s, e) => done.SetResult((s, e)), "state");
            var completed = await Completed(done);
            Assert.Same(geocoder, completed.Sender);
            Assert.Equal("state", completed.Args.UserState);
            Assert.Equal(new[] { "Paris, France", "Paris, Texas" }, completed.Args.Result.Results.Select(r => r.DisplayName));
        }

        [Fact]
        public void ReverseGeocodeTakesWebMercatorAndRejectsOtherSpatialReferences()
        {
            var geocoder = new Geocoder("key");
            Assert.Equal("Paris, France", geocoder.ReverseGeocode(new MapPoint(261845.706, 6250564.35, new SpatialReference(102100))).Results.Single().DisplayName);
            var e = Assert.Throws<ArgumentException>(() => geocoder.ReverseGeocode(new MapPoint(652000, 6862000, new SpatialReference(2154))));
            Assert.Equal("MapPoint", e.ParamName);
        }

        [Fact]
        public async Task RouteJoinsTheWaypointsInOrder()
        {
            var routing = new Routing("key");
            var stops = new[] { new MapPoint(2.3522, 48.8566, new SpatialReference(4326)), new MapPoint(5044798.95, 227908.35, new SpatialReference(102100)) };
            var path = Assert.Single(routing.Route(stops).Result.Routes[0].RoutePath.Lines).Path;
            Assert.Equal(new[] { 48.8566, 2.0469 }, path.Select(l => Math.Round(l.Latitude, 4)));
            Assert.Equal(45.3182, Math.Round(path[1].Longitude, 4));

            var done = new TaskCompletionSource<(object Sender, CalculateRouteCompletedEventArgs Args)>();
            routing.Route(stops, (s, e) => done.SetResult((s, e)));
            var completed = await Completed(done);
            Assert.Same(routing, completed.Sender);
            Assert.Single(completed.Args.Result.Result.Routes[0].RoutePath.Lines);
        }
    }
}
