using ESRI.ArcGIS.Client.Geometry;
using ESRI.ArcGIS.Client.Projection;

namespace ESRI.ArcGIS.Client.Bing
{
    /// <summary>
    /// Converts points between Web Mercator and geographic (WGS84) coordinates, through the client
    /// library's Web Mercator projection.
    /// </summary>
    public static class Transform
    {
        private static readonly WebMercator webMercator = new WebMercator();

        /// <summary>
        /// Converts a Web Mercator point to longitude and latitude.
        /// </summary>
        public static MapPoint WebMercatorToGeographic(MapPoint point)
        {
            return (MapPoint)webMercator.ToGeographic(point);
        }

        /// <summary>
        /// Converts a point in longitude and latitude to Web Mercator.
        /// </summary>
        public static MapPoint GeographicToWebMercator(MapPoint point)
        {
            return (MapPoint)webMercator.FromGeographic(point);
        }
    }
}
