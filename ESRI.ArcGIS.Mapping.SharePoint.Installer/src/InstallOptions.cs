namespace ESRI.ArcGIS.Mapping.SharePoint.Installer
{
    /// <summary>
    /// What the wizard's pages collect for the install step.
    /// </summary>
    public class InstallOptions
    {
        /// <summary>False when the Web AppBuilder is neither installed nor used remotely.</summary>
        public bool InstallWab { get; set; }

        public int WabPort { get; set; }

        /// <summary>The local folder the Web AppBuilder is deployed to; null when it is not deployed here.</summary>
        public string WabLocation { get; set; }

        public string WabUrl { get; set; }
    }
}
