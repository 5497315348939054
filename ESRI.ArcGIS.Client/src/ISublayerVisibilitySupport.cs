using System;

namespace ESRI.ArcGIS.Client
{
    /// <summary>
    /// A layer made of sub-layers (identified by their service layer ID) that can be shown or
    /// hidden one by one.
    /// </summary>
    public interface ISublayerVisibilitySupport
    {
        /// <summary>
        /// Gets the visibility of the sub-layer with the given ID.
        /// </summary>
        bool GetLayerVisibility(int layerID);

        /// <summary>
        /// Sets the visibility of the sub-layer with the given ID.
        /// </summary>
        void SetLayerVisibility(int layerID, bool visible);

        /// <summary>
        /// Raised when the visibility of a sub-layer changes.
        /// </summary>
        event EventHandler<EventArgs> VisibilityChanged;
    }
}
