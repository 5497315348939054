using System.IO;

namespace ESRI.ArcGIS.Mapping.Core
{
    /// <summary>
    /// The default map document: a map with one street base map, in the XAML of the client library.
    /// </summary>
    public class ConfigurationProvider
    {
        public string GetConfiguration()
        {
            return ReadEmbeddedFile("DefaultConfiguration.xml");
        }

        /// <summary>
        /// The text of a file embedded as ESRI.ArcGIS.Mapping.Core.Embedded.{fileName}.
        /// </summary>
        internal static string ReadEmbeddedFile(string fileName)
        {
            using (StreamReader reader = new StreamReader(typeof(ConfigurationProvider).Assembly.GetManifestResourceStream("ESRI.ArcGIS.Mapping.Core.Embedded." + fileName)))
            {
                return reader.ReadToEnd();
            }
        }
    }

    /// <summary>
    /// The default layout: a toolbar above the map.
    /// </summary>
    public class LayoutFileProvider
    {
        public string GetDefaultLayoutFile()
        {
            return ConfigurationProvider.ReadEmbeddedFile("DefaultLayout.xaml");
        }
    }
}
