/*
 * Small SharePoint helpers. They report that code is not sandboxed, read an activation file from
 * the framework files library as text, and return a site's root web or a feature's parent site
 * without creating an object the caller must dispose.
 */
namespace ESRI.ArcGIS.Mapping.SharePoint.Core
{
    using Microsoft.SharePoint;
    using System.IO;

    public static class SPCoreUtility
    {
        public static bool IsSandbox()
        {
            return false;
        }

        /// <summary>
        /// Resolves "Activation/" plus the file name through
        /// FrameworkFilesSharedDocumentsListHelper, reads that file from the root web and decodes
        /// all its bytes as text. Returns null when the file is missing.
        /// </summary>
        public static string GetFrameworkActivationFileContentAsString(SPSite site, string filename)
        {
            SPWeb web = GetSPWebNoDisposeRequired(site);
            string text1 = FrameworkFilesSharedDocumentsListHelper.GetFilePath("Activation/"
                + filename, site);
            SPFile file = web.GetFile(text1);
            if ((file != null) && file.Exists)
            {
                byte[] buffer = file.OpenBinary();
                Stream stream = new MemoryStream(buffer);
                StreamReader reader = new StreamReader(stream);
                string text2 = reader.ReadToEnd();
            
                return text2;
            }
            return null;
        }

        public static SPWeb GetSPWebNoDisposeRequired(SPSite site)
        {
            if (site == null)
            {
                return null;
            }
            return site.RootWeb;
        }

        public static SPSite GetSPSiteNoDisposeRequired(SPFeature feature)
        {
            if (feature == null)
            {
                return null;
            }
            // Returns null when the feature's parent is not a site collection, because the cast
            // uses as.
            return (feature.Parent as SPSite);
        }
    }
}
