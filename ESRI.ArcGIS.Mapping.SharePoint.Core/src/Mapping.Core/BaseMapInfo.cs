namespace ESRI.ArcGIS.Mapping.Core
{
    /// <summary>
    /// One row of the base maps list.
    /// </summary>
    public class BaseMapInfo
    {
        public string Name { get; set; }

        public string DisplayName { get; set; }

        public string ThumbnailImage { get; set; }

        public BaseMapType BaseMapType { get; set; }

        public string Url { get; set; }
    }

    public enum BaseMapType
    {
        ArcGISServer,
        BingMaps,
        OpenStreetMap
    }
}
