using ESRI.ArcGIS.Mapping.SharePoint.Core;

namespace ESRI.ArcGIS.Mapping.Core
{
    /// <summary>
    /// The default service settings a new site's settings list is seeded with.
    /// </summary>
    public class ConfigurationStore
    {
        public string GeometryService { get; set; }

        public string ArcGISConnection { get; set; }

        public string BingMapsAppId { get; set; }
    }

    public class ConfigurationStoreProvider
    {
        /// <summary>
        /// ArcGIS Online's public geometry service and portal; there is no Bing Maps key until a
        /// site administrator enters one.
        /// </summary>
        public ConfigurationStore GetConfigurationStore()
        {
            return new ConfigurationStore
            {
                GeometryService = "http://tasks.arcgisonline.com/ArcGIS/rest/services/Geometry/GeometryServer",
                ArcGISConnection = ListConstants.ArcGISConnection,
                BingMapsAppId = string.Empty
            };
        }
    }
}
