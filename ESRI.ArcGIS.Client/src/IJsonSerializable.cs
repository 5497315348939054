namespace ESRI.ArcGIS.Client
{
    /// <summary>
    /// An object that writes itself as the JSON the REST services read.
    /// </summary>
    public interface IJsonSerializable
    {
        /// <summary>
        /// Returns the JSON representation of the object.
        /// </summary>
        string ToJson();
    }
}
