using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;

namespace ESRI.ArcGIS.Mapping.SharePoint.Core
{
    /// <summary>
    /// Represents an extension which will be added into the List.
    /// </summary>
    public class Extension
    {
        /// <summary>
        /// Gets or sets the name of the extension.
        /// </summary>
        /// <value>The name.</value>
        public string Name { get; set; }
        /// <summary>
        /// Gets or sets the URL.
        /// </summary>
        /// <value>The URL.</value>
        public string Url { get; set; }
        /// <summary>
        /// Gets or sets the description.
        /// </summary>
        /// <value>The description.</value>
        public string Description { get; set; }
        /// <summary>
        /// Gets or sets the preview thumbnail URL.
        /// </summary>
        /// <value>The URL.</value>
        public string ThumbnailUrl { get; set; }
    }
}
