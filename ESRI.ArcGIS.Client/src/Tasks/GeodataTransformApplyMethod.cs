namespace ESRI.ArcGIS.Client.Tasks
{
    /// <summary>
    /// How geodata transformations apply to a raster's existing ones; sent as esriGeodataTransformApply followed by the name.
    /// </summary>
    public enum GeodataTransformApplyMethod
    {
        Append,
        Replace,
        Overwrite
    }
}
