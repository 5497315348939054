namespace ESRI.ArcGIS.Mapping.SharePoint.WebParts
{
    /// <summary>
    /// A map web part whose configuration EsriMapWebPartEditorPart edits: the shared configuration
    /// JSON, and the personal copy of a user.
    /// </summary>
    public interface IEsriMapWebPart
    {
        string Configuration { get; set; }

        string Configuration_User { get; set; }
    }
}
