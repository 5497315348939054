using System;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using ESRI.ArcGIS.Client.Bing;
using ESRI.ArcGIS.Client.Bing.GeocodeService;
using ESRI.ArcGIS.Client.Bing.RouteService;
using ESRI.ArcGIS.Client.Geometry;
using ESRI.ArcGIS.Mapping.Tests.Client;
using Xunit;

namespace ESRI.ArcGIS.Mapping.Tests.Bing
{
    /// <summary>Geocode, reverse geocode and route: the clients speak SOAP 1.1 to the Bing services of the map
    /// services stand-in.</summary>
    public class BingSoapTests
    {
        /// <summary>The clients fall back to the service's own address (Mono's WCF cannot read their configured endpoints:
        /// resolving the configured contract scans every loaded assembly's types, and WPF's don't load): the process's
        /// web proxy setting points them at the stand-in, which answers whatever host was asked for.</summary>
        static BingSoapTests()
        {
            WebRequest.DefaultWebProxy = new WebProxy(StandIn.Server.Url, true);
        }

        [Fact]
        public async Task GeocodeFindsTheAddressAtTheMinimumConfidence()
        {
            var geocoder = new Geocoder("key");
            GeocodeResult paris = Assert.Single(geocoder.Geocode("Paris, France").Results);
            Assert.Equal("Paris, France", paris.DisplayName);
            Assert.Equal(2.3522, paris.Locations[0].Longitude);
            Assert.Equal(MatchCode.Good, paris.MatchCodes[0]);

            // The start of an address matches at medium confidence.
            Assert.Empty(geocoder.Geocode("paris, t").Results);
            geocoder.MinimumConfidence = Confidence.Medium;
            var done = new TaskCompletionSource<(object Sender, GeocodeCompletedEventArgs Args)>();
            geocoder.Geocode("paris, t", (s, e) => done.SetResult((s, e)), "state");
            var completed = await LocalServer.Within(done.Task);
            Assert.Same(geocoder, completed.Sender);
            Assert.Equal("state", completed.Args.UserState);
            Assert.Equal(new[] { "Paris, Texas" }, completed.Args.Result.Results.Select(r => r.DisplayName));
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
            var completed = await LocalServer.Within(done.Task);
            Assert.Same(routing, completed.Sender);
            Assert.Single(completed.Args.Result.Result.Routes[0].RoutePath.Lines);
        }
    }
}
