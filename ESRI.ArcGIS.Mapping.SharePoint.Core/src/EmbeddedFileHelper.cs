/*
 * Reads files compiled into this assembly as manifest resources, named by a fixed namespace prefix
 * plus the given file name. One method returns the whole text, and the other hands back the open
 * stream.
 */
using System;
using System.Reflection;
using System.IO;

namespace ESRI.ArcGIS.Mapping.SharePoint.Core
{
    /// <summary>
    /// Helper class to access embedded resources
    /// </summary>
    public static class EmbeddedFileHelper
    {
        /// <summary>
        /// Resource names are case-sensitive. A name that matches no resource gives a null stream,
        /// which makes the StreamReader constructor throw.
        /// </summary>
        public static string GetEmbeddedFileContent(string filename)
        {
            string content = string.Empty;
            Assembly assembly = Assembly.GetExecutingAssembly();
            String resourcePath = "ESRI.ArcGIS.Mapping.SharePoint.Core.Embedded." + filename;
            using (Stream stream = assembly.GetManifestResourceStream(resourcePath))
            {
                using (StreamReader sr = new StreamReader(stream))
                {
                    content = sr.ReadToEnd();
                }
            }
            return content;
        }

        /// <summary>
        /// Returns null when no resource matches; otherwise the caller owns the stream and must
        /// dispose it.
        /// </summary>
        public static Stream GetEmbeddedFileStream(string filename)
        {
            Stream stream = null;
            Assembly assembly = Assembly.GetExecutingAssembly();
            String resourcePath = "ESRI.ArcGIS.Mapping.SharePoint.Core.Embedded." + filename;
            stream = assembly.GetManifestResourceStream(resourcePath);
             
            return stream;
        }
    }
}
