using Microsoft.SharePoint;

namespace ESRI.ArcGIS.Mapping.SharePoint.Core
{
    /// <summary>
    /// Locates the framework files (images, activation files) that the solution deploys.
    /// </summary>
    public static class FrameworkFilesSharedDocumentsListHelper
    {
        /// <summary>
        /// The server-relative URL of a framework file in the solution's layouts folder, under the
        /// site collection's path when a site is given. "Images/a.png" becomes
        /// "/_layouts/15/ESRI.ArcGIS.Mapping.SharePoint/Images/a.png".
        /// </summary>
        public static string GetFilePath(string filePath, SPSite site = null)
        {
            string sitePath = site != null ? site.RootWeb.ServerRelativeUrl.TrimEnd('/') : string.Empty;
            return sitePath + ListConstants.EsriMapsWebRootPath + "/" + filePath;
        }
    }
}
