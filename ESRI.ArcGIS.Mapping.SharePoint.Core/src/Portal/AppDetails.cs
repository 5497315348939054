namespace ESRI.ArcGIS.Mapping.SharePoint.Core.Portal
{
    /// <summary>
    /// Property names map to JSON keys by name. Renaming one changes the serialized form.
    /// </summary>
    public class AppDetails
    {
        public string client_id { get; set; }
        public string client_secret { get; set; }
        public string owner { get; set; }
        public ESRI.ArcGIS.Mapping.SharePoint.Core.Security.PermissionsLevel credentialType{ get; set; }
        public bool noSecret { get; set; }
        public bool autoSignGuest { get; set; }
    }
}
