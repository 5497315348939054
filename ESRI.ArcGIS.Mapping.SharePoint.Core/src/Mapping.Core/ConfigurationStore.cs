using System;
using System.IO;
using System.Xml.Serialization;
using Microsoft.SharePoint.Utilities;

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
        /// The defaults of the settings file in the hive, CONFIG\ESRI.ArcGIS.Mapping.SharePoint\ConfigurationStore.xml;
        /// null when it cannot be read.
        /// </summary>
        public ConfigurationStore GetConfigurationStore()
        {
            try
            {
                using (FileStream file = File.OpenRead(SPUtility.GetVersionedGenericSetupPath(@"CONFIG\ESRI.ArcGIS.Mapping.SharePoint\ConfigurationStore.xml", 15)))
                {
                    return (ConfigurationStore)new XmlSerializer(typeof(ConfigurationStore)).Deserialize(file);
                }
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is InvalidOperationException)
            {
                return null;
            }
        }
    }
}
