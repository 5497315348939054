namespace ESRI.ArcGIS.Mapping.SharePoint.Core
{
    /// <summary>
    /// This class is containing the Extensions Manager Configuration
    /// </summary>
    public class Configuration
    {
        /// <summary>
        /// Gets or sets a value indicating whether this instance is foundation.
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance is foundation; otherwise, <c>false</c>.
        /// </value>
        public bool IsFoundation { get; set; }

        /// <summary>
        /// Gets or sets the hive prefix.
        /// </summary>
        /// <value>
        /// The hive prefix.
        /// </value>
        public string HivePrefix { get; set; }
    }
}
