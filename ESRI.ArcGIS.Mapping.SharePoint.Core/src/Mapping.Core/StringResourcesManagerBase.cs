using System.Reflection;
using System.Resources;

namespace ESRI.ArcGIS.Mapping.Core
{
    /// <summary>
    /// Looks up texts in a resource file of an assembly, both named by the subclass.
    /// </summary>
    public abstract class StringResourcesManagerBase
    {
        private ResourceManager resourceManager;

        public abstract Assembly Assembly { get; }

        /// <summary>
        /// The resource base name, e.g. "My.Assembly.Resources.Strings".
        /// </summary>
        public abstract string ResourceFileName { get; }

        /// <summary>
        /// The text of the key in the current UI culture; null when the resources lack the key.
        /// </summary>
        public string Get(string key)
        {
            if (resourceManager == null)
                resourceManager = new ResourceManager(ResourceFileName, Assembly);
            return resourceManager.GetString(key);
        }
    }
}
