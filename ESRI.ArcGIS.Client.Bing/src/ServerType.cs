namespace ESRI.ArcGIS.Client.Bing
{
    /// <summary>
    /// The Bing service environment the clients call: the production servers or the staging servers.
    /// </summary>
    public enum ServerType
    {
        /// <summary>
        /// The production servers (dev.virtualearth.net).
        /// </summary>
        Production,

        /// <summary>
        /// The staging servers (staging.dev.virtualearth.net).
        /// </summary>
        Staging
    }
}
