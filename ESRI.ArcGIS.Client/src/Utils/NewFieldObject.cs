namespace ESRI.ArcGIS.Client.Utils
{
    /// <summary>
    /// Marks, among a feature's original values kept for undo, an attribute that the feature did
    /// not have before the edit: undoing the edit removes the attribute instead of restoring a
    /// value.
    /// </summary>
    internal sealed class NewFieldObject
    {
    }
}
