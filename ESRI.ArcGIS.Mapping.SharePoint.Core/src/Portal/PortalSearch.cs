/*
 * One page of portal search results: the total count, the start and num paging values, and the
 * items.
 */
namespace ESRI.ArcGIS.Mapping.SharePoint.Core.Portal
{
    using System.Collections.Generic;

    public class PortalSearch
    {
        public int total { get; set; }
        public int start { get; set; }
        public int num { get; set; }
        public List<PortalItem> results { get; set; }
    }
}
