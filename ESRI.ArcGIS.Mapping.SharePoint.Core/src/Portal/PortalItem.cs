/*
 * A portal item reduced to its id and owner, as listed in search results.
 */
namespace ESRI.ArcGIS.Mapping.SharePoint.Core.Portal
{
    public class PortalItem
    {
        public string id { get; set; }
        public string owner { get; set; }
    }
}
